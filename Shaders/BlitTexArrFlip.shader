// Copies slice _ArraySliceIndex of the source texture array to the target, flipped vertically when
// _YDirection is -1.
Shader "Tobii/BlitTexArrFlip"
{
    Properties
    {
        _MainTex ("Source", 2DArray) = "" {}
        _YDirection ("Y direction", Float) = 1
        _ArraySliceIndex ("Array slice", Int) = 0
    }
    SubShader
    {
        Cull Off ZWrite Off ZTest Always
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #pragma require 2darray
            #include "UnityCG.cginc"

            UNITY_DECLARE_TEX2DARRAY(_MainTex);
            float _YDirection;
            int _ArraySliceIndex;

            struct v2f
            {
                float4 pos : SV_POSITION;
                float2 uv : TEXCOORD0;
            };

            v2f vert (appdata_img v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.uv = float2(v.texcoord.x, 0.5 + (v.texcoord.y - 0.5) * _YDirection);
                return o;
            }

            fixed4 frag (v2f i) : SV_Target
            {
                return UNITY_SAMPLE_TEX2DARRAY(_MainTex, float3(i.uv, _ArraySliceIndex));
            }
            ENDCG
        }
    }
}

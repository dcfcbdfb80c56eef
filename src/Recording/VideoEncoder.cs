using System;
using System.Runtime.InteropServices;
using Tobii.Video.Encoder;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.XR;

namespace Tobii.Ocumen.Recording
{
    /// <summary>
    /// Helper class with all the logic of initializing and encoding each frame for the video sent to Ocuread.
    ///
    /// Use SendFrameToEncoder(Camera cam, CommandBuffer cmd) after a camera has rendered
    ///     with the command buffer to issue blit to native and resolve of render textures.
    /// </summary>
    public class VideoEncoder
    {
        /// <summary>
        /// Used to ensure the timestamps are strictly increasing.
        /// </summary>
        public static long InitTimestamp { get; private set; }

        /// <summary>
        /// The first frame sent sends the INIT event instead of a frame to encode, so the first
        /// rendered frame never gets encoded.
        /// </summary>
        private bool _isRenderingInitialized = false;
        
        private readonly Material _selectedBlitMaterial;
        
        // The encoder context, held inside the tvenc_context_create call
        private readonly IntPtr _encoderContext;

        // Initialization data passed to rendering thread. Includes encoder context
        private readonly UnityInit _unityInit;

        // Handle to the UnityInit we pass to C++ (created in SendFrameToEncoder)
        private GCHandle _initGCHandle;
        private GCHandle _feedGCHandle;
        // The render thread runs a frame's commands up to a frame later, so a feed stays pinned
        // until two frames after its own and the init until Release.
        private GCHandle _previousFeedGCHandle;

        // Frames from Unity to encode
        private UnityFeed _unityFeed;

        // Where the native plugin will be called at when issuing commands
        private readonly IntPtr _encoderEventHook;

        private readonly ITimestampProvider _timeStampProvider;
        private readonly RenderTexture _destinationTexture;
        private static readonly int YDirection = Shader.PropertyToID("_YDirection");
        private static readonly int ArraySliceIndex = Shader.PropertyToID("_ArraySliceIndex");

        /// <summary>
        /// Initialize with <see cref="width"/> and <see cref="height"/> being the resolution of the video to encode.
        /// </summary>
        /// <param name="encoderContext">The <see cref="IntPtr"/> provided by calling <see cref="EncoderContext.Context"/>.</param>
        /// <param name="timeStampProvider">The timestamp provider used when initializing the video track in Ocumen. </param>
        /// <param name="width">The video output resolution width.</param>
        /// <param name="height">The video output resolution height.</param>
        public VideoEncoder(IntPtr encoderContext, ITimestampProvider timeStampProvider, int width = 512, int height = 512)
        {
            _timeStampProvider = timeStampProvider;
            _encoderContext = encoderContext;
            _unityInit.context = encoderContext;
            _unityFeed.context = encoderContext;

            _encoderEventHook = Interop.tvenc_rndr_ext_unity_event_hook();

            // flips the texture in the blit shaders to be upright.
            var flipTexture = SystemInfo.graphicsUVStartsAtTop ? 1 : -1;
            Debug.Log("Y dir used: " + flipTexture);

            // Blit shaders as materials
            Material blitMaterial = new Material(Shader.Find("Tobii/BlitFlip"));
            blitMaterial.SetFloat(YDirection, flipTexture);
            Material blitTexArrMaterial = new Material(Shader.Find("Tobii/BlitTexArrFlip"));
            blitTexArrMaterial.SetFloat(YDirection, flipTexture);
            blitTexArrMaterial.SetInt(ArraySliceIndex, 0);

            XRDisplaySubsystem.XRRenderPass leftEyeRenderPass, rightEyeRenderPass;
            XRDisplaySubSystemHelper.TryGetRenderPasses(out leftEyeRenderPass, out rightEyeRenderPass);

            var renderDescriptor = leftEyeRenderPass.renderTargetDesc;

            // A texture-array target means single-pass instanced rendering, so the array blit
            // shader reads slice 0, the left eye.
            var isSinglePass = renderDescriptor.dimension == TextureDimension.Tex2DArray;

            // Select the appropriate blit material based on the render mode.
            _selectedBlitMaterial = isSinglePass ? blitTexArrMaterial : blitMaterial;
            UnityEngine.Object.Destroy(isSinglePass ? blitMaterial : blitTexArrMaterial);

            _destinationTexture = CreateOutputTexture(renderDescriptor, width, height);
        }

        public void SendFrameToEncoder(Camera cam, CommandBuffer cmd)
        {
            // return when the encoder is not initialized
            // or when a camera other than the game camera is rendering, to avoid multiple encoders
            if (_encoderContext == IntPtr.Zero || cam.cameraType != CameraType.Game)
            {
                return;
            }

            XRDisplaySubsystem.XRRenderPass leftEyeRenderPass, rightEyeRenderPass;
            if (!XRDisplaySubSystemHelper.TryGetRenderPasses(out leftEyeRenderPass, out rightEyeRenderPass))
            {
                return;
            }

            // blit to encoder target
            cmd.Blit(leftEyeRenderPass.renderTarget, _destinationTexture, _selectedBlitMaterial);

            if (!_isRenderingInitialized) // initialize encoder on main game view camera 
            {
                _destinationTexture.Create();
                _unityFeed.texture_ptr = _destinationTexture.GetNativeTexturePtr();

                // Pins the struct so the native side gets a stable address. Passing it boxes a
                // copy, so later changes to the fields are not seen through this pointer.
                _initGCHandle = GCHandle.Alloc(_unityInit, GCHandleType.Pinned);
                cmd.IssuePluginEventAndData(_encoderEventHook, (int)TVRendEventId.TVRENDERING_INIT,
                    _initGCHandle.AddrOfPinnedObject());
                _isRenderingInitialized = true;
                // Recorded when INIT is queued; FrameCallback puts this value in place of a zero
                // init timestamp so timestamps keep increasing.
                InitTimestamp = _timeStampProvider.GetTimestamp();
            }
            else
            {
                _unityFeed.render_meta = new RenderMeta
                {
                    render_time = _timeStampProvider.GetTimestamp(),
                    frame_number = (ulong)Time.frameCount
                };

                if (_previousFeedGCHandle.IsAllocated)
                    _previousFeedGCHandle.Free();
                _previousFeedGCHandle = _feedGCHandle;
                _feedGCHandle = GCHandle.Alloc(_unityFeed, GCHandleType.Pinned);
                cmd.IssuePluginEventAndData(_encoderEventHook, (int)TVRendEventId.TVRENDERING_ENCODE,
                    _feedGCHandle.AddrOfPinnedObject());
            }
        }

        /// <summary>
        /// Frees the pinned init and feed data, the output texture and the blit material once the
        /// encoder is stopped and no more frames are sent.
        /// </summary>
        public void Release()
        {
            if (_initGCHandle.IsAllocated) _initGCHandle.Free();
            if (_previousFeedGCHandle.IsAllocated) _previousFeedGCHandle.Free();
            if (_feedGCHandle.IsAllocated) _feedGCHandle.Free();
            UnityEngine.Object.Destroy(_destinationTexture);
            UnityEngine.Object.Destroy(_selectedBlitMaterial);
        }

        private static RenderTexture CreateOutputTexture(RenderTextureDescriptor desc, int width, int height) {
            desc.dimension = TextureDimension.Tex2D;
            desc.width = width;
            desc.height = height;
            desc.depthBufferBits = 0;
            desc.volumeDepth = 1;
            desc.vrUsage = VRTextureUsage.None;
            desc.colorFormat = RenderTextureFormat.Default;
            
            // Choose the BGRA graphics format based on colour space
            desc.graphicsFormat = QualitySettings.activeColorSpace == ColorSpace.Linear ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;

            RenderTexture texture = new RenderTexture(desc);
            texture.name = "Video Output";
            return texture;
        }
    }
}

using System.Runtime.InteropServices;

using Tobii.XR.Common;

using UnityEngine;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Matrix defining transition from camera local space to world space.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct CameraPose
    {
        /// <summary>
        /// Pack = 8 sets how this struct lines up with the native layout.
        /// </summary>
        public Matrix4f32 camera_to_world_matrix;
    }
} /// namespace Tobii.Ocumen.IO

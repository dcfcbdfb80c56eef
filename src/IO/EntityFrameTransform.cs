using System.Runtime.InteropServices;
using Tobii.XR.Common;

using UnityEngine;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Matrix defining transition from entity local space to world space at the given frame.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct EntityFrameTransform
    {
        /// <summary>
        /// Pack = 8 sets how the matrix lines up with the native layout.
        /// </summary>
        public Matrix4f32 local_to_world_matrix;
    }
} /// namespace Tobii.Ocumen.IO

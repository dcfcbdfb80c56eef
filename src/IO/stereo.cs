using System.Runtime.InteropServices;

using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Matrices defining transition from left and right camera local space to world space
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct StereoProjections
    {
        /// <summary>
        /// Projection matrices for the left and right eye cameras.
        /// </summary>
        public Matrix4f32 left;
        public Matrix4f32 right;
    }

    /// <summary>
    /// Matrices defining transition from left and right camera local space to world space
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct StereoViews
    {
        /// <summary>
        /// View matrices for the left and right eye cameras.
        /// </summary>
        public Matrix4f32 left;
        public Matrix4f32 right;
    }
} /// namespace Tobii.Ocumen.IO

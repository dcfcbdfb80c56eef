using System.Runtime.InteropServices;
using Tobii.XR.Common;


namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents the entrance pupil 3D coordinates per eye in relation to scene, in meters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [System.Serializable]
    public struct EntrancePupilData
    {
        /// <summary>
        /// The 3D coordinates of the left entrance pupil in meters.
        /// </summary>
        public Vector3f32 left;

        /// <summary>
        /// The 3D coordinates of the right entrance pupil in meters.
        /// </summary>
        public Vector3f32 right;
    }

} /// namespace Tobii.Ocumen.IO

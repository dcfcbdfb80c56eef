using System.Runtime.InteropServices;

using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a single controller pose with device type information.
    /// </summary>
    /// <remarks>
    /// User out param structure, memory allocated on Reader level.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct ControllerPose
    {
        /// <summary>
        /// The controller device type.
        /// </summary>
        public XRInputDevice device;

        /// <summary>
        /// The entity frame transform.
        /// </summary>
        public EntityFrameTransform transform;
    }
} /// namespace Tobii.Ocumen.IO

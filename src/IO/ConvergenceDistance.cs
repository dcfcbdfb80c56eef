using System.Runtime.InteropServices;
using UnityEngine;


namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents the convergence distance from the eyes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [System.Serializable]
    public struct ConvergenceDistance
    {
        /// <summary>
        /// The combined gaze convergence distance in meters as measured relative to the eyeball (center of rotation) of the cyclop eye.
        /// </summary>
        public float distance_m;
    }

} /// namespace Tobii.Ocumen.IO

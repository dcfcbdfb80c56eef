using System.Runtime.InteropServices;
using Tobii.XR.Common;
using UnityEngine;


namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a position guide with the x and y positions for the right and left eye in display normalized coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [System.Serializable]
    public struct PositionGuide
    {
        /// <summary>
        /// The left point within display normalized coordinates.
        /// </summary>
        public Point2f32 left;
        /// <summary>
        /// The right point within display normalized coordinates.
        /// </summary>
        public Point2f32 right;
    }
} /// namespace Tobii.Ocumen.IO

using System.Runtime.InteropServices;
using Tobii.XR.Common;
using UnityEngine;


#pragma warning disable 649

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents gizmo 3D used for debug visualizations.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct Gizmo3D
    {
        /// <summary>
        /// Unique gizmo ID.
        /// </summary>
        public ulong gizmo_id;

        /// <summary>
        /// Simplified geometry representing the gizmo.
        /// </summary>
        public Shape simple_geometry;

        /// <summary>
        /// EntityFrameTransform that defines the coordinate system in which the gizmo is defined.
        /// </summary>
        public EntityFrameTransform frame_transform;

        /// <summary>
        /// RGB color defined per gizmo.
        /// </summary>
        public ColorRGB color;
    }
} /// namespace Tobii.Ocumen.IO

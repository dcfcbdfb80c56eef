using System.Runtime.InteropServices;

using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a shape used for the gizmo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct Shape
    {
        /// <summary>
        /// Defines the shape of a gizmo in the 3D space.
        /// </summary>
        public ShapeType shape_type;

        /// <summary>
        /// Point.
        /// </summary>
        public Point3f32 points0;

        /// <summary>
        /// Line.
        /// </summary>
        public Point3f32 points1;

        /// <summary>
        /// Triangle.
        /// </summary>
        public Point3f32 points2;
    }

    /// <summary>
    /// Defines the shape of a gizmo in the 3D space.
    /// </summary>
    public enum ShapeType
    {
        /// <summary>
        /// A point defined by 1 3D vertex
        /// </summary>
        Point = 1,

        /// <summary>
        /// A line defined by 2 3D vertexes
        /// </summary>
        Line,

        /// <summary>
        /// A triangle defined by 3 3D vertexes
        /// </summary>
        Triangle,

        /// <summary>
        /// An axis aligned bounding box defined by 3D center point (in points0) and half dimensions (in points1)
        /// </summary>
        AABB = 5,

        /// <summary>
        /// A sphere defined by 3D center point (in points0) and radius (in points1 x component)
        /// </summary>
        Sphere = 6
    }
} /// namespace Tobii.Ocumen.IO

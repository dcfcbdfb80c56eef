using System.Runtime.InteropServices;
using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a single mesh with at least 3 vertices and at least 3 indeces.
    /// </summary>
    /// <remarks>
    /// User out param structure, memory allocated on Reader level.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct Mesh
    {
        /// <summary>
        ///  Unique mesh ID.
        /// </summary>
        public ulong mesh_id;

        /// <summary>
        /// The vertices array.
        /// </summary>
        public SliceVector3f32 vertices;

        /// <summary>
        /// The indices array
        /// </summary>
        public Slicei32 indices;
    }

    /// <summary>
    /// Represents an object with a mesh. Changed to point to the appropriate mesh as it moves and changes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct ObjectMesh
    {
        /// <summary>
        /// Points to an object defined by a MetaPoseName.
        /// </summary>
        public ulong object_id;

        /// <summary>
        /// Points to a mesh defined by a MeshPose.
        /// </summary>
        public ulong mesh_id;
    }
} /// namespace Tobii.Ocumen.IO

using Tobii.XR.Common;

using UnityEngine;

namespace Tobii.Ocumen.Common
{
    /// <summary>
    /// Mesh helper class
    /// </summary>
    public static class MeshHelper
    {
        /// <summary>
        /// Method that generates a cube mesh given the center and radius of the cube
        /// </summary>
        /// <param name="center"> The position of the cube </param>
        /// <param name="radius"> The size of the cube </param>
        /// <param name="mesh"> The mesh data </param>
        public static void FillCubeMeshFrom(Vector3 center, Vector3 radius, UnityEngine.Mesh mesh)
        {
            // A zero size on any axis gives a flat, degenerate cube, so the mesh is left
            // untouched.
            if (Mathf.Abs(radius.x) <= float.Epsilon || Mathf.Abs(radius.y) <= float.Epsilon || Mathf.Abs(radius.z) <= float.Epsilon)
            {
                Debug.LogError("Illegal cube with at least one dimension zero.");
                return;
            }

            Vector3[] vertices = new Vector3[8];

            // vertices 0 to 3 are on the -z side and 4 to 7 on the +z side; the indices below
            // depend on this order.
            vertices[0] = center - radius;
            vertices[1] = center + new Vector3(radius.x, -radius.y, -radius.z);
            vertices[2] = center + new Vector3(radius.x, radius.y, -radius.z);
            vertices[3] = center + new Vector3(-radius.x, radius.y, -radius.z);
            vertices[4] = center + new Vector3(-radius.x, radius.y, radius.z);
            vertices[5] = center + radius;
            vertices[6] = center + new Vector3(radius.x, -radius.y, radius.z);
            vertices[7] = center + new Vector3(-radius.x, -radius.y, radius.z);

            int[] indices = new int[]
            {
                0, 2, 1, //face front
                0, 3, 2,
                2, 3, 4, //face top
                2, 4, 5,
                1, 2, 5, //face right
                1, 5, 6,
                0, 7, 4, //face left
                0, 4, 3,
                5, 4, 7, //face back
                5, 7, 6,
                0, 6, 7, //face bottom
                0, 1, 6
            };

            var normals = new Vector3[vertices.Length];
            for (int i = 0; i < normals.Length; i++)
                normals[i] = Vector3.forward;

            // Clear comes first so the old triangle indices cannot point past the new, shorter
            // vertex array.
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.triangles = indices;
            mesh.RecalculateBounds();
            // The normals array above is never assigned; the normals come from this call.
            mesh.RecalculateNormals();
        }

        /// <summary>
        /// Scales the mesh.
        /// </summary>
        /// <param name="mesh">The mesh.</param>
        /// <param name="scale">The scale.</param>
        public static void ScaleMesh(UnityEngine.Mesh mesh, Vector3 scale)
        {
            Vector3[] vertices = mesh.vertices;
            var scaledVertices = new Vector3[vertices.Length];
            // Scaling is per axis around the mesh origin, not around its center. For example, (1,
            // 2, 3) scaled by (2, 2, 2) gives (2, 4, 6).
            for (int i = 0; i < scaledVertices.Length; i++)
            {
                Vector3 vertex = vertices[i];
                vertex.x *= scale.x;
                vertex.y *= scale.y;
                vertex.z *= scale.z;
                scaledVertices[i] = vertex;
            }

            mesh.vertices = scaledVertices;
            // A scale that is not the same on every axis changes the face directions, so the
            // normals are recalculated.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
    }
} /// namespace Tobii.Ocumen.Common

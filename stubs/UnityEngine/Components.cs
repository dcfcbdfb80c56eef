// Engine stand-in: the built-in components (Transform, Camera, colliders, mesh filter and
// renderers), Mesh and StaticBatchingUtility.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // World values are composed through the parent chain: parent.localToWorld * TRS(local...).
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        // The product of the scales up the chain (exact without rotated non-uniform scale).
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public void SetParent(Transform parent) => SetParent(parent, true);

        // With worldPositionStays the world position, rotation and scale are kept. Moving under an
        // inactive parent (or out of one) sends OnDisable/OnEnable like SetActive.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            for (var t = parent; t != null; t = t._parent)
            {
                if (t != this) continue;
                Debug.LogError($"Can't parent '{name}' under its own descendant '{parent.name}'.");
                return;
            }

            var (worldPosition, worldRotation, worldScale) = (position, rotation, lossyScale);
            Detach();
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            gameObject.RefreshHierarchy();
        }

        private static float Divide(float a, float b) => b == 0 ? 0 : a / b;

        internal void Detach()
        {
            _parent?.children.Remove(this);
            _parent = null;
        }
    }

    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16,
    }

    public class Camera : Behaviour
    {
        public CameraType cameraType { get; set; } = CameraType.Game;

        // The first enabled camera on an active object tagged "MainCamera", in creation order.
        public static Camera main => Scene.Components.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");

    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The world-space box around the 8 corners of the local box; empty while the collider is
        // disabled or its object inactive, as in the engine.
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return default;
                // Transforming the eight local box corners gives a rotated sphere or capsule a
                // looser box than the tight one the engine's physics reports. A sphere of radius
                // 0.5 turned 45° about y spans about 1.41 in x and z here, where the engine gives
                // 1.
                var local = LocalBounds;
                var toWorld = transform.localToWorldMatrix;
                var world = new Bounds(toWorld.MultiplyPoint3x4(local.min), Vector3.zero);
                for (var i = 1; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z);
                    world.Encapsulate(toWorld.MultiplyPoint3x4(corner));
                }

                return world;
            }
        }

        internal virtual Bounds LocalBounds => default;

        // A capsule's box: the diameter across, the height (at least the diameter) along its axis.
        internal static Bounds CapsuleBounds(Vector3 center, float radius, float height, int direction)
        {
            var size = Vector3.one * (2 * radius);
            size[direction] = Math.Max(height, 2 * radius);
            return new Bounds(center, size);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (2 * radius));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1; // 0, 1, 2 = X, Y, Z
        internal override Bounds LocalBounds => CapsuleBounds(center, radius, height, direction);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh == null ? default : sharedMesh.bounds;
    }

    // An upright capsule; a collider type the project does not record.
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBounds => CapsuleBounds(center, radius, height, 1);
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private int[] _triangles = Array.Empty<int>();

        public bool isReadable { get; private set; } = true;

        // Local space; recalculated when triangles are set or by RecalculateBounds.
        public Bounds bounds { get; set; }

        /// <summary>
        /// There is no index format here, so a mesh takes any number of vertices. The engine's
        /// default 16-bit index format caps a mesh at 65535 vertices.
        /// </summary>
        public Vector3[] vertices
        {
            get => Read(_vertices, nameof(vertices));
            set
            {
                if (!CheckReadable(nameof(vertices))) return;
                if (_triangles.Any(i => i >= value.Length))
                {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }

                _vertices = (Vector3[])value.Clone();
                if (_normals.Length != _vertices.Length) _normals = Array.Empty<Vector3>();
            }
        }

        public int[] triangles
        {
            get => Read(_triangles, nameof(triangles));
            set
            {
                if (!CheckReadable(nameof(triangles))) return;
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= _vertices.Length))
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices, or the count is not a multiple of 3.");
                    return;
                }

                _triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => Read(_normals, nameof(normals));
            set
            {
                if (!CheckReadable(nameof(normals))) return;
                if (value.Length != 0 && value.Length != _vertices.Length)
                {
                    Debug.LogError("Mesh.normals is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                    return;
                }

                _normals = (Vector3[])value.Clone();
            }
        }

        private T[] Read<T>(T[] data, string what) => CheckReadable(what) ? (T[])data.Clone() : Array.Empty<T>();

        private bool CheckReadable(string what)
        {
            if (isReadable) return true;
            Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false).");
            return false;
        }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _triangles = Array.Empty<int>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }

            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalised sum of the unit normals of the triangles using it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            for (var t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]).normalized;
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            }

            _normals = Array.ConvertAll(sums, n => n.normalized);
        }

        // With markNoLongerReadable the CPU copy is dropped (the bounds stay): the data can no
        // longer be read.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            var kept = bounds;
            Clear();
            bounds = kept;
            isReadable = false;
        }

        internal void CopyFrom(Mesh source)
        {
            _vertices = (Vector3[])source._vertices.Clone();
            _normals = (Vector3[])source._normals.Clone();
            _triangles = (int[])source._triangles.Clone();
            bounds = source.bounds;
        }
    }

    public class MeshFilter : Component
    {
        private Mesh _instance;

        public Mesh sharedMesh { get; set; }

        // Reading mesh gives this filter its own copy of the shared mesh, as in the engine.
        public Mesh mesh
        {
            get
            {
                if (_instance != null && sharedMesh == _instance) return _instance;
                _instance = new Mesh();
                if (sharedMesh != null)
                {
                    _instance.name = sharedMesh.name + " Instance";
                    _instance.CopyFrom(sharedMesh);
                }

                return sharedMesh = _instance;
            }
            set => sharedMesh = _instance = value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool isPartOfStaticBatch { get; internal set; }
    }

    public class MeshRenderer : Renderer { }

    // No bones here: baking snapshots the shared mesh as it is.
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
        }
    }

    public static class StaticBatchingUtility
    {
        // Bakes the world transforms of the readable meshes under the root into one combined mesh
        // that all those renderers then share, and marks them as part of a static batch.
        public static void Combine(GameObject staticBatchRoot)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var filters = new List<MeshFilter>();
            foreach (var renderer in staticBatchRoot.GetComponentsInChildren<MeshRenderer>())
            {
                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = filter == null ? null : filter.sharedMesh;
                if (renderer.isPartOfStaticBatch || mesh == null || !mesh.isReadable) continue;

                var toWorld = renderer.transform.localToWorldMatrix;
                var offset = vertices.Count;
                vertices.AddRange(mesh.vertices.Select(v => toWorld.MultiplyPoint3x4(v)));
                triangles.AddRange(mesh.triangles.Select(i => i + offset));
                filters.Add(filter);
            }

            if (filters.Count == 0) return;
            // Every vertex goes into this one mesh. The engine splits static batches so each
            // combined mesh stays under the 16-bit index limit, and it also groups them by
            // material.
            var combined = new Mesh { name = $"Combined Mesh (root: {staticBatchRoot.name})", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            // The normals are rebuilt from the merged triangles, so the source meshes' own normals
            // are lost, and with them their hard edges. The engine instead carries each vertex's
            // normal into world space.
            combined.RecalculateNormals();
            foreach (var filter in filters)
            {
                filter.sharedMesh = combined;
                filter.GetComponent<MeshRenderer>().isPartOfStaticBatch = true;
            }
        }
    }
}

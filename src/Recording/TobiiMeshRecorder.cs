/*
 * Records the scene's mesh geometry: each mesh's vertices and triangles once, each GameObject's
 * link to its mesh once, world poses when they change, and visibility changes as instance
 * lifetimes. Once per frame, after rendering, Run scans MeshRenderers with readable meshes and
 * also SkinnedMeshRenderers. RecordNewMesh writes geometry for a new ID. RecordMeshAndPoseFor
 * fills per-frame lists of visibility changes and poses, which Run flushes at the end.
 * Dictionaries keyed by instance ID carry state across frames and are cleared by Destroy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    using Tobii.Ocumen.IO;
    using Tobii.XR.Common;
    using Mesh = UnityEngine.Mesh;

    [DisallowMultipleComponent]
    [RequireComponent(typeof(TobiiRecordingManager))]
    public class TobiiMeshRecorder : RecorderBase
    {
        /// <summary>
        /// IDs whose geometry has been written: mesh asset IDs for plain meshes, renderer IDs for
        /// skinned ones.
        /// </summary>
        private readonly HashSet<int> _recordedMeshes = new HashSet<int>();
        /// <summary>
        /// Last written world matrix for each GameObject ID.
        /// </summary>
        private readonly Dictionary<int, Matrix4x4> _previousMeshTransforms = new Dictionary<int, Matrix4x4>();

        /// <summary>
        /// Per-frame batches, cleared at the start of each pass.
        /// </summary>
        private readonly List<ObjectPose> _changedMeshTransforms = new List<ObjectPose>();
        private readonly List<InstanceLifetime> _changedMeshVisibilities = new List<InstanceLifetime>();

        /// <summary>
        /// Renderer for each GameObject ID that has been linked to a mesh; swept every frame for
        /// destroyed or inactive objects.
        /// </summary>
        private readonly Dictionary<int, Renderer> _recordedRenderers = new Dictionary<int, Renderer>();
        /// <summary>
        /// Last reported visibility for each GameObject ID.
        /// </summary>
        private readonly Dictionary<int, bool> _enabledRenderers = new Dictionary<int, bool>();

        private WorldWriter _recorder;
        private bool _running;

        public override IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider)
        {
            _recorder = recorder;
            _running = true;
            while (_running)
            {
                yield return new WaitForEndOfFrame();
                
                _changedMeshVisibilities.Clear();
                _changedMeshTransforms.Clear();
                
                var meta = new UserAtTime()
                {
                    time = timestampProvider.GetTimestamp(),
                    user_id = userId,
                };

                // Inactive objects are not returned, so the sweep below handles them.
                var meshRenderers = Object.FindObjectsOfType<MeshRenderer>();
                
                foreach (var meshRenderer in meshRenderers)
                {
                    var meshFilter = meshRenderer.GetComponent<MeshFilter>();
                    if (meshFilter == null)
                    {
                        continue;
                    }

                    // sharedMesh reads the asset itself without creating a per-renderer copy.
                    var mesh = meshFilter.sharedMesh;
                    // Unreadable meshes are skipped entirely, so they get no geometry, pose or
                    // visibility records.
                    if (mesh == null || !mesh.isReadable)
                    {
                        continue;
                    }

                    // Keyed by the mesh asset, so GameObjects that share a mesh send its geometry
                    // only once.
                    var meshId = mesh.GetInstanceID();
                    if (!_recordedMeshes.Contains(meshId))
                    {
                        RecordNewMesh(meta, mesh, meshId);
                    }
                    RecordMeshAndPoseFor(meta, meshRenderer, meshId, mesh.name);
                }
                
                var skinnedMeshRenderers = Object.FindObjectsOfType<SkinnedMeshRenderer>();

                foreach (var skinnedMeshRenderer in skinnedMeshRenderers)
                {
                    // A skinned renderer without a mesh has nothing to bake and is skipped.
                    if (skinnedMeshRenderer.sharedMesh == null)
                    {
                        continue;
                    }

                    // Skinned meshes are keyed by renderer rather than shared mesh, because each
                    // renderer bakes its own shape.
                    int id = skinnedMeshRenderer.GetInstanceID();
                    if (!_recordedMeshes.Contains(id))
                    {
                        // Baked only the first time the renderer is seen; later deformation is not
                        // recorded, only the renderer's transform.
                        Mesh bakedSkinnedMesh = new Mesh();
                        skinnedMeshRenderer.BakeMesh(bakedSkinnedMesh);
                        RecordNewMesh(meta, bakedSkinnedMesh, id);
                    }
                    RecordMeshAndPoseFor(meta, skinnedMeshRenderer, id, skinnedMeshRenderer.sharedMesh.name);
                }


                if (_changedMeshTransforms.Count > 0)
                {
                    _recorder.ObjectPoses(meta, _changedMeshTransforms.ToArray());
                }
                // Renderers that were destroyed or are on inactive objects are missing from both
                // scans. While that holds, each gets a not-visible entry every frame and its
                // stored state is forced to false.
                _changedMeshVisibilities.AddRange(
                    _recordedRenderers.Where(kvp =>
                            kvp.Value == null || kvp.Value.gameObject == null || !kvp.Value.gameObject.activeInHierarchy)
                        .Select(seenRenderer =>
                    {
                        _enabledRenderers[seenRenderer.Key] = false;
                        return InstanceLifetime.From(seenRenderer.Key, false);
                    }));
                if (_changedMeshVisibilities.Count > 0)
                {
                    _recorder.InstanceLifetime(meta, _changedMeshVisibilities.ToArray());
                }
            }
        }

        /// <summary>
        /// Adds a lifetime entry only on change: a known ID that flips, or a first-seen ID that
        /// starts hidden. A first-seen visible ID is stored without a record.
        /// </summary>
        private void UpdateMeshVisibilityFor(Renderer rndr, int id)
        {
            var isEnabled = rndr.enabled && rndr.gameObject.activeInHierarchy;
            if (_enabledRenderers.TryGetValue(id, out bool wasEnabled))
            {
                if (wasEnabled == isEnabled)
                {
                    return;
                }

                _changedMeshVisibilities.Add(InstanceLifetime.From(id, isEnabled));
            }
            else if (!isEnabled)
            {
                _changedMeshVisibilities.Add(InstanceLifetime.From(id, false));
            }

            _enabledRenderers[id] = isEnabled;
        }
        
        /// <summary>
        /// Visibility, the object link and the pose are all keyed by the GameObject ID, while
        /// geometry stays keyed by meshID.
        /// </summary>
        private void RecordMeshAndPoseFor(UserAtTime key, Renderer rndr, int meshID, string meshName)
        {
            var gameObject = rndr.gameObject;
            var gameObjectID = gameObject.GetInstanceID();
            var meshTransform = rndr.transform.localToWorldMatrix;

            UpdateMeshVisibilityFor(rndr, gameObjectID);

            // The first renderer seen for a GameObject is linked and labelled once.
            if (!_recordedRenderers.ContainsKey(gameObjectID))
            {
                RecordNewMeshForObject(key, gameObjectID, gameObject.name, meshID, meshName);
                _recordedRenderers.Add(gameObjectID, rndr);
            }
                
            // If this was baked for batching we should treat the mesh as part of the world.
            if (rndr.isPartOfStaticBatch)
            {
                // Statically batched geometry is posed with identity under the mesh ID, not the
                // GameObject ID, and is added on every frame.
                _changedMeshTransforms.Add(ObjectPose.From(meshID, Matrix4x4.identity));
            }
            else if (!_previousMeshTransforms.ContainsKey(gameObjectID) ||
                     _previousMeshTransforms[gameObjectID] != meshTransform)
            {
                // For example, a moving object writes a pose on each frame its matrix differs; a
                // still one writes only its first pose.
                _previousMeshTransforms[gameObjectID] = meshTransform;
                _changedMeshTransforms.Add(ObjectPose.From(gameObjectID, meshTransform));
            }
        }

        private void RecordNewMeshForObject(UserAtTime key, int gameObjectID, string gameObjectName, int meshID, string meshName)
        {
            var meshData = new ObjectMesh()
            {
                object_id = (ulong)gameObjectID,
                mesh_id = (ulong)meshID,
            };
            // Both the object and its mesh are labelled by name, once, when the link is first
            // made.
            LabelRecorderHelper.RecordLabelFor(_recorder, key, (ulong)gameObjectID, gameObjectName);
            LabelRecorderHelper.RecordLabelFor(_recorder, key, (ulong)meshID, meshName);
            _recorder.ObjectMeshes(key, new ObjectMesh[] { meshData });
        }

        private void RecordNewMesh(UserAtTime key, Mesh mesh, int id)
        {
            // Every vertex is converted to the writer's float vector type; the triangle index
            // array is sent unchanged.
            var verts = mesh.vertices.Select(Vector3f32.From).ToArray();
            var triangles = mesh.triangles;

            _recorder.MeshData(key, (ulong)id, verts, triangles);
            // Marked after writing, so each ID is sent once per run.
            _recordedMeshes.Add(id);
        }

        /// <summary>
        /// Stops the loop and forgets stored IDs. The visibility batch is left for Run, which
        /// clears it at the start of each pass.
        /// </summary>
        public override void Destroy()
        {
            _running = false;
            _recordedMeshes.Clear();
            _changedMeshTransforms.Clear();
            _enabledRenderers.Clear();
            _previousMeshTransforms.Clear();
            _recordedRenderers.Clear();
        }
    }
}

/*
 * Records the scene's colliders: each shape once, world poses only when they change, and enable or
 * disable transitions as instance lifetimes. Once per frame, after rendering, the coroutine scans
 * all colliders. TransformsForAllColliders registers first-seen geometry through
 * RecordGlobalDataFor, tracks enabled state through UpdateEnabledStateFor, and returns only the
 * poses whose local-to-world matrix changed. Dictionaries keyed by instance ID carry the state
 * across frames. Destroy clears them and stops the loop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    using Tobii.Ocumen.IO;
    using Tobii.XR.Common;

    [DisallowMultipleComponent]
    [RequireComponent(typeof(TobiiRecordingManager))]
    public class TobiiColliderRecorder : RecorderBase
    {
        /// <summary>
        /// Shape for each collider ID already written; it keeps geometry from being sent twice.
        /// </summary>
        private readonly Dictionary<int, ColliderShape> _recordedColliders = new Dictionary<int, ColliderShape>();
        /// <summary>
        /// Colliders whose geometry was recorded. Later frames use it to report a collider as gone
        /// once it is destroyed or its object is inactive.
        /// </summary>
        private readonly Dictionary<int, Collider> _seenColliders = new Dictionary<int, Collider>();
        /// <summary>
        /// Last written world matrix for each collider ID; poses are sent only when it changes.
        /// </summary>
        private readonly Dictionary<int, Matrix4x4> _previousTransforms = new Dictionary<int, Matrix4x4>();
        /// <summary>
        /// Last reported enabled state for each collider ID.
        /// </summary>
        private readonly Dictionary<int, bool> _previousEnabled = new Dictionary<int, bool>();
        /// <summary>
        /// GameObject IDs whose collider hierarchy has already been scanned.
        /// </summary>
        private readonly HashSet<int> _recordedEntities = new HashSet<int>();
        
        /// <summary>
        /// Scratch list of the shapes found in one RecordGlobalDataFor call.
        /// </summary>
        private readonly List<ColliderShape> _newColliders = new List<ColliderShape>();

        private WorldWriter _recorder;
        private bool _running = false;

        public override IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider)
        {
            _recorder = recorder;

            _running = true;
            while (_running)
            {
                // Waiting for the end of the frame means transforms include this frame's updates.
                yield return new WaitForEndOfFrame();
                var frameMeta = new UserAtTime()
                {
                    time = timestampProvider.GetTimestamp(),
                    user_id = userId,
                };

                // New geometry and lifetime changes are written inside this call, before the
                // poses.
                var poses = TransformsForAllColliders(frameMeta);
                _recorder.ColliderPoses(frameMeta, poses);
            }
        }

        private ColliderPose[] TransformsForAllColliders(UserAtTime meta)
        {
            var poses = new Dictionary<int, ColliderPose>();
            var lifetimes = new List<InstanceLifetime>();

            // The generic FindObjectsOfType leaves out objects that are inactive, so colliders on
            // those objects are handled by the sweep further down.
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                var entity = collider.gameObject;
                // State is updated before the enabled check, so a collider that has just been
                // switched off is still reported.
                UpdateEnabledStateFor(lifetimes, collider);
                if (!collider.enabled)
                {
                    continue;
                }

                // Runs for every enabled collider but does work only the first time its GameObject
                // is seen.
                RecordGlobalDataFor(entity, meta);

                var id = collider.GetInstanceID();
                var globalTransform = collider.transform.localToWorldMatrix;

                // For example, a static collider gets a pose on its first enabled frame only.
                // Later frames leave it out until its matrix differs.
                if (!_previousTransforms.ContainsKey(id) || _previousTransforms[id] != globalTransform)
                {
                    _previousTransforms[id] = globalTransform;
                    poses.Add(id, ColliderPose.From(globalTransform, id));
                }
            }

            // Destroyed colliders and colliders on inactive objects never appear in the scan
            // above, so the seen set is swept for them here. While the condition holds, a
            // not-alive entry is added every frame and the stored state is forced to false. The
            // Select runs while AddRange enumerates it.
            lifetimes.AddRange(
                _seenColliders.Where(seenCollider =>
                        seenCollider.Value == null || seenCollider.Value.gameObject == null || !seenCollider.Value.gameObject.activeInHierarchy)
                    .Select(seenCollider =>
                    {
                        _previousEnabled[seenCollider.Key] = false;
                        return InstanceLifetime.From(seenCollider.Key, false);
                    }));

            // Written every frame, even when the array is empty.
            _recorder.InstanceLifetime(meta, lifetimes.ToArray());

            return poses.Values.ToArray();
        }

        /// <summary>
        /// Reports transitions only: a known ID whose state flips, or a first-seen ID that starts
        /// disabled. A first-seen enabled ID is stored without a record. Enabled means the
        /// component is enabled and its GameObject is active in the hierarchy.
        /// </summary>
        private void UpdateEnabledStateFor(List<InstanceLifetime> list, Collider coll)
        {
            var id = coll.GetInstanceID();
            var isEnabled = coll.enabled && coll.gameObject.activeInHierarchy;
            
            if (_previousEnabled.TryGetValue(id, out bool wasEnabled))
            {
                if (wasEnabled == isEnabled)
                {
                    return;
                }
                list.Add(InstanceLifetime.From(id, isEnabled));
            }
            else if (!isEnabled)
            {
                list.Add(InstanceLifetime.From(id, isEnabled));
            }
            _previousEnabled[id] = isEnabled;
        }

        /// <summary>
        /// The first time an entity is seen, registers geometry for each qualifying collider under
        /// it and writes all new shapes in one batch.
        /// </summary>
        private void RecordGlobalDataFor(GameObject entity, UserAtTime meta)
        {
            var entityID = entity.GetInstanceID();

            // Cleared here so the batch at the end holds only the shapes found in this call.
            _newColliders.Clear();

            if (!_recordedEntities.Contains(entityID))
            {
                // Includes colliders on child objects, so one call can register children before
                // they are scanned themselves.
                var colls = entity.GetComponentsInChildren<Collider>();
                foreach (var coll in colls)
                {
                    var collID = coll.GetInstanceID();
                    // A child's collider may already be registered through its parent.
                    if (_recordedColliders.ContainsKey(collID))
                    {
                        continue;
                    }

                    // Colliders that are flat along any axis are skipped; for example, bounds of
                    // size (10, 0, 10) fail the y test. They are never retried, because the entity
                    // is still marked as recorded below.
                    if (coll.bounds.size.x <= float.Epsilon || coll.bounds.size.y <= float.Epsilon ||
                        coll.bounds.size.z <= float.Epsilon)
                    {
                        continue;
                    }

                    if (!GeometryHelper.TryGetGeometryFrom(coll, out var geom))
                    {
                        continue;
                    }

                    var type = coll.isTrigger ? ColliderType.Trigger : ColliderType.Physical;
                    var ec = ColliderShape.From(geom, collID, entityID, type);
                    _recordedColliders.Add(collID, ec);
                    
                    // The label uses the owning entity's ID and name and is written once for each
                    // new collider.
                    LabelRecorderHelper.RecordLabelFor(_recorder, meta, (ulong)entityID, entity.name);
                    _newColliders.Add(ec);
                    _seenColliders.Add(collID,coll);
                }

                // Marked even when no collider qualified, so this hierarchy is never scanned
                // again.
                _recordedEntities.Add(entityID);
            }

            if (_newColliders.Count > 0)
            {
                _recorder.ColliderGeometries(meta, _newColliders.ToArray());
            }
        }

        /// <summary>
        /// Builds a pose for each enabled collider under the given objects after registering their
        /// geometry. Unlike the per-frame scan, it does not drop unchanged transforms.
        /// </summary>
        private ObjectPose[] ColliderTransformsFrom(GameObject[] gameObjects, UserAtTime meta)
        {
            List<ObjectPose> transforms = new List<ObjectPose>();
            foreach (var go in gameObjects)
            {
                RecordGlobalDataFor(go, meta);

                var entityID = go.GetInstanceID();

                var colls = go.GetComponentsInChildren<Collider>();
                foreach (var coll in colls)
                {
                    if (!coll.enabled)
                    {
                        continue;
                    }

                    var transform = coll.gameObject.transform;
                    var id = coll.GetInstanceID();
                    transforms.Add(ObjectPose.From(id, transform.localToWorldMatrix));
                }
            }

            return transforms.ToArray();
        }

        /// <summary>
        /// Stops the loop and forgets all stored IDs, so a later run would send every shape again.
        /// </summary>
        public override void Destroy()
        {
            _running = false;
            _recordedColliders.Clear();
            _seenColliders.Clear();
            _previousTransforms.Clear();
            _previousEnabled.Clear();
            _recordedEntities.Clear();
        }
    }
}

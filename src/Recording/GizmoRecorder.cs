/*
 * Once per frame, after rendering, this finds every enabled collider in the scene and writes a 3D
 * gizmo for each one not seen before. Each gizmo gets a random color and the collider's current
 * local-to-world matrix. A dictionary keyed by instance ID remembers which colliders were
 * recorded, so later movement is not re-sent.
 */
using System.Collections;
using System.Collections.Generic;
using Tobii.Ocumen.IO;
using Tobii.XR.Common;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    public class GizmoRecorder : IRecorder
    {
        #region

        /// <summary>
        /// Entries are never removed, so a collider that is disabled and later re-enabled is not
        /// written again.
        /// </summary>
        private readonly Dictionary<int, Gizmo3D> _recordedGizmos = new Dictionary<int, Gizmo3D>();
        private WorldWriter _recorder;
        private readonly List<Gizmo3D> _newGizmos = new List<Gizmo3D>();
        private ulong _userId;

        #endregion



        public IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider)
        {
            _userId = userId;
            _recorder = recorder;
            while (true)
            {
                yield return new WaitForEndOfFrame();
                // One timestamp is taken per frame, so every gizmo in this batch shares it.
                var now = new UserAtTime { time = timestampProvider.GetTimestamp(), user_id = userId };
                // The buffer is reused and cleared each frame, so only this frame's new gizmos are
                // sent.
                _newGizmos.Clear();
                foreach (var collider in Object.FindObjectsOfType<Collider>())
                {
                    if (collider.enabled)
                    {
                        var id = collider.GetInstanceID();
                        if (!_recordedGizmos.ContainsKey(id))
                        {
                            var gizmo = new Gizmo3D
                            {
                                gizmo_id = (ulong)id,
                                color = new ColorRGB { r = (byte)(Random.value * 255), g = (byte)(Random.value * 255), b = (byte)(Random.value * 255) },
                                frame_transform = { local_to_world_matrix = Matrix4f32.From(collider.transform.localToWorldMatrix) }
                            };
                            _newGizmos.Add(gizmo);
                            _recordedGizmos.Add(id, gizmo);
                        }
                    }
                }
                // This is called every frame, even when no collider is new; in that case it passes
                // an empty array.
                _recorder.Gizmos3d(now, _newGizmos.ToArray());
            }
            // ReSharper disable once IteratorNeverReturns
        }

        public void Destroy()
        {
        }
    }
}

/*
 * Pairs an object id with its local-to-world matrix, converted from Unity's Matrix4x4 through
 * Matrix4f32.From, as a serializable pose record.
 */
using System;
using Unity.Collections;
using UnityEngine;
using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct ObjectPose
    {
        public ulong object_id;
        public EntityFrameTransform frame_transform;

        /// <summary>
        /// The argument order differs from ColliderPose.From: the id comes first, then the matrix.
        /// </summary>
        public static ObjectPose From(int instanceId, Matrix4x4 localToWorld)
        {
            return new ObjectPose
            {
                object_id = (ulong) instanceId,
                frame_transform = new EntityFrameTransform
                {
                    local_to_world_matrix = Matrix4f32.From(localToWorld)
                }
            };
        }
    }
}

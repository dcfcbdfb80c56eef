/*
 * Packs a collider id and its local-to-world matrix into a serializable record, converting the
 * Unity Matrix4x4 through Matrix4f32.From.
 */
using System;
using Unity.Collections;
using UnityEngine;
using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct ColliderPose
    {
        public ulong collider_id;
        public EntityFrameTransform frame_transform;

        public static ColliderPose From(Matrix4x4 matrix, int colliderId)
        {
            // The int id is cast to ulong, so a negative id such as -1 wraps to ulong.MaxValue;
            // only local_to_world_matrix is set on the transform.
            return new ColliderPose
            {
                collider_id = (ulong) colliderId,
                frame_transform = new EntityFrameTransform
                {
                    local_to_world_matrix = Matrix4f32.From(matrix)
                }
            };
        }
    }
}

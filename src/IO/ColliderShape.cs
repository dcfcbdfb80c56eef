/*
 * Builds a serializable record tying a collider id to its owning object id, collider type and
 * Shape value, with From widening both int ids to ulong.
 */
using System;
using UnityEngine;
using Unity.Collections;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct ColliderShape
    {
        public ulong collider_id;
        public ulong object_id;
        public ColliderType collider_type;
        public Shape shape;

        public static ColliderShape From(Shape shape, int colliderId, int entityId, ColliderType colliderType)
        {
            // Negative ids wrap on the cast, e.g. -2 becomes ulong.MaxValue - 1.
            return new ColliderShape
            {
                collider_id = (ulong) colliderId,
                object_id = (ulong) entityId,
                collider_type = colliderType,
                shape = shape
            };
        }
    }
}

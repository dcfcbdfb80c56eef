/*
 * Records whether an instance, identified by its int id widened to ulong, is enabled; From only
 * copies the two values in.
 */
using System;
using Unity.Collections;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct InstanceLifetime
    {
        public ulong instance_id;
        public bool enabled;

        public static InstanceLifetime From(int instanceID, bool enabled)
        {
            return new InstanceLifetime
            {
                instance_id = (ulong) instanceID,
                enabled = enabled
            };
        }
    }
}

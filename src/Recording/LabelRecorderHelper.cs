/*
 * Writes a text label for one entity, identified by an instance ID, through the given WorldWriter
 * under the given key.
 */
using Tobii.Ocumen.IO;

namespace Tobii.Ocumen.Recording
{
    public static class LabelRecorderHelper
    {
        public static void RecordLabelFor(WorldWriter recorder, UserAtTime key, ulong instanceID, string label)
        {
            recorder.EntityLabel(key, new EntityLabelID()
            {
                entity = instanceID
            }, label);
        }
    }
}

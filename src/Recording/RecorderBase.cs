/*
 * Base MonoBehaviour for recorders: RecordingManager starts Run as a coroutine and calls Destroy,
 * a no-op here, when stopping.
 */
using System.Collections;
using Tobii.Ocumen.IO;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    public abstract class RecorderBase : MonoBehaviour, IRecorder
    {
        public abstract IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider);

        protected void OnEnable()
        {
        }

        public virtual void Destroy() { }
    }
}

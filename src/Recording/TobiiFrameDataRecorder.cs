/*
 * Writes Unity's frame counter once per frame, with the provider's timestamp and the user ID,
 * until Destroy clears the running flag.
 */
using System.Collections;
using Tobii.Ocumen.IO;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TobiiRecordingManager))]
    public class TobiiFrameDataRecorder : RecorderBase
    {
        private bool _running;
        public override IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider)
        {
            _running = true;
            while (_running)
            {
                yield return null;

                // Read after the yield, so the first value written comes from the frame after Run
                // starts.
                uint fc = (uint)Time.frameCount;
                UserAtTime meta = new() { time = timestampProvider.GetTimestamp(), user_id = userId };

                recorder.FrameNumber(meta, ref fc);
            }
        }

        public override void Destroy()
        {
            _running = false;
        }
    }
}

/*
 * A Unity component that records eye camera images. Its Run coroutine starts the shared eye image
 * stream, then once per frame asks the streamer for a frame newer than the last one written. When
 * there is one, it writes each eye's image on its own track. Destroy ends the loop and stops the
 * stream.
 */
using System.Collections;
using System.Collections.Generic;
using Tobii.Ocumen.Common;
using Tobii.Ocumen.EyeImages;
using Tobii.Ocumen.IO;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TobiiRecordingManager))]
    public class TobiiEyeImageRecorder : RecorderBase
    {
        private const int EyeImageTrackId = (int) ImageTrack.EyeImagesStart;

        [SerializeField]
        private EyeImageStreamType imageStream = EyeImageStreamType.EyeImage;

        private List<byte[]> _eyeImageBuffers = new List<byte[]>();
        private EyeImageStreamer _imageStreamer;
        private long _previousTimestamp;

        private bool _running;

        private void Awake()
        {
            _imageStreamer = EyeImageStreamer.Instance();
        }

        public override IEnumerator Run(IO.WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider)
        {
            yield return null;

            // Resetting to zero lets the first frame with a positive timestamp pass CopyIfNewer's
            // newer-than check, even when an earlier run left a later value.
            _previousTimestamp = 0;
            _imageStreamer.Start(imageStream);

            var descriptor = new ImageDescriptor { format = ImageFormat.RawMonochromeU8 };
            var dimension = new FrameDimension();
            var userAtTime = new UserAtTime { user_id = userId };
            _running = true;
            while (_running)
            {
                int width, height;
                long timestamp;
                if (_imageStreamer.CopyIfNewer(ref _eyeImageBuffers, out width, out height, out timestamp,
                    _previousTimestamp))
                {
                    _previousTimestamp = timestamp;
                    dimension.width = (uint) width;
                    dimension.height = (uint) height;
                    descriptor.dimensions = dimension;
                    // CopyIfNewer sizes every eye array to the first buffer's width × height, so
                    // one length serves each eye.
                    descriptor.image_data_length = (uint) _eyeImageBuffers[0].Length;
                    userAtTime.time = timestamp;
                    for (var i = 0; i < _eyeImageBuffers.Count; i++)
                    {
                        // Eyes go to consecutive tracks starting at EyeImagesStart; with two eye
                        // buffers, index 0 uses that track and index 1 the next.
                        descriptor.track = (byte) (EyeImageTrackId + i);
                        recorder.Image(userAtTime, ref descriptor, _eyeImageBuffers[i]);
                    }
                }

                yield return new WaitForEndOfFrame();
            }
        }

        public override void Destroy()
        {
            // Clearing the flag ends the coroutine loop once its current end-of-frame wait
            // returns.
            _running = false;
            _imageStreamer.Stop();
        }
    }
}

/*
 * Records advanced eye-tracking samples into a WorldWriter once per frame. Each pass takes the
 * queued samples newer than the last saved device timestamp and writes binocular gaze, absolute
 * pupil size, the device timestamp and combined gaze for each one. Convergence distance and
 * position guide are written only when the capabilities report them. Entrance-pupil data is then
 * fetched from the same cutoff. The one field holding the last saved timestamp is the shared
 * cursor that stops a sample from being written on two frames.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tobii.Ocumen.IO;
using Tobii.XR;
using Tobii.XR.Common;
using UnityEngine;
using PositionGuide = Tobii.Ocumen.IO.PositionGuide;

namespace Tobii.Ocumen.Recording
{

    [DisallowMultipleComponent]
    [RequireComponent(typeof(TobiiRecordingManager))]
    public class TobiiAdvancedEyeTrackingRecorder : RecorderBase
    {
        /// <summary>
        /// Device timestamp of the newest sample written so far. It starts at 0, so the first pass
        /// skips only leading samples whose timestamp is 0 or below.
        /// </summary>
        private long _lastSavedAdvancedEyeTrackingTimestamp = 0;
        /// <summary>
        /// Reused buffer that TryFillEntrancePupilData fills; it is cleared after its contents are
        /// written.
        /// </summary>
        private readonly List<Tobii.XR.EntrancePupilData> _entrancePupilData = new List<Tobii.XR.EntrancePupilData>();

        public override IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider)
        {
            // Capabilities are read once when the coroutine starts, so for the whole run they
            // decide which optional streams are written.
            var caps = TobiiXR.Advanced.GetCapabilities();

            while (true)
            {
                // Yields first, so each pass runs once per frame.
                yield return null;
                // This local copy advances with every written sample while the field stays fixed,
                // so the entrance-pupil query below still uses the cursor from the previous frame.
                var lastTimestamp = _lastSavedAdvancedEyeTrackingTimestamp;

                // Assumes the queue is ordered by device timestamp: SkipWhile drops only the
                // leading run at or below the cursor. For example, with cursor 200 and queued
                // timestamps 100, 200, 300, only 300 is written.
                var dataToSave = TobiiXR.Advanced.QueuedData.SkipWhile(x => x.DeviceTimestamp <= _lastSavedAdvancedEyeTrackingTimestamp);

                foreach (var data in dataToSave)
                {
                    lastTimestamp = data.DeviceTimestamp;

                    // All records for one sample share this meta. It is keyed by the sample's
                    // system timestamp, not by the provider passed to Run.
                    UserAtTime meta = new() { time = data.SystemTimestamp, user_id = userId };

                    var bgaze = new BinocularGaze()
                    {
                        left = Rayf32.From(data.Left.GazeRay), right = Rayf32.From(data.Right.GazeRay)
                    };
                    recorder.GazeBinocular(meta, ref bgaze);

                    // An invalid diameter is stored as NaN, so each sample still gets one record
                    // while the missing eye stays marked.
                    var pupilSize = new PupilSizeAbsolute()
                    {
                        left_mm = data.Left.PupilDiameterValid ? data.Left.PupilDiameter : float.NaN,
                        right_mm = data.Right.PupilDiameterValid ? data.Right.PupilDiameter : float.NaN,
                    };
                    recorder.GazePupilSizeAbsolute(meta, ref pupilSize);
                    
                    if(caps.ConvergenceDistance)
                    {
                        var convergenceDistance = new ConvergenceDistance()
                        {
                            distance_m = data.ConvergenceDistanceIsValid ? data.ConvergenceDistance : float.NaN
                        };
                        recorder.GazeConvergenceDistance(meta, ref convergenceDistance);
                    }

                    var et_timestamp = new EyeTrackerDeviceTimestamp()
                    {
                        time_stamp = (ulong)data.DeviceTimestamp,
                    };
                    // The raw device clock value is written alongside the system-time meta for
                    // each sample.
                    recorder.GazeEyeTrackerDeviceTime(meta, ref et_timestamp);
                    
                    if(caps.PositionGuide)
                    {
                        var positionGuide = new Ocumen.IO.PositionGuide()
                        {
                            left = data.Left.PositionGuideValid ? Point2f32.From(data.Left.PositionGuide) : Point2f32.Invalid,
                            right = data.Right.PositionGuideValid ? Point2f32.From(data.Right.PositionGuide) : Point2f32.Invalid,
                        };
                        recorder.GazePositionGuide(meta, ref positionGuide);
                    }
                    
                    var cg = new CombinedGaze()
                    {
                        gaze = Rayf32.From(data.GazeRay),
                    };
                    recorder.GazeCombined(meta, ref cg);
                }

                // Uses the field rather than lastTimestamp, so entrance-pupil data is fetched from
                // the same cutoff as the gaze samples above.
                if (caps.EntrancePupil && TobiiXR.Advanced.TryFillEntrancePupilData(_entrancePupilData, _lastSavedAdvancedEyeTrackingTimestamp))
                {
                    foreach (var epd in _entrancePupilData)
                    {
                        // Entrance-pupil timestamps also move the cursor; whichever loop writes
                        // last sets the value that is committed.
                        lastTimestamp = epd.DeviceTimestamp;
                        
                        UserAtTime meta = new() { time = epd.SystemTimestamp, user_id = userId };
                        var saveEpd = new Ocumen.IO.EntrancePupilData()
                        {
                            left = Vector3f32.From(epd.Left),
                            right = Vector3f32.From(epd.Right),
                        };
                        recorder.GazeEntrancePupil(meta, ref saveEpd);
                    }
                    _entrancePupilData.Clear();
                }

                // The cursor is committed only after both loops have run, so the next frame starts
                // after the newest written sample.
                _lastSavedAdvancedEyeTrackingTimestamp = lastTimestamp;
            }
        }
    }
}

// Stand-in for the eye-tracker SDK's Tobii.XR namespace: the provider, the advanced eye-tracking data
// that a host or test queues, the system clock, the time sync job and the camera/coordinate helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Tobii.XR
{
    /// <summary>Whatever supplies eye tracking to the SDK.</summary>
    public interface IEyeTrackingProvider
    {
    }

    /// <summary>The device handle of the eye tracker the provider talks to.</summary>
    public class DeviceHandle
    {
        public IntPtr Device { get; set; }
    }

    /// <summary>Provider backed by a device of the native stand-in (see DeviceStandIn).</summary>
    public class TobiiProvider : IEyeTrackingProvider
    {
        public TobiiProvider(IntPtr device)
        {
            InternalHandle = new DeviceHandle { Device = device };
        }

        public DeviceHandle InternalHandle { get; }

        /// <summary>Set by a host or test, as the device would report it.</summary>
        public PositionGuideData PositionGuideData { get; set; }
    }

    public struct PositionGuideData
    {
        public Vector2 Left;
        public bool LeftIsValid;
        public Vector2 Right;
        public bool RightIsValid;
    }

    public struct TobiiXR_GazeRay
    {
        public Vector3 Origin;
        public Vector3 Direction;
        public bool IsValid;
    }

    public struct TobiiXR_AdvancedPerEyeData
    {
        public TobiiXR_GazeRay GazeRay;
        public float PupilDiameter;
        public bool PupilDiameterValid;
        public Vector2 PositionGuide;
        public bool PositionGuideValid;
    }

    /// <summary>One sample of the tracker, stamped with its device and system times (microseconds).</summary>
    public struct TobiiXR_AdvancedEyeTrackingData
    {
        public long DeviceTimestamp;
        public long SystemTimestamp;
        public TobiiXR_GazeRay GazeRay;
        public float ConvergenceDistance;
        public bool ConvergenceDistanceIsValid;
        public TobiiXR_AdvancedPerEyeData Left;
        public TobiiXR_AdvancedPerEyeData Right;
    }

    public struct EntrancePupilData
    {
        public long DeviceTimestamp;
        public long SystemTimestamp;
        public Vector3 Left;
        public Vector3 Right;
    }

    public struct AdvancedCapabilities
    {
        public bool ConvergenceDistance;
        public bool PositionGuide;
        public bool EntrancePupil;
    }

    /// <summary>A running time sync between the system clock and the tracker.</summary>
    public class TimesyncJob
    {
        internal Task<long> Task;
        public bool IsCompleted => Task.IsCompleted;
    }

    public static class TobiiXR
    {
        public static class Internal
        {
            public static IEyeTrackingProvider Provider { get; set; }
        }

        public static class Advanced
        {
            /// <summary>Samples the tracker holds, oldest first; a host or test fills it.</summary>
            public static readonly List<TobiiXR_AdvancedEyeTrackingData> QueuedData = new List<TobiiXR_AdvancedEyeTrackingData>();

            /// <summary>Entrance pupil samples the tracker holds, oldest first; a host or test fills it.</summary>
            public static readonly List<EntrancePupilData> EntrancePupilSamples = new List<EntrancePupilData>();

            public static AdvancedCapabilities Capabilities { get; set; }

            /// <summary>Number of time syncs finished, and the last round trip measured (microseconds).</summary>
            public static int CompletedTimesyncs { get; private set; }
            public static long LastTimesyncRoundTrip { get; private set; }

            private static TimesyncJob _timesyncJob;

            public static AdvancedCapabilities GetCapabilities() => Capabilities;

            /// <summary>A monotonic system clock in microseconds.</summary>
            public static long GetSystemTimestamp()
            {
                return (long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency));
            }

            /// <summary>Adds the entrance pupil samples newer than the given device time; true if any.</summary>
            public static bool TryFillEntrancePupilData(List<EntrancePupilData> data, long lastDeviceTimestamp)
            {
                var newer = EntrancePupilSamples.Where(x => x.DeviceTimestamp > lastDeviceTimestamp).ToList();
                data.AddRange(newer);
                return newer.Count > 0;
            }

            /// <summary>Measures on a worker thread how long a clock read round trip takes.</summary>
            public static TimesyncJob StartTimesyncJob()
            {
                _timesyncJob = new TimesyncJob
                {
                    Task = System.Threading.Tasks.Task.Run(() =>
                    {
                        var before = GetSystemTimestamp();
                        return GetSystemTimestamp() - before;
                    })
                };
                return _timesyncJob;
            }

            public static void FinishTimesyncJob()
            {
                if (_timesyncJob == null)
                {
                    return;
                }
                LastTimesyncRoundTrip = _timesyncJob.Task.Result;
                _timesyncJob = null;
                CompletedTimesyncs++;
            }

            /// <summary>Empties what a host or test set, for the next run.</summary>
            public static void Reset()
            {
                QueuedData.Clear();
                EntrancePupilSamples.Clear();
                Capabilities = default;
                CompletedTimesyncs = 0;
                _timesyncJob = null;
            }
        }
    }

    public static class CameraHelper
    {
        public static Camera GetMainCamera() => Camera.main;

        public static Transform GetCameraTransform()
        {
            var camera = Camera.main;
            return camera == null ? null : camera.transform;
        }
    }

    public static class CoordinatesHelper
    {
        /// <summary>Offset from the head to the centre eye in engine metres, set by a host or test.</summary>
        public static Vector3 HeadToCenterEyeTranslation { get; set; }

        public static Vector3 GetHeadToCenterEyeTranslation() => HeadToCenterEyeTranslation;
    }

    public static class StreamEngineDataMapper
    {
        /// <summary>Device millimetres (x mirrored) to engine metres, then shifted by the offset.</summary>
        public static Vector3 GetUnityPositionFrom(Tobii.StreamEngine.tobii_vector3_t point, Vector3 headToCenterEye)
        {
            return new Vector3(-point.x, point.y, point.z) * 0.001f + headToCenterEye;
        }
    }
}

// Stand-in for the eye-tracker SDK's Tobii.StreamEngine namespace: error codes, the calibration calls
// ConfigurationManager makes (a plain device kept per device handle), and the host's access to the
// native device stand-in (stubs/native/tobii_stream_engine.c).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Tobii.StreamEngine
{
    public enum tobii_error_t
    {
        TOBII_ERROR_NO_ERROR = 0,
        TOBII_ERROR_INVALID_PARAMETER = 1,
        TOBII_ERROR_NOT_SUPPORTED = 2,
        TOBII_ERROR_ALREADY_SUBSCRIBED = 3,
        TOBII_ERROR_NOT_SUBSCRIBED = 4,
        TOBII_ERROR_OPERATION_FAILED = 5,
        TOBII_ERROR_CALIBRATION_BUSY = 6,
        TOBII_ERROR_CALIBRATION_NOT_STARTED = 7,
    }

    public enum tobii_enabled_eye_t
    {
        TOBII_ENABLED_EYE_LEFT,
        TOBII_ENABLED_EYE_RIGHT,
        TOBII_ENABLED_EYE_BOTH,
    }

    public enum tobii_calibration_stimulus_point_status_t
    {
        TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_AND_USED,
        TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_BUT_NOT_USED,
    }

    public struct tobii_vector3_t
    {
        public float x, y, z;
    }

    public struct tobii_calibration_stimulus_point_data_t
    {
        public tobii_vector3_t point_xyz;
        public tobii_calibration_stimulus_point_status_t left_status;
        public float left_bias;
        public float left_precision;
        public tobii_calibration_stimulus_point_status_t right_status;
        public float right_bias;
        public float right_precision;
    }

    public struct tobii_calibration_stimulus_points_t
    {
        public int stimulus_point_count;
        public tobii_calibration_stimulus_point_data_t[] stimulus_points;
    }

    /// <summary>
    /// The calibration of a plain device: one calibration at a time per device, points collected in
    /// device millimetres, applied by compute_and_apply and reported back by stimulus_points_get.
    /// </summary>
    public static class Interop
    {
        private class Calibration
        {
            public bool Running;
            public readonly List<tobii_vector3_t> Collected = new List<tobii_vector3_t>();
            public tobii_calibration_stimulus_point_data_t[] Applied = new tobii_calibration_stimulus_point_data_t[0];
        }

        /// <summary>
        /// In this stub, calibration state lives in a managed dictionary keyed by device handle,
        /// whereas the SDK's calibration calls go to its native library.
        /// </summary>
        private static readonly Dictionary<IntPtr, Calibration> Calibrations = new Dictionary<IntPtr, Calibration>();

        private static tobii_error_t WithCalibration(IntPtr device, bool mustRun, Func<Calibration, tobii_error_t> call)
        {
            if (device == IntPtr.Zero)
            {
                return tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
            }
            lock (Calibrations)
            {
                if (!Calibrations.TryGetValue(device, out var calibration))
                {
                    Calibrations[device] = calibration = new Calibration();
                }
                if (mustRun && !calibration.Running)
                {
                    return tobii_error_t.TOBII_ERROR_CALIBRATION_NOT_STARTED;
                }
                return call(calibration);
            }
        }

        /// <summary>
        /// This stub ignores enabledEye, while the SDK's start call limits the calibration to the
        /// eye it is given.
        /// </summary>
        public static tobii_error_t tobii_calibration_start(IntPtr device, tobii_enabled_eye_t enabledEye)
        {
            return WithCalibration(device, false, c =>
            {
                if (c.Running)
                {
                    return tobii_error_t.TOBII_ERROR_CALIBRATION_BUSY;
                }
                c.Running = true;
                c.Collected.Clear();
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            });
        }

        public static tobii_error_t tobii_calibration_clear(IntPtr device)
        {
            return WithCalibration(device, true, c =>
            {
                c.Collected.Clear();
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            });
        }

        public static tobii_error_t tobii_calibration_collect_data_3d(IntPtr device, float x, float y, float z)
        {
            return WithCalibration(device, true, c =>
            {
                c.Collected.Add(new tobii_vector3_t { x = x, y = y, z = z });
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            });
        }

        public static tobii_error_t tobii_calibration_compute_and_apply(IntPtr device)
        {
            return WithCalibration(device, true, c =>
            {
                if (c.Collected.Count == 0)
                {
                    return tobii_error_t.TOBII_ERROR_OPERATION_FAILED;
                }
                // In this stub, every collected point comes back valid and used for both eyes,
                // with zero bias and precision, whatever the gaze. The SDK computes these from
                // measured gaze and can report points as not used.
                c.Applied = c.Collected.ConvertAll(p => new tobii_calibration_stimulus_point_data_t
                {
                    point_xyz = p,
                    left_status = tobii_calibration_stimulus_point_status_t.TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_AND_USED,
                    right_status = tobii_calibration_stimulus_point_status_t.TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_AND_USED,
                }).ToArray();
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            });
        }

        public static tobii_error_t tobii_calibration_stop(IntPtr device)
        {
            return WithCalibration(device, true, c =>
            {
                c.Running = false;
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            });
        }

        public static tobii_error_t tobii_calibration_stimulus_points_get(IntPtr device, out tobii_calibration_stimulus_points_t points)
        {
            tobii_calibration_stimulus_points_t result = default;
            var error = WithCalibration(device, false, c =>
            {
                result.stimulus_points = (tobii_calibration_stimulus_point_data_t[])c.Applied.Clone();
                result.stimulus_point_count = c.Applied.Length;
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            });
            points = result;
            return error;
        }

        public static string tobii_error_message(tobii_error_t error)
        {
            switch (error)
            {
                case tobii_error_t.TOBII_ERROR_NO_ERROR: return "No error.";
                case tobii_error_t.TOBII_ERROR_INVALID_PARAMETER: return "An invalid parameter was passed (no device?).";
                case tobii_error_t.TOBII_ERROR_NOT_SUPPORTED: return "The device does not support this.";
                case tobii_error_t.TOBII_ERROR_ALREADY_SUBSCRIBED: return "Already subscribed to this stream.";
                case tobii_error_t.TOBII_ERROR_NOT_SUBSCRIBED: return "Not subscribed to this stream.";
                case tobii_error_t.TOBII_ERROR_OPERATION_FAILED: return "The operation failed.";
                case tobii_error_t.TOBII_ERROR_CALIBRATION_BUSY: return "Another calibration is running.";
                case tobii_error_t.TOBII_ERROR_CALIBRATION_NOT_STARTED: return "No calibration was started.";
                default: return "Unknown error " + (int)error + ".";
            }
        }
    }
}

namespace Tobii.XR
{
    using Tobii.StreamEngine;

    /// <summary>
    /// Host side of the native eye-tracker stand-in: makes devices, says which image streams they
    /// support and hands in frames, which reach whoever subscribed to that stream.
    /// </summary>
    public static class DeviceStandIn
    {
        private const string Lib = "tobii_stream_engine";

        [DllImport(Lib, EntryPoint = "tobii_standin_device_create", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Create();

        [DllImport(Lib, EntryPoint = "tobii_standin_device_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Destroy(IntPtr device);

        [DllImport(Lib, EntryPoint = "tobii_standin_set_stream_supported", CallingConvention = CallingConvention.Cdecl)]
        public static extern tobii_error_t SetStreamSupported(IntPtr device, int stream, bool supported);

        [DllImport(Lib, EntryPoint = "tobii_standin_hand_in_frame", CallingConvention = CallingConvention.Cdecl)]
        private static extern tobii_error_t HandInFrame(IntPtr device, int stream, IntPtr frame);

        /// <summary>Marshals the frame struct to native memory and hands it to the device.</summary>
        public static tobii_error_t HandInFrame(IntPtr device, int stream, object frame)
        {
            var memory = Marshal.AllocHGlobal(Marshal.SizeOf(frame));
            try
            {
                Marshal.StructureToPtr(frame, memory, false);
                return HandInFrame(device, stream, memory);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }
    }
}

using System.Collections.Generic;
using System.Threading;

using UnityEngine;

using Tobii.Ocumen.Common;
using Tobii.StreamEngine;

using TobiiProvider = Tobii.XR.TobiiProvider;
using CameraHelper = Tobii.XR.CameraHelper;
using CoordinatesHelper = Tobii.XR.CoordinatesHelper;
using StreamEngineDataMapper = Tobii.XR.StreamEngineDataMapper;
using TobiiXR = Tobii.XR.TobiiXR;
using PositionGuideData = Tobii.XR.PositionGuideData;

namespace Tobii.Ocumen.Configuration
{
    /// <summary>
    /// Moves NotStarted, Starting, AwaitingStimulus, then Collecting and back to AwaitingStimulus,
    /// and ends in Computing→Succeeded, Aborting→Aborted, or Failed.
    /// </summary>
    public enum CalibrationState
    {
        NotStarted,
        Starting,
        AwaitingStimulus,
        Collecting,
        Computing,
        Aborting,
        Aborted,
        Failed,
        Succeeded
    }

    public enum CalibrationOutcome
    {
        NotStarted,
        FailedToComputeModel,
        Succeeded
    }

    public class ConfigurationManager
    {
        /// <summary>
        /// Written by both the worker thread and the caller's thread; the worker's return from
        /// Collecting and the caller's Abort and Compute take a lock, so neither overwrites the other.
        /// </summary>
        public CalibrationState State { get; private set; }
        /// <summary>
        /// Set only when a compute step runs; Succeeded as a State does not mean the model was
        /// applied.
        /// </summary>
        public CalibrationOutcome Outcome { get; private set; }

        public PositionGuideData PositionGuideData
        {
            get
            {
                // The provider is cached after the first successful cast.
                if (_tobiiProvider != null)
                {
                    return _tobiiProvider.PositionGuideData;
                }

                // With any provider other than TobiiProvider, the getter returns an empty default
                // every time.
                _tobiiProvider = TobiiXR.Internal.Provider as TobiiProvider;

                if (_tobiiProvider == null)
                {
                    Debug.LogError("Can only get position guide data using Tobii Provider");
                    return new PositionGuideData();
                }

                return _tobiiProvider.PositionGuideData;
            }
        }

        /// <summary>
        /// Starts a new thread on every call; call ResetState first and wait for the previous run
        /// to finish.
        /// </summary>
        public void Start()
        {
            _calibrationThread = new Thread(BackgroundThread);
            _calibrationThread.Start();
        }

        private void BackgroundThread()
        {
            State = CalibrationState.Starting;

            // This can be IntPtr.Zero if no provider or device is found; the start call below then
            // returns an error.
            var handle = StreamEngineHelper.GetDeviceHandle();

            Debug.Log("Starting calibration");

            var err = Interop.tobii_calibration_start(handle, tobii_enabled_eye_t.TOBII_ENABLED_EYE_BOTH);
            if (err == tobii_error_t.TOBII_ERROR_CALIBRATION_BUSY)
            {
                Debug.LogError("Another application is performing a calibration now");
                State = CalibrationState.Failed;
                return;
            }
            else if (err != tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                Debug.LogError("Error starting calibration: " + err);
                State = CalibrationState.Failed;
                return;
            }

            // Clears the stored calibration so the new points are not mixed with old data.
            err = Interop.tobii_calibration_clear(handle);
            if (err != tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                Debug.LogError("Error clearing calibration: " + err);
                Interop.tobii_calibration_stop(handle);
                State = CalibrationState.Failed;
                return;
            }

            // Collect, Compute and Abort change State and then signal; the loop leaves whenever
            // State is not Collecting.
            State = CalibrationState.AwaitingStimulus;
            do
            {
                // AutoResetEvent: one Set wakes a single wait, and a Set made before the wait is
                // kept.
                _collectWaitHandle.WaitOne();

                if (State != CalibrationState.Collecting)
                    break;

                // Converts meters to millimeters and flips x for the Stream Engine frame. Example:
                // (0.1, 0, 1) becomes (-100, 0, 1000).
                var target = _collectStimulusPosition * 1000;
                target.x = -target.x;

                err = Interop.tobii_calibration_collect_data_3d(handle, target.x, target.y, target.z);
                // A point that fails to collect is only logged, and the run goes on.
                if (err != tobii_error_t.TOBII_ERROR_NO_ERROR)
                    Debug.LogError("Failed to collect data");

                // Abort or Compute called during the collect keep their state.
                lock (_collectWaitHandle)
                {
                    if (State == CalibrationState.Collecting)
                        State = CalibrationState.AwaitingStimulus;
                }
            } while (true);

            switch (State)
            {
                case CalibrationState.Computing:
                    err = Interop.tobii_calibration_compute_and_apply(handle);
                    if (err != tobii_error_t.TOBII_ERROR_NO_ERROR)
                    {
                        Debug.LogError("Failed to compute a model");
                        Outcome = CalibrationOutcome.FailedToComputeModel;
                    }
                    else
                    {
                        Outcome = CalibrationOutcome.Succeeded;
                    }

                    err = Interop.tobii_calibration_stop(handle);
                    if (err != tobii_error_t.TOBII_ERROR_NO_ERROR)
                    {
                        Debug.LogError("Failed to stop calibration");
                    }

                    Debug.Log("Calibration completed");
                    // Set to Succeeded even if computing fails; check Outcome.
                    State = CalibrationState.Succeeded;

                    break;

                case CalibrationState.Aborting:
                    err = Interop.tobii_calibration_stop(handle);
                    if (err != tobii_error_t.TOBII_ERROR_NO_ERROR)
                    {
                        Debug.LogError("Failed to stop calibration");
                    }

                    Debug.Log("Calibration aborted");
                    State = CalibrationState.Aborted;

                    break;

                // Reached when State was changed to something other than Computing or Aborting
                // while the loop was waiting.
                default:
                    Debug.LogError("Illegal state transition: " + State);
                    break;
            }
        }

        public void Collect(Transform transform)
        {
            if (State != CalibrationState.AwaitingStimulus)
            {
                Debug.LogWarning("Not ready to collect data");
                return;
            }

            // The stimulus is turned into camera-local coordinates on the calling thread, because
            // Unity transforms must be read there.
            _collectStimulusPosition = CameraHelper.GetCameraTransform().worldToLocalMatrix
                .MultiplyPoint3x4(transform.position);
            // State must be set before Set, since the worker checks it as soon as it wakes.
            State = CalibrationState.Collecting;
            _collectWaitHandle.Set();
        }

        public void Abort()
        {
            // Can be called in any state; if no worker is waiting, the signal stays pending for
            // the next wait.
            lock (_collectWaitHandle) State = CalibrationState.Aborting;
            _collectWaitHandle.Set();
        }

        public void Compute()
        {
            lock (_collectWaitHandle) State = CalibrationState.Computing;
            _collectWaitHandle.Set();
        }

        public void ResetState()
        {
            Outcome = CalibrationOutcome.NotStarted;
            State = CalibrationState.NotStarted;
        }


        /// <summary>
        /// Returns an empty list on error; points are given in Unity headset coordinates.
        /// </summary>
        public static List<CalibrationPointData> GetCalibrationMetrics()
        {
            var retList = new List<CalibrationPointData>();

            tobii_error_t error;
            error = Interop.tobii_calibration_stimulus_points_get(StreamEngineHelper.GetDeviceHandle(), out tobii_calibration_stimulus_points_t calibrationStimulusPoints);
            if (error != tobii_error_t.TOBII_ERROR_NO_ERROR) {
                Debug.LogError("Error getting calibration stimuli: " + Interop.tobii_error_message(error));
                return retList;
            }

            for (int iPoint = 0; iPoint < calibrationStimulusPoints.stimulus_point_count; ++iPoint) {

                var point = calibrationStimulusPoints.stimulus_points[iPoint];

                // Moves the point by the head-to-center-eye offset before mapping it to Unity
                // coordinates.
                var point_position = StreamEngineDataMapper.GetUnityPositionFrom(point.point_xyz, CoordinatesHelper.GetHeadToCenterEyeTranslation());

                var left_data = new CalibrationPointDataPerEye(point.left_status, point.left_bias, point.left_precision);
                var right_data = new CalibrationPointDataPerEye(point.right_status, point.right_bias, point.right_precision);

                retList.Add(new CalibrationPointData(point_position, left_data, right_data));
            }
            return retList;
        }

        private readonly AutoResetEvent _collectWaitHandle = new AutoResetEvent(false);

        private Thread _calibrationThread;
        private Vector3 _collectStimulusPosition;

        private TobiiProvider _tobiiProvider;
    }
} /// namespace Tobii.Ocumen.Configuration


namespace Tobii.Ocumen.Configuration
{
    /// <summary>
    /// Data per eye for a calibration point.
    /// </summary>
    public readonly struct CalibrationPointDataPerEye
    {
        /// <summary>
        /// Construct a CalibrationPointDataPerEye.
        /// </summary>
        /// <param name="status"> Describes how this calibration point was used for the this eye </param>
        /// <param name="biasRad"> The bias in the calibration for that point for this eye. In radians </param>
        /// <param name="precisionRad"> The precision in the calibration for that point for this eye. In radians </param>
        public CalibrationPointDataPerEye(tobii_calibration_stimulus_point_status_t status, float biasRad, float precisionRad)
        {
            // A point is Valid whether or not it was used; Used is always a subset of Valid.
            Valid = status == tobii_calibration_stimulus_point_status_t.TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_AND_USED ||
                    status == tobii_calibration_stimulus_point_status_t.TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_BUT_NOT_USED;
            Used = status == tobii_calibration_stimulus_point_status_t.TOBII_CALIBRATION_STIMULUS_POINT_STATUS_VALID_AND_USED;
            BiasRad = biasRad;
            PrecisionRad = precisionRad;
        }

        /// <summary>
        /// Whether or not the calibration point was valid for calibrating this eye (it had a good balance of data).
        /// </summary>
        public readonly bool Valid;

        /// <summary>
        /// Whether or not the calibration point was valid and successfully used by the calibration model. Does not imply the calibration was applied.
        /// Invalid points are not used and will be considered for removal instead of the point furthest away.
        /// </summary>
        public readonly bool Used;

        /// <summary>
        /// The bias in the calibration for that point for this eye. In radians
        /// </summary>
        public readonly float BiasRad;

        /// <summary>
        /// The precision in the calibration for that point for this eye. In radians
        /// </summary>
        public readonly float PrecisionRad;
    }

    /// <summary>
    /// Calibration data for a calibration point. All values are in Unity headset coordinates.
    /// </summary>
    public readonly struct CalibrationPointData
    {
        /// <summary>
        /// Construct a CalibrationPointData.
        /// </summary>
        /// <param name="point"> The point of the calibration </param>
        /// <param name="left"> CalibrationPointData for the left eye </param>
        /// <param name="right"> CalibrationPointData for the right eye</param>
        public CalibrationPointData(Vector3 point, CalibrationPointDataPerEye left, CalibrationPointDataPerEye right)
        {
            Point = point;
            Left = left;
            Right = right;
        }

        /// <summary>
        /// The point of the calibration.
        /// </summary>
        public readonly Vector3 Point;
        /// <summary>
        /// Calibration data for the left eye.
        /// </summary>
        public readonly CalibrationPointDataPerEye Left;
        /// <summary>
        /// Calibration data for the right eye.
        /// </summary>
        public readonly CalibrationPointDataPerEye Right;
    }
} /// namespace Tobii.Ocumen.Configuration

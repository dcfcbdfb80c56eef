/*
 * Drives ConfigurationManager through calibrations whose work runs on another thread, so each test
 * keeps the same order: install a provider, call Start, poll State with Await until the worker
 * reaches the expected state, then Collect, Compute or Abort and poll again. The provider is held
 * in the shared TobiiXR.Internal.Provider, so each manager created afterwards uses whatever a test
 * last assigned there. Results are checked through the state, the Outcome, the static calibration
 * metrics and the logged messages.
 */
using System;
using System.Linq;
using System.Threading;
using Tobii.Ocumen.Configuration;
using Tobii.XR;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Calibration on the configuration manager's worker thread.</summary>
    public class CalibrationTests : EngineTest
    {
        /// <summary>
        /// Has no members of its own; it only serves as a provider that is not a TobiiProvider.
        /// </summary>
        private class OtherProvider : IEyeTrackingProvider
        {
        }

        /// <summary>
        /// Wraps a device created by DeviceStandIn in a TobiiProvider and makes it the global
        /// provider, returning it so a test can set data on it.
        /// </summary>
        private static TobiiProvider Provider()
        {
            var provider = new TobiiProvider(DeviceStandIn.Create());
            TobiiXR.Internal.Provider = provider;
            return provider;
        }

        /// <summary>
        /// Polls up to 2000 times with a sleep of at least 1 ms each, so a state that never comes
        /// fails after two seconds or more; the assert then reports the state actually reached
        /// instead of hanging.
        /// </summary>
        private static void Await(ConfigurationManager calibration, CalibrationState state)
        {
            for (var i = 0; i < 2000 && calibration.State != state; i++)
            {
                Thread.Sleep(1);
            }
            Assert.Equal(state, calibration.State);
        }

        [Fact]
        public void CollectedStimuliComeBackAsMetricsInHeadsetCoordinates()
        {
            Provider();
            var camera = AddMainCamera(new Vector3(0, 1.6f, 0));
            // Turning the root 90 degrees about Y makes world and camera axes differ, so the check
            // below passes only if world stimulus positions are turned back into the camera's
            // frame.
            camera.transform.root.rotation = Quaternion.Euler(0, 90, 0);
            CoordinatesHelper.HeadToCenterEyeTranslation = new Vector3(0, 0.05f, 0.08f);
            var calibration = new ConfigurationManager();

            calibration.Start();
            Await(calibration, CalibrationState.AwaitingStimulus);
            // Camera-local positions; with the translation above, the first should come back as
            // (-0.2, 0.15, 1.08).
            var local = new[] { new Vector3(-0.2f, 0.1f, 1), new Vector3(0.2f, 0.1f, 1), new Vector3(0, -0.2f, 1.5f) };
            foreach (var position in local)
            {
                var stimulus = new GameObject("Stimulus");
                stimulus.transform.position = camera.transform.TransformPoint(position);
                calibration.Collect(stimulus.transform);
                // Waiting for AwaitingStimulus again before the next Collect means the worker is
                // done with this point, so points are collected in the order of local.
                Await(calibration, CalibrationState.AwaitingStimulus);
            }
            calibration.Compute();
            Await(calibration, CalibrationState.Succeeded);

            Assert.Equal(CalibrationOutcome.Succeeded, calibration.Outcome);
            var metrics = ConfigurationManager.GetCalibrationMetrics();
            Assert.Equal(3, metrics.Count);
            for (var i = 0; i < 3; i++)
            {
                // Metrics keep collection order, and each point is the camera-local position
                // shifted by the head-to-center-eye translation, within 1e-4.
                Assert.True((metrics[i].Point - (local[i] + CoordinatesHelper.HeadToCenterEyeTranslation)).magnitude < 1e-4f);
                Assert.True(metrics[i].Left.Valid && metrics[i].Left.Used && metrics[i].Right.Valid && metrics[i].Right.Used);
            }
        }

        [Fact]
        public void AbortNoPointsBusyDeviceEarlyCollectAndMissingProvider()
        {
            Provider();
            AddMainCamera(Vector3.zero);
            var aborted = new ConfigurationManager();
            // Collect before Start only logs a warning; Start still works normally afterwards.
            aborted.Collect(new GameObject("Early").transform);
            Assert.True(Logged(LogType.Warning, "Not ready to collect data"));
            aborted.Start();
            Await(aborted, CalibrationState.AwaitingStimulus);

            var busy = new ConfigurationManager();
            // aborted still holds the calibration here, so this Start must fail; that is why the
            // busy check comes before aborted.Abort.
            busy.Start();
            Await(busy, CalibrationState.Failed);
            Assert.True(Logged(LogType.Error, "Another application is performing a calibration now"));

            aborted.Abort();
            Await(aborted, CalibrationState.Aborted);

            var empty = new ConfigurationManager();
            empty.Start();
            Await(empty, CalibrationState.AwaitingStimulus);
            empty.Compute();
            // With no points, Compute still ends in the Succeeded state, which only says the
            // worker finished; Outcome reports that no model could be computed.
            Await(empty, CalibrationState.Succeeded);
            Assert.Equal(CalibrationOutcome.FailedToComputeModel, empty.Outcome);

            TobiiXR.Internal.Provider = null;
            var noDevice = new ConfigurationManager();
            noDevice.Start();
            Await(noDevice, CalibrationState.Failed);
            Assert.True(Logged(LogType.Error, "Error starting calibration"));
        }

        [Fact]
        public void ComputeCalledWhileAPointIsBeingCollectedStillComputes()
        {
            Provider();
            AddMainCamera(Vector3.zero);
            var calibration = new ConfigurationManager();
            calibration.Start();
            Await(calibration, CalibrationState.AwaitingStimulus);

            // The device is slow to collect: its calibration calls wait until the test lets go.
            var device = typeof(Tobii.StreamEngine.Interop).GetField("Calibrations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Monitor.Enter(device);
            calibration.Collect(new GameObject("Stimulus").transform);
            // Gives the worker time to enter the blocked collect call, so Compute arrives while
            // the point is still being collected.
            Thread.Sleep(50);
            calibration.Compute();
            // The test thread took the lock, so it must release it; that lets the collect finish
            // and the queued Compute run.
            Monitor.Exit(device);

            Await(calibration, CalibrationState.Succeeded);
            Assert.Equal(CalibrationOutcome.Succeeded, calibration.Outcome);
            Assert.False(Logged(LogType.Error, "Illegal state transition"));
        }

        [Fact]
        public void PositionGuideDataComesFromATobiiProviderOnly()
        {
            var provider = Provider();
            provider.PositionGuideData = new PositionGuideData { Left = new Vector2(0.4f, 0.5f), LeftIsValid = true };
            Assert.Equal(provider.PositionGuideData, new ConfigurationManager().PositionGuideData);

            TobiiXR.Internal.Provider = new OtherProvider();
            Assert.Equal(default(PositionGuideData), new ConfigurationManager().PositionGuideData);
            Assert.True(Logged(LogType.Error, "Can only get position guide data using Tobii Provider"));
        }
    }
}

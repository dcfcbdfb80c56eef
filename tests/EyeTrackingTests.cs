/*
 * Checks what TobiiAdvancedEyeTrackingRecorder, TobiiHeadsetPoseRecorder and
 * TobiiFrameDataRecorder write: samples queued on TobiiXR.Advanced are recorded under their system
 * timestamp with invalid fields stored as NaN, and headset pose, views and projections are
 * recorded per rendered frame from the main camera and the XR display subsystem. Each test sets up
 * inputs, adds a recording, steps the engine, stops the recording and reads RecordedFile back
 * through OpenRecording. Sample builds advanced data whose left eye and convergence validity can
 * be switched off together.
 */
using System.Linq;
using Tobii.Ocumen.IO;
using Tobii.Ocumen.Recording;
using Tobii.XR;
using Tobii.XR.Common;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;
using Xunit;

namespace Tests
{
    /// <summary>The advanced eye-tracking and headset pose recorders.</summary>
    public class EyeTrackingTests : EngineTest
    {
        /// <summary>
        /// Left eye at x -0.03, right at 0.03; pupil 3 + x and position guide 0.5 + x give 2.97 and
        /// 0.47 on the left. allValid only affects the left eye and the convergence distance; the
        /// combined gaze and the right eye are always valid.
        /// </summary>
        private static TobiiXR_AdvancedEyeTrackingData Sample(long device, long system, bool allValid)
        {
            TobiiXR_AdvancedPerEyeData Eye(float x, bool valid) => new TobiiXR_AdvancedPerEyeData
            {
                GazeRay = new TobiiXR_GazeRay { Origin = new Vector3(x, 1.6f, 0), Direction = Vector3.forward, IsValid = valid },
                PupilDiameter = 3 + x, PupilDiameterValid = valid,
                PositionGuide = new Vector2(0.5f + x, 0.4f), PositionGuideValid = valid,
            };
            return new TobiiXR_AdvancedEyeTrackingData
            {
                DeviceTimestamp = device, SystemTimestamp = system,
                GazeRay = new TobiiXR_GazeRay { Origin = new Vector3(0, 1.6f, 0), Direction = Vector3.forward, IsValid = true },
                ConvergenceDistance = 1.5f, ConvergenceDistanceIsValid = allValid,
                Left = Eye(-0.03f, allValid), Right = Eye(0.03f, true),
            };
        }

        [Fact]
        public void EachQueuedSampleIsWrittenOnceStampedWithItsSystemTimeAndNaNWhereInvalid()
        {
            // With every capability on, convergence, position guide and entrance pupil tracks are
            // written too.
            TobiiXR.Advanced.Capabilities = new AdvancedCapabilities { ConvergenceDistance = true, PositionGuide = true, EntrancePupil = true };
            var manager = AddRecording(true, typeof(TobiiAdvancedEyeTrackingRecorder));
            TobiiXR.Advanced.QueuedData.Add(Sample(100, 5000, true));
            TobiiXR.Advanced.EntrancePupilSamples.Add(new Tobii.XR.EntrancePupilData
            {
                DeviceTimestamp = 100, SystemTimestamp = 5000, Left = new Vector3(-0.03f, 0, 0.01f), Right = new Vector3(0.03f, 0, 0.01f),
            });
            // Two steps with one queued sample still give one record per sample.
            EngineHost.Step(2);
            TobiiXR.Advanced.QueuedData.Add(Sample(200, 6000, false));
            EngineHost.Step(2);
            manager.StopRecording();

            using var recording = new OpenRecording(RecordedFile);
            var reader = recording.Reader;
            foreach (var kind in new[] { TrackedData.GazeBinocular, TrackedData.GazePupilSize, TrackedData.GazeConvergenceDistance,
                         TrackedData.GazeDeviceTime, TrackedData.GazePositionGuide, TrackedData.GazeCombined })
            {
                // One record per sample in each kind, stamped with the system timestamp rather
                // than the device one.
                Assert.Equal(new long[] { 5000, 6000 }, recording.Times(kind));
            }
            // The entrance pupil sample was queued once, so its track only has 5000.
            Assert.Equal(new long[] { 5000 }, recording.Times(TrackedData.GazeEntrancePupil));

            var valid = reader.LatestGazeBinocularFor(At(5000)).ToNullable().Value.value;
            Assert.Equal(-0.03f, valid.left.origin.x);
            Assert.Equal(1f, valid.right.direction.z);
            Assert.Equal(2.97f, reader.LatestGazePupilSizeAbsFor(At(5000)).ToNullable().Value.value.left_mm, 5);
            Assert.Equal(1.5f, reader.LatestGazeConvergenceDistanceFor(At(5000)).ToNullable().Value.value.distance_m);
            Assert.Equal(0.47f, reader.LatestGazePositionGuideFor(At(5000)).ToNullable().Value.value.left.x, 5);
            Assert.Equal(0.01f, reader.LatestGazeEntrancePupilFor(All).ToNullable().Value.value.left.z);
            Assert.Equal(1.6f, reader.LatestGazeCombinedFor(At(5000)).ToNullable().Value.value.gaze.origin.y);

            // The latest record is the 6000 sample, whose left eye and convergence were invalid.
            var invalid = reader.LatestGazeBinocularFor(All).ToNullable().Value;
            Assert.True(float.IsNaN(invalid.value.left.origin.x));
            Assert.Equal(0.03f, invalid.value.right.origin.x);
            var pupil = reader.LatestGazePupilSizeAbsFor(All).ToNullable().Value.value;
            Assert.True(float.IsNaN(pupil.left_mm));
            Assert.Equal(3.03f, pupil.right_mm, 5);
            Assert.True(float.IsNaN(reader.LatestGazeConvergenceDistanceFor(All).ToNullable().Value.value.distance_m));
            // An invalid position guide is NaN in both coordinates, even though y was 0.4.
            Assert.True(float.IsNaN(reader.LatestGazePositionGuideFor(All).ToNullable().Value.value.left.y));
            // The device timestamp has its own track: 200 for the second sample.
            Assert.Equal(200ul, reader.LatestGazeDeviceTimeFor(All).ToNullable().Value.value.time_stamp);
        }

        [Fact]
        public void CapabilitiesOffLeaveConvergencePositionGuideAndEntrancePupilOut()
        {
            // Capabilities keep their default here.
            var manager = AddRecording(true, typeof(TobiiAdvancedEyeTrackingRecorder));
            TobiiXR.Advanced.QueuedData.Add(Sample(100, 5000, true));
            TobiiXR.Advanced.EntrancePupilSamples.Add(new Tobii.XR.EntrancePupilData { DeviceTimestamp = 100, SystemTimestamp = 5000 });
            EngineHost.Step(2);
            manager.StopRecording();

            using var recording = new OpenRecording(RecordedFile);
            // Only these four kinds appear, in this order.
            Assert.Equal(new[] { TrackedData.GazeDeviceTime, TrackedData.GazeCombined, TrackedData.GazeBinocular, TrackedData.GazePupilSize },
                recording.Reader.TrackedData(1).ToArray());
        }

        [Fact]
        public void HeadsetPoseAndViewsEachRenderedFrameAndProjectionsOnlyWhenTheyChange()
        {
            var camera = AddMainCamera(new Vector3(0, 1.6f, 0));
            var display = new XRDisplaySubsystem();
            SubsystemManager.Register(display);
            // View matrices for eyes 3 cm either side and 1.6 m down; the two projections differ
            // only in field of view.
            var left = Matrix4x4.Translate(new Vector3(0.03f, -1.6f, 0));
            var right = Matrix4x4.Translate(new Vector3(-0.03f, -1.6f, 0));
            var wide = Matrix4x4.Perspective(100, 1, 0.1f, 100);
            var narrow = Matrix4x4.Perspective(90, 1, 0.1f, 100);
            // One Tex2DArray pass carrying both views.
            display.SetRenderPasses(Pass(TextureDimension.Tex2DArray, (left, wide), (right, wide)));
            var manager = AddRecording(true, typeof(TobiiHeadsetPoseRecorder), typeof(TobiiFrameDataRecorder));

            EngineHost.Step(2);
            display.Start();
            EngineHost.Step(3);
            var firstPose = camera.transform.localToWorldMatrix;
            // Moving the camera and switching to the narrow projection between steps makes later
            // poses and projections differ from the first ones.
            camera.transform.localPosition = new Vector3(0, 1.7f, 0.1f);
            display.SetRenderPasses(Pass(TextureDimension.Tex2DArray, (left, narrow), (right, narrow)));
            EngineHost.Step(2);
            // Without the MainCamera tag there is no main camera, so later frames get frame
            // numbers but no pose or views.
            camera.tag = "Untagged";
            EngineHost.Step(2);
            manager.StopRecording();

            using var recording = new OpenRecording(RecordedFile);
            var reader = recording.Reader;
            // Only frames 4 to 9 appear in the frame number track.
            Assert.Equal(new uint[] { 4, 5, 6, 7, 8, 9 }, recording.FrameNumbers(All));
            var frameTimes = recording.Times(TrackedData.FrameNumber);
            var poses = reader.LatestHeadsetCameraFor(All);
            // Poses and views cover only the first four recorded frames, the ones with a main
            // camera.
            Assert.Equal(frameTimes.Take(4), poses.times.ToArray());
            // The second pose is still from before the move, the third is the moved one.
            Assert.Equal(Matrix4f32.From(firstPose), poses.values[1].camera_to_world_matrix);
            Assert.Equal(Matrix4f32.From(camera.transform.localToWorldMatrix), poses.values[2].camera_to_world_matrix);
            var views = reader.LatestHeadsetViewsFor(All);
            Assert.Equal(4, views.values.Count);
            Assert.Equal(Matrix4f32.From(left), views.values[3].left);
            Assert.Equal(Matrix4f32.From(right), views.values[3].right);
            var projections = reader.LatestHeadsetProjectionsFor(All);
            // Projections are written only when they change: wide at the first recorded frame,
            // narrow at the third.
            Assert.Equal(new[] { frameTimes[0], frameTimes[2] }, projections.times.ToArray());
            Assert.Equal(Matrix4f32.From(wide), projections.values[0].right);
            Assert.Equal(Matrix4f32.From(narrow), projections.values[1].left);
        }

        [Fact]
        public void MultiPassViewsComeFromOnePassPerEyeAndNothingIsWrittenWhileTheDisplayIsStopped()
        {
            AddMainCamera(new Vector3(0, 1.6f, 0));
            var display = new XRDisplaySubsystem();
            SubsystemManager.Register(display);
            var projection = Matrix4x4.Perspective(100, 1, 0.1f, 100);
            var left = Matrix4x4.Translate(new Vector3(0.03f, -1.6f, 0));
            var right = Matrix4x4.Translate(new Vector3(-0.03f, -1.6f, 0));
            // Two Tex2D passes with one view each, left first.
            display.SetRenderPasses(Pass(TextureDimension.Tex2D, (left, projection)), Pass(TextureDimension.Tex2D, (right, projection)));
            display.Start();
            var manager = AddRecording(true, typeof(TobiiHeadsetPoseRecorder), typeof(TobiiFrameDataRecorder));

            EngineHost.Step(2);
            // After the display stops, frames are still numbered but no views are written.
            display.Stop();
            EngineHost.Step(2);
            manager.StopRecording();

            using var recording = new OpenRecording(RecordedFile);
            Assert.Equal(new uint[] { 1, 2, 3, 4 }, recording.FrameNumbers(All));
            var views = recording.Reader.LatestHeadsetViewsFor(All);
            // Views exist only for the two frames while the display ran, each joining the first
            // pass's view as left and the second's as right.
            Assert.Equal(recording.Times(TrackedData.FrameNumber).Take(2), views.times.ToArray());
            Assert.Equal(Matrix4f32.From(left), views.values[0].left);
            Assert.Equal(Matrix4f32.From(right), views.values[0].right);
        }
    }
}

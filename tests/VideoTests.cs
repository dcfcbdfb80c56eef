/*
 * Drives a simulated engine host through recordings and checks the video they contain. RecordVideo
 * sets the GPU vendor, starts rendering, adds a camera and starts a recording with the video and
 * frame-data recorders. The first three tests step the host a fixed number of frames, stop, and
 * then inspect the recorded file or the logs. FrameTimes maps engine frame numbers to recorded
 * times so that video timestamps can be matched to the frames that produced them. The last test
 * skips the recorder and calls the encoder bindings directly on a disposed context.
 */
using System.Collections.Generic;
using System.Linq;
using Tobii.Ocumen.IO;
using Tobii.Ocumen.Recording;
using Tobii.XR.Common;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The video recorder, VideoEncoder and the encoder bindings over the GPU encoder.</summary>
    public class VideoTests : EngineTest
    {
        private static TobiiRecordingManager RecordVideo(int vendor)
        {
            // The vendor ID decides which encoder, if any, the video recorder gets; 4318 is the
            // value the first test's name ties to Nvidia.
            SystemInfo.graphicsDeviceVendorID = vendor;
            StartRendering();
            AddMainCamera(new Vector3(0, 1.6f, 0));
            return AddRecording(true, typeof(TobiiVideoRecorder), typeof(TobiiFrameDataRecorder));
        }

        private static Dictionary<uint, long> FrameTimes(OpenRecording recording)
        {
            var frames = recording.Reader.LatestFrameNumbersFor(All);
            // Pairs each frame number with its time by position; ToDictionary throws if a frame
            // number repeats, and the result is keyed by engine frame number.
            return frames.values.ToArray().Zip(frames.times.ToArray()).ToDictionary(p => p.First, p => p.Second);
        }

        [Fact]
        public void OnNvidiaEachRenderedFrameAfterTheFirstIsWrittenAfterTheInitPacket()
        {
            var manager = RecordVideo(4318);
            EngineHost.Step(23);
            manager.StopRecording();

            using var recording = new OpenRecording(RecordedFile);
            var times = FrameTimes(recording);
            // The init packet sits under frame 1 and carries the fixed VideoEncoder.InitTimestamp,
            // which must also be the first engine frame's recorded time.
            var init = recording.Reader.VideoFrameInitPacket(1, VideoTrack.RenderedGame).ToNullable().Value.meta;
            Assert.Equal(FrameType.Init, init.common_meta.frame_type);
            Assert.Equal(VideoEncoder.InitTimestamp, init.common_meta.rendered_time);
            Assert.Equal(times[1], init.common_meta.rendered_time);

            var frames = recording.Reader.VideoFrames(new UserAtTime { user_id = 1, time = long.MaxValue }, VideoTrack.RenderedGame)
                .Copied.Select(f => f.meta).ToArray();
            // With 23 stepped frames, the video frame ids run from 1 to 21 with no gaps.
            Assert.Equal(Enumerable.Range(1, 21).Select(i => (uint)i), frames.Select(f => f.common_meta.frame_id));
            Assert.All(frames, f => Assert.Equal((VideoTrack.RenderedGame, 512u, 512u), (f.track, f.dimensions.width, f.dimensions.height)));
            foreach (var frame in frames.Select(f => f.common_meta))
            {
                // Key frames fall on every tenth id, namely 1, 11 and 21; every other frame
                // depends on the one before it, e.g. 12 on 11.
                var key = frame.frame_id % 10 == 1;
                Assert.Equal(key ? FrameType.KeyFrame : FrameType.DependsOnPrior, frame.frame_type);
                Assert.Equal(key ? (uint?)null : frame.frame_id - 1, frame.depends_on.ToNullable());
                // Video frame k carries the time of engine frame k+1, because engine frame 1 went
                // to the init packet; e.g. video frame 11 has times[12].
                Assert.Equal(times[frame.frame_id + 1], frame.rendered_time);
            }
            Assert.Empty(Logs.Where(l => l.Type == LogType.Error).Select(l => l.Message));
        }

        [Fact]
        public void AnotherGpuLogsAnErrorAndRecordsNoVideo()
        {
            // The device name appears verbatim in the expected error message.
            SystemInfo.graphicsDeviceName = "Other GPU";
            var manager = RecordVideo(4098);
            EngineHost.Step(5);
            manager.StopRecording();

            Assert.True(Logged(LogType.Error, "No video encoder supported for GPU: Other GPU"));
            using var recording = new OpenRecording(RecordedFile);
            // Frame data is still written for all 5 steps even though no video encoder was
            // created.
            Assert.Equal(5, recording.FrameNumbers(All).Length);
            Assert.Null(recording.Reader.VideoFrameInitPacket(1, VideoTrack.RenderedGame).ToNullable());
            Assert.Empty(recording.Reader.VideoFrames(new UserAtTime { user_id = 1, time = long.MaxValue }, VideoTrack.RenderedGame).Copied);
        }

        [Fact]
        public void StoppingUnhooksTheCameraAndDestroysTheEncoder()
        {
            var manager = RecordVideo(4318);
            EngineHost.Step(5);
            Assert.True(Logged(LogType.Log, "encoder started"));
            manager.StopRecording();
            // Stepping after StopRecording checks that later frames raise no error or exception
            // once the camera is unhooked.
            EngineHost.Step(3);

            Assert.False(Logged(LogType.Error, "") || Logged(LogType.Exception, ""));
            var encoderMessages = new System.Collections.Generic.List<string>();
            // Native encoder messages are drained through this callback rather than the engine
            // log, so the destroy message is looked for here.
            Tobii.Video.Encoder.Interop.process_log_messages(message => encoderMessages.Add(message.message));
            Assert.Contains("encoder destroyed", encoderMessages);
        }

        [Fact]
        public void PullingFramesThroughAFunctionPointerFromADestroyedEncoderThrows()
        {
            var encoder = Tobii.Video.Encoder.EncoderContext.New(new Tobii.Video.Encoder.Configuration { width = 64, height = 64, fps = 30, bit_rate = 1_000_000, iframe_interval = 10 });
            encoder.Dispose();
            Tobii.Video.Encoder.EncoderCallback callback = (frame, data) => 0;
            // The callback becomes a native function pointer; on the disposed context the binding
            // throws instead of calling it and reports NullPointerPassed.
            var error = Assert.Throws<InteropException<Error>>(() => encoder.EncodedFrames(System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(callback), System.IntPtr.Zero));
            Assert.Equal(Error.NullPointerPassed, error.Error);
        }
    }
}

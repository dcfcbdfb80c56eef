/*
 * Tests a TobiiRecordingManager through a stepped engine host: AddRecording attaches the manager
 * with the given recorder types, EngineHost.Step advances frames, and OpenRecording reads the
 * written file back. They cover starting and stopping, the warnings and errors it logs, when a
 * pause makes data readable, repeated time syncs, and the keyboard toggler.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Tobii.Ocumen.IO;
using Tobii.Ocumen.Recording;
using Tobii.XR;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    /// <summary>The recording manager's life cycle, the toggler, frame numbers.</summary>
    public class RecordingManagerTests : EngineTest
    {
        [Fact]
        public void EnablingRecordsFrameNumbersToADatedFileAndDisablingClosesIt()
        {
            // Passing true leaves the manager recording at once, as the next assertion shows;
            // tests that pass false start it themselves.
            var manager = AddRecording(true, typeof(TobiiFrameDataRecorder));
            Assert.True(manager.IsRecording);
            // The five steps are written as frame numbers 1 to 5, and the two steps after
            // deactivation add none because the file is already closed.
            EngineHost.Step(5);
            manager.gameObject.SetActive(false);
            EngineHost.Step(2);

            Assert.False(manager.IsRecording);
            // The file name is a timestamp down to milliseconds with the .ocumen extension.
            Assert.Matches(new Regex(@"^\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}-\d{3}\.ocumen$"), Path.GetFileName(RecordedFile));
            using var recording = new OpenRecording(RecordedFile);
            Assert.Equal(new ulong[] { 1 }, recording.Reader.ListUsers().ToArray());
            Assert.Equal(new uint[] { 1, 2, 3, 4, 5 }, recording.FrameNumbers(All));
            // The native library's own messages reach Debug through the manager's Update.
            Assert.True(Logged(LogType.Log, "world writer opened"));
        }

        [Fact]
        public void StartRefusesWithoutAnEnabledRecorder()
        {
            // The recorder is disabled before StartRecording runs, so no enabled recorder is left.
            var manager = AddRecording(false, typeof(TobiiFrameDataRecorder));
            manager.GetComponent<TobiiFrameDataRecorder>().enabled = false;

            // The refusal is a plain Exception, and the directory stays empty, so no file is
            // created first.
            var error = Assert.Throws<Exception>(manager.StartRecording);
            Assert.Equal("Must have a least 1 recorder", error.Message);
            Assert.True(Logged(LogType.Warning, "No recorders were added"));
            Assert.Empty(Directory.GetFiles(Dir));
        }

        [Fact]
        public void PauseFlushesSoTheDataSoFarIsReadableWhileRecording()
        {
            var manager = AddRecording(true, typeof(TobiiFrameDataRecorder));
            // Three frames are recorded, but none of them can be read from the file yet.
            EngineHost.Step(3);
            using (var before = new OpenRecording(RecordedFile))
            {
                Assert.Empty(before.FrameNumbers(All));
            }

            // Resuming (false) does not make the frames readable; only the pausing call below
            // does, and recording goes on through it.
            EngineHost.SendApplicationPause(false);
            using (var resumed = new OpenRecording(RecordedFile))
            {
                Assert.Empty(resumed.FrameNumbers(All));
            }

            EngineHost.SendApplicationPause(true);
            Assert.True(manager.IsRecording);
            using var paused = new OpenRecording(RecordedFile);
            Assert.Equal(new uint[] { 1, 2, 3 }, paused.FrameNumbers(All));
        }

        [Fact]
        public void TimeSyncRepeatsEveryTenSecondsWhileEnabled()
        {
            // With one time unit per frame, the nine steps after the first sync stay inside the
            // ten-second interval.
            EngineHost.FrameDuration = 1;
            var manager = AddRecording(false, typeof(TobiiFrameDataRecorder));
            // Time syncs complete asynchronously, so the count is polled rather than expected
            // after a fixed number of steps.
            StepUntil(() => TobiiXR.Advanced.CompletedTimesyncs == 1);

            EngineHost.Step(9);
            Assert.Equal(1, TobiiXR.Advanced.CompletedTimesyncs);
            StepUntil(() => TobiiXR.Advanced.CompletedTimesyncs == 2);

            // With the component disabled, thirty more steps leave the count at 2.
            manager.enabled = false;
            EngineHost.Step(30);
            Assert.Equal(2, TobiiXR.Advanced.CompletedTimesyncs);
        }

        /// <summary>
        /// This polls for at most 1000 steps, sleeping 1 ms each so that background work can
        /// finish, then asserts, so a timeout fails the test.
        /// </summary>
        private static void StepUntil(Func<bool> done)
        {
            for (var i = 0; i < 1000 && !done(); i++)
            {
                EngineHost.Step();
                Thread.Sleep(1);
            }
            Assert.True(done());
        }

        [Fact]
        public void NativeErrorsReachDebugAsErrorsAndStopWithoutRecordingWarns()
        {
            var manager = AddRecording(false, typeof(TobiiFrameDataRecorder));
            // The folder does not exist, so the native start throws.
            manager.recordingPath = Path.Combine(Dir, "missing", "folder");

            Assert.Throws<Tobii.XR.Common.InteropException<Tobii.XR.Common.Error>>(manager.StartRecording);
            // The native error is sent to Debug as an Error only on the next step.
            EngineHost.Step();
            Assert.True(Logged(LogType.Error, "missing/folder"));

            // Stopping after the failed start does not throw and only warns, and a second call is
            // tolerated too.
            manager.StopRecording();
            manager.StopRecording();
            Assert.True(Logged(LogType.Warning, "Tried to stop recording when no recording was started."));
        }

        [Fact]
        public void TogglerKeyStartsARecordingWhenNoneRunsAndStopsItOtherwise()
        {
            var manager = AddRecording(false, typeof(TobiiFrameDataRecorder));
            var toggler = new GameObject("Toggler").AddComponent<TobiiRecordingToggler>();
            SetField(toggler, "recordingManager", manager);
            Keyboard.current = new Keyboard();

            // The toggler starts recording during the first step, so frame 2 is the first one
            // written; the stop pressed in frame 5 comes before that frame is written, which
            // leaves 2, 3 and 4. Enter in between changes nothing.
            Keyboard.current.Press(Key.Space);
            EngineHost.Step();
            Assert.True(manager.IsRecording);
            EngineHost.Step(2);
            Keyboard.current.Press(Key.Enter);
            EngineHost.Step();
            Assert.True(manager.IsRecording);

            Keyboard.current.Press(Key.Space);
            EngineHost.Step();
            Assert.False(manager.IsRecording);
            using var recording = new OpenRecording(RecordedFile);
            Assert.Equal(new uint[] { 2, 3, 4 }, recording.FrameNumbers(All));

            // Without a keyboard the toggler does nothing.
            Keyboard.current = null;
            // With a null keyboard, the step neither starts a recording nor logs an exception.
            EngineHost.Step();
            Assert.False(manager.IsRecording || Logged(LogType.Exception, ""));
        }
    }
}

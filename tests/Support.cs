using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Tobii.Ocumen.IO;
using Tobii.Ocumen.Recording;
using Tobii.XR;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;
using Xunit;

// The engine stand-in and the SDK stand-in hold process-wide state, as the engine does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh engine and eye tracker per test, a temporary persistent data folder, and the log
    /// messages the test produced.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly string Dir;
        protected readonly List<(LogType Type, string Message)> Logs = new List<(LogType, string)>();

        protected EngineTest()
        {
            EngineHost.Reset();
            TobiiXR.Advanced.Reset();
            TobiiXR.Internal.Provider = null;
            CoordinatesHelper.HeadToCenterEyeTranslation = Vector3.zero;
            // Native messages earlier tests left behind would reach this test's Debug.
            Interop.process_log_messages(_ => { });
            Tobii.Video.Encoder.Interop.process_log_messages(_ => { });
            Dir = Directory.CreateTempSubdirectory("ocumen-test-").FullName;
            Application.persistentDataPath = Dir;
            Application.logMessageReceived += OnLog;
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            lock (Logs) Logs.Add((type, message));
        }

        public void Dispose()
        {
            EngineHost.Reset();
            Application.logMessageReceived -= OnLog;
            Directory.Delete(Dir, true);
        }

        protected bool Logged(LogType type, string part)
        {
            lock (Logs) return Logs.Any(l => l.Type == type && l.Message.Contains(part));
        }

        /// <summary>The manager and the given recorders on one object, enabled as a user sets it up.</summary>
        protected static TobiiRecordingManager AddRecording(bool autostart, params Type[] recorders)
        {
            var go = new GameObject("Recording");
            go.SetActive(false);
            var manager = go.AddComponent<TobiiRecordingManager>();
            manager.autostartRecording = autostart;
            foreach (var recorder in recorders)
            {
                go.AddComponent(recorder);
            }
            go.SetActive(true);
            return manager;
        }

        /// <summary>Sets a private serialized field, as the engine does when it loads a scene.</summary>
        protected static void SetField(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        protected string RecordedFile => Directory.GetFiles(Dir, "*.ocumen").Single();

        protected static readonly UserInTimeRange All = new UserInTimeRange { user_id = 1, first_inclusive = long.MinValue, last_inclusive = long.MaxValue };

        protected static UserInTimeRange At(long time) => new UserInTimeRange { user_id = 1, first_inclusive = time, last_inclusive = time };

        /// <summary>An XR render pass with a view and projection per eye it renders.</summary>
        protected static XRDisplaySubsystem.XRRenderPass Pass(TextureDimension dimension, params (Matrix4x4 View, Matrix4x4 Projection)[] eyes)
        {
            var descriptor = new RenderTextureDescriptor(256, 256) { dimension = dimension };
            return new XRDisplaySubsystem.XRRenderPass(descriptor, new RenderTexture(descriptor),
                eyes.Select(e => new XRDisplaySubsystem.XRRenderParameter { view = e.View, projection = e.Projection }).ToArray());
        }

        /// <summary>A running XR display with one render pass, as a headset supplies it.</summary>
        protected static void StartRendering()
        {
            var display = new XRDisplaySubsystem();
            display.SetRenderPasses(Pass(TextureDimension.Tex2D, (Matrix4x4.identity, Matrix4x4.Perspective(90, 1, 0.1f, 100))));
            SubsystemManager.Register(display);
            display.Start();
        }

        /// <summary>A camera tagged as the main camera under an XR rig and its offset node.</summary>
        protected static Camera AddMainCamera(Vector3 localPosition)
        {
            var rig = new GameObject("XR Rig");
            var offset = new GameObject("Camera Offset");
            offset.transform.SetParent(rig.transform);
            var head = new GameObject("Main Camera") { tag = "MainCamera" };
            head.transform.SetParent(offset.transform);
            head.transform.localPosition = localPosition;
            return head.AddComponent<Camera>();
        }
    }

    /// <summary>A recording file opened with WorldConnector and WorldReader and read so far.</summary>
    public sealed class OpenRecording : IDisposable
    {
        public readonly WorldConnector Connector;
        public readonly WorldReader Reader;

        public OpenRecording(string file)
        {
            Connector = WorldConnector.FromFile(file);
            Reader = WorldReader.FromConnector(Connector.Context);
            Reader.ReadIncremental();
        }

        public uint[] FrameNumbers(UserInTimeRange range) => Reader.LatestFrameNumbersFor(range).values.ToArray();

        public long[] Times(TrackedData kind) => Reader.TrackTimes(1, kind).ToArray();

        public void Dispose()
        {
            Reader.Dispose();
            Connector.Dispose();
        }
    }
}

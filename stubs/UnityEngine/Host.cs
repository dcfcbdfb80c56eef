// Engine stand-in: the player loop a host drives (EngineHost), and the engine's global state:
// Time, Application, Debug, SystemInfo and QualitySettings.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.XR;

namespace UnityEngine
{
    // Plays the engine's frame loop for an example program or a test.
    public static class EngineHost
    {
        internal enum Phase { Idle, Update, Coroutines, Render, EndOfFrame }

        public const float DefaultFrameDuration = 1f / 90f;

        internal static Phase phase { get; private set; }

        // The length of one frame: Time.deltaTime, and how far Time.time moves per Step.
        public static float FrameDuration { get; set; } = DefaultFrameDuration;

        public static void Step(int frames)
        {
            for (var i = 0; i < frames; i++) Step();
        }

        // One frame. Time.frameCount and Time.time advance first, so the first Step's scripts see
        // frame 1 and time FrameDuration (both are 0 before it). Then: Start (once) and Update of
        // enabled behaviours on active objects, in creation order; coroutines waiting on null,
        // WaitForSeconds; endCameraRendering for each enabled camera on an active object;
        // WaitForEndOfFrame coroutines. Key presses made before the Step are seen during it.
        public static void Step()
        {
            if (phase != Phase.Idle) throw new InvalidOperationException("EngineHost.Step can't be called from inside a frame.");
            Time.Advance(FrameDuration);
            var keyboard = Keyboard.current;
            keyboard?.BeginFrame();
            try
            {
                phase = Phase.Update;
                var behaviours = Scene.Components.OfType<MonoBehaviour>().ToList();
                foreach (var behaviour in behaviours)
                {
                    if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                    behaviour.started = true;
                    if (behaviour.Send("Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
                }

                foreach (var behaviour in behaviours)
                    if (behaviour.started && behaviour.isActiveAndEnabled)
                        behaviour.Send("Update");

                ResumeCoroutines(Phase.Coroutines);

                phase = Phase.Render;
                foreach (var camera in Scene.Components.OfType<Camera>().ToList())
                {
                    if (!camera.isActiveAndEnabled) continue;
                    try
                    {
                        RenderPipelineManager.EndCameraRendering(new ScriptableRenderContext(), camera);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                ResumeCoroutines(Phase.EndOfFrame);
            }
            finally
            {
                keyboard?.EndFrame();
                phase = Phase.Idle;
            }
        }

        private static void ResumeCoroutines(Phase next)
        {
            phase = next;
            foreach (var coroutine in Coroutine.Running.ToList())
                if (!coroutine.finished && coroutine.IsReady(next))
                    coroutine.Resume();
        }

        // OnApplicationPause(paused) on every MonoBehaviour on an active object, enabled or not.
        public static void SendApplicationPause(bool paused)
        {
            foreach (var behaviour in Scene.Components.OfType<MonoBehaviour>().ToList())
                if (!behaviour.destroyed && behaviour.gameObject.activeInHierarchy)
                    behaviour.Send("OnApplicationPause", paused);
        }

        // Back to a fresh engine: every object destroyed (with OnDisable/OnDestroy), no coroutines,
        // camera-rendering subscribers, subsystems, input devices or keyboard, and Time, FrameDuration,
        // SystemInfo, QualitySettings and persistentDataPath at their defaults.
        public static void Reset()
        {
            if (phase != Phase.Idle) throw new InvalidOperationException("EngineHost.Reset can't be called from inside a frame.");
            foreach (var root in Scene.Objects.Where(go => go.transform.parent == null).ToList()) Object.Destroy(root);
            Scene.Objects.Clear();
            Scene.Components.Clear();
            foreach (var coroutine in Coroutine.Running.ToList()) coroutine.Stop();
            RenderPipelineManager.Reset();
            SubsystemManager.Reset();
            InputDevices.Reset();
            Keyboard.current = null;
            Time.Reset();
            FrameDuration = DefaultFrameDuration;
            SystemInfo.Reset();
            QualitySettings.activeColorSpace = ColorSpace.Linear;
            Application.persistentDataPath = null;
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static double timeAsDouble { get; private set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime => EngineHost.FrameDuration;

        internal static void Advance(float seconds)
        {
            frameCount++;
            timeAsDouble += seconds;
        }

        internal static void Reset() => (frameCount, timeAsDouble) = (0, 0);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string s_persistentDataPath;

        // Every Debug message, on the thread that logged it.
        public static event LogCallback logMessageReceived;

        // Host-settable (null restores the default); the directory is created when read.
        public static string persistentDataPath
        {
            get
            {
                var path = s_persistentDataPath ?? Path.Combine(Path.GetTempPath(), "persistent-data");
                Directory.CreateDirectory(path);
                return path;
            }
            set => s_persistentDataPath = value;
        }

        public static bool isPlaying => true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    // Writes to stdout ("Warning: " / "Error: " prefixes) and raises Application.logMessageReceived.
    public static class Debug
    {
        private static readonly object s_lock = new object();

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            var condition = $"{exception.GetType().Name}: {exception.Message}";
            var stackTrace = exception.StackTrace ?? "";
            lock (s_lock) Console.Out.WriteLine($"Error: {condition}\n{stackTrace}");
            Application.RaiseLog(condition, stackTrace, LogType.Exception);
        }

        private static void Write(LogType type, object message)
        {
            var condition = message?.ToString() ?? "Null";
            var prefix = type == LogType.Warning ? "Warning: " : type == LogType.Log ? "" : "Error: ";
            lock (s_lock) Console.Out.WriteLine(prefix + condition);
            Application.RaiseLog(condition, "", type);
        }
    }

    // What the graphics device reports; the host sets it.
    public static class SystemInfo
    {
        public static int graphicsDeviceVendorID { get; set; }
        public static string graphicsDeviceName { get; set; } = "Stand-in GPU";
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
        public static bool graphicsUVStartsAtTop { get; set; } = true;

        internal static void Reset()
        {
            graphicsDeviceVendorID = 0;
            graphicsDeviceName = "Stand-in GPU";
            graphicsDeviceType = GraphicsDeviceType.Null;
            graphicsUVStartsAtTop = true;
        }
    }

    public static class QualitySettings
    {
        // Host-settable.
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }
}

using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using AOT;
using Tobii.Ocumen.IO;
using Tobii.XR;
using Tobii.XR.Common;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    /// <summary>
    /// The recording manager provides handling of Ocumen recording, starting and stopping.
    /// The manager itself does not provide any actual recording of data, but will depend on
    /// <see cref="RecorderBase"/> behaviours being attached to the same game object to act
    /// as recordings hooks for data recording.
    /// </summary>
    public class TobiiRecordingManager : MonoBehaviour
    {
        [SerializeField]
        public string recordingPath;
        [SerializeField]
        public bool stream;
        [SerializeField, HideInInspector]
        public bool userDefined;
        
        private const uint UnassignedUserId = 1;
        
        // Used to make sure logging is only initialized once
        private static bool _loggingInitialized = false;
        
        [SerializeField]
        public bool autostartRecording = true;

        public int NetworkPort { get; private set; } = 6162;
        private RecordingManager _recordingManager = null;
        private IEnumerator _timesyncCoroutine = null;

        // Poll for log messages when this behaviour is updated.
        void Update() {
            Interop.process_log_messages(OnLogMessage);        
        }

        /// <summary>
        /// A recording counts as running exactly while a RecordingManager instance is held;
        /// StopRecording clears it.
        /// </summary>
        public bool IsRecording => _recordingManager != null;


        void OnEnable()
        {
            // The flag is static, so native logging is set up once per process even if several
            // managers are enabled, or one is enabled repeatedly.
            if (!_loggingInitialized)
            {
                var c = new LoggerConfiguration();
                c.max_log_wait_ms = 1000;
                c.log_level = LogLevel.Trace;
                Interop.init_logging(c);
                _loggingInitialized = true;
            }

            // A new iterator is made on each enable so OnDisable stops the same instance that was
            // started.
            _timesyncCoroutine = Timesync();
            StartCoroutine(_timesyncCoroutine);
            if (autostartRecording)
            {
                StartRecording();
            }
        }

        void OnDisable()
        {
            // OnDisable always follows OnEnable, so the coroutine field is set here.
            StopCoroutine(_timesyncCoroutine);
            if (IsRecording)
            {
                StopRecording();
            }
        }

        void OnApplicationPause(bool isPaused)
        {
            // Only a pause, not a resume, flushes, so buffered data reaches storage if the app is
            // then killed while in the background.
            if (isPaused && IsRecording)
            {
                Debug.Log("Flushing recording due to application pause");
                _recordingManager.Flush();
            }
        }

        /// <summary>
        /// Calling this while already recording replaces the current manager without stopping it;
        /// callers such as the toggler check IsRecording first.
        /// </summary>
        public void StartRecording()
        {
            // Gather the enabled recorders when the recording starts.
            List<IRecorder> recorders = new List<IRecorder>(gameObject.GetComponents<RecorderBase>()
                .Where(x => x.enabled));

            if (recorders.Count == 0)
                Debug.LogWarning("No recorders were added. Your recording will be empty.");

            // Assigned before Start, so IsRecording is already true while the recorders start.
            _recordingManager = new RecordingManager();

            if (stream)
            {
                if (string.IsNullOrEmpty(recordingPath))
                {
                    // The computed address is written back into recordingPath, so later recordings
                    // stream to the same address.
                    recordingPath = (GetLocalIPAddress() ?? "127.0.0.1") + $":{NetworkPort}";
                }
                _recordingManager.Start(this, UnassignedUserId, recorders, recordingPath);
            }
            else
            {
                // An empty path falls back to persistentDataPath; the file name has a millisecond
                // timestamp, e.g. "2024-03-05_14-07-09-250.ocumen", so a recording stopped and
                // started again within a second gets a name of its own.
                var filename = Path.Combine(string.IsNullOrEmpty(recordingPath) ?  Application.persistentDataPath : recordingPath,
                    $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.ocumen");
                _recordingManager.Start(this, UnassignedUserId, recorders, filename);
            }
            

            // The recorders will actively send the recording to the RecordingManager as they
            // see fit. We continue.
            Debug.Log("Started recording");
        }

        public void StopRecording()
        {
            if (!IsRecording)
            {
                Debug.LogWarning("Tried to stop recording when no recording was started.");
                return;
            }

            _recordingManager.Stop();
            _recordingManager = null;

            Debug.Log("Stopped recording");
        }

        /// <summary>
        /// Runs for as long as the behaviour stays enabled and repeats an eye-tracker time sync
        /// about every 10 seconds plus the time the job takes.
        /// </summary>
        private static IEnumerator Timesync()
        {
            while (true)
            {
                var job = TobiiXR.Advanced.StartTimesyncJob();

                // Polls once per frame so the main thread is not blocked while the sync job runs.
                while (!job.IsCompleted)
                {
                    yield return null;
                }

                TobiiXR.Advanced.FinishTimesyncJob();

                // Wait 10s until running the tests again.
                yield return new WaitForSeconds(10);
            }
        }
        
        /// <summary>
        /// Gets the local IP address.
        /// </summary>
        /// <returns>The local IP address or null if no address is found.</returns>
        private static string GetLocalIPAddress()
        {
            // Only IPv4 addresses are considered; the first one listed is used, or null when there
            // is none.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => ip.ToString()).FirstOrDefault();
        }

        /// <summary>
        /// Marked so AOT (IL2CPP) builds can pass this static method to native code as a function
        /// pointer.
        /// </summary>
        [MonoPInvokeCallback(typeof(Tobii.Ocumen.IO.LogCallback))]
        private static void OnLogMessage(LogMessage message) {
            string log_message = $"{message.file}:{message.line} - {message.message}";
            switch (message.level) {
                case LogLevel.Error: Debug.LogError(log_message); break;
                case LogLevel.Warn: Debug.LogWarning(log_message); break;
                case LogLevel.Info: Debug.Log(log_message); break;
                case LogLevel.Debug: Debug.Log(log_message); break;
                case LogLevel.Trace: Debug.Log(log_message); break;
                case LogLevel.Off: break;
                // Any level outside the known set throws, and since this runs inside Update the
                // exception shows up each frame while such messages arrive.
                default: throw new ArgumentOutOfRangeException();
            }
        }
    }
}

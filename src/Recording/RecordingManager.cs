/*
 * Drives a recording session. Start opens a WorldWriter for the path and launches a driver
 * coroutine on the owner that waits until XR rendering has begun, then starts every recorder's
 * coroutine with the shared writer, user ID and one TimestampProvider. The driver then pumps the
 * writer's I/O and refreshes the timestamp once per frame until Stop halts all coroutines,
 * destroys the recorders and disposes the writer. Flush needs Start to have run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tobii.Ocumen.IO;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    public class RecordingManager
    {
        /// <summary>
        /// Every started coroutine, the driver first, paired with the MonoBehaviour that runs it so
        /// Stop can halt each one.
        /// </summary>
        private readonly List<(MonoBehaviour, Coroutine)> _startedCoroutines = new List<(MonoBehaviour, Coroutine)>();
        private readonly List<IRecorder> _recorders = new List<IRecorder>();
        private WorldWriter _recording;
        private MonoBehaviour _owner;
        private bool _running;
        private UInt64 _userId;

        public string FilePath { get; private set; }

        public void Start(MonoBehaviour owner, UInt64 userId, IEnumerable<IRecorder> recorders, string filePath)
        {
            _recorders.AddRange(recorders);
            if (!_recorders.Any())
            {
                throw new Exception("Must have a least 1 recorder");
            }

            _userId = userId;
            _owner = owner;
            FilePath = filePath;
            _recording = WorldWriter.FromUri(filePath);
            Debug.Log($"Creating recording with path {FilePath}");

            _startedCoroutines.Add((owner, owner.StartCoroutine(Run())));
        }

        public void Stop()
        {
            // The writer is disposed only after every coroutine that writes to it has been stopped
            // and every recorder destroyed.
            _running = false;
            foreach (var tuple in _startedCoroutines)
            {
                var owner = tuple.Item1;
                var coroutine = tuple.Item2;
                if (coroutine != null)
                {
                    owner.StopCoroutine(coroutine);
                }
            }

            _startedCoroutines.Clear();

            foreach (var recorder in _recorders)
            {
                recorder.Destroy();
            }
            _recorders.Clear();

            _recording?.Dispose();
        }

        private IEnumerator Run()
        {
            var timestampProvider = new TimestampProvider();

            // Recorders are not started until this helper stops reporting that XR is present but
            // not yet rendering, checked once per end of frame.
            while (XRDisplaySubSystemHelper.IsXRButNotRenderingYet())
            {
                yield return new WaitForEndOfFrame();
            }

            foreach (var recorder in _recorders)
            {
                Coroutine startedCoroutine = _owner.StartCoroutine(recorder.Run(_recording, _userId, timestampProvider));
                _startedCoroutines.Add((_owner, startedCoroutine));
            }

            _running = true;

            while (_running)
            {
                _recording.HandleIo();
                timestampProvider.Tick();
                yield return null;
            }
        }

        public void Flush()
        {
            _recording.Flush();
        }
    }
}

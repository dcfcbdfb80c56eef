using UnityEngine;
using UnityEngine.InputSystem;

namespace Tobii.Ocumen.Recording
{
    public class TobiiRecordingToggler : MonoBehaviour
    {
        [SerializeField]
        private TobiiRecordingManager recordingManager;
        [SerializeField]
        private Key toggleRecordingKey = Key.Space;

        private void Update()
        {
            // Keyboard.current is null when no keyboard is connected, and nothing is toggled then;
            // the toggler also needs a recordingManager assigned.
            if (Keyboard.current != null && Keyboard.current[toggleRecordingKey].wasPressedThisFrame)
            {
                if (recordingManager.IsRecording)
                {
                    recordingManager.StopRecording();
                }
                else
                {
                    recordingManager.StartRecording();
                }
            }
        }
    }
}

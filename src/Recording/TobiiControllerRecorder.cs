/*
 * Records XR controller poses in world space, and controller button states, once per frame. The
 * coroutine waits until the XR display is rendering. It then resolves the camera, the camera's
 * parent and the camera's root, which serve as the spaces that device-local poses are placed in,
 * chosen by each device's tracking origin mode. A pose is written on each frame a controller
 * reports both position and rotation. Button states are stored per device and written only when a
 * flag changes. Destroy stops the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace Tobii.Ocumen.Recording
{
    using Tobii.XR;
    using Tobii.XR.Common;
    using Tobii.Ocumen.IO;

    using ControllerPose = Tobii.Ocumen.IO.ControllerPose;

    [DisallowMultipleComponent]
    [RequireComponent(typeof(TobiiRecordingManager))]
    public class TobiiControllerRecorder : RecorderBase
    {
        /// <summary>
        /// Reused list, refilled every frame with the connected controllers.
        /// </summary>
        private readonly List<InputDevice> _inputDevices = new List<InputDevice>();
        /// <summary>
        /// Last written button state for each device.
        /// </summary>
        private readonly Dictionary<InputDevice, ControllerButtonState> _buttonStates =
            new Dictionary<InputDevice, ControllerButtonState>();
        private bool _running;

        public override IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider)
        {
            // Set before waiting, so a Destroy during the wait also ends the coroutine.
            _running = true;
            
            while (!XRDisplaySubSystemHelper.IsRendering())
            {
                yield return null;
            }
            
            Transform cameraTransform = null;
            Transform offsetTransform = null;
            Transform rigTransform = null;
            while (_running)
            {
                // Also re-resolves the camera if its transform becomes null, for example after it
                // is destroyed.
                while (cameraTransform == null)
                {
                    yield return null;
                    cameraTransform = CameraHelper.GetCameraTransform();
                    if (cameraTransform == null)
                    {
                        continue;
                    }
                    // The parent is the offset used for Device origin; the root is the rig used
                    // for Floor origin.
                    offsetTransform = cameraTransform.parent;
                    rigTransform = cameraTransform.root;

                    // With no separate offset object, Device-origin poses end up relative to the
                    // rig itself.
                    if (offsetTransform == rigTransform)
                    {
                        Debug.LogWarning(
                            "Camera is directly parented to the XR rig. This will most likely only work if tracking origin is floor");
                    }
                }
                // Replaces the list contents with the devices that have the Controller
                // characteristic.
                InputDevices.GetDevicesWithCharacteristics(
                    InputDeviceCharacteristics.Controller,
                    _inputDevices);

                // All controllers in one frame share this timestamp.
                var meta = new UserAtTime()
                {
                    time = timestampProvider.GetTimestamp(),
                    user_id = userId,
                };

                foreach (var ctrl in _inputDevices)
                {
                    var track = GetInputTrackFor(ctrl);

                    var havePosition = ctrl.TryGetFeatureValue(CommonUsages.devicePosition, out var localPosition);
                    var haveRotation = ctrl.TryGetFeatureValue(CommonUsages.deviceRotation, out var localRotation);

                    if (havePosition && haveRotation)
                    {
                        // Defaults to the rig, so every case below that only logs keeps rig space.
                        var relativeSpace = rigTransform;
                        switch (ctrl.subsystem.GetTrackingOriginMode())
                        {
                            case TrackingOriginModeFlags.Floor:
                                relativeSpace = rigTransform;
                                break;
                            case TrackingOriginModeFlags.Device:
                                relativeSpace = offsetTransform;
                                break;
                            case TrackingOriginModeFlags.TrackingReference:
                            case TrackingOriginModeFlags.Unknown:
                                Debug.LogWarning("Unsupported tracking origin. Using Device.");
                                break;
                            default:
                                Debug.LogError("Unhandled tracking origin: " +
                                               ctrl.subsystem.GetTrackingOriginMode().ToString());
                                break;
                        }

                        // Determine the controller's location in world space.
                        var controllerWorldPosition = relativeSpace.TransformPoint(localPosition);
                        // The space's rotation is applied before the local rotation.
                        // TransformPoint also applies the space's position and scale, but only to
                        // the position.
                        var controllerWorldRotation = relativeSpace.rotation * localRotation;

                        var ctrlWorldTransform =
                            Matrix4f32.From(controllerWorldPosition, controllerWorldRotation);

                        // Each controller is written as its own one-element pose array.
                        var poses = new[]
                        {
                            new ControllerPose()
                            {
                                device = track,
                                transform =
                                {
                                    local_to_world_matrix = ctrlWorldTransform,
                                },
                            },
                        };

                        recorder.ControllerPoses(meta, poses);
                    }

                    // On first sight a device's stored state is the default value tagged with its
                    // hand. A controller with nothing pressed therefore writes no button record
                    // until something changes.
                    if (!_buttonStates.TryGetValue(ctrl, out ControllerButtonState oldButtonState))
                    {
                        oldButtonState.device = track;
                        _buttonStates.Add(ctrl, oldButtonState);
                    }

                    // Copied so the comparison below still has the previous state.
                    var newButtonState = oldButtonState;
                    FillControllerButtonState(ctrl, ref newButtonState);
                    // For example, pressing the trigger flips trigger_button and writes one
                    // record; holding it down writes none.
                    if (!newButtonState.Equals(oldButtonState))
                    {
                        _buttonStates[ctrl] = newButtonState;
                        var buttonStates = new[] {newButtonState};
                        recorder.ControllerButtonState(meta, buttonStates);
                    }
                }

                yield return null;
            }
        }

        /// <summary>
        /// Each flag is reassigned on every call because out parameters are always assigned, so the
        /// state holds only the current reads.
        /// </summary>
        private static void FillControllerButtonState(InputDevice ctrl, ref ControllerButtonState buttonState)
        {
            ctrl.TryGetFeatureValue(CommonUsages.primaryButton, out buttonState.primary_button);
            ctrl.TryGetFeatureValue(CommonUsages.primaryTouch, out buttonState.primary_touch);
            ctrl.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out buttonState.primary_2d_axis_click);
            ctrl.TryGetFeatureValue(CommonUsages.primary2DAxisTouch, out buttonState.primary_2d_axis_touch);
            ctrl.TryGetFeatureValue(CommonUsages.secondaryButton, out buttonState.secondary_button);
            ctrl.TryGetFeatureValue(CommonUsages.secondaryTouch, out buttonState.secondary_touch);
            ctrl.TryGetFeatureValue(CommonUsages.secondary2DAxisClick, out buttonState.secondary_2d_axis_click);
            ctrl.TryGetFeatureValue(CommonUsages.secondary2DAxisTouch, out buttonState.secondary_2d_axis_touch);
            ctrl.TryGetFeatureValue(CommonUsages.triggerButton, out buttonState.trigger_button);
            ctrl.TryGetFeatureValue(CommonUsages.gripButton, out buttonState.grip_button);
            ctrl.TryGetFeatureValue(CommonUsages.menuButton, out buttonState.menu_button);
        }

        /// <summary>
        /// Left is checked first, so a device flagged both Left and Right counts as Left; a device
        /// with neither flag gives Other.
        /// </summary>
        private static XRInputDevice GetInputTrackFor(InputDevice controller)
        {
            if ((controller.characteristics & InputDeviceCharacteristics.Left) > 0)
            {
                return XRInputDevice.Left;
            }

            if ((controller.characteristics & InputDeviceCharacteristics.Right) > 0)
            {
                return XRInputDevice.Right;
            }

            return XRInputDevice.Other;
        }

        /// <summary>
        /// Only stops the loop; stored button states are kept.
        /// </summary>
        public override void Destroy()
        {
            _running = false;
        }
    }
}

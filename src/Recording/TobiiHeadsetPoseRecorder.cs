/*
 * Records the headset camera pose every frame, and the per-eye view matrices whenever the XR
 * display supplies render parameters. Per-eye projections are written only when either eye's
 * projection differs from the last written pair. Each pass waits one frame, then waits for XR
 * rendering, and skips frames that have no main camera. The reused structs and the previous
 * projections are local to the coroutine, so each Run starts over from identity.
 */
using System.Collections;
using Tobii.Ocumen.IO;
using UnityEngine;

namespace Tobii.Ocumen.Recording
{
    using Tobii.XR;
    using Tobii.XR.Common;

    [DisallowMultipleComponent]
    [RequireComponent(typeof(TobiiRecordingManager))]
    public class TobiiHeadsetPoseRecorder : RecorderBase
    {
        private bool _running = false;

        public override IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider)
        {
            _running = true;

            var headsetCamera = new CameraPose();
            var stereoProjections = new StereoProjections();
            var stereoViews = new StereoViews();

            // Starting at identity means the first real projections are written unless both equal
            // identity.
            Matrix4x4 prevLeftProjection = Matrix4x4.identity;
            Matrix4x4 prevRightProjection = Matrix4x4.identity;

            while (_running)
            {
                yield return null;

                // Checked on every pass, so recording pauses while XR rendering is stopped.
                while (!XRDisplaySubSystemHelper.IsRendering())
                {
                    yield return null;
                }

                var cam = CameraHelper.GetMainCamera();
                if (cam == null)
                {
                    continue;
                }

                var meta = new UserAtTime()
                {
                    time = timestampProvider.GetTimestamp(),
                    user_id = userId,
                };

                // The camera's own world transform, written every frame apart from the per-eye
                // views.
                headsetCamera.camera_to_world_matrix = Matrix4f32.From(cam.transform.localToWorldMatrix);
                recorder.HeadsetCamera(meta, ref headsetCamera);

                if (XRDisplaySubSystemHelper.TryGetRenderParameters(cam, out var leftParams, out var rightParams))
                {
                    stereoViews.left = Matrix4f32.From(leftParams.view);
                    stereoViews.right = Matrix4f32.From(rightParams.view);
                    recorder.HeadsetViews(meta, ref stereoViews);
                    // A change in either eye rewrites both projections together, and the stored
                    // pair is updated to match.
                    if (leftParams.projection != prevLeftProjection || rightParams.projection != prevRightProjection)
                    {
                        stereoProjections.left = Matrix4f32.From(leftParams.projection);
                        stereoProjections.right = Matrix4f32.From(rightParams.projection);
                        recorder.HeadsetProjections(meta, ref stereoProjections);
                        prevLeftProjection = leftParams.projection;
                        prevRightProjection = rightParams.projection;
                    }
                }
            }
        }

        public override void Destroy()
        {
            _running = false;
        }
    }
}

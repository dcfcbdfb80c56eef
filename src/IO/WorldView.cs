/*
 * Wraps a native world-view context for one user, created by ForUser and released by Dispose.
 * ScrubTo positions the view at a time, using a reader handle. The query methods then return gaze,
 * pupil, collider, label and frame data, with optional values in Option wrappers and sequences as
 * slices.
 */
using System;
using Tobii.XR.Common;
using static Tobii.Ocumen.IO.Interop;

namespace Tobii.Ocumen.IO
{
    #pragma warning disable RECS0122 // Initializing type with StructLayout attribute can be simplified
    public class WorldView : IDisposable {
        /// <summary>
        /// Native handle filled by world_view_for_user and passed to every call; Dispose passes it
        /// by reference to the destroy call.
        /// </summary>
        private IntPtr _context;

        /// <summary>
        /// Private, so instances come only from ForUser, which fills the context.
        /// </summary>
        private WorldView() {

        }

        public static WorldView ForUser(UInt64 user) {
            var w = new WorldView();
            var err = world_view_for_user(ref w._context, user);
            // On failure the new wrapper is dropped without any destroy call.
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
            return w;
        }

        public IntPtr Context => _context;

        public void Dispose() {
            var err = world_view_destroy(ref _context);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void ScrubTo(IntPtr reader, Int64 time) {
            var err = world_view_scrub_to(_context, reader, time);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        /// <summary>
        /// Queries return the native result as is, with no error code to check; absent values come
        /// back in Option wrappers rather than as exceptions.
        /// </summary>
        public SliceColliderPose ColliderPoses() {
            return world_view_collider_poses(_context);
        }

        public SliceEntityLabel EntityLabels() {
            return world_view_entity_labels(_context);
        }

        public OptionBinocularGaze GazeBinocular(CoordinateSystem system) {
            return world_view_gaze_binocular(_context, system);
        }

        public OptionPupilSizeAbsolute GazePupilSize() {
            return world_view_gaze_pupil_size(_context);
        }

        public OptionConvergenceDistance GazeConvergenceDistance() {
            return world_view_gaze_convergence_distance(_context);
        }

        public OptionEntrancePupilData GazeEntrancePupil() {
            return world_view_gaze_entrance_pupil(_context);
        }

        public Optionu32 FrameNumber() {
            return world_view_frame_number(_context);
        }

        public Sliceu64 LookedAt(LookedAtWith with_eye) {
            return world_view_looked_at(_context, with_eye);
        }
    }
    #pragma warning restore RECS0122 // Initializing type with StructLayout attribute can be simplified
}

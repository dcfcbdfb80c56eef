/*
 * Wraps a native world reader handle that is created from a connector context and exposes its
 * queries as thin pass-throughs. FromConnector fills the private handle through a ref argument,
 * and Dispose releases it the same way. Every other member forwards that same handle to Interop.
 * Methods that keep an Error code throw InteropException for any value but Ok. The slice,
 * TimesValues and Option queries return the native result struct without any check.
 */
using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a handle that can be sent to functions that analyze gaze content.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class WorldReader : System.IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorldReader"/> class.
        /// </summary>
        /// <param name="connector">World connector context</param>
        /// <exception cref="InteropException{E}">world_reader_from_connector @ E: unknown</exception>
        public static WorldReader FromConnector(System.IntPtr connector)
        {
            WorldReader obj = new WorldReader();

            // The native call writes the new handle into _context through ref, while connector
            // goes by value; this class never passes it to any destroy call.
            Error error = Interop.world_reader_from_connector(ref obj._context, connector);

            // Any code other than Error.Ok is a failure, and the exception replaces the return, so
            // the caller never receives the wrapper.
            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }

            return obj;
        }

        /// <summary>
        /// Destroys the underlying native instance this object was created from, releasing all resources.
        /// </summary>
        /// <exception cref="InteropException{E}">world_reader_destroy @ E: unknown</exception>
        public void Dispose()
        {
            // Passing _context by ref lets the native destroy call update the stored handle, and
            // its result code is checked the same way as on creation.
            Error error = Interop.world_reader_destroy(ref _context);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        /// <summary>
        /// Reads incremental.
        /// </summary>
        /// <exception cref="InteropException{E}">world_reader_read_incremental @ E: unknown</exception>
        public void ReadIncremental()
        {
            // Acts on the reader's own handle and, unlike the query methods, reports failure as an
            // InteropException.
            Error error = Interop.world_reader_read_incremental(_context);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        /// <summary>
        /// Sets the error callback.
        /// </summary>
        /// <param name="error_callback">error_callback.</param>
        /// <param name="error_ctx">error_ctx.</param>
        public void SetErrorCallback(ErrorCallback error_callback, System.IntPtr error_ctx)
        {
            // No error code comes back here. If native code keeps the pointer after this call, the
            // caller must keep the delegate referenced, because the garbage collector cannot see
            // the native copy.
            Interop.world_reader_set_error_callback(_context, error_callback, error_ctx);
        }

        /// <summary>
        /// Takes a raw function pointer, such as one from Marshal.GetFunctionPointerForDelegate, in
        /// place of a managed delegate, and forwards error_ctx unchanged.
        /// </summary>
        public void SetErrorCallback(System.IntPtr error_callback, System.IntPtr error_ctx)
        {
            Interop.world_reader_set_error_callback(_context, error_callback, error_ctx);
        }

        /// <summary>
        /// Tracked data.
        /// </summary>
        /// <param name="user">user.</param>
        public SliceTrackedData TrackedData(ulong user)
        {
            // This method and the slice, TimesValues and Option queries below pass _context and
            // their arguments straight to Interop and return the result as is, with no error
            // check.
            return Interop.world_reader_tracked_data(_context, user);
        }

        public SliceWellKnownTypedTrack TrackedWellKnowns(ulong user)
        {
            return Interop.world_reader_tracked_well_knowns(_context, user);
        }

        /// <summary>
        /// Takes a TrackHandle, the same type that GenericDescriptor writes out, together with the
        /// user id.
        /// </summary>
        public SliceTrackedWellKnownInfo TrackedWellKnownsInfo(TrackHandle handle, ulong user)
        {
            return Interop.world_reader_tracked_well_knowns_info(_context, handle, user);
        }

        /// <summary>
        /// Lists users.
        /// </summary>
        public Sliceu64 ListUsers()
        {
            // Returns a slice of unsigned 64-bit values, the same type that the per-user queries
            // take as user or user_id.
            return Interop.world_reader_list_users(_context);
        }

        public SliceMesh LatestMeshesFor(UserInTimeRange meta)
        {
            // UserInTimeRange queries select by user over a span of time, while the video methods
            // further down take a single UserAtTime.
            return Interop.world_reader_latest_meshes_for(_context, meta);
        }

        public SliceEntityLabel LatestEntityLabelsFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_entity_labels_for(_context, meta);
        }

        public TimesValuesInstanceLifetime LatestInstanceLifetimeFor(UserInTimeRange meta)
        {
            // A TimesValues result keeps a times slice and a values slice side by side in column
            // storage, so the time at index i goes with the value at index i.
            return Interop.world_reader_latest_instance_lifetime_for(_context, meta);
        }

        public TimesValuesObjectPose LatestObjectPosesFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_object_poses_for(_context, meta);
        }

        public TimesValuesObjectMesh LatestObjectMeshesFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_object_meshes_for(_context, meta);
        }

        public TimesValuesu32 LatestFrameNumbersFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_frame_numbers_for(_context, meta);
        }

        public TimesValuesCameraPose LatestHeadsetCameraFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_headset_camera_for(_context, meta);
        }

        public TimesValuesStereoProjections LatestHeadsetProjectionsFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_headset_projections_for(_context, meta);
        }

        public TimesValuesStereoViews LatestHeadsetViewsFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_headset_views_for(_context, meta);
        }

        public OptionTimeValueCombinedGaze LatestGazeCombinedFor(UserInTimeRange meta)
        {
            // An OptionTimeValue result carries at most one time-stamped sample, and an empty
            // option raises no exception here.
            return Interop.world_reader_latest_gaze_combined_for(_context, meta);
        }

        public OptionTimeValueBinocularGaze LatestGazeBinocularFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_gaze_binocular_for(_context, meta);
        }

        public OptionTimeValueEyeTrackerDeviceTimestamp LatestGazeDeviceTimeFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_gaze_device_time_for(_context, meta);
        }

        public OptionTimeValueConvergenceDistance LatestGazeConvergenceDistanceFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_gaze_convergence_distance_for(_context, meta);
        }

        public OptionTimeValuePositionGuide LatestGazePositionGuideFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_gaze_position_guide_for(_context, meta);
        }

        public OptionTimeValuePupilSizeAbsolute LatestGazePupilSizeAbsFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_gaze_pupil_size_abs_for(_context, meta);
        }

        public OptionTimeValueBlinkState LatestGazeBlinkStateFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_gaze_blink_state_for(_context, meta);
        }

        public OptionTimeValueEntrancePupilData LatestGazeEntrancePupilFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_gaze_entrance_pupil_for(_context, meta);
        }

        public TimesValuesColliderShape LatestColliderGeometriesFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_collider_geometries_for(_context, meta);
        }

        public TimesValuesColliderPose LatestColliderPosesFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_collider_poses_for(_context, meta);
        }

        public TimesValuesGizmo3D LatestGizmos3dFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_gizmos_3d_for(_context, meta);
        }

        public SliceImageData Image(UserInTimeRange meta, byte track)
        {
            // track is a single byte, the same width as ImageDescriptor.track, and is forwarded
            // unchanged.
            return Interop.world_reader_image(_context, meta, track);
        }

        public SliceControllerButtonState LatestControllerButtonStatesFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_controller_button_states_for(_context, meta);
        }

        public SliceControllerPose LatestControllerPosesFor(UserInTimeRange meta)
        {
            return Interop.world_reader_latest_controller_poses_for(_context, meta);
        }

        public OptionVideoFrameDescriptor VideoFramesMeta(UserAtTime meta, VideoTrack track)
        {
            // Video queries address one user at one instant through UserAtTime and pick the stream
            // with a VideoTrack value.
            return Interop.world_reader_video_frames_meta(_context, meta, track);
        }

        public SliceVideoFrame VideoFrames(UserAtTime meta, VideoTrack track)
        {
            return Interop.world_reader_video_frames(_context, meta, track);
        }

        /// <summary>
        /// Gets the video single frame or null if not available.
        /// </summary>
        /// <param name="meta">The meta.</param>
        /// <param name="track">The track.</param>
        public OptionVideoFrame VideoFrameSingleOnly(UserAtTime meta, VideoTrack track)
        {
            // Returns an option rather than throwing, so callers check it for a value before they
            // use it.
            return Interop.world_reader_video_frame_single_only(_context, meta, track);
        }

        /// <summary>
        /// Gets the video frame init packet.
        /// </summary>
        /// <param name="user_id">The user identifier.</param>
        /// <param name="track">The track.</param>
        public OptionVideoFrame VideoFrameInitPacket(ulong user_id, VideoTrack track)
        {
            // Takes a bare user id instead of a UserAtTime, so no time is passed for this query.
            return Interop.world_reader_video_frame_init_packet(_context, user_id, track);
        }

        /// Generic Providers
        public void GenericDescriptor(string cls, string prop, ulong id, ulong user, out TrackHandle handle)
        {
            // Resolves class name, property name, entity id and user into the TrackHandle written
            // to handle, which GenericCount and GenericData then take.
            Error error = Interop.world_reader_generic_descriptor(_context, cls, prop, id, user, out handle);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        public void GenericCount(TrackHandle handle, long first_inclusive, long last_inclusive, out uint count)
        {
            // Uses the same inclusive tick bounds as GenericData and throws on failure instead of
            // leaving a count to trust.
            Error error = Interop.world_reader_generic_count(_context, handle, first_inclusive, last_inclusive, out count);
            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        public void GenericData(TrackHandle handle, long first_inclusive, long last_inclusive, SliceMuti64 times, System.IntPtr data)
        {
            // This overload takes the times as a SliceMuti64 and checks the result here; the
            // caller supplies the data block through a raw pointer.
            Error error = Interop.world_reader_generic_data(_context, handle, first_inclusive, last_inclusive, times, data);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        public void GenericData(TrackHandle handle, long first_inclusive, long last_inclusive, long[] times, System.IntPtr data)
        {
            // This one and the NativeArray overload below throw on an error inside Interop.
            Interop.world_reader_generic_data(_context, handle, first_inclusive, last_inclusive, times, data);
        }

        public void GenericData(TrackHandle handle, long first_inclusive, long last_inclusive, Unity.Collections.NativeArray<long> times, System.IntPtr data)
        {
            // Makes the same call as the long[] overload, but the times buffer is a Unity
            // NativeArray, which is allocated outside the managed heap.
            Interop.world_reader_generic_data(_context, handle, first_inclusive, last_inclusive, times, data);
        }

        /// <summary>
        /// Gets the information for the recording which was opened - first timestamp in ticks from moment of zero (which is most often device startup), last timestamp in ticks, duration in ticks. OBS: More then one continuous part of a recording may be present.
        /// </summary>
        public RecordingInformation RecordingInformation()
        {
            // No error code is checked here, and the struct comes back exactly as the native call
            // returns it.
            return Interop.world_reader_recording_information(_context);
        }

        public Slicei64 TrackTimes(ulong user_id, TrackedData times)
        {
            // Pairs a user id with a TrackedData value and returns signed 64-bit times, the same
            // element type as the times column of TimesValues results.
            return Interop.world_reader_track_times(_context, user_id, times);
        }

        public System.IntPtr Context
        {
            get
            {
                // Exposes the raw handle for other native calls; it is the same value that every
                // method here passes to Interop.
                return _context;
            }
        }

        /// <summary>
        /// Private, so FromConnector is the only way to create a reader.
        /// </summary>
        private WorldReader()
        {
        }

        /// <summary>
        /// Opaque native handle that is set by FromConnector, passed by ref to destroy and passed
        /// by value everywhere else.
        /// </summary>
        private System.IntPtr _context;
    }
} /// namespace Tobii.Ocumen.IO

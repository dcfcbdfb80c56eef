#nullable enable
using System;
using System.Runtime.InteropServices;
using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    public static partial class Interop
    {
        // Here come the LRN directives in order to get nice API names generated.
        // They match function names in the Rust package that is exported as C-ABI.

        // incorporated into ocumen_data

        /// <summary>
        /// Initializes the internal logging endpoint using the provided logging configuration.
        /// </summary>
        /// <param name="config">The logging configuration containing parameters such as log level, log location, and log file details.</param>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void init_logging(Tobii.XR.Common.LoggerConfiguration config);
        /// <summary>
        /// Processes the internally captured log messages. Creates a log report from the configuration and captured messages.
        /// The message buffer is cleared afterward. No-op if logging was not initialized.
        /// </summary>
        /// <param name="f">Function pointer for passing back log messages as null terminated strings.</param>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void process_log_messages(LogCallback f);
        /// <summary>
        /// Overload taking a raw function pointer instead of a delegate, bound to the same native
        /// entry point. The caller must keep whatever the pointer refers to alive for as long as
        /// the library may call it.
        /// </summary>
        [DllImport(NativeLib, EntryPoint="process_log_messages", CallingConvention = CallingConvention.Cdecl)]
        public static extern void process_log_messages(nint f);
        /// <summary>
        /// Additional API guard to confirm type sizes that are defined in C only when directly using this function.
        /// </summary>
        /// <returns>An API hash to compare to whatever definition you were created this interoperability bindings from.</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong api_guard();

        /// <summary>
        /// Returns the version of the data Rust library.
        /// </summary>
        /// <returns>Version in semantic versioning format of the data Rust library.</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Version version_ocumen_data();
        /// <summary>
        /// Returns the version of the low level stream Rust library.
        /// </summary>
        /// <returns>Version in semantic versioning format of the low level stream Rust library.</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Version version_low_level_stream();

        // math helpers

        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Matrix4f32 matrix4_from_translation(float x, float y, float z);
        /// <summary>
        /// The translation and rotation are passed by reference, so the native side reads the
        /// caller's structs in place instead of copies.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Matrix4f32 matrix4_from_translation_rotation(ref Vector3f32 translation, ref Quaternionf32 rotation);
        /// <summary>
        /// Returns the inverse as a new matrix; the matrix passed by reference is the input.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Matrix4f32 matrix4_invert(ref Matrix4f32 original);
        /// <summary>
        /// The angle is in degrees, as the parameter name states, and the axis is passed by
        /// reference.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Quaternionf32 quaternion_from_angle_axis(float angle_deg, ref Vector3f32 axis);

        // extern functions operate on a context handle. Errors propagate immediately, therefore check every return value

        // ocumen-world-view

        /// <summary>
        /// Deletes a world view and clears its data. Allows for reuse for another user and / or file if needed.
        /// This MUST be called before the world view data is changed, eg. when another user is chosen.
        /// </summary>
        /// <param name="context">The current context to modify.</param>
        /// <returns>Error determined by current state of the call</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_view_destroy(ref nint context);
        /// <summary>
        /// Prepares an empty world view for a given user in order to be filled from a reader.
        /// </summary>
        /// <param name="context">The current context to modify.</param>
        /// <param name="user">The selected user's ID.</param>
        /// <returns>Error determined by current state of the call</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_view_for_user(ref nint context, ulong user);
        /// <summary>
        /// Scrubs to a given time in the world view. After reading new window, affects what the queries return.
        /// </summary>
        /// <param name="context">The current context to modify.</param>
        /// <param name="reader">The reader context to use.</param>
        /// <param name="time">The time to scrub to.</param>
        /// <returns>Error determined by current state of the call</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_view_scrub_to(nint context, nint reader, long time);


        /// <summary>
        /// The returned slice describes data owned by the view, and its contents follow the last
        /// scrub. Copy anything that must outlive the next scrub, destroy or user change.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceColliderPose world_view_collider_poses(nint context);
        /// <summary>
        /// Labels of the entities known to the view at the current scrub position.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceEntityLabel world_view_entity_labels(nint context);
        /// <summary>
        /// The result is an option and can be empty when no gaze sample is available at the
        /// scrubbed time. The coordinate system picks the frame the gaze is expressed in.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionBinocularGaze world_view_gaze_binocular(nint context, CoordinateSystem system);
        /// <summary>
        /// Empty when the view holds no pupil sample at the current position.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionPupilSizeAbsolute world_view_gaze_pupil_size(nint context);
        /// <summary>
        /// Empty when the view holds no convergence sample at the current position.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionConvergenceDistance world_view_gaze_convergence_distance(nint context);
        /// <summary>
        /// Empty when the view holds no entrance pupil sample at the current position.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionEntrancePupilData world_view_gaze_entrance_pupil(nint context);
        /// <summary>
        /// Empty when no frame number was recorded near the scrubbed time.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Optionu32 world_view_frame_number(nint context);

        /// <summary>
        /// Returns a slice list of all entities that are currently idicated as gazed at. Multiple gazings possible.
        /// </summary>
        /// <param name="context">The current context to modify.</param>
        /// <param name="with_eye">Which eye to be used to determine gazing at.</param>
        /// <returns>List of entities that the eye is currently looking at.</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Sliceu64 world_view_looked_at(nint context, LookedAtWith with_eye);

        // ocumen-world-writer

        /// <summary>
        /// Destroys a world writer context
        /// </summary>
        /// <param name="context">The current world writer context.</param>
        /// <returns>Error determined by current state of the call</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_writer_destroy(ref nint context);
        /// <summary>
        /// Creates a world writer context with a given file URI.
        /// Opens the file for writing if not readonly.
        /// </summary>
        /// <param name="context">The current world writer context.</param>
        /// <param name="uri">Where to open / read the file from.</param>
        /// <returns>Error determined by current state of the call</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_writer_from_uri(ref nint context, string uri);
        /// <summary>
        /// Creates a new in memory world writer callback context, for use with remote streaming implementations.
        /// ALL FUNCTIONS THAT USING THESE WITHOUT ERROR CODE WILL THROW EXCEPTIONS ON ERRORS.
        /// </summary>
        /// <param name="context">The current context to modify.</param>
        /// <returns>Error determined by current state of the call</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_writer_from_callback(ref nint context, DataCallback callback);
        /// <summary>
        /// Raw pointer overload of the callback writer constructor. The pointed-to function must
        /// stay valid for the writer's whole lifetime, until world_writer_destroy.
        /// </summary>
        [DllImport(NativeLib, EntryPoint="world_writer_from_callback", CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_writer_from_callback(ref nint context, nint callback);
        /// <summary>
        /// Performs IO from a created writer context callback into the callback.
        /// </summary>
        /// <param name="context">The current world writer context.</param>
        /// <returns>Error determined by current state of the call</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_writer_handle_io(nint context);
        /// <summary>
        /// Flushes IO through a given end to end world connection. Platform specific, may exit with undefined error on systems that are not well defined for IO.
        /// </summary>
        /// <param name="context">The current world writer context.</param>
        /// <returns>Error determined by current state of the call</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_writer_flush(nint context);

        /// <summary>
        /// The writer calls in this block return an Error and do not throw. Every result must be
        /// checked, because a failure is not raised here. The *_checked wrappers below turn a
        /// failure into an exception.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_frame_number(nint context, UserAtTime user, ref uint data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_headset_camera(nint context, UserAtTime user, ref CameraPose data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_headset_views(nint context, UserAtTime user, ref StereoViews data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_headset_projections(nint context, UserAtTime user, ref StereoProjections data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_gaze_combined(nint context, UserAtTime user, ref CombinedGaze data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_gaze_binocular(nint context, UserAtTime user, ref BinocularGaze data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_gaze_eye_tracker_device_time(nint context, UserAtTime user, ref EyeTrackerDeviceTimestamp data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_gaze_convergence_distance(nint context, UserAtTime user, ref ConvergenceDistance data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_gaze_position_guide(nint context, UserAtTime user, ref PositionGuide data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_gaze_pupil_size_absolute(nint context, UserAtTime user, ref PupilSizeAbsolute data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_gaze_entrance_pupil(nint context, UserAtTime user, ref EntrancePupilData data);
        /// <summary>
        /// Each Slice* argument passes a pointer and a length. The memory must stay pinned or
        /// allocated for the length of the call.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_instance_lifetime(nint context, UserAtTime user, SliceInstanceLifetime slice);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_object_poses(nint context, UserAtTime user, SliceObjectPose slice);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_object_meshes(nint context, UserAtTime user, SliceObjectMesh slice);
        /// <summary>
        /// Vertices and indices go as two separate slices for the same mesh id. The index type is
        /// signed 32-bit.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_mesh_data(nint context, UserAtTime user, ulong mesh, SliceVector3f32 vertices, Slicei32 indices);
        /// <summary>
        /// The label is marshalled as a string for the duration of the call only.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_entity_label(nint context, UserAtTime user, EntityLabelID entity, string label);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_writer_collider_geometries(nint context, UserAtTime user, SliceColliderShape slice);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_collider_poses(nint context, UserAtTime user, SliceColliderPose slice);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_writer_gizmos_3d(nint context, UserAtTime user, SliceGizmo3D slice);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_image(nint context, UserAtTime user, ref ImageDescriptor image, Sliceu8 data);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_controller_button_state(nint context, UserAtTime user, SliceControllerButtonState slice);
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_controller_poses(nint context, UserAtTime user, SliceControllerPose slice);
        /// <summary>
        /// Unlike the other writer calls, this one takes a plain user id and no UserAtTime. Timing
        /// is expected to come from the frame descriptor.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_video_frame(nint context, ulong user_id, ref VideoFrameDescriptor frame_data, Sliceu8 data);
        /// <summary>
        /// Registers a generic track and returns its handle through the out parameter. The handle
        /// is what world_writer_generic_data needs.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_generic_descriptor(nint context, Descriptor request, out TrackHandle handle);
        /// <summary>
        /// The data pointer is untyped. Its layout and size must match the descriptor behind the
        /// handle, with one entry per time in the times slice.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_writer_generic_data(nint context, TrackHandle handle, Slicei64 times, nint data);

        // ocumen-world-reader

        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error  world_reader_destroy(ref nint context);
        /// <summary>
        /// The reader is built on an existing connector handle, so create the connector first.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_reader_from_connector(ref nint context, nint connector);
        /// <summary>
        /// Reads whatever new data the connector has. Call it repeatedly to advance, and check the
        /// result every time.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_reader_read_incremental(nint context);
        
        /// <summary>
        /// The delegate is handed to native code, so the caller must keep it reachable while the
        /// reader lives. error_ctx is passed back to the callback as is.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void world_reader_set_error_callback(nint context, ErrorCallback error_callback, nint error_ctx);
        /// <summary>
        /// Raw pointer variant of the error callback setter, bound to the same entry point.
        /// </summary>
        [DllImport(NativeLib, EntryPoint="world_reader_set_error_callback", CallingConvention = CallingConvention.Cdecl)]
        public static extern void world_reader_set_error_callback(nint context, nint error_callback, nint error_ctx);

        /// <summary>
        ///  Return all tracked data descriptors. NOTE: some are generic, those you need to use generic data functions with.
        /// </summary>
        /// <param name="context">The reading context</param>
        /// <param name="user">The user ID </param>
        /// <returns>List of known track types</returns>
        // incremental reading bookkeeping
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceTrackedData world_reader_tracked_data(nint context, ulong user);
        /// <summary>
        /// Lists, for one user, the well-known typed tracks the reader has seen so far.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceWellKnownTypedTrack world_reader_tracked_well_knowns(nint context, ulong user);
        /// <summary>
        /// Gives details for one track handle and user.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceTrackedWellKnownInfo world_reader_tracked_well_knowns_info(nint context, TrackHandle handle, ulong user);
        /// <summary>
        /// User ids known to the reader so far. The list can grow as incremental reads go on.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Sliceu64 world_reader_list_users(nint context);

        // not incremental
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceMesh world_reader_latest_meshes_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// The "latest ..._for" queries below take a user and time range and return data as of that
        /// range. Returned slices refer to memory owned by the reader.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceEntityLabel world_reader_latest_entity_labels_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Time/value pairs for instance lifetimes within the given range.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesInstanceLifetime world_reader_latest_instance_lifetime_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Time/value pairs for object poses within the given range.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesObjectPose world_reader_latest_object_poses_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Time/value pairs for object meshes within the given range.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesObjectMesh world_reader_latest_object_meshes_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Frame numbers with their times within the given range.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesu32 world_reader_latest_frame_numbers_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Headset camera poses with their times within the given range.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesCameraPose world_reader_latest_headset_camera_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Projections are stored per stereo pair, with their times.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesStereoProjections world_reader_latest_headset_projections_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Views are stored per stereo pair, with their times.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesStereoViews world_reader_latest_headset_views_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// The single-sample gaze queries return an option and are empty when the range holds no
        /// sample.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionTimeValueCombinedGaze world_reader_latest_gaze_combined_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Empty when the range holds no binocular gaze sample.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionTimeValueBinocularGaze world_reader_latest_gaze_binocular_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Empty when the range holds no device timestamp.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionTimeValueEyeTrackerDeviceTimestamp world_reader_latest_gaze_device_time_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Empty when the range holds no convergence distance.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionTimeValueConvergenceDistance world_reader_latest_gaze_convergence_distance_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Empty when the range holds no position guide sample.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionTimeValuePositionGuide world_reader_latest_gaze_position_guide_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Empty when the range holds no absolute pupil size.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionTimeValuePupilSizeAbsolute world_reader_latest_gaze_pupil_size_abs_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Empty when the range holds no blink state.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionTimeValueBlinkState world_reader_latest_gaze_blink_state_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Empty when the range holds no entrance pupil sample.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionTimeValueEntrancePupilData world_reader_latest_gaze_entrance_pupil_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Collider shapes with their times within the given range.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesColliderShape world_reader_latest_collider_geometries_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Collider poses with their times within the given range.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesColliderPose world_reader_latest_collider_poses_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// 3D gizmos with their times within the given range.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern TimesValuesGizmo3D world_reader_latest_gizmos_3d_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Retrieves the image data at the same time as the selected track that has an image tag.
        /// </summary>
        /// <param name="context">The current world reader context.</param>
        /// <param name="meta">Which user and time timestamp nearest to last entry in this case.</param>
        /// <param name="track">Track to fetch image from. If given a sensor it will map to the <see cref="TrackedData.Sensors"/> in the order provided.</param>
        /// <returns>An image. If the track has no support for images, the Image Data is invalid and NULL.</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceImageData world_reader_image(nint context, UserInTimeRange meta, byte track);
        /// <summary>
        /// Controller button states are returned as a plain slice with no times attached.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceControllerButtonState world_reader_latest_controller_button_states_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Controller poses are returned as a plain slice with no times attached.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceControllerPose world_reader_latest_controller_poses_for(nint context, UserInTimeRange meta);
        /// <summary>
        /// Returns only the descriptor of the frame for this user and time, empty if there is none.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionVideoFrameDescriptor world_reader_video_frames_meta(nint context, UserAtTime meta, VideoTrack track);
        /// <summary>
        /// Returns the frames for this user, time and track.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern SliceVideoFrame world_reader_video_frames(nint context, UserAtTime meta, VideoTrack track);
        /// <summary>
        /// Returns a single frame and is empty when none fits the request.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionVideoFrame world_reader_video_frame_single_only(nint context, UserAtTime meta, VideoTrack track);
        /// <summary>
        /// The init packet is looked up by user and track alone, with no time.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern OptionVideoFrame world_reader_video_frame_init_packet(nint context, ulong user_id, VideoTrack track);

        /// <summary>
        /// It is possible to query for previously unknown data by asking the world reader context.
        /// </summary>
        /// <param name="context">The current world reader context.</param>
        /// <param name="cls">Class name fo the data.</param>
        /// <param name="prop">Property to fetch. Can be empty if no prop is known, eg. for empty snaopshots.</param>
        /// <param name="id">ID for the set (e.g. Sensor number, variable ID). If not known, fill it with zero.</param>
        /// <param name="user">The user ID.</param>
        /// <param name="handle">Track handle to receive.</param>
        /// <returns>Error determined by current state of the call.</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_reader_generic_descriptor(nint context, string cls, string prop, ulong id, ulong user, out TrackHandle handle);
        /// <summary>
        /// Count the number of entries in a generic track
        /// </summary>
        /// <param name="context">The world reader context that this track handle tracks.</param>
        /// <param name="handle">The track handle to count entries for.</param>
        /// <param name="first_inclusive">The first time to consider.</param>
        /// <param name="last_inclusive">The last time to consider.</param>
        /// <param name="count">Number of entries between given time stamps inclusively.</param>
        /// <returns>Error determined by current state of the call.</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_reader_generic_count(nint context, TrackHandle handle, long first_inclusive, long last_inclusive, out uint count);
        /// <summary>
        /// Reads a generic data track of given descriptor handle into given pointer location.
        /// </summary>
        /// <param name="context">The world reader context that this track handle tracks.</param>
        /// <param name="handle">The track handle to receive its data.</param>
        /// <param name="first_inclusive">The first time to consider.</param>
        /// <param name="last_inclusive">The last time to consider. The pointer must point to a buffer that fits all between.</param>
        /// <param name="times">Slice of entries that were read.</param>
        /// <param name="data">Pointer pointing to the result.</param>
        /// <returns>Error determined by current state of the call.</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_reader_generic_data(nint context, TrackHandle handle, long first_inclusive, long last_inclusive, Tobii.XR.Common.SliceMuti64 times, nint data);

        // Incremental reading
        /// <summary>
        /// Returns information about the recoridng being read. Can be invalid if the world does not support it.
        /// </summary>
        /// <param name="context">The world reader context containing the recording to be read</param>
        /// <returns>The recoridng metadata object. Invalid if that is not present in the recoridng</returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern RecordingInformation world_reader_recording_information(nint context);
        /// <summary>
        /// Returns the timestamps of one tracked data kind for a user, which is useful to pick
        /// scrub times.
        /// </summary>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Slicei64 world_reader_track_times(nint context, ulong user_id, TrackedData times);

        // ocumen world connector

        /// <summary>
        /// Destroys the connector previously allocated.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_connector_destroy(ref nint context);
        /// <summary>
        /// Creates a connector reading from a single ocumen file given by URI.
        /// Does not support writing.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <param name="uri">File URI</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_connector_from_file(ref nint context, string uri);
        /// <summary>
        /// Creates a connector reading from multiple ocumen files given by their URIs.
        /// Multiple files connector only supports reading, and reads in with the "first file with data wins" principle.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <param name="sources">Multiple files to bind together for reading.</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_connector_from_multiple_files(ref nint context, nint sources);
        /// <summary>
        /// To use your own transport implementation, you should set this to NULL in Rust. From C the pointer is always assumed not NULL, and a transport is given manually.
        /// Creates an Ocumen World connector for networking.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <param name="uri">Server URI to bind to.</param>
        /// <param name="mirror_copy">If not null or empty, mirrors binary OCUMEN file information to disk. Must not be the same as Server URI. Other implementations should spill to memory.</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_connector_from_network(ref nint context, string uri, string mirror_copy);
        /// <summary>
        /// Gets the current connection state from any connector. The connector should only be set ready when its version is checked!
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <param name="ready_state">The returned connection state.</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_connector_connection_state(nint context, out ConnectionReadyState ready_state);
        /// <summary>
        /// Polls the given version of the interface that is being given to this connector.
        /// This version can vary from the versions in the file / data stream.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <param name="version">Version of the data stream interface this content applies to, given to connector.</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_connector_app_version(nint context, out Version version);
        /// <summary>
        /// Polls the given version of the internal ocumen stream to this connector.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <param name="version">Version of the stream data, eg. the OCUMEN file.</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_connector_stream_version(nint context, out Version version);

        /// <summary>
        /// Internally compares and the application version provided by the connector to the internal OCUMEN version.
        /// Connection is not ready before this is called! It will also be set to ready if the version is checked to be the same as current internal version.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error world_connector_check_compatible(nint context);

        /// <summary>
        /// Deletes the settings object
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <returns></returns>
        // ocumen multiple files connection
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error multiple_files_destroy(ref nint context);
        /// <summary>
        /// Creates new file data object in which one can add files.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error multiple_files_new(ref nint context);
        /// <summary>
        /// Modifies the file data object to include an additional file.
        /// </summary>
        /// <param name="context">The current connector context</param>
        /// <param name="source">Source file to add.</param>
        /// <returns></returns>
        [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
        public static extern Error multiple_files_add_file(nint context, string source);
    }
}

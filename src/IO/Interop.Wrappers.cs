/*
 * Wraps the native ocumen_io calls so that any Error other than Ok becomes an
 * InteropException<Error> instead of a return code. A static constructor compares the library's
 * api_guard value with a constant kept in these bindings before any other static member of Interop
 * runs. Calls that take single values or structs get a _checked twin that forwards its arguments
 * unchanged. Calls that take runs of values get two overloads: one pins a managed array with
 * fixed, the other wraps a Unity NativeArray, and both build the Slice struct the extern expects.
 * Handles are plain nint values; creators and destroyers take them by ref so the native side can
 * write the caller's variable, and every other call takes them by value.
 */
#nullable enable
using System;
using Unity.Collections;
using Tobii.XR.Common;
using uint8_t = System.Byte;
using uint32_t = System.UInt32;
using int32_t = System.Int32;
using uint64_t = System.UInt64;
using int64_t = System.Int64;
using bool_t = System.Boolean;
using float_t = System.Single;
using double_t = System.Double;

namespace Tobii.Ocumen.IO
{
public static partial class Interop
{
    /// <summary>
    /// The library name every DllImport in this partial class resolves against; being a const, it
    /// is inlined at compile time, so reading it does not trigger the static constructor.
    /// </summary>
    public const string NativeLib = "ocumen_io";
    /// <summary>
    /// Runs once, before the first call to any static method of Interop, the externs included. If
    /// it throws, callers see a TypeInitializationException, and every later use of Interop in the
    /// same process throws again, so a mismatched library blocks all interop.
    /// </summary>
    static Interop()
    {
        // api_guard is an extern of this same class; calling it from inside the static constructor
        // does not re-run the constructor.
        var rustHash = Interop.api_guard();
        // The literal here and the one in the exception message are the same value; if one
        // changes, change the other so the message reports what was really compared.
        if (rustHash != 975679068151526040ul)
        {
            throw new Exception($"API reports hash {rustHash} which differs from hash in bindings (975679068151526040). You probably forgot to update / copy either the bindings or the library.");
        }
    }

    /// <summary>
    /// ref lets the native destroy write through to the caller's handle variable, so pass the field
    /// that actually stores the handle, not a local copy that would keep the old value.
    /// </summary>
    public static void world_view_destroy_checked(ref nint context)
    {
        Error res = world_view_destroy(ref context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Fills the caller's handle by ref. The extern's docs require world_view_destroy before
    /// choosing another user, so switching users means destroy, then this call, on the same
    /// variable.
    /// </summary>
    public static void world_view_for_user_checked(ref nint context, ulong user)
    {
        Error res = world_view_for_user(ref context, user);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// context is the view and reader is a separate reader handle, both passed by value; the view
    /// is filled from whatever that reader has read so far.
    /// </summary>
    public static void world_view_scrub_to_checked(nint context, nint reader, long time)
    {
        Error res = world_view_scrub_to(context, reader, time);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_destroy_checked(ref nint context)
    {
        Error res = world_writer_destroy(ref context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// The uri string goes through the default DllImport string marshalling as a null-terminated
    /// string; on success the new writer handle is written into context.
    /// </summary>
    public static void world_writer_from_uri_checked(ref nint context, string uri)
    {
        Error res = world_writer_from_uri(ref context, uri);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// The marshaller turns the delegate into a function pointer that stays valid only while the
    /// delegate object is alive. Nothing here stores callback, so the caller must keep a reference
    /// for as long as the native writer may invoke it.
    /// </summary>
    public static void world_writer_from_callback_checked(ref nint context, DataCallback callback)
    {
        Error res = world_writer_from_callback(ref context, callback);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_handle_io_checked(nint context)
    {
        Error res = world_writer_handle_io(context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_flush_checked(nint context)
    {
        Error res = world_writer_flush(context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Each single-value writer stamps its data with UserAtTime and passes the struct by ref, so
    /// the native side receives its address rather than a copy. The frame number goes the same way
    /// as a ref uint.
    /// </summary>
    public static void world_writer_frame_number_checked(nint context, UserAtTime user, ref uint data)
    {
        Error res = world_writer_frame_number(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_headset_camera_checked(nint context, UserAtTime user, ref CameraPose data)
    {
        Error res = world_writer_headset_camera(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_headset_views_checked(nint context, UserAtTime user, ref StereoViews data)
    {
        Error res = world_writer_headset_views(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_headset_projections_checked(nint context, UserAtTime user, ref StereoProjections data)
    {
        Error res = world_writer_headset_projections(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_gaze_combined_checked(nint context, UserAtTime user, ref CombinedGaze data)
    {
        Error res = world_writer_gaze_combined(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_gaze_binocular_checked(nint context, UserAtTime user, ref BinocularGaze data)
    {
        Error res = world_writer_gaze_binocular(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_gaze_eye_tracker_device_time_checked(nint context, UserAtTime user, ref EyeTrackerDeviceTimestamp data)
    {
        Error res = world_writer_gaze_eye_tracker_device_time(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_gaze_convergence_distance_checked(nint context, UserAtTime user, ref ConvergenceDistance data)
    {
        Error res = world_writer_gaze_convergence_distance(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_gaze_position_guide_checked(nint context, UserAtTime user, ref PositionGuide data)
    {
        Error res = world_writer_gaze_position_guide(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_gaze_pupil_size_absolute_checked(nint context, UserAtTime user, ref PupilSizeAbsolute data)
    {
        Error res = world_writer_gaze_pupil_size_absolute(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_writer_gaze_entrance_pupil_checked(nint context, UserAtTime user, ref EntrancePupilData data)
    {
        Error res = world_writer_gaze_entrance_pupil(context, user, ref data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// Named without _checked because this overload differs from the extern only by parameter type:
    /// the inner call passes a SliceInstanceLifetime, so it binds to the extern, not back to this
    /// method. The array overloads of later writers follow the same pattern.
    /// </summary>
    public static unsafe void world_writer_instance_lifetime(nint context, UserAtTime user, InstanceLifetime[] slice)
    {
        // Pins the array so the GC cannot move it during the native call; the pointer is valid
        // only inside this block, so the native side must not keep it after returning. Under C#
        // rules an empty array yields a zero pointer here, and a null array also yields zero but
        // then throws NullReferenceException at slice.Length, before any native call.
        fixed (void* ptr = slice)
        {
            // Passes the element count, not a byte size. For example, three lifetimes give a
            // length of 3, and the int-to-ulong cast is exact because Length is never negative.
            var slices = new SliceInstanceLifetime(new IntPtr(ptr), (ulong)slice.Length);
            var res = world_writer_instance_lifetime(context, user, slices);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    /// <summary>
    /// NativeArray storage lives outside the managed heap and is not moved by the GC, so no fixed
    /// block is needed. The array must stay allocated, not disposed, until the call returns.
    /// </summary>
    public static void world_writer_instance_lifetime(nint context, UserAtTime user, NativeArray<InstanceLifetime> slice)
    {
        var slices = new SliceInstanceLifetime(slice);
        var res = world_writer_instance_lifetime(context, user, slices);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static unsafe void world_writer_object_poses(nint context, UserAtTime user, ObjectPose[] slice)
    {
        fixed (void* ptr = slice)
        {
            var slices = new SliceObjectPose(new IntPtr(ptr), (ulong)slice.Length);
            var res = world_writer_object_poses(context, user, slices);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_object_poses(nint context, UserAtTime user, NativeArray<ObjectPose> slice)
    {
        var slices = new SliceObjectPose(slice);
        var res = world_writer_object_poses(context, user, slices);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static unsafe void world_writer_object_meshes(nint context, UserAtTime user, ObjectMesh[] slice)
    {
        fixed (void* ptr = slice)
        {
            var slices = new SliceObjectMesh(new IntPtr(ptr), (ulong)slice.Length);
            var res = world_writer_object_meshes(context, user, slices);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_object_meshes(nint context, UserAtTime user, NativeArray<ObjectMesh> slice)
    {
        var slices = new SliceObjectMesh(slice);
        var res = world_writer_object_meshes(context, user, slices);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Vertices and indices are pinned in nested fixed blocks, so both pointers stay valid together
    /// for the single native call. For example, 4 vertices and 6 indices produce slices of length 4
    /// and 6; mesh is passed through unchanged.
    /// </summary>
    public static unsafe void world_writer_mesh_data(nint context, UserAtTime user, ulong mesh, Vector3f32[] vertices, int32_t[] indices)
    {
        fixed (void* vert_ptr = vertices)
        {
            var vert_slice = new SliceVector3f32(new IntPtr(vert_ptr), (ulong)vertices.Length);
            // The vertex slice built above still points at pinned memory here, because this block
            // sits inside the outer fixed block.
            fixed (void* ind_ptr = indices)
            {
                var ind_slice = new Slicei32(new IntPtr(ind_ptr), (ulong)indices.Length);
                var res = world_writer_mesh_data(context, user, mesh, vert_slice, ind_slice);
                if (res != Error.Ok)
                {
                    throw new InteropException<Error>(res);
                }
            }
        }
    }

    /// <summary>
    /// Both NativeArrays must stay allocated through the call; neither is copied before the native
    /// side reads it.
    /// </summary>
    public static void world_writer_mesh_data(nint context, UserAtTime user, ulong mesh, NativeArray<Vector3f32> vertices, NativeArray<int32_t> indices)
    {
        var vert_slice = new SliceVector3f32(vertices);
        var ind_slice = new Slicei32(indices);
        var res = world_writer_mesh_data(context, user, mesh, vert_slice, ind_slice);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Only a _checked form exists because the label is a single string; it is marshalled as a
    /// null-terminated string for the call's duration.
    /// </summary>
    public static void world_writer_entity_label_checked(nint context, UserAtTime user, EntityLabelID entity, string label)
    {
        Error res = world_writer_entity_label(context, user, entity, label);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static unsafe void world_writer_collider_geometries(nint context, UserAtTime user, ColliderShape[] slice)
    {
        fixed (void* ptr = slice)
        {
            var slices = new SliceColliderShape(new IntPtr(ptr), (ulong)slice.Length);
            var res = world_writer_collider_geometries(context, user, slices);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_collider_geometries(nint context, UserAtTime user, NativeArray<ColliderShape> slice)
    {
        var slices = new SliceColliderShape(slice);
        var res = world_writer_collider_geometries(context, user, slices);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static unsafe void world_writer_collider_poses(nint context, UserAtTime user, ColliderPose[] slice)
    {
        fixed (void* ptr = slice)
        {
            var slices = new SliceColliderPose(new IntPtr(ptr), (ulong)slice.Length);
            var res = world_writer_collider_poses(context, user, slices);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_collider_poses(nint context, UserAtTime user, NativeArray<ColliderPose> slice)
    {
        var slices = new SliceColliderPose(slice);
        var res = world_writer_collider_poses(context, user, slices);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static unsafe void world_writer_gizmos_3d(nint context, UserAtTime user, Gizmo3D[] slice)
    {
        fixed (void* ptr = slice)
        {
            var slices = new SliceGizmo3D(new IntPtr(ptr), (ulong)slice.Length);
            var res = world_writer_gizmos_3d(context, user, slices);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_gizmos_3d(nint context, UserAtTime user, NativeArray<Gizmo3D> slice)
    {
        var slices = new SliceGizmo3D(slice);
        var res = world_writer_gizmos_3d(context, user, slices);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// The descriptor is passed by ref and the pixel bytes as a separate Sliceu8 whose length is
    /// data.Length in bytes.
    /// </summary>
    public static unsafe void world_writer_image(nint context, UserAtTime user, ref ImageDescriptor image, uint8_t[] data)
    {
        fixed (void* ptr = data)
        {
            var data_slice = new Sliceu8(new IntPtr(ptr), (ulong)data.Length);
            var res = world_writer_image(context, user, ref image, data_slice);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_image(nint context, UserAtTime user, ref ImageDescriptor image, NativeArray<uint8_t> data)
    {
        var data_slice = new Sliceu8(data);
        var res = world_writer_image(context, user, ref image, data_slice);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static unsafe void world_writer_controller_button_state(nint context, UserAtTime user, ControllerButtonState[] slice)
    {
        fixed (void* ptr = slice)
        {
            var slices = new SliceControllerButtonState(new IntPtr(ptr), (ulong)slice.Length);
            var res = world_writer_controller_button_state(context, user, slices);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_controller_button_state(nint context, UserAtTime user, NativeArray<ControllerButtonState> slice)
    {
        var slices = new SliceControllerButtonState(slice);
        var res = world_writer_controller_button_state(context, user, slices);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static unsafe void world_writer_controller_poses(nint context, UserAtTime user, ControllerPose[] slice)
    {
        fixed (void* ptr = slice)
        {
            var slices = new SliceControllerPose(new IntPtr(ptr), (ulong)slice.Length);
            var res = world_writer_controller_poses(context, user, slices);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_controller_poses(nint context, UserAtTime user, NativeArray<ControllerPose> slice)
    {
        var slices = new SliceControllerPose(slice);
        var res = world_writer_controller_poses(context, user, slices);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Unlike the other writers, this one takes a bare ulong user id instead of UserAtTime; the
    /// descriptor travels by ref next to the byte payload.
    /// </summary>
    public static unsafe void world_writer_video_frame(nint context, ulong user_id, ref VideoFrameDescriptor frame_data, uint8_t[] data)
    {
        fixed (void* ptr = data)
        {
            var data_slice = new Sliceu8(new IntPtr(ptr), (ulong)data.Length);
            var res = world_writer_video_frame(context, user_id, ref frame_data, data_slice);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    public static void world_writer_video_frame(nint context, ulong user_id, ref VideoFrameDescriptor frame_data, NativeArray<uint8_t> data)
    {
        var data_slice = new Sliceu8(data);
        var res = world_writer_video_frame(context, user_id, ref frame_data, data_slice);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// On success the native side fills handle. That handle is what world_writer_generic_data
    /// expects; on failure the exception keeps the caller from reading it.
    /// </summary>
    public static void world_writer_generic_descriptor_checked(nint context, Descriptor request, out TrackHandle handle)
    {
        Error res = world_writer_generic_descriptor(context, request, out handle);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// Only the times array is pinned here. data is a raw pointer, so the caller must keep the
    /// memory it points at allocated and unmoved until this returns.
    /// </summary>
    public static unsafe void world_writer_generic_data(nint context, TrackHandle handle, int64_t[] times, nint data)
    {
        fixed (void* ptr = times)
        {
            var time_slice = new Slicei64(new IntPtr(ptr), (ulong)times.Length);
            // Binds to the extern overload because time_slice is a Slicei64 and data is already an
            // nint.
            var res = world_writer_generic_data(context, handle, time_slice, data);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    /// <summary>
    /// Same as the array overload, but the times come from a NativeArray that must outlive the
    /// call.
    /// </summary>
    public static void world_writer_generic_data(nint context, TrackHandle handle, NativeArray<int64_t> times, nint data)
    {
        var time_slice = new Slicei64(times);
        var res = world_writer_generic_data(context, handle, time_slice, data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_reader_destroy_checked(ref nint context)
    {
        Error res = world_reader_destroy(ref context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// The connector handle goes in by value and the new reader handle comes back through ref
    /// context, so the connector must already exist.
    /// </summary>
    public static void world_reader_from_connector_checked(ref nint context, nint connector)
    {
        Error res = world_reader_from_connector(ref context, connector);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// Takes the reader by value, so it cannot replace the handle; use it on a reader made by
    /// world_reader_from_connector_checked.
    /// </summary>
    public static void world_reader_read_incremental_checked(nint context)
    {
        Error res = world_reader_read_incremental(context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// cls, prop, id and user are forwarded unchanged as lookup keys. The returned handle feeds
    /// world_reader_generic_count_checked and world_reader_generic_data.
    /// </summary>
    public static void world_reader_generic_descriptor_checked(nint context, string cls, string prop, ulong id, ulong user, out TrackHandle handle)
    {
        Error res = world_reader_generic_descriptor(context, cls, prop, id, user, out handle);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Both bounds are inclusive: with 10 and 20, entries stamped 10 and 20 are counted along with
    /// those between. Use the same bounds here and in the matching world_reader_generic_data call
    /// so the count sizes its buffers.
    /// </summary>
    public static void world_reader_generic_count_checked(nint context, TrackHandle handle, long first_inclusive, long last_inclusive, out uint32_t count)
    {
        Error res = world_reader_generic_count(context, handle, first_inclusive, last_inclusive, out count);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// SliceMuti64 lets the native side write timestamps into the pinned times array. Size it from
    /// world_reader_generic_count_checked over the same range: a count of 5 needs an int64_t[5],
    /// and data must point at room for 5 values.
    /// </summary>
    public static unsafe void world_reader_generic_data(nint context, TrackHandle handle, long first_inclusive, long last_inclusive, int64_t[] times, nint data)
    {
        fixed (void* ptr = times)
        {
            // As in the writers, an empty times array pins to a zero pointer with length 0, and a
            // null array throws NullReferenceException at times.Length.
            var time_slice = new SliceMuti64(new IntPtr(ptr), (ulong)times.Length);
            var res = world_reader_generic_data(context, handle, first_inclusive, last_inclusive, time_slice, data);
            if (res != Error.Ok)
            {
                throw new InteropException<Error>(res);
            }
        }
    }

    /// <summary>
    /// The NativeArray must be writable and stay allocated, because the native call fills it with
    /// timestamps.
    /// </summary>
    public static void world_reader_generic_data(nint context, TrackHandle handle, long first_inclusive, long last_inclusive, NativeArray<int64_t> times, nint data)
    {
        var time_slice = new SliceMuti64(times);
        var res = world_reader_generic_data(context, handle, first_inclusive, last_inclusive, time_slice, data);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_connector_destroy_checked(ref nint context)
    {
        Error res = world_connector_destroy(ref context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// Creates a connector over one file; the handle is written through ref context and is then
    /// passed to world_reader_from_connector_checked.
    /// </summary>
    public static void world_connector_from_file_checked(ref nint context, string uri)
    {
        Error res = world_connector_from_file(ref context, uri);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// sources is the handle from multiple_files_new_checked after files were added with
    /// multiple_files_add_file_checked. The order of those add calls sets which file is consulted
    /// first.
    /// </summary>
    public static void world_connector_from_multiple_files_checked(ref nint context, nint sources)
    {
        Error res = world_connector_from_multiple_files(ref context, sources);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// A null mirror_copy string marshals as a null pointer; the extern's docs treat null or empty
    /// as no mirroring.
    /// </summary>
    public static void world_connector_from_network_checked(ref nint context, string uri, string mirror_copy)
    {
        Error res = world_connector_from_network(ref context, uri, mirror_copy);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// ready_state is filled by the native side; the extern's docs say readiness follows
    /// world_connector_check_compatible_checked.
    /// </summary>
    public static void world_connector_connection_state_checked(nint context, out ConnectionReadyState ready_state)
    {
        Error res = world_connector_connection_state(context, out ready_state);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Reports the interface version given to the connector, which may differ from the stream
    /// version returned by world_connector_stream_version_checked.
    /// </summary>
    public static void world_connector_app_version_checked(nint context, out Version version)
    {
        Error res = world_connector_app_version(context, out version);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    public static void world_connector_stream_version_checked(nint context, out Version version)
    {
        Error res = world_connector_stream_version(context, out version);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }
    /// <summary>
    /// Call this before expecting a ready state from world_connector_connection_state_checked; a
    /// version mismatch comes back as a non-Ok Error and so throws here.
    /// </summary>
    public static void world_connector_check_compatible_checked(nint context)
    {
        Error res = world_connector_check_compatible(context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Takes the sources handle by ref, like the other destroy wrappers, so pass the variable that
    /// holds it.
    /// </summary>
    public static void multiple_files_destroy_checked(ref nint context)
    {
        Error res = multiple_files_destroy(ref context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Starts the multiple-files sequence: this call, then any number of
    /// multiple_files_add_file_checked calls, then world_connector_from_multiple_files_checked with
    /// this handle.
    /// </summary>
    public static void multiple_files_new_checked(ref nint context)
    {
        Error res = multiple_files_new(ref context);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

    /// <summary>
    /// Adds one source path to the set identified by context; the handle itself is passed by value
    /// and is not replaced.
    /// </summary>
    public static void multiple_files_add_file_checked(nint context, string source)
    {
        Error res = multiple_files_add_file(context, source);
        if (res != Error.Ok)
        {
            throw new InteropException<Error>(res);
        }
    }

}
}

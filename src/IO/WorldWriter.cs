/*
 * Wraps a native world-writer context that records data such as headset pose, gaze, object and
 * collider geometry, images, controller input, video frames and generic tracks. An instance comes
 * only from FromUri or FromCallback. The write methods pass the stored context with each record,
 * HandleIo and Flush forward to the native side, and Dispose destroys the context. Every method
 * here that receives an Error code turns anything other than Ok into an InteropException<Error>.
 * Many record types have three overloads, for a prebuilt slice, a managed array or a NativeArray.
 */
using System;
using System.Runtime.InteropServices;
using Tobii.XR;
using Tobii.XR.Common;
using Unity.Collections;
using UnityEngine;
using static Tobii.Ocumen.IO.Interop;

namespace Tobii.Ocumen.IO
{
    #pragma warning disable RECS0122 // Initializing type with StructLayout attribute can be simplified
    public class WorldWriter : IDisposable {
        /// <summary>
        /// Native handle set by a factory through a ref argument; every write passes it, and
        /// Dispose hands it to world_writer_destroy by reference.
        /// </summary>
        private IntPtr _context;

        /// <summary>
        /// Private, so a writer always starts from one of the two factories.
        /// </summary>
        private WorldWriter() {

        }

        /// <summary>
        /// The URI string is passed unchanged to world_writer_from_uri.
        /// </summary>
        public static WorldWriter FromUri(string uri) {
            var w = new WorldWriter();
            var err = world_writer_from_uri(ref w._context, uri);
            // If creation fails, the exception propagates and the new wrapper is dropped without a
            // destroy call.
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
            return w;
        }

        /// <summary>
        /// Builds a writer from a DataCallback delegate instead of a URI; the delegate goes
        /// straight to world_writer_from_callback.
        /// </summary>
        public static WorldWriter FromCallback(DataCallback callback) {
            var w = new WorldWriter();
            var err = world_writer_from_callback(ref w._context, callback);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
            return w;
        }

        /// <summary>
        /// Exposes the raw native handle for direct Interop calls; it is meaningful only until
        /// Dispose.
        /// </summary>
        public IntPtr Context => _context;

        /// <summary>
        /// Throws if the native destroy reports an error, so a using block can raise at its end.
        /// </summary>
        public void Dispose() {
            var err = world_writer_destroy(ref _context);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        /// <summary>
        /// HandleIo and Flush carry no data of their own; they only forward the context and raise a
        /// non-Ok code.
        /// </summary>
        public void HandleIo() {
            var err = world_writer_handle_io(_context);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void Flush() {
            var err = world_writer_flush(_context);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        /// <summary>
        /// Single-record writes take the record by ref and tag it with the given UserAtTime; the
        /// same check-and-throw shape repeats through GazeEntrancePupil.
        /// </summary>
        public void FrameNumber(UserAtTime user, ref UInt32 data) {
            var err = world_writer_frame_number(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void HeadsetCamera(UserAtTime user, ref CameraPose data) {
            var err = world_writer_headset_camera(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void HeadsetViews(UserAtTime user, ref StereoViews data) {
            var err = world_writer_headset_views(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void HeadsetProjections(UserAtTime user, ref StereoProjections data) {
            var err = world_writer_headset_projections(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void GazeCombined(UserAtTime user, ref CombinedGaze data) {
            var err = world_writer_gaze_combined(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void GazeBinocular(UserAtTime user, ref BinocularGaze data) {
            var err = world_writer_gaze_binocular(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }


        public void GazeEyeTrackerDeviceTime(UserAtTime user, ref EyeTrackerDeviceTimestamp data) {
            var err = world_writer_gaze_eye_tracker_device_time(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void GazeConvergenceDistance(UserAtTime user, ref ConvergenceDistance data) {
            var err = world_writer_gaze_convergence_distance(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void GazePositionGuide(UserAtTime user, ref PositionGuide data) {
            var err = world_writer_gaze_position_guide(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void GazePupilSizeAbsolute(UserAtTime user, ref PupilSizeAbsolute data) {
            var err = world_writer_gaze_pupil_size_absolute(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void GazeEntrancePupil(UserAtTime user, ref EntrancePupilData data) {
            var err = world_writer_gaze_entrance_pupil(_context, user, ref data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        /// <summary>
        /// The slice overload passes the caller-built slice as is, so the memory it points to must
        /// remain valid for the whole call.
        /// </summary>
        public void InstanceLifetime(UserAtTime user, SliceInstanceLifetime slice) {
            var err = world_writer_instance_lifetime(_context, user, slice);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        /// <summary>
        /// The array and NativeArray overloads go through Interop helpers that throw on a failed
        /// write as well.
        /// </summary>
        public void InstanceLifetime(UserAtTime user, InstanceLifetime[] slice) {
            world_writer_instance_lifetime(_context, user, slice);
        }

        public void InstanceLifetime(UserAtTime user, NativeArray<InstanceLifetime> slice) {
            world_writer_instance_lifetime(_context, user, slice);
        }

        /// <summary>
        /// The slice form checks the returned code here; the array and NativeArray forms below hand
        /// their input to same-named Interop overloads.
        /// </summary>
        public void ObjectPoses(UserAtTime user, SliceObjectPose slice) {
            var err = world_writer_object_poses(_context, user, slice);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void ObjectPoses(UserAtTime user, ObjectPose[] slice) {
            world_writer_object_poses(_context, user, slice);
        }

        public void ObjectPoses(UserAtTime user, NativeArray<ObjectPose> slice) {
            world_writer_object_poses(_context, user, slice);
        }

        public void ObjectMeshes(UserAtTime user, SliceObjectMesh slice) {
            var err = world_writer_object_meshes(_context, user, slice);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void ObjectMeshes(UserAtTime user, ObjectMesh[] slice) {
            world_writer_object_meshes(_context, user, slice);
        }

        public void ObjectMeshes(UserAtTime user, NativeArray<ObjectMesh> slice) {
            world_writer_object_meshes(_context, user, slice);
        }

        /// <summary>
        /// Vertex positions and the index list travel as two separate slices, each with its own
        /// length, for the mesh identified by the mesh argument.
        /// </summary>
        public void MeshData(UserAtTime user, UInt64 mesh, SliceVector3f32 vertices, Slicei32 indices) {
            var err = world_writer_mesh_data(_context, user, mesh, vertices, indices);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void MeshData(UserAtTime user, UInt64 mesh, Vector3f32[] vertices, Int32[] indices) {
            world_writer_mesh_data(_context, user, mesh, vertices, indices);
        }

        public void MeshData(UserAtTime user, UInt64 mesh, NativeArray<Vector3f32> vertices, NativeArray<Int32> indices) {
            world_writer_mesh_data(_context, user, mesh, vertices, indices);
        }

        /// <summary>
        /// Attaches a text label to an entity ID; this is the only write that takes a plain string.
        /// </summary>
        public void EntityLabel(UserAtTime user, EntityLabelID entity, String label) {
            var err = world_writer_entity_label(_context, user, entity, label);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void ColliderGeometries(UserAtTime user, SliceColliderShape slice) {
            var err = world_writer_collider_geometries(_context, user, slice);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void ColliderGeometries(UserAtTime user, ColliderShape[] slice) {
            world_writer_collider_geometries(_context, user, slice);
        }

        public void ColliderGeometries(UserAtTime user, NativeArray<ColliderShape> slice) {
            world_writer_collider_geometries(_context, user, slice);
        }

        public void ColliderPoses(UserAtTime user, SliceColliderPose slice) {
            var err = world_writer_collider_poses(_context, user, slice);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void ColliderPoses(UserAtTime user, ColliderPose[] slice) {
            world_writer_collider_poses(_context, user, slice);
        }

        public void ColliderPoses(UserAtTime user, NativeArray<ColliderPose> slice) {
            world_writer_collider_poses(_context, user, slice);
        }

        public void Gizmos3d(UserAtTime user, SliceGizmo3D slice) {
            var err = world_writer_gizmos_3d(_context, user, slice);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void Gizmos3d(UserAtTime user, Gizmo3D[] slice) {
            world_writer_gizmos_3d(_context, user, slice);
        }

        public void Gizmos3d(UserAtTime user, NativeArray<Gizmo3D> slice) {
            world_writer_gizmos_3d(_context, user, slice);
        }

        /// <summary>
        /// The image descriptor goes by ref, and the pixel bytes go as a separate byte slice.
        /// </summary>
        public void Image(UserAtTime user, ref ImageDescriptor image, Sliceu8 data) {
            var err = world_writer_image(_context, user, ref image, data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void Image(UserAtTime user, ref ImageDescriptor image, Byte[] data) {
            world_writer_image(_context, user, ref image, data);
        }

        public void Image(UserAtTime user, ref ImageDescriptor image, NativeArray<Byte> data) {
            world_writer_image(_context, user, ref image, data);
        }

        public void ControllerButtonState(UserAtTime user, SliceControllerButtonState slice) {
            var err = world_writer_controller_button_state(_context, user, slice);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void ControllerButtonState(UserAtTime user, ControllerButtonState[] slice) {
            world_writer_controller_button_state(_context, user, slice);
        }

        public void ControllerButtonState(UserAtTime user, NativeArray<ControllerButtonState> slice) {
            world_writer_controller_button_state(_context, user, slice);
        }

        public void ControllerPoses(UserAtTime user, SliceControllerPose slice) {
            var err = world_writer_controller_poses(_context, user, slice);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void ControllerPoses(UserAtTime user, ControllerPose[] slice) {
            world_writer_controller_poses(_context, user, slice);
        }

        public void ControllerPoses(UserAtTime user, NativeArray<ControllerPose> slice) {
            world_writer_controller_poses(_context, user, slice);
        }

        /// <summary>
        /// Unlike the other writes, video frames are keyed by a bare user ID instead of a
        /// UserAtTime.
        /// </summary>
        public void VideoFrame(UInt64 user_id, ref VideoFrameDescriptor frame_data, Sliceu8 data) {
            var err = world_writer_video_frame(_context, user_id, ref frame_data, data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        public void VideoFrame(UInt64 user_id, ref VideoFrameDescriptor frame_data, Byte[] data) {
            world_writer_video_frame(_context, user_id, ref frame_data, data);
        }

        public void VideoFrame(UInt64 user_id, ref VideoFrameDescriptor frame_data, NativeArray<Byte> data) {
            world_writer_video_frame(_context, user_id, ref frame_data, data);
        }

        /// <summary>
        /// Registers a generic track described by request and returns its TrackHandle through the
        /// out parameter; GenericData needs this handle, so this call must come first.
        /// </summary>
        public void GenericDescriptor(Descriptor request, out TrackHandle handle) {
            var err = world_writer_generic_descriptor(_context, request, out handle);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        /// <summary>
        /// times is a slice of Int64 timestamps and data is an untyped pointer passed through
        /// unchanged; nothing here checks that the two agree with each other or with the
        /// descriptor.
        /// </summary>
        public void GenericData(TrackHandle handle, Slicei64 times, IntPtr data) {
            var err = world_writer_generic_data(_context, handle, times, data);
            if (err != Error.Ok) {
                throw new InteropException<Error>(err);
            }
        }

        /// <summary>
        /// Array form of GenericData; the data pointer is forwarded the same way as in the slice
        /// form.
        /// </summary>
        public void GenericData(TrackHandle handle, Int64[] times, IntPtr data) {
            world_writer_generic_data(_context, handle, times, data);
        }

        public void GenericData(TrackHandle handle, NativeArray<Int64> times, IntPtr data) {
            world_writer_generic_data(_context, handle, times, data);
        }
    }
    #pragma warning restore RECS0122 // Initializing type with StructLayout attribute can be simplified
}

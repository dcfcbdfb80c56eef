/*
 * Tests the collider, mesh, controller and gizmo recorders, and also the MeshHelper cube and scale
 * helpers and the Next enum helper. Most tests also attach TobiiFrameDataRecorder so that Frames
 * can turn each record's timestamp into a frame number. Lifetimes joins instance-lifetime records
 * with those frame numbers. Expected and actual data are sorted before they are compared, so the
 * order in which records are written is never asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tobii.Ocumen.Common;
using Tobii.Ocumen.IO;
using Tobii.Ocumen.Recording;
using Tobii.XR.Common;
using UnityEngine;
using UnityEngine.XR;
using Xunit;
using Mesh = UnityEngine.Mesh;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Colliders, meshes, controllers, gizmos and the mesh and enum helpers.</summary>
    public class SceneRecorderTests : EngineTest
    {
        /// <summary>
        /// An empty component that only hosts the RecordingManager built directly in the gizmo
        /// test.
        /// </summary>
        public sealed class Owner : MonoBehaviour
        {
        }

        private static T Add<T>(string name, Vector3 position) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        private static Mesh Cube(string name, Vector3 halfSize)
        {
            var mesh = new Mesh { name = name };
            MeshHelper.FillCubeMeshFrom(Vector3.zero, halfSize, mesh);
            return mesh;
        }

        /// <summary>
        /// Recorded ids are instance IDs cast to ulong; the unchecked cast turns a negative ID into
        /// a large value, and every expectation goes through the same conversion.
        /// </summary>
        private static ulong Id(Object o) => (ulong)o.GetInstanceID();

        /// <summary>
        /// Reads the translation from elements 12 to 14 of the matrix.
        /// </summary>
        private static Vector3 Position(Matrix4f32 m) => new Vector3(m.m12, m.m13, m.m14);

        /// <summary>
        /// Stops the manager and opens its file, so the data is read only after recording has
        /// ended.
        /// </summary>
        private OpenRecording Stop(TobiiRecordingManager manager)
        {
            manager.StopRecording();
            return new OpenRecording(RecordedFile);
        }

        /// <summary>
        /// Zips the frame-data stream's timestamps with its frame numbers; ToDictionary throws if
        /// two entries share a timestamp.
        /// </summary>
        private static Dictionary<long, uint> Frames(OpenRecording recording)
        {
            var frames = recording.Reader.LatestFrameNumbersFor(All);
            return frames.times.ToArray().Zip(frames.values.ToArray()).ToDictionary(p => p.First, p => p.Second);
        }

        /// <summary>
        /// Turns each lifetime record into (frame, instance, enabled), sorted by tuple order; a
        /// timestamp with no frame entry throws KeyNotFoundException.
        /// </summary>
        private static (uint, ulong, bool)[] Lifetimes(OpenRecording recording)
        {
            var frames = Frames(recording);
            var lifetimes = recording.Reader.LatestInstanceLifetimeFor(All);
            return lifetimes.times.ToArray().Zip(lifetimes.values.ToArray(), (t, l) => (frames[t], l.instance_id, l.enabled))
                .OrderBy(l => l).ToArray();
        }

        private static Shape MakeShape(ShapeType type, Vector3 p0, Vector3 p1) =>
            new Shape { shape_type = type, points0 = Point3f32.From(p0), points1 = Point3f32.From(p1) };

        [Fact]
        public void CollidersGetShapeTypeAndLabelOnceAndPosesWhenMovedWhileFlatAndUnsupportedOnesAreSkipped()
        {
            // The box's center offset and its size are expected back unchanged as the two AABB
            // points.
            var box = Add<BoxCollider>("Crate", new Vector3(1, 2, 3));
            (box.center, box.size) = (new Vector3(0, 0.5f, 0), new Vector3(1, 2, 3));
            // A radius of 0.25 is expected as a Sphere whose second point is 0.5 on every axis,
            // the diameter; being a trigger makes it ColliderType.Trigger.
            var ball = Add<SphereCollider>("Ball", new Vector3(0, 1, 4));
            (ball.radius, ball.isTrigger) = (0.25f, true);
            var capsules = Enumerable.Range(0, 3).Select(d => Add<CapsuleCollider>("Capsule" + d, Vector3.zero)).ToArray();
            foreach (var (capsule, d) in capsules.Select((c, d) => (c, d)))
            {
                (capsule.direction, capsule.radius, capsule.height) = (d, 0.5f, 3);
            }
            // The mesh collider is expected as an AABB built from its shared mesh's bounds.
            var floor = Add<MeshCollider>("Floor", Vector3.zero);
            floor.sharedMesh = Cube("Floor mesh", new Vector3(2, 0.1f, 2));
            // A box with zero height and the character controller are left out of the expected
            // shapes; the controller also logs that it is not supported.
            Add<BoxCollider>("Flat", Vector3.zero).size = new Vector3(1, 0, 1);
            Add<CharacterController>("Player", Vector3.zero);

            var manager = AddRecording(true, typeof(TobiiColliderRecorder), typeof(TobiiFrameDataRecorder));
            // All colliders are posed at frame 1, then the ball is moved between frames 2 and 3,
            // so it alone gets a second pose at frame 3.
            EngineHost.Step(2);
            ball.transform.position = new Vector3(0, 2, 4);
            EngineHost.Step(2);
            using var recording = Stop(manager);
            var reader = recording.Reader;

            ColliderShape Expected(Collider c, ColliderType type, Shape shape) => new ColliderShape
                { collider_id = Id(c), object_id = Id(c.gameObject), collider_type = type, shape = shape };
            var expected = new[]
            {
                Expected(box, ColliderType.Physical, MakeShape(ShapeType.AABB, new Vector3(0, 0.5f, 0), new Vector3(1, 2, 3))),
                Expected(ball, ColliderType.Trigger, MakeShape(ShapeType.Sphere, Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f))),
                Expected(capsules[0], ColliderType.Physical, MakeShape(ShapeType.AABB, Vector3.zero, new Vector3(3, 1, 1))),
                Expected(capsules[1], ColliderType.Physical, MakeShape(ShapeType.AABB, Vector3.zero, new Vector3(1, 3, 1))),
                Expected(capsules[2], ColliderType.Physical, MakeShape(ShapeType.AABB, Vector3.zero, new Vector3(1, 1, 3))),
                Expected(floor, ColliderType.Physical, MakeShape(ShapeType.AABB, floor.sharedMesh.bounds.center, floor.sharedMesh.bounds.size)),
            };
            Assert.Equal(expected.OrderBy(s => s.collider_id), reader.LatestColliderGeometriesFor(All).values.ToArray().OrderBy(s => s.collider_id));
            Assert.Equal(new Collider[] { box, ball, capsules[0], capsules[1], capsules[2], floor }.ToDictionary(c => Id(c.gameObject), c => c.name),
                reader.LatestEntityLabelsFor(All).Copied.ToDictionary(l => l.meta.entity, l => l.label));
            Assert.True(Logged(LogType.Log, "No support for type CharacterController used by Player."));

            // Poses of colliders outside the expected six are filtered out, so the assertion
            // covers only those.
            var frames = Frames(recording);
            var poses = reader.LatestColliderPosesFor(All);
            var posed = poses.times.ToArray().Zip(poses.values.ToArray(), (t, p) => (frame: frames[t], p.collider_id, p.frame_transform.local_to_world_matrix))
                .Where(p => expected.Any(s => s.collider_id == p.collider_id)).ToArray();
            Assert.Equal(expected.Select(s => (1u, s.collider_id)).Append((3u, Id(ball))).OrderBy(p => p),
                posed.Select(p => (p.frame, p.collider_id)).OrderBy(p => p));
            Assert.Equal(new Vector3(0, 2, 4), Position(posed.Last(p => p.collider_id == Id(ball)).local_to_world_matrix));
            // The box pose is its transform position (1,2,3); the center offset stays in the shape
            // only.
            Assert.Equal(new Vector3(1, 2, 3), Position(posed.Single(p => p.collider_id == Id(box)).local_to_world_matrix));
        }

        [Fact]
        public void ASecondRecordingWithTheSameRecorderWritesTheColliderShapesAgain()
        {
            // One manager records twice into two folders; each folder ends up holding a single
            // file.
            var box = Add<BoxCollider>("Box", Vector3.zero);
            var manager = AddRecording(false, typeof(TobiiColliderRecorder));
            var files = new[] { "first", "second" }.Select(name => Directory.CreateDirectory(Path.Combine(Dir, name)).FullName).ToArray();
            foreach (var folder in files)
            {
                manager.recordingPath = folder;
                manager.StartRecording();
                EngineHost.Step(2);
                manager.StopRecording();
            }

            Assert.False(Logged(LogType.Exception, ""));
            // The second file holds the box shape again, and no exception was logged.
            using var second = new OpenRecording(Directory.GetFiles(files[1]).Single());
            Assert.Equal(new[] { Id(box) }, second.Reader.LatestColliderGeometriesFor(All).values.ToArray().Select(s => s.collider_id));
        }

        [Fact]
        public void ColliderLifetimesFollowEnablingDeactivationAndDestruction()
        {
            var late = Add<BoxCollider>("Late", Vector3.zero);
            late.enabled = false;
            var switched = Add<BoxCollider>("Switched", Vector3.zero);
            var hidden = Add<BoxCollider>("Hidden", Vector3.zero);
            var doomed = Add<BoxCollider>("Doomed", Vector3.zero);
            // The ids are captured before Doomed is destroyed.
            var (lateId, switchedId, hiddenId, doomedId) = (Id(late), Id(switched), Id(hidden), Id(doomed));

            var manager = AddRecording(true, typeof(TobiiColliderRecorder), typeof(TobiiFrameDataRecorder));
            EngineHost.Step();
            switched.enabled = false;
            hidden.gameObject.SetActive(false);
            Object.Destroy(doomed.gameObject);
            EngineHost.Step();
            late.enabled = true;
            EngineHost.Step();
            hidden.gameObject.SetActive(true);
            EngineHost.Step();
            using var recording = Stop(manager);

            // Colliders enabled at start get no record at frame 1; only Late, which starts
            // disabled, does. A disabled component (Switched) is written once at frame 2. A
            // deactivated object (Hidden) or a destroyed one (Doomed) is written as false again
            // every frame until it returns, so Hidden gets false at 2 and 3 and true at 4.
            var expected = new[]
            {
                (1u, lateId, false),
                (2u, switchedId, false), (2u, hiddenId, false), (2u, doomedId, false),
                (3u, lateId, true), (3u, hiddenId, false), (3u, doomedId, false),
                (4u, hiddenId, true), (4u, doomedId, false),
            };
            Assert.Equal(expected.OrderBy(l => l), Lifetimes(recording));
            var frames = Frames(recording);
            var shapes = recording.Reader.LatestColliderGeometriesFor(All);
            // The Late collider's shape is first written at frame 3, when it is enabled, not at
            // the start.
            Assert.Equal(3u, frames[shapes.times.ToArray()[shapes.values.ToArray().ToList().FindIndex(s => s.collider_id == lateId)]]);
        }

        [Fact]
        public void MeshesAreWrittenOnceWithTheirObjectsLinksLabelsMovesAndVisibility()
        {
            var crateMesh = Cube("Crate mesh", new Vector3(0.5f, 0.25f, 1));
            var crate = Add<MeshFilter>("Crate", new Vector3(0, 0, 2));
            var twin = Add<MeshFilter>("Twin", new Vector3(1, 0, 2));
            // The two filters share one mesh, so it is expected once with two object links.
            foreach (var filter in new[] { crate, twin })
            {
                filter.sharedMesh = crateMesh;
                filter.gameObject.AddComponent<MeshRenderer>();
            }

            var manager = AddRecording(true, typeof(TobiiMeshRecorder), typeof(TobiiFrameDataRecorder));
            EngineHost.Step();
            crate.GetComponent<MeshRenderer>().enabled = false;
            EngineHost.Step();
            crate.transform.position = new Vector3(0, 1, 2);
            crate.GetComponent<MeshRenderer>().enabled = true;
            twin.gameObject.SetActive(false);
            EngineHost.Step(2);
            using var recording = Stop(manager);
            var reader = recording.Reader;
            var frames = Frames(recording);

            // The shared mesh is written once, at frame 1, with its vertices and triangle indices
            // unchanged.
            var mesh = reader.LatestMeshesFor(All).Copied.Single();
            Assert.Equal(Id(crateMesh), mesh.mesh_id);
            Assert.Equal(crateMesh.vertices, mesh.vertices.Select(v => new Vector3(v.x, v.y, v.z)));
            Assert.Equal(crateMesh.triangles, mesh.indices.ToArray());
            Assert.Equal(new uint[] { 1 }, recording.Times(TrackedData.Meshes).Select(t => frames[t]));

            var links = reader.LatestObjectMeshesFor(All);
            Assert.Equal(new[] { (Id(crate.gameObject), Id(crateMesh)), (Id(twin.gameObject), Id(crateMesh)) }.OrderBy(l => l),
                links.values.ToArray().Select(l => (l.object_id, l.mesh_id)).OrderBy(l => l));
            Assert.Equal(new[] { 1u, 1u }, links.times.ToArray().Select(t => frames[t]));
            // Labels cover both objects and the mesh itself.
            Assert.Equal(new Dictionary<ulong, string> { [Id(crate.gameObject)] = "Crate", [Id(twin.gameObject)] = "Twin", [Id(crateMesh)] = "Crate mesh" },
                reader.LatestEntityLabelsFor(All).Copied.ToDictionary(l => l.meta.entity, l => l.label));

            var poses = reader.LatestObjectPosesFor(All);
            var moves = poses.times.ToArray().Zip(poses.values.ToArray(), (t, p) => (frames[t], p.object_id, Position(p.frame_transform.local_to_world_matrix)));
            // Both objects are posed at frame 1, and only the crate gets another pose at frame 3,
            // after it moves.
            Assert.Equal(new[] { (1u, Id(crate.gameObject), new Vector3(0, 0, 2)), (1u, Id(twin.gameObject), new Vector3(1, 0, 2)), (3u, Id(crate.gameObject), new Vector3(0, 1, 2)) }
                .OrderBy(p => (p.Item1, p.Item2)), moves.OrderBy(p => (p.Item1, p.Item2)));

            ulong crateId = Id(crate.gameObject), twinId = Id(twin.gameObject);
            // Turning the crate's renderer off writes false at 2 and turning it on writes true at
            // 3; the deactivated twin is written false at 3 and again at 4.
            var expected = new[] { (2u, crateId, false), (3u, crateId, true), (3u, twinId, false), (4u, twinId, false) };
            Assert.Equal(expected.OrderBy(l => l), Lifetimes(recording));
        }

        [Fact]
        public void StaticBatchedMeshesGetAnIdentityPoseByMeshIdSkinnedOnesAreBakedOnceAndUnreadableOnesSkipped()
        {
            var floor = Add<MeshFilter>("Floor", new Vector3(0, -1, 0));
            floor.sharedMesh = Cube("Floor mesh", new Vector3(5, 0.1f, 5));
            floor.gameObject.AddComponent<MeshRenderer>();
            // Static batching replaces the floor's shared mesh with a combined one, which is read
            // back on the next line.
            StaticBatchingUtility.Combine(floor.gameObject);
            var combined = floor.sharedMesh;
            var arm = Add<SkinnedMeshRenderer>("Arm", new Vector3(0, 1, 0));
            arm.sharedMesh = Cube("Arm mesh", new Vector3(0.1f, 0.4f, 0.1f));
            // The arm's original vertices are kept because its mesh is scaled after frame 1.
            var armVertices = arm.sharedMesh.vertices;
            var ghost = Add<MeshFilter>("Ghost", Vector3.zero);
            ghost.sharedMesh = Cube("Ghost mesh", Vector3.one);
            // Uploading with true makes the ghost's mesh unreadable, so it is expected to be
            // skipped.
            ghost.sharedMesh.UploadMeshData(true);
            ghost.gameObject.AddComponent<MeshRenderer>();
            // A renderer with no filter and a skinned renderer with no mesh are also absent from
            // the results.
            Add<MeshRenderer>("Bare", Vector3.zero);
            Add<SkinnedMeshRenderer>("Unskinned", Vector3.zero);

            var manager = AddRecording(true, typeof(TobiiMeshRecorder), typeof(TobiiFrameDataRecorder));
            EngineHost.Step();
            // The skinned mesh is scaled after frame 1, but the recorded vertices remain
            // armVertices, so it is baked only once.
            MeshHelper.ScaleMesh(arm.sharedMesh, Vector3.one * 2);
            EngineHost.Step(2);
            using var recording = Stop(manager);
            var reader = recording.Reader;
            var frames = Frames(recording);

            var meshes = reader.LatestMeshesFor(All).Copied.ToDictionary(m => m.mesh_id, m => m.vertices.Select(v => new Vector3(v.x, v.y, v.z)).ToArray());
            // The skinned mesh is keyed by the renderer's id rather than its mesh's id, and that
            // entity is labelled "Arm mesh".
            Assert.Equal(new[] { Id(combined), Id(arm) }.OrderBy(id => id), meshes.Keys);
            Assert.Equal(combined.vertices, meshes[Id(combined)]);
            Assert.Equal(armVertices, meshes[Id(arm)]);
            Assert.Equal(new uint[] { 1, 1 }, recording.Times(TrackedData.Meshes).Select(t => frames[t]));
            Assert.Equal(new[] { (Id(floor.gameObject), Id(combined)), (Id(arm.gameObject), Id(arm)) }.OrderBy(l => l),
                reader.LatestObjectMeshesFor(All).values.ToArray().Select(l => (l.object_id, l.mesh_id)).OrderBy(l => l));
            Assert.Equal("Arm mesh", reader.LatestEntityLabelsFor(All).Copied.Single(l => l.meta.entity == Id(arm)).label);

            var poses = reader.LatestObjectPosesFor(All);
            var posed = poses.times.ToArray().Zip(poses.values.ToArray(), (t, p) => (frames[t], p.object_id, p.frame_transform.local_to_world_matrix)).ToArray();
            // The arm object is posed once, while the combined mesh id is posed at each of frames
            // 1 to 3 with an identity matrix; the floor object itself gets no pose.
            Assert.Equal(new[] { (1u, Id(arm.gameObject)), (1u, Id(combined)), (2u, Id(combined)), (3u, Id(combined)) }.OrderBy(p => p),
                posed.Select(p => (p.Item1, p.object_id)).OrderBy(p => p));
            Assert.All(posed.Where(p => p.object_id == Id(combined)), p => Assert.Equal(Matrix4f32.From(Matrix4x4.identity), p.local_to_world_matrix));
        }

        private static InputDevice Controller(string name, InputDeviceCharacteristics side, XRInputSubsystem input, Vector3 position, Quaternion rotation)
        {
            // The side flag is combined with Controller; a None side is expected back as
            // XRInputDevice.Other.
            var device = InputDevices.Register(name, InputDeviceCharacteristics.Controller | side, input);
            device.SetFeatureValue(CommonUsages.devicePosition, position);
            device.SetFeatureValue(CommonUsages.deviceRotation, rotation);
            return device;
        }

        [Fact]
        public void ControllerPosesAreInWorldSpaceFromTheRigRootOnFloorOriginAndTheCameraParentOnDeviceOrigin()
        {
            StartRendering();
            // The recorder waits for a camera that shows up a frame later.
            var manager = AddRecording(true, typeof(TobiiControllerRecorder));
            EngineHost.Step();
            var camera = AddMainCamera(new Vector3(0, 1.6f, 0));
            // The rig root is at (10,0,0) and yawed 90°, which maps a local (x,y,z) to (z,y,-x)
            // before the offset.
            camera.transform.root.position = new Vector3(10, 0, 0);
            camera.transform.root.rotation = Quaternion.Euler(0, 90, 0);
            camera.transform.parent.localPosition = new Vector3(0, 0.5f, 0);
            var floor = new XRInputSubsystem();
            floor.TrySetTrackingOriginMode(TrackingOriginModeFlags.Floor);
            var device = new XRInputSubsystem();
            device.TrySetTrackingOriginMode(TrackingOriginModeFlags.Device);
            // On floor origin, relative to the root: (0.2,1,0.3) becomes (0.3,1,-0.2), giving
            // (10.3,1,-0.2). The yaw of -90° cancels the root's turn, so the x axis stays (1,0,0).
            Controller("Left", InputDeviceCharacteristics.Left, floor, new Vector3(0.2f, 1, 0.3f), Quaternion.Euler(0, -90, 0));
            // On device origin, relative to the camera parent at (10,0.5,0): (-0.2,0,0.4) becomes
            // (0.4,0,0.2), giving (10.4,0.5,0.2). With no own rotation, the x axis is turned to
            // (0,0,-1).
            Controller("Right", InputDeviceCharacteristics.Right, device, new Vector3(-0.2f, 0, 0.4f), Quaternion.identity);
            Controller("Puck", InputDeviceCharacteristics.None, floor, Vector3.zero, Quaternion.identity);

            EngineHost.Step(3);
            using var recording = Stop(manager);

            var poses = recording.Reader.LatestControllerPosesFor(All).Copied;
            // Three steps give three poses per device, and Skip(6) keeps the last three.
            Assert.Equal(new[] { 3, 3, 3 }, new[] { XRInputDevice.Left, XRInputDevice.Right, XRInputDevice.Other }.Select(d => poses.Count(p => p.device == d)));
            var pose = poses.Skip(6).ToDictionary(p => p.device, p => p.transform.local_to_world_matrix);
            // The tolerance of 1e-5 covers float rounding in the rotations.
            void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-5f, $"{expected} != {actual}");
            Near(new Vector3(10.3f, 1, -0.2f), Position(pose[XRInputDevice.Left]));
            Near(new Vector3(1, 0, 0), new Vector3(pose[XRInputDevice.Left].m0, pose[XRInputDevice.Left].m1, pose[XRInputDevice.Left].m2));
            Near(new Vector3(10.4f, 0.5f, 0.2f), Position(pose[XRInputDevice.Right]));
            Near(new Vector3(0, 0, -1), new Vector3(pose[XRInputDevice.Right].m0, pose[XRInputDevice.Right].m1, pose[XRInputDevice.Right].m2));
            Near(new Vector3(10, 0, 0), Position(pose[XRInputDevice.Other]));
        }

        [Fact]
        public void ControllerButtonStatesAreWrittenOnlyWhenTheyChange()
        {
            StartRendering();
            AddMainCamera(new Vector3(0, 1.6f, 0));
            var input = new XRInputSubsystem();
            input.TrySetTrackingOriginMode(TrackingOriginModeFlags.Floor);
            var left = Controller("Left", InputDeviceCharacteristics.Left, input, Vector3.zero, Quaternion.identity);
            var right = Controller("Right", InputDeviceCharacteristics.Right, input, Vector3.zero, Quaternion.identity);
            left.SetFeatureValue(CommonUsages.gripButton, true);
            right.SetFeatureValue(CommonUsages.triggerButton, false);

            var manager = AddRecording(true, typeof(TobiiControllerRecorder), typeof(TobiiFrameDataRecorder));
            // Both initial states are written at frame 1; the right trigger then changes at frames
            // 3 and 5, and the left grip never changes again, which gives 1, 3, 5.
            EngineHost.Step(2);
            right.SetFeatureValue(CommonUsages.triggerButton, true);
            EngineHost.Step(2);
            right.SetFeatureValue(CommonUsages.triggerButton, false);
            EngineHost.Step(2);
            using var recording = Stop(manager);

            var states = recording.Reader.LatestControllerButtonStatesFor(All).ToArray();
            Assert.Equal(new[] { (XRInputDevice.Left, true, false), (XRInputDevice.Right, false, true), (XRInputDevice.Right, false, false) },
                states.Select(s => (s.device, s.grip_button, s.trigger_button)));
            var frames = Frames(recording);
            Assert.Equal(new uint[] { 1, 3, 5 }, recording.Times(TrackedData.ControllerButtons).Select(t => frames[t]));
        }

        [Fact]
        public void GizmoRecorderWritesEachEnabledColliderOnceAtItsPose()
        {
            var box = Add<BoxCollider>("Box", new Vector3(1, 2, 3));
            var sphere = Add<SphereCollider>("Sphere", new Vector3(-1, 0, 4));
            var late = Add<CapsuleCollider>("Late", new Vector3(0, 0, 5));
            late.enabled = false;
            var file = Path.Combine(Dir, "gizmos.ocumen");

            var gizmos = new RecordingManager();
            // With no frame-data recorder here, raw timestamps are compared.
            gizmos.Start(new GameObject("Owner").AddComponent<Owner>(), 1, new IRecorder[] { new GizmoRecorder() }, file);
            EngineHost.Step();
            // The box moves after its gizmo is written, yet it stays at (1,2,3), so each gizmo is
            // written once.
            box.transform.position = new Vector3(9, 9, 9);
            late.transform.position = new Vector3(0, 1, 5);
            // Late is written only once it is enabled, at its new position and after the box.
            late.enabled = true;
            EngineHost.Step(2);
            gizmos.Stop();

            using var recording = new OpenRecording(file);
            var written = recording.Reader.LatestGizmos3dFor(All);
            var times = written.times.ToArray();
            var placed = written.values.ToArray().Select((g, i) => (g.gizmo_id, time: times[i], at: Position(g.frame_transform.local_to_world_matrix))).ToArray();
            Assert.Equal(new[] { (Id(box), new Vector3(1, 2, 3)), (Id(sphere), new Vector3(-1, 0, 4)), (Id(late), new Vector3(0, 1, 5)) }.OrderBy(g => g.Item1),
                placed.Select(g => (g.gizmo_id, g.at)).OrderBy(g => g.gizmo_id));
            Assert.True(placed.Single(g => g.gizmo_id == Id(late)).time > placed.Single(g => g.gizmo_id == Id(box)).time);
        }

        [Fact]
        public void CubeMeshHasEightCornersAndTwelveOutwardTrianglesScalesAndRejectsAFlatSize()
        {
            var mesh = new Mesh();
            // A center of (1,2,3) with half-size (0.5,1,2) spans x 0.5 to 1.5, y 1 to 3 and z 1 to
            // 5.
            MeshHelper.FillCubeMeshFrom(new Vector3(1, 2, 3), new Vector3(0.5f, 1, 2), mesh);
            var corners = from x in new[] { 0.5f, 1.5f } from y in new[] { 1f, 3f } from z in new[] { 1f, 5f } select new Vector3(x, y, z);
            Assert.Equal(corners.OrderBy(v => (v.x, v.y, v.z)), mesh.vertices.OrderBy(v => (v.x, v.y, v.z)));
            var v = mesh.vertices;
            var t = mesh.triangles;
            // Twelve triangles take 36 indices.
            Assert.Equal(36, t.Length);
            for (var i = 0; i < t.Length; i += 3)
            {
                var normal = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                // A triangle faces outward when its normal points away from the cube center, so
                // its dot with the centroid minus the center is positive.
                Assert.True(Vector3.Dot(normal, (v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3 - new Vector3(1, 2, 3)) > 0);
            }

            // Every vertex is multiplied by (2,1,-1), which moves the bounds center from (1,2,3)
            // to (2,2,-3).
            MeshHelper.ScaleMesh(mesh, new Vector3(2, 1, -1));
            Assert.Equal(v.Select(p => new Vector3(2 * p.x, p.y, -p.z)), mesh.vertices);
            Assert.Equal(new Vector3(2, 2, -3), mesh.bounds.center);

            var scaled = mesh.vertices;
            // A zero size logs an error and leaves both vertices and triangles as they were.
            MeshHelper.FillCubeMeshFrom(Vector3.zero, new Vector3(1, 0, 1), mesh);
            Assert.True(Logged(LogType.Error, "Illegal cube with at least one dimension zero."));
            Assert.Equal(scaled, mesh.vertices);
            Assert.Equal(t, mesh.triangles);
        }

        [Fact]
        public void NextEnumMemberWrapsFromTheLastToTheFirstAndRejectsNonEnums()
        {
            // Sphere is the last member checked and wraps to Point; an int is not an enum and
            // throws ArgumentException.
            Assert.Equal(ShapeType.Line, ShapeType.Point.Next());
            Assert.Equal(ShapeType.Sphere, ShapeType.AABB.Next());
            Assert.Equal(ShapeType.Point, ShapeType.Sphere.Next());
            Assert.Throws<ArgumentException>(() => 5.Next());
        }
    }
}

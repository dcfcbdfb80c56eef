/*
 * Exercises the recording library end to end: values are written with WorldWriter to a file or a
 * callback, opened through WorldConnector and WorldReader, and compared with what was written.
 * Each family of kinds has a Write and a Check method sharing the static fixture values below, so
 * the same pair serves the file round trip and the callback writer. Other tests cover how time
 * ranges pick records, reading several files as one, generic tracks, reading a file while it is
 * still written, error reporting, and the math helpers against the engine's matrices and
 * quaternions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Tobii.Ocumen.IO;
using Tobii.XR.Common;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>WorldWriter, WorldConnector, WorldReader, MultipleFiles and the math helpers.</summary>
    public class ReadWriteTests : EngineTest
    {
        /// <summary>
        /// Each round trip writes one family of kinds to a file and checks it read back.
        /// </summary>
        [Fact]
        public void HeadsetFrameAndGazeKindsReadBackAsWritten() => RoundTrip(WriteHeadsetAndGaze, CheckHeadsetAndGaze);

        [Fact]
        public void SceneKindsReadBackAsWrittenThroughEveryOverload() => RoundTrip(WriteScene, CheckScene);

        [Fact]
        public void ImageControllerAndVideoKindsReadBackAsWrittenThroughEveryOverload() => RoundTrip(WriteDevices, CheckDevices);

        [Fact]
        public void CallbackWriterHandsItsBytesOverOnHandleIoAndFlushAndTheyReadBackAsAFile()
        {
            // Collects what the writer hands to the callback, in order.
            var bytes = new List<byte>();
            DataCallback callback = data => bytes.AddRange(data);
            using (var writer = WorldWriter.FromCallback(callback))
            {
                WriteHeadsetAndGaze(writer);
                // Writing alone hands nothing over; bytes only reach the callback from HandleIo or
                // Flush.
                Assert.Empty(bytes);
                writer.HandleIo();
                var handled = bytes.Count;
                // More than the 32-byte header, so records were handed over too.
                Assert.True(handled > 32);
                WriteScene(writer);
                WriteDevices(writer);
                writer.Flush();
                // Flush hands over the scene and device records written after HandleIo.
                Assert.True(bytes.Count > handled);
            }
            // Keeps the delegate alive until the writer is disposed, because native code holds a
            // pointer to it that the garbage collector cannot see.
            GC.KeepAlive(callback);

            var file = Path.Combine(Dir, "callback.ocumen");
            // The handed-over bytes make a complete recording that reads back like one written to
            // a file directly.
            File.WriteAllBytes(file, bytes.ToArray());
            using var recording = new OpenRecording(file);
            CheckHeadsetAndGaze(recording.Reader);
            CheckScene(recording.Reader);
            CheckDevices(recording.Reader);
        }

        [Fact]
        public void RangesGiveAllInTimeOrderTheLastOrTheLatestPerIdUpToTheirEnd()
        {
            var file = Write("ranges.ocumen", w =>
            {
                // Frames are written out of time order, at 30, 10 and 20, to show reads come back
                // sorted by time.
                foreach (var frame in new uint[] { 3, 1, 2 })
                {
                    // A copy is needed because the writer takes the frame by ref and a foreach
                    // variable cannot be passed by ref.
                    var f = frame;
                    w.FrameNumber(U(10 * f), ref f);
                    // Negating a uint yields a long, so the right ray is Ray(-1), Ray(-2) and so
                    // on.
                    var gaze = new BinocularGaze { left = Ray(f), right = Ray(-f) };
                    w.GazeBinocular(U(10 * f), ref gaze);
                }
                // Mesh 7 is written twice; only the later version should count as latest.
                w.MeshData(U(10), 7, new[] { V(1) }, new[] { 0 });
                w.MeshData(U(20), 7, new[] { V(2) }, new[] { 0 });
                w.MeshData(U(30), 8, new[] { V(3) }, new[] { 0 });
                w.EntityLabel(U(10), Label(1), "a");
                w.EntityLabel(U(20), Label(1), "b");
                w.EntityLabel(U(30), Label(2), "c");
                // Object 1 is relinked at 20 and object 2 at 30.
                w.ObjectMeshes(U(10), new[] { Link(1, 7), Link(2, 7) });
                w.ObjectMeshes(U(20), new[] { Link(1, 8) });
                w.ObjectMeshes(U(30), new[] { Link(2, 8) });
            });
            using var recording = new OpenRecording(file);
            var r = recording.Reader;

            // The inclusive range 10 to 25 holds the frames at 10 and 20, in time order though 20
            // was written after 30.
            var frames = r.LatestFrameNumbersFor(Range(10, 25));
            Assert.Equal(new long[] { 10, 20 }, frames.times.ToArray());
            Assert.Equal(new uint[] { 1, 2 }, frames.values.ToArray());
            // Frame numbers come only from records inside the range, and none lies at 25.
            Assert.Empty(recording.FrameNumbers(At(25)));
            var gaze = r.LatestGazeBinocularFor(Range(0, 25)).ToNullable().Value;
            // The latest gaze up to 25 is the one at 20; a range past every record gives null.
            Assert.Equal((20L, Ray(2)), (gaze.time, gaze.value.left));
            Assert.Null(r.LatestGazeBinocularFor(Range(31, 99)).ToNullable());

            // Per-id kinds give each id's latest version up to the range end: mesh 7's version at
            // 20, while mesh 8 at 30 is too late.
            var mesh = Assert.Single(r.LatestMeshesFor(At(25)));
            Assert.Equal(7UL, mesh.mesh_id);
            Assert.Equal(new[] { V(2) }, mesh.vertices.ToArray());
            // Entity 1's label at 20 replaced the one at 10; entity 2's came at 30.
            Assert.Equal(new[] { (1UL, "b") }, r.LatestEntityLabelsFor(At(25)).Select(l => (l.meta.entity, l.label)));
            var links = r.LatestObjectMeshesFor(At(25));
            Assert.Equal(new long[] { 10, 20 }, links.times.ToArray());
            // Latest link per object up to 25, ordered by time: object 2 still on mesh 7 from 10,
            // object 1 on mesh 8 from 20.
            Assert.Equal(new[] { (2UL, 7UL), (1UL, 8UL) }, links.values.Select(m => (m.object_id, m.mesh_id)));
        }

        [Fact]
        public void SeveralFilesReadAsOneTakeEachKindFromTheFirstFileThatHasIt()
        {
            var first = Write("first.ocumen", w =>
            {
                var frame = 1u;
                w.FrameNumber(U(10), ref frame);
                w.EntityLabel(U(10), Label(1), "first");
            });
            var second = Write("second.ocumen", w =>
            {
                var frame = 2u;
                w.FrameNumber(U(20), ref frame);
                // The second file also holds user 2.
                w.FrameNumber(U(20, 2), ref frame);
                w.EntityLabel(U(20), Label(1), "second");
                w.GazeCombined(U(20), ref Combined);
            });
            using var files = MultipleFiles.New();
            files.AddFile(first);
            files.AddFile(second);
            using var connector = WorldConnector.FromMultipleFiles(files.Context);
            using var reader = WorldReader.FromConnector(connector.Context);
            // One incremental read takes in both files.
            reader.ReadIncremental();

            Assert.Equal(new ulong[] { 1, 2 }, reader.ListUsers().ToArray());
            // Both files hold frame numbers and labels for user 1, but only the first file's are
            // returned.
            Assert.Equal(new uint[] { 1 }, reader.LatestFrameNumbersFor(All).values.ToArray());
            Assert.Equal("first", Assert.Single(reader.LatestEntityLabelsFor(All)).label);
            // Combined gaze is only in the second file, so it comes from there.
            Assert.Equal(Combined, reader.LatestGazeCombinedFor(All).ToNullable()?.value);
            var user2 = All;
            user2.user_id = 2;
            // For user 2 only the second file has frame numbers.
            Assert.Equal(new uint[] { 2 }, reader.LatestFrameNumbersFor(user2).values.ToArray());
        }

        [Fact]
        public unsafe void GenericTracksReadBackByClassPropertyEntityAndUser()
        {
            var values = new[] { 60f, 61f, 62f, 63f };
            string file;
            // Pinning keeps the values' address fixed while the writer reads through the pointer;
            // Write disposes the writer inside this block.
            fixed (float* p = values)
            {
                var data = (IntPtr)p;
                file = Write("generic.ocumen", w =>
                {
                    // One F32 track: class Heart, property rate, entity 3, user 1, 4 bytes per
                    // sample.
                    w.GenericDescriptor(new Descriptor { cls = "Heart", prop = "rate", entity_id = 3, user = 1, len = sizeof(float), well_known_type = WellKnownType.F32 }, out var handle);
                    using (var times = new NativeArray<long>(new[] { 10L }, Allocator.Temp)) w.GenericData(handle, new Slicei64(times), data);
                    // Adding an int to an IntPtr moves by bytes, so data + 4 is the second float;
                    // the array overload writes 61 and 62 at times 20 and 30, and data + 12 below
                    // is 63.
                    w.GenericData(handle, new[] { 20L, 30L }, data + 4);
                    using (var times = new NativeArray<long>(new[] { 40L }, Allocator.Temp)) w.GenericData(handle, times, data + 12);
                });
            }
            using var recording = new OpenRecording(file);
            var r = recording.Reader;

            r.GenericDescriptor("Heart", "rate", 3, 1, out var track);
            // Times 15 to 40 leave out the sample at 10 and include the one at 40, giving 3.
            r.GenericCount(track, 15, 40, out var count);
            Assert.Equal(3u, count);
            var read = new float[count];
            var readTimes = new long[count];
            // The buffer stays pinned while the reader fills it with count floats.
            fixed (float* p = read) r.GenericData(track, 15, 40, readTimes, (IntPtr)p);
            Assert.Equal(new long[] { 20, 30, 40 }, readTimes);
            Assert.Equal(new[] { 61f, 62f, 63f }, read);

            var known = Assert.Single(r.TrackedWellKnowns(1));
            Assert.Equal(WellKnownType.F32, known.track_type);
            var info = Assert.Single(r.TrackedWellKnownsInfo(known.track_handle, 1));
            Assert.Equal(("Heart", "rate", 3UL, 1UL), (info.cls, info.prop, info.entity, info.user));
            // Asking for an entity without a track throws.
            Assert.Throws<InteropException<Error>>(() => r.GenericDescriptor("Heart", "rate", 4, 1, out _));
        }

        [Fact]
        public void AFileBeingWrittenIsReadFurtherEachTimeItIsFlushed()
        {
            var file = Path.Combine(Dir, "live.ocumen");
            // Writer and connector open the same file at once.
            using var writer = WorldWriter.FromUri(file);
            using var connector = WorldConnector.FromFile(file);
            using var reader = WorldReader.FromConnector(connector.Context);
            connector.ConnectionState(out var state);
            // Before the first flush the file holds no header yet.
            Assert.Equal(ConnectionReadyState.NotReady, state);

            var frame = 1u;
            writer.FrameNumber(U(10), ref frame);
            writer.Flush();
            connector.ConnectionState(out state);
            Assert.Equal(ConnectionReadyState.HeadersReady, state);
            connector.AppVersion(out var app);
            connector.StreamVersion(out var stream);
            // The header carries the data and stream versions the library reports.
            Assert.Equal((Interop.version_ocumen_data(), Interop.version_low_level_stream()), (app, stream));
            connector.CheckCompatible();
            reader.ReadIncremental();
            Assert.Equal(new uint[] { 1 }, reader.LatestFrameNumbersFor(All).values.ToArray());

            frame = 2;
            writer.FrameNumber(U(30), ref frame);
            writer.GazeCombined(U(20), ref Combined);
            // Records not yet flushed stay invisible to the reader.
            reader.ReadIncremental();
            Assert.Single(reader.LatestFrameNumbersFor(All).values);
            writer.Flush();
            reader.ReadIncremental();
            Assert.Equal(new uint[] { 1, 2 }, reader.LatestFrameNumbersFor(All).values.ToArray());
            var info = reader.RecordingInformation();
            // first and last are the earliest and latest record times and duration their
            // difference: 30 - 10 = 20.
            Assert.Equal((10L, 30L, 20L), (info.first, info.last, info.duration));
            Assert.Equal(new[] { TrackedData.FrameNumber, TrackedData.GazeCombined }, reader.TrackedData(1).ToArray());
            Assert.Equal(new long[] { 10, 30 }, reader.TrackTimes(1, TrackedData.FrameNumber).ToArray());
        }

        [Fact]
        public void MissingFilesUnknownStreamVersionsDamagedRecordsAndNullContextsAreErrors()
        {
            var missing = Assert.Throws<InteropException<Error>>(() => WorldConnector.FromFile(Path.Combine(Dir, "missing.ocumen")));
            Assert.Equal(Error.Error, missing.Error);

            var file = Write("frames.ocumen", w =>
            {
                for (var f = 1u; f <= 3; f++) w.FrameNumber(U(10 * f), ref f);
            });
            var bytes = File.ReadAllBytes(file);
            // Offset 20 holds the stream version's major number, as StreamVersion shows below; 9
            // makes the file claim an unknown format.
            bytes[20] = 9;
            var future = Path.Combine(Dir, "future.ocumen");
            File.WriteAllBytes(future, bytes);
            using (var connector = WorldConnector.FromFile(future))
            {
                connector.StreamVersion(out var version);
                Assert.Equal(9, version.major);
                // The file still opens, but CheckCompatible rejects the unknown major version.
                Assert.Equal(Error.Error, Assert.Throws<InteropException<Error>>(connector.CheckCompatible).Error);
            }

            // Header 32 bytes, then frame number records of 24 + 4 + 4 bytes: flip the second one's payload.
            bytes = File.ReadAllBytes(file);
            // 32 + 32 + 24 = 88 is the first payload byte of the second record; XOR with 0xFF
            // inverts all its bits.
            bytes[32 + 32 + 24] ^= 0xFF;
            var damaged = Path.Combine(Dir, "damaged.ocumen");
            File.WriteAllBytes(damaged, bytes);
            var errors = new List<Error>();
            // Collects errors the reader reports instead of throwing them.
            ErrorCallback onError = (error, _) => errors.Add(error);
            using (var connector = WorldConnector.FromFile(damaged))
            using (var reader = WorldReader.FromConnector(connector.Context))
            {
                reader.SetErrorCallback(onError, IntPtr.Zero);
                reader.ReadIncremental();
                // The damage is reported once and only frame 1 comes back, not frame 3 after the
                // damaged record.
                Assert.Equal(new[] { Error.Error }, errors);
                Assert.Equal(new uint[] { 1 }, reader.LatestFrameNumbersFor(All).values.ToArray());
            }
            // Keeps the callback delegate alive while native code may still call it.
            GC.KeepAlive(onError);

            var nullContext = Assert.Throws<InteropException<Error>>(() => WorldReader.FromConnector(IntPtr.Zero));
            // A null context is rejected with its own error code.
            Assert.Equal(Error.NullPointerPassed, nullContext.Error);
        }

        [Fact]
        public void MathHelpersGiveTheEnginesMatricesAndQuaternions()
        {
            var position = new Vector3(1, -2, 3);
            var axis = new Vector3(1, 2, 2);
            var engine = Quaternion.AngleAxis(70, axis);
            var axis32 = Vector3f32.From(axis);
            var q = Interop.quaternion_from_angle_axis(70, ref axis32);
            // The engine's quaternion has x, y, z, w; the library's has scalar s and vector v, so
            // both are compared in w, x, y, z order.
            Near(new[] { engine.w, engine.x, engine.y, engine.z }, new[] { q.s, q.v.x, q.v.y, q.v.z });

            var trs = Matrix4x4.TRS(position, engine, Vector3.one);
            var translation = Vector3f32.From(position);
            var m = Interop.matrix4_from_translation_rotation(ref translation, ref q);
            // Matrices are compared as floats in memory order after conversion to Matrix4f32.
            Near(Floats(Matrix4f32.From(Matrix4x4.Translate(position))), Floats(Interop.matrix4_from_translation(1, -2, 3)));
            Near(Floats(Matrix4f32.From(trs)), Floats(m));
            Near(Floats(Matrix4f32.From(trs.inverse)), Floats(Interop.matrix4_invert(ref m)));
        }

        /// <summary>
        /// Reinterprets the matrix's memory as its floats instead of reading fields one by one.
        /// </summary>
        private static float[] Floats(Matrix4f32 m) => MemoryMarshal.Cast<Matrix4f32, float>(MemoryMarshal.CreateSpan(ref m, 1)).ToArray();

        /// <summary>
        /// Pairwise comparison within 1e-5; Zip stops at the shorter array.
        /// </summary>
        private static void Near(float[] expected, float[] actual) => Assert.All(expected.Zip(actual), p => Assert.Equal(p.First, p.Second, 1e-5f));

        /// <summary>
        /// The writer is disposed before the path is returned and read.
        /// </summary>
        private string Write(string name, Action<WorldWriter> write)
        {
            var file = Path.Combine(Dir, name);
            using (var writer = WorldWriter.FromUri(file)) write(writer);
            return file;
        }

        /// <summary>
        /// Both file round trips use the same name, round-trip.ocumen, in Dir.
        /// </summary>
        private void RoundTrip(Action<WorldWriter> write, Action<WorldReader> check)
        {
            using var recording = new OpenRecording(Write("round-trip.ocumen", write));
            check(recording.Reader);
        }

        /// <summary>
        /// User 1 unless given; the several-files test also writes user 2.
        /// </summary>
        private static UserAtTime U(long time, ulong user = 1) => new UserAtTime { user_id = user, time = time };
        /// <summary>
        /// Both ends inclusive, always user 1.
        /// </summary>
        private static UserInTimeRange Range(long first, long last) => new UserInTimeRange { user_id = 1, first_inclusive = first, last_inclusive = last };
        /// <summary>
        /// A different rigid transform per x, so each written matrix is distinct.
        /// </summary>
        private static Matrix4f32 M(float x) => Matrix4f32.From(Matrix4x4.TRS(new Vector3(x, 2 * x, -x), Quaternion.AngleAxis(10 * x, new Vector3(1, 2, 3)), Vector3.one));
        private static Vector3f32 V(float x) => new Vector3f32 { x = x, y = x + 0.5f, z = -x };
        private static Point3f32 P(float x) => new Point3f32 { x = x, y = 2 * x, z = 3 };
        private static Rayf32 Ray(float x) => new Rayf32 { origin = P(x), direction = V(x) };
        private static EntityFrameTransform F(int i) => new EntityFrameTransform { local_to_world_matrix = M(i) };
        private static EntityLabelID Label(ulong entity) => new EntityLabelID { entity = entity };
        private static ObjectMesh Link(ulong item, ulong mesh) => new ObjectMesh { object_id = item, mesh_id = mesh };
        /// <summary>
        /// Items for 1, 2 and 3, matching the times ThreeWays writes them at.
        /// </summary>
        private static T[] Three<T>(Func<int, T> make) => new[] { make(1), make(2), make(3) };

        /// <summary>Writes items 1, 2 and 3 at times 1, 2 and 3 through the slice, array and NativeArray overloads.</summary>
        private static void ThreeWays<T>(T[] items, Action<UserAtTime, NativeArray<T>> slice, Action<UserAtTime, T[]> array, Action<UserAtTime, NativeArray<T>> native) where T : struct
        {
            // The NativeArray is disposed right after the call, so the writer must have taken its
            // contents by then.
            using (var first = new NativeArray<T>(new[] { items[0] }, Allocator.Temp)) slice(U(1), first);
            array(U(2), new[] { items[1] });
            using (var third = new NativeArray<T>(new[] { items[2] }, Allocator.Temp)) native(U(3), third);
        }

        /// <summary>A TimesValues query's times and values (any TimesValues struct).</summary>
        private static void AssertThree<T>(T[] expected, dynamic timesValues)
        {
            // The dynamic parameter lets one helper read times and values from any TimesValues
            // struct, bound at run time.
            Assert.Equal(new long[] { 1, 2, 3 }, ((Slicei64)timesValues.times).ToArray());
            Assert.Equal(expected, ((IEnumerable<T>)timesValues.values).ToArray());
        }

        /// <summary>
        /// Not readonly because the writer takes these by ref, which a static readonly field
        /// outside its static constructor does not allow.
        /// </summary>
        private static CameraPose Camera = new() { camera_to_world_matrix = M(1) };
        private static StereoViews Views = new() { left = M(2), right = M(3) };
        private static StereoProjections Projections = new() { left = M(4), right = M(5) };
        private static CombinedGaze Combined = new() { gaze = Ray(1) };
        /// <summary>
        /// Invalid right eyes, NaN and Point2f32.Invalid check that invalid values round-trip
        /// unchanged.
        /// </summary>
        private static BinocularGaze Binocular = new() { left = Ray(2), right = Rayf32.Invalid };
        private static EyeTrackerDeviceTimestamp DeviceTime = new() { time_stamp = 123456789 };
        private static ConvergenceDistance Convergence = new() { distance_m = 1.5f };
        private static PositionGuide Guide = new() { left = new Point2f32 { x = 0.25f, y = 0.5f }, right = Point2f32.Invalid };
        private static PupilSizeAbsolute Pupil = new() { left_mm = 3.5f, right_mm = float.NaN };
        private static EntrancePupilData Entrance = new() { left = V(-1), right = V(1) };

        private static void WriteHeadsetAndGaze(WorldWriter w)
        {
            var frame = 7u;
            w.FrameNumber(U(5), ref frame);
            w.HeadsetCamera(U(5), ref Camera);
            w.HeadsetViews(U(5), ref Views);
            w.HeadsetProjections(U(5), ref Projections);
            w.GazeCombined(U(5), ref Combined);
            w.GazeBinocular(U(5), ref Binocular);
            w.GazeEyeTrackerDeviceTime(U(5), ref DeviceTime);
            w.GazeConvergenceDistance(U(5), ref Convergence);
            w.GazePositionGuide(U(5), ref Guide);
            w.GazePupilSizeAbsolute(U(5), ref Pupil);
            w.GazeEntrancePupil(U(5), ref Entrance);
        }

        private static void CheckHeadsetAndGaze(WorldReader r)
        {
            Assert.Equal(new uint[] { 7 }, r.LatestFrameNumbersFor(All).values.ToArray());
            Assert.Equal(new[] { Camera }, r.LatestHeadsetCameraFor(All).values.ToArray());
            Assert.Equal(new[] { Views }, r.LatestHeadsetViewsFor(All).values.ToArray());
            Assert.Equal(new[] { Projections }, r.LatestHeadsetProjectionsFor(All).values.ToArray());
            // The gaze kinds come back with their time, 5, as well as the value.
            Assert.Equal(new TimeValueCombinedGaze { time = 5, value = Combined }, r.LatestGazeCombinedFor(All).ToNullable());
            Assert.Equal(new TimeValueBinocularGaze { time = 5, value = Binocular }, r.LatestGazeBinocularFor(All).ToNullable());
            Assert.Equal(DeviceTime, r.LatestGazeDeviceTimeFor(All).ToNullable()?.value);
            Assert.Equal(Convergence, r.LatestGazeConvergenceDistanceFor(All).ToNullable()?.value);
            Assert.Equal(Guide, r.LatestGazePositionGuideFor(All).ToNullable()?.value);
            Assert.Equal(Pupil, r.LatestGazePupilSizeAbsFor(All).ToNullable()?.value);
            Assert.Equal(Entrance, r.LatestGazeEntrancePupilFor(All).ToNullable()?.value);
        }

        /// <summary>
        /// i != 2 makes the second item's flag differ from the others.
        /// </summary>
        private static readonly InstanceLifetime[] Lifetimes = Three(i => InstanceLifetime.From(i, i != 2));
        private static readonly ObjectPose[] ObjectPoses = Three(i => new ObjectPose { object_id = (ulong)i, frame_transform = F(i) });
        private static readonly ObjectMesh[] ObjectMeshes = Three(i => Link((ulong)i, (ulong)(10 + i)));
        /// <summary>
        /// i % 2 alternates shape type and collider type between neighboring items.
        /// </summary>
        private static readonly ColliderShape[] Shapes = Three(i => ColliderShape.From(new Shape { shape_type = ShapeType.AABB + i % 2, points0 = P(i), points1 = P(-i), points2 = P(0) }, i, 100 + i, (ColliderType)(1 + i % 2)));
        private static readonly ColliderPose[] ColliderPoses = Three(i => new ColliderPose { collider_id = (ulong)i, frame_transform = F(-i) });
        /// <summary>
        /// Gizmos reuse the collider shapes as their geometry.
        /// </summary>
        private static readonly Gizmo3D[] Gizmos = Three(i => new Gizmo3D { gizmo_id = (ulong)i, simple_geometry = Shapes[i - 1].shape, frame_transform = F(i), color = new ColorRGB { r = (byte)i, g = 128, b = 255 } });
        private static Vector3f32[] Vertices(int mesh) => new[] { V(mesh), V(-mesh), V(0) };
        /// <summary>
        /// The fourth index is the mesh id, so each mesh's index list differs.
        /// </summary>
        private static int[] Indices(int mesh) => new[] { 0, 1, 2, mesh, 0, 1 };

        private static void WriteScene(WorldWriter w)
        {
            // Each scene kind goes through the slice, array and NativeArray overloads, one item
            // each at times 1, 2 and 3.
            ThreeWays(Lifetimes, (t, a) => w.InstanceLifetime(t, new SliceInstanceLifetime(a)), w.InstanceLifetime, w.InstanceLifetime);
            ThreeWays(ObjectPoses, (t, a) => w.ObjectPoses(t, new SliceObjectPose(a)), w.ObjectPoses, w.ObjectPoses);
            ThreeWays(ObjectMeshes, (t, a) => w.ObjectMeshes(t, new SliceObjectMesh(a)), w.ObjectMeshes, w.ObjectMeshes);
            ThreeWays(Shapes, (t, a) => w.ColliderGeometries(t, new SliceColliderShape(a)), w.ColliderGeometries, w.ColliderGeometries);
            ThreeWays(ColliderPoses, (t, a) => w.ColliderPoses(t, new SliceColliderPose(a)), w.ColliderPoses, w.ColliderPoses);
            ThreeWays(Gizmos, (t, a) => w.Gizmos3d(t, new SliceGizmo3D(a)), w.Gizmos3d, w.Gizmos3d);
            // Mesh 1 goes through slices, mesh 2 through arrays, mesh 3 through NativeArrays.
            using (var v = new NativeArray<Vector3f32>(Vertices(1), Allocator.Temp))
            using (var x = new NativeArray<int>(Indices(1), Allocator.Temp))
                w.MeshData(U(1), 1, new Tobii.Ocumen.IO.SliceVector3f32(v), new Slicei32(x));
            w.MeshData(U(2), 2, Vertices(2), Indices(2));
            using (var v = new NativeArray<Vector3f32>(Vertices(3), Allocator.Temp))
            using (var x = new NativeArray<int>(Indices(3), Allocator.Temp))
                w.MeshData(U(3), 3, v, x);
            // Labels are written entity 2 first.
            w.EntityLabel(U(1), Label(2), "Sphere");
            w.EntityLabel(U(2), Label(1), "Main Cube");
        }

        private static void CheckScene(WorldReader r)
        {
            AssertThree(Lifetimes, r.LatestInstanceLifetimeFor(All));
            AssertThree(ObjectPoses, r.LatestObjectPosesFor(All));
            AssertThree(ObjectMeshes, r.LatestObjectMeshesFor(All));
            AssertThree(Shapes, r.LatestColliderGeometriesFor(All));
            AssertThree(ColliderPoses, r.LatestColliderPosesFor(All));
            AssertThree(Gizmos, r.LatestGizmos3dFor(All));

            var meshes = r.LatestMeshesFor(All).ToArray();
            Assert.Equal(new ulong[] { 1, 2, 3 }, meshes.Select(m => m.mesh_id));
            Assert.All(meshes, m => Assert.Equal(Vertices((int)m.mesh_id), m.vertices.ToArray()));
            Assert.All(meshes, m => Assert.Equal(Indices((int)m.mesh_id), m.indices.ToArray()));
            // Labels come back ordered by entity, with label_len as the byte length: 9 for Main
            // Cube, 6 for Sphere.
            Assert.Equal(new[] { (1UL, "Main Cube", 9u), (2UL, "Sphere", 6u) },
                r.LatestEntityLabelsFor(All).Select(l => (l.meta.entity, l.label, l.meta.label_len)));
        }

        private static readonly ControllerButtonState[] Buttons = Three(i => new ControllerButtonState { device = (XRInputDevice)i, trigger_button = i == 1, menu_button = i == 3, primary_touch = true });
        private static readonly ControllerPose[] ControllerPoses = Three(i => new ControllerPose { device = (XRInputDevice)i, transform = F(i) });
        /// <summary>
        /// Image 2 goes to track 128, the others to 127; 4 x 2 bytes each.
        /// </summary>
        private static ImageDescriptor Image(int i) => new ImageDescriptor { track = (byte)(i == 2 ? 128 : 127), format = ImageFormat.RawMonochromeU8, dimensions = new FrameDimension { width = 4, height = 2 }, image_data_length = 8 };
        /// <summary>
        /// Eight bytes counting up from 10 * i, so every buffer differs.
        /// </summary>
        private static byte[] Pixels(int i) => Enumerable.Range(10 * i, 8).Select(b => (byte)b).ToArray();
        /// <summary>
        /// Frame i has type, id and rendered time i; only frame 3 depends on another, frame 2.
        /// </summary>
        private static VideoFrameDescriptor Video(int i) => new VideoFrameDescriptor
        {
            track = VideoTrack.RenderedGame, format = VideoFormat.CommonVideoH264v1, dimensions = new FrameDimension { width = 64, height = 32 },
            common_meta = new FrameMeta { frame_type = (FrameType)i, frame_id = (uint)i, depends_on = Optionu32.FromNullable(i == 3 ? 2u : null), rendered_time = i },
        };

        private static void WriteDevices(WorldWriter w)
        {
            ThreeWays(Buttons, (t, a) => w.ControllerButtonState(t, new SliceControllerButtonState(a)), w.ControllerButtonState, w.ControllerButtonState);
            ThreeWays(ControllerPoses, (t, a) => w.ControllerPoses(t, new SliceControllerPose(a)), w.ControllerPoses, w.ControllerPoses);
            var (image1, image2, image3) = (Image(1), Image(2), Image(3));
            using (var pixels = new NativeArray<byte>(Pixels(1), Allocator.Temp)) w.Image(U(1), ref image1, new Sliceu8(pixels));
            w.Image(U(2), ref image2, Pixels(2));
            using (var pixels = new NativeArray<byte>(Pixels(3), Allocator.Temp)) w.Image(U(3), ref image3, pixels);
            var (video1, video2, video3) = (Video(1), Video(2), Video(3));
            // Video frames take a plain user id, 1, instead of a UserAtTime.
            using (var bytes = new NativeArray<byte>(Pixels(4), Allocator.Temp)) w.VideoFrame(1, ref video1, new Sliceu8(bytes));
            w.VideoFrame(1, ref video2, Pixels(5));
            using (var bytes = new NativeArray<byte>(Pixels(6), Allocator.Temp)) w.VideoFrame(1, ref video3, bytes);
        }

        private static void CheckDevices(WorldReader r)
        {
            Assert.Equal(Buttons, r.LatestControllerButtonStatesFor(All).ToArray());
            Assert.Equal(ControllerPoses, r.LatestControllerPosesFor(All).ToArray());

            var images = r.Image(All, 127).ToArray();
            // Track 127 holds images 1 and 3 only.
            Assert.Equal(new[] { Image(1), Image(3) }, images.Select(i => i.descriptor));
            Assert.Equal(new[] { Pixels(1), Pixels(3) }, images.Select(i => i.data.ToArray()));
            var other = Assert.Single(r.Image(All, 128));
            Assert.Equal(Image(2), other.descriptor);
            Assert.Equal(Pixels(2), other.data.ToArray());

            // The first video frame written comes back as the track's init packet.
            var init = r.VideoFrameInitPacket(1, VideoTrack.RenderedGame).ToNullable().Value;
            Assert.Equal(Video(1), init.meta);
            Assert.Equal(Pixels(4), init.data.ToArray());
            // Up to time 3 the regular frames are 2 and 3.
            var frames = r.VideoFrames(new UserAtTime { user_id = 1, time = 3 }, VideoTrack.RenderedGame).ToArray();
            Assert.Equal(new[] { Video(2), Video(3) }, frames.Select(f => f.meta));
            Assert.Equal(new[] { Pixels(5), Pixels(6) }, frames.Select(f => f.data.ToArray()));
            // Meta at time 2 is frame 2's descriptor; the single frame at time 3 carries frame 3's
            // data.
            Assert.Equal(Video(2), r.VideoFramesMeta(U(2), VideoTrack.RenderedGame).ToNullable());
            Assert.Equal(Pixels(6), r.VideoFrameSingleOnly(U(3), VideoTrack.RenderedGame).ToNullable()?.data.ToArray());
        }
    }
}

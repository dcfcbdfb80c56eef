/*
 * Runs three tests on a fresh engine from EngineTest. The first streams a recording over TCP to a
 * live reader that also mirrors it to a file. The second checks that connecting to a closed port
 * fails quickly. The third writes a small recording by hand, then scrubs a WorldView to three
 * times and checks the values and looked-at colliders it reports. Every key built here is for user
 * 1, matching All and OpenRecording.Times from the base support code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Tobii.Ocumen.IO;
using Tobii.Ocumen.Recording;
using Tobii.XR.Common;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>A session streamed over TCP and read live; the world view at a scrubbed time.</summary>
    public class StreamAndViewTests : EngineTest
    {
        [Fact]
        public void AStreamedSessionIsReadWhileItRunsAndMirroredToAFile()
        {
            var address = FreeLoopbackAddress();
            var mirror = Path.Combine(Dir, "mirror.ocumen");
            var manager = AddRecording(false, typeof(TobiiFrameDataRecorder));
            // Streaming and the address must be set before StartRecording, so the manager sends to
            // this loopback port instead of writing a file.
            manager.stream = true;
            manager.recordingPath = address;
            manager.StartRecording();

            var all = new uint[] { 1, 2, 3, 4, 5, 6 };
            // The connector reads the network stream and writes what it receives to the mirror
            // path, and the reader consumes the connector's context.
            using (var connector = WorldConnector.FromNetwork(address, mirror))
            using (var reader = WorldReader.FromConnector(connector.Context))
            {
                EngineHost.Step(4);
                // ReadUntil stops once at least three frames arrive and then requires exactly 1,
                // 2, 3, so a frame beyond these also fails.
                ReadUntil(reader, new uint[] { 1, 2, 3 });
                Assert.Equal(new ulong[] { 1 }, reader.ListUsers().ToArray());
                EngineHost.Step(2);
                ReadUntil(reader, new uint[] { 1, 2, 3, 4, 5 });
                manager.StopRecording();
                // After StopRecording the reader must reach all six frames before the connector is
                // disposed.
                ReadUntil(reader, all);
            }

            // The mirror is opened only after the using block has disposed the connector, and it
            // must hold the same six frames.
            using var copy = new OpenRecording(mirror);
            Assert.Equal(all, copy.FrameNumbers(All));
        }

        [Fact]
        public void ConnectingWhereNothingListensThrowsWithoutHanging()
        {
            var clock = Stopwatch.StartNew();
            // A null mirror means no file is written, and the failure must surface as
            // InteropException<Error>.
            Assert.Throws<InteropException<Error>>(() => WorldConnector.FromNetwork(FreeLoopbackAddress(), null));
            // The five-second bound turns a hang on connect into a test failure.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void TheViewAtATimeHoldsTheLatestValuesAndTheCollidersEachEyeLooksAt()
        {
            // The box sits 3 m ahead at eye height and the ball 2 m to its side, so a ray aimed at
            // the box misses the ball.
            var box = Place<BoxCollider>("Box", new Vector3(0, 1.6f, 3));
            var ball = Place<SphereCollider>("Ball", new Vector3(2, 1.6f, 3));
            var head = Matrix4x4.TRS(new Vector3(0, 1.6f, 0), Quaternion.AngleAxis(30, Vector3.up), Vector3.one);
            var eye = new Vector3(-0.03f, 1.6f, 0);
            // The left eye aims at the box centre and the right eye points straight up, so only
            // the left eye hits a collider.
            var gaze = new BinocularGaze
            {
                left = new Rayf32 { origin = Point3f32.From(eye), direction = Vector3f32.From((box.transform.position - eye).normalized) },
                right = new Rayf32 { origin = Point3f32.From(eye + new Vector3(0.06f, 0, 0)), direction = Vector3f32.From(Vector3.up) },
            };
            var before = new PupilSizeAbsolute { left_mm = 3, right_mm = 3.5f };
            var after = new PupilSizeAbsolute { left_mm = 4, right_mm = float.NaN };
            var convergence = new ConvergenceDistance { distance_m = 3 };
            var entrance = new EntrancePupilData { left = Vector3f32.From(eye), right = Vector3f32.From(-eye) };
            var file = Path.Combine(Dir, "view.ocumen");
            using (var w = WorldWriter.FromUri(file))
            {
                var shapes = new Collider[] { box, ball }.Select(c =>
                {
                    Assert.True(GeometryHelper.TryGetGeometryFrom(c, out var shape));
                    return ColliderShape.From(shape, c.GetInstanceID(), c.gameObject.GetInstanceID(), ColliderType.Physical);
                });
                w.ColliderGeometries(U(10), shapes.ToArray());
                w.ColliderPoses(U(10), new[] { Pose(box), Pose(ball) });
                w.EntityLabel(U(10), Entity(box), "Box");
                w.EntityLabel(U(10), Entity(ball), "Ball");
                var camera = new CameraPose { camera_to_world_matrix = Matrix4f32.From(head) };
                w.HeadsetCamera(U(10), ref camera);
                WriteFrame(w, 10, 1);

                w.GazeBinocular(U(20), ref gaze);
                w.GazePupilSizeAbsolute(U(20), ref before);
                w.GazeConvergenceDistance(U(20), ref convergence);
                w.GazeEntrancePupil(U(20), ref entrance);
                WriteFrame(w, 20, 2);

                // Only the box's pose is rewritten at time 30, so at 35 the view must still report
                // the ball pose written at 10.
                box.transform.position += new Vector3(5, 0, 0);
                w.ColliderPoses(U(30), new[] { Pose(box) });
                w.EntityLabel(U(30), Entity(box), "Moved box");
                w.GazePupilSizeAbsolute(U(30), ref after);
                WriteFrame(w, 30, 3);
            }
            using var recording = new OpenRecording(file);
            using var view = WorldView.ForUser(1);
            var boxId = (ulong)box.GetInstanceID();

            // Time 5 precedes every write, so the view holds no gaze, poses or frame number yet.
            view.ScrubTo(recording.Reader.Context, 5);
            Assert.Null(view.GazeBinocular(CoordinateSystem.World).ToNullable());
            Assert.Empty(view.LookedAt(LookedAtWith.EitherEye));
            Assert.Empty(view.ColliderPoses());
            Assert.Null(view.FrameNumber().ToNullable());

            // At 25 the view combines values from times 10 and 20. The left eye hits the box and
            // the right eye misses, so EitherEye contains the box while BothEyes is empty.
            view.ScrubTo(recording.Reader.Context, 25);
            Assert.Equal(new[] { boxId }, view.LookedAt(LookedAtWith.LeftEye).ToArray());
            Assert.Empty(view.LookedAt(LookedAtWith.RightEye));
            Assert.Equal(new[] { boxId }, view.LookedAt(LookedAtWith.EitherEye).ToArray());
            Assert.Empty(view.LookedAt(LookedAtWith.BothEyes));
            Assert.Equal(gaze, view.GazeBinocular(CoordinateSystem.World).ToNullable());
            // The base constructor zeroes the head-to-centre-eye translation, so the expected
            // head-space ray is the world ray multiplied by the inverse head matrix.
            var local = view.GazeBinocular(CoordinateSystem.Head).ToNullable().Value.left;
            Near(head.inverse.MultiplyPoint3x4(eye), local.origin.ToUnity());
            Near(head.inverse.MultiplyVector(gaze.left.direction.ToUnity()), local.direction.ToUnity());
            Assert.Equal(before, view.GazePupilSize().ToNullable());
            Assert.Equal(convergence, view.GazeConvergenceDistance().ToNullable());
            Assert.Equal(entrance, view.GazeEntrancePupil().ToNullable());
            Assert.Equal(2u, view.FrameNumber().ToNullable());
            Assert.Equal(new[] { "Box", "Ball" }, Labels(view, box, ball));

            // At 35 the box is at x = 5 while the left ray still aims at its old position, so
            // nothing is looked at.
            view.ScrubTo(recording.Reader.Context, 35);
            Assert.Empty(view.LookedAt(LookedAtWith.EitherEye));
            Assert.Equal(new[] { Pose(box), Pose(ball) }.OrderBy(p => p.collider_id), view.ColliderPoses().ToArray());
            Assert.Equal(new[] { "Moved box", "Ball" }, Labels(view, box, ball));
            Assert.Equal(after, view.GazePupilSize().ToNullable());
            Assert.Equal(3u, view.FrameNumber().ToNullable());
        }

        private static string FreeLoopbackAddress()
        {
            // Port 0 lets the OS pick a port that is free at this moment. The listener is released
            // so the recording can bind the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"127.0.0.1:{port}";
        }

        /// <summary>Reads the stream until it holds the expected frame numbers (bounded polling).</summary>
        private static void ReadUntil(WorldReader reader, uint[] expected)
        {
            uint[] frames = null;
            // There are at most 200 polls 10 ms apart, about two seconds plus read time, before
            // the exact comparison decides.
            for (var i = 0; i < 200; i++)
            {
                reader.ReadIncremental();
                frames = reader.LatestFrameNumbersFor(All).values.ToArray();
                if (frames.Length >= expected.Length) break;
                Thread.Sleep(10);
            }
            Assert.Equal(expected, frames);
        }

        private static T Place<T>(string name, Vector3 position) where T : Collider
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        private static UserAtTime U(long time) => new UserAtTime { user_id = 1, time = time };
        private static ColliderPose Pose(Collider c) => ColliderPose.From(c.transform.localToWorldMatrix, c.GetInstanceID());
        private static EntityLabelID Entity(Collider c) => new EntityLabelID { entity = (ulong)c.gameObject.GetInstanceID() };

        private static string[] Labels(WorldView view, params Collider[] colliders) =>
            colliders.Select(c => view.EntityLabels().Single(l => l.meta.entity == Entity(c).entity).label).ToArray();

        private static void WriteFrame(WorldWriter w, long time, uint frame) => w.FrameNumber(U(time), ref frame);

        /// <summary>
        /// A tolerance of 1e-5 absorbs float rounding from the matrix multiplications.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-5f, $"{expected} != {actual}");
    }
}

// The start: plays the engine's part (scene, XR display, controllers, GPU, eye tracker) through the
// stand-ins in stubs/, records a session with TobiiRecordingManager and its recorders, then reads the
// recording back with WorldConnector and WorldReader.
//   dotnet run --project example [record] [folder]   record a session, then print what the file holds
//   dotnet run --project example stream               stream a session to 127.0.0.1 and read it live
//   dotnet run --project example calibrate            calibrate the eye tracker with three stimuli
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Tobii.Ocumen.Common;
using Tobii.Ocumen.Configuration;
using Tobii.Ocumen.EyeImages;
using Tobii.Ocumen.IO;
using Tobii.Ocumen.Recording;
using Tobii.XR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.XR;
using Mesh = UnityEngine.Mesh;

/// <summary>
/// Each mode builds a Scene first and disposes it last, after all reading is done.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // With no arguments the mode is record. Only record mode reads a second argument, as its
        // folder. Any other first argument prints the usage line and exits with code 2.
        var mode = args.Length > 0 ? args[0] : "record";
        switch (mode)
        {
            case "record":
                // "example record out" records into out. "example" alone records into the
                // recordings folder under the current directory.
                Record(args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "recordings"));
                return 0;
            case "stream":
                Stream();
                return 0;
            case "calibrate":
                Calibrate();
                return 0;
            default:
                Console.Error.WriteLine("usage: example [record [folder] | stream | calibrate]");
                return 2;
        }
    }

    /// <summary>A session recorded by TobiiRecordingManager, then read back.</summary>
    static void Record(string folder)
    {
        // The later search for the session file looks only in this folder, so the recording is
        // expected to land under this path.
        Application.persistentDataPath = folder;
        Console.WriteLine($"Recordings go to {folder}");
        // The scene is built before the recording object is enabled, so the display, controllers
        // and tracker provider are already registered when recording starts.
        var scene = Scene.Build();

        // The manager and its recorders on one object, as a user adds them in the editor; enabling
        // the object autostarts the recording.
        var recording = new GameObject("Recording");
        // The object stays inactive while the manager, the recorders and the toggler's reference
        // are put in place, and only the final SetActive(true) starts it.
        recording.SetActive(false);
        var manager = recording.AddComponent<TobiiRecordingManager>();
        recording.AddComponent<TobiiFrameDataRecorder>();
        recording.AddComponent<TobiiAdvancedEyeTrackingRecorder>();
        recording.AddComponent<TobiiHeadsetPoseRecorder>();
        recording.AddComponent<TobiiColliderRecorder>();
        recording.AddComponent<TobiiMeshRecorder>();
        recording.AddComponent<TobiiControllerRecorder>();
        recording.AddComponent<TobiiVideoRecorder>();
        recording.AddComponent<TobiiEyeImageRecorder>();
        var toggler = new GameObject("Toggler").AddComponent<TobiiRecordingToggler>();
        // Nothing else gives the toggler its manager here, so the private field is filled by
        // reflection.
        SetSerializedField(toggler, "recordingManager", manager);
        // A fresh Keyboard is assigned so that the Space press further down has a current device
        // to act on.
        Keyboard.current = new Keyboard();
        recording.SetActive(true);

        // Each of the 30 frames feeds that frame's device data first and steps the engine after,
        // so every step sees samples that have just been queued.
        for (var frame = 0; frame < 30; frame++)
        {
            scene.Feed(frame);
            EngineHost.Step();
        }

        // Space stops the recording through the toggler; disabling the object afterwards finds none.
        Keyboard.current.Press(Key.Space);
        // The press only takes effect once the toggler runs, hence the single step before
        // IsRecording is read.
        EngineHost.Step();
        Console.WriteLine($"Recording after Space: {manager.IsRecording}");
        recording.SetActive(false);

        // A caller's own recorder, handed to RecordingManager.Start with an owner behaviour.
        var gizmoFile = Path.Combine(folder, "gizmos.ocumen");
        var gizmos = new RecordingManager();
        // A plain RecordingManager rather than the component: the SceneDriver only serves as the
        // owner behaviour, and GizmoRecorder is its one recorder.
        gizmos.Start(new GameObject("Gizmo owner").AddComponent<SceneDriver>(), 1, new IRecorder[] { new GizmoRecorder() }, gizmoFile);
        EngineHost.Step(3);
        gizmos.Stop();

        // Picks the most recently written 20*.ocumen in the folder. Enumerable.Last throws
        // InvalidOperationException if no file matches.
        var file = Directory.GetFiles(folder, "20*.ocumen").OrderBy(File.GetLastWriteTimeUtc).Last();
        Console.WriteLine($"\nRead back {file}");
        using (var connector = WorldConnector.FromFile(file))
        {
            Print(connector);
        }

        Console.WriteLine($"\nRead back {Path.GetFileName(file)} and {Path.GetFileName(gizmoFile)} as one recording");
        using (var files = MultipleFiles.New())
        {
            files.AddFile(file);
            files.AddFile(gizmoFile);
            // These using declarations end with the block, in reverse order: the reader is
            // disposed first, then the connector, then the MultipleFiles that the connector was
            // built from.
            using var connector = WorldConnector.FromMultipleFiles(files.Context);
            using var reader = WorldReader.FromConnector(connector.Context);
            // A single incremental read loads the combined data, and the Latest queries below then
            // look at what it loaded.
            reader.ReadIncremental();
            var gizmoData = reader.LatestGizmos3dFor(All(1));
            Console.WriteLine($"  gizmos: {gizmoData.values.Count}, frame numbers: {reader.LatestFrameNumbersFor(All(1)).values.Count}");
            foreach (var gizmo in gizmoData.values)
            {
                var m = gizmo.frame_transform.local_to_world_matrix;
                Console.WriteLine($"    gizmo {gizmo.gizmo_id} at ({m.m12:0.##}, {m.m13:0.##}, {m.m14:0.##}) colour {gizmo.color.r},{gizmo.color.g},{gizmo.color.b}");
            }
        }
        // Disposing the scene clears the tracker provider and destroys the device, so it comes
        // only after every read is finished.
        scene.Dispose();
    }

    /// <summary>TobiiRecordingManager streams to a loopback address, read live over the network.</summary>
    static void Stream()
    {
        var scene = Scene.Build();
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped at once
        // so that the recording manager can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The network connector is given this path as well, and the same file is opened afterwards
        // as an ordinary recording.
        var mirror = Path.Combine(Path.GetTempPath(), "stream-mirror.ocumen");

        var recording = new GameObject("Recording");
        recording.SetActive(false);
        var manager = recording.AddComponent<TobiiRecordingManager>();
        manager.stream = true;
        // When streaming, recordingPath carries the host:port instead of a folder.
        manager.recordingPath = address;
        recording.AddComponent<TobiiFrameDataRecorder>();
        recording.AddComponent<TobiiAdvancedEyeTrackingRecorder>();
        // Only the frame-data and advanced eye-tracking recorders are attached. Streaming starts
        // here, before the connector below is opened.
        recording.SetActive(true);
        Console.WriteLine($"Streaming on {address}, mirrored to {mirror}");

        using (var connector = WorldConnector.FromNetwork(address, mirror))
        using (var reader = WorldReader.FromConnector(connector.Context))
        {
            // Each frame is fed, stepped and then read, so every printed line shows the connection
            // state and all frame numbers received up to that step.
            for (var frame = 0; frame < 10; frame++)
            {
                scene.Feed(frame);
                EngineHost.Step();
                reader.ReadIncremental();
                connector.ConnectionState(out var state);
                var frames = reader.LatestFrameNumbersFor(All(1)).values;
                Console.WriteLine($"  {state}: users [{string.Join(", ", reader.ListUsers())}], frame numbers so far [{string.Join(", ", frames)}]");
            }
            // Disabling the object ends the stream while the connector is still open, and one last
            // read collects whatever arrived after the tenth step.
            recording.SetActive(false);
            reader.ReadIncremental();
        }

        Console.WriteLine($"\nRead back the mirror {mirror}");
        using (var connector = WorldConnector.FromFile(mirror))
        {
            Print(connector);
        }
        scene.Dispose();
    }

    /// <summary>Calibration with three stimuli in front of the camera.</summary>
    static void Calibrate()
    {
        var scene = Scene.Build();
        CoordinatesHelper.HeadToCenterEyeTranslation = new Vector3(0, 0, 0.08f);
        var calibration = new ConfigurationManager();
        var states = new List<CalibrationState>();
        // Await polls State every 2 ms, at most 500 times, so it gives up after roughly a second.
        // It adds a state to the list only when it differs from the last one added, so the list
        // holds transitions, not samples. It returns quietly if the wanted state never comes.
        void Await(CalibrationState wanted)
        {
            for (var i = 0; i < 500 && calibration.State != wanted; i++)
            {
                if (states.LastOrDefault() != calibration.State) states.Add(calibration.State);
                Thread.Sleep(2);
            }
            // This records the state at exit, which is either the wanted state or the one it timed
            // out in.
            if (states.LastOrDefault() != calibration.State) states.Add(calibration.State);
        }

        calibration.Start();
        Await(CalibrationState.AwaitingStimulus);
        // The offsets are in camera space, 1 m ahead. With the camera at (0, 1.6, 0) and no
        // rotation, the first offset becomes world point (-0.2, 1.7, 1).
        foreach (var offset in new[] { new Vector3(-0.2f, 0.1f, 1), new Vector3(0.2f, 0.1f, 1), new Vector3(0, -0.2f, 1) })
        {
            var stimulus = new GameObject("Stimulus");
            stimulus.transform.position = scene.Camera.transform.TransformPoint(offset);
            calibration.Collect(stimulus.transform);
            // The state right after Collect is logged, then the loop waits for AwaitingStimulus
            // before placing the next stimulus.
            states.Add(calibration.State);
            Await(CalibrationState.AwaitingStimulus);
        }
        // Compute runs once, after all three points are collected.
        calibration.Compute();
        Await(CalibrationState.Succeeded);

        Console.WriteLine($"States: {string.Join(" -> ", states)}");
        Console.WriteLine($"Outcome: {calibration.Outcome}");
        foreach (var point in ConfigurationManager.GetCalibrationMetrics())
        {
            Console.WriteLine($"  point {point.Point}: left valid {point.Left.Valid} used {point.Left.Used}, right valid {point.Right.Valid} used {point.Right.Used}");
        }
        scene.Dispose();
    }

    /// <summary>
    /// The bounds are long.MinValue and long.MaxValue, both inclusive, so the range takes in every
    /// record of the user.
    /// </summary>
    static UserInTimeRange All(ulong user) => new UserInTimeRange { user_id = user, first_inclusive = long.MinValue, last_inclusive = long.MaxValue };

    /// <summary>Per user, each kind of data the recording holds with its count and first and last time.</summary>
    static void Print(WorldConnector connector)
    {
        connector.ConnectionState(out var state);
        connector.StreamVersion(out var version);
        // Compatibility is checked before a reader is made on the connector.
        connector.CheckCompatible();
        using var reader = WorldReader.FromConnector(connector.Context);
        reader.ReadIncremental();
        var info = reader.RecordingInformation();
        Console.WriteLine($"  {state}, stream version {version.major}.{version.minor}.{version.patch}, {info.duration} us from {info.first} to {info.last}");
        foreach (var user in reader.ListUsers())
        {
            Console.WriteLine($"  user {user}");
            var all = All(user);
            foreach (var kind in reader.TrackedData(user))
            {
                var times = reader.TrackTimes(user, kind);
                // First and last are simply the ends of the list TrackTimes returns for this kind.
                Console.WriteLine($"    {kind,-24} {times.Count,4} records, first {times.First()}, last {times.Last()}");
            }

            Console.WriteLine($"    frame numbers: {string.Join(" ", reader.LatestFrameNumbersFor(all).values)}");
            Console.WriteLine($"    labels: {string.Join(", ", reader.LatestEntityLabelsFor(all).Copied.Select(l => $"{l.meta.entity}={l.label}"))}");
            foreach (var mesh in reader.LatestMeshesFor(all))
            {
                // Every three indices make one triangle, so 36 indices print as 12 triangles.
                Console.WriteLine($"    mesh {mesh.mesh_id}: {mesh.vertices.Count} vertices, {mesh.indices.Count / 3} triangles");
            }
            foreach (var shape in reader.LatestColliderGeometriesFor(all).values)
            {
                var s = shape.shape;
                Console.WriteLine($"    collider {shape.collider_id} on {shape.object_id}: {shape.collider_type} {s.shape_type} centre ({s.points0.x}, {s.points0.y}, {s.points0.z}) size ({s.points1.x}, {s.points1.y}, {s.points1.z})");
            }
            // Only the most recent binocular gaze sample is printed, and only the left eye.
            var gaze = reader.LatestGazeBinocularFor(all).ToNullable();
            if (gaze.HasValue)
            {
                var left = gaze.Value.value.left;
                Console.WriteLine($"    last gaze at {gaze.Value.time}: left eye from ({left.origin.x}, {left.origin.y}, {left.origin.z}) towards ({left.direction.x:0.###}, {left.direction.y:0.###}, {left.direction.z:0.###})");
            }
            // Poses are grouped per device, so each controller prints its pose count and the
            // position of its last pose.
            foreach (var pose in reader.LatestControllerPosesFor(all).Copied.GroupBy(p => p.device))
            {
                var m = pose.Last().transform.local_to_world_matrix;
                Console.WriteLine($"    controller {pose.Key}: {pose.Count()} poses, last at ({m.m12:0.###}, {m.m13:0.###}, {m.m14:0.###})");
            }
            var buttons = reader.LatestControllerButtonStatesFor(all);
            Console.WriteLine($"    button changes: {string.Join(", ", buttons.Select(b => $"{b.device} trigger {b.trigger_button}"))}");
            // Tracks are scanned from EyeImagesStart to EyeImagesEnd inclusive. A track prints
            // only if it holds images, described by its first image's descriptor.
            for (var track = (byte)ImageTrack.EyeImagesStart; track <= (byte)ImageTrack.EyeImagesEnd; track++)
            {
                var images = reader.Image(all, track);
                if (images.Count > 0)
                {
                    var d = images[0].descriptor;
                    Console.WriteLine($"    images on track {track}: {images.Count} of {d.dimensions.width}x{d.dimensions.height} {d.format}");
                }
            }
            // Video is printed only when the rendered-game track has an init packet.
            var init = reader.VideoFrameInitPacket(user, VideoTrack.RenderedGame).ToNullable();
            if (init.HasValue)
            {
                // A time of long.MaxValue asks for every frame up to the end. Key frames are
                // counted, and the first and last frame ids are printed.
                var frames = reader.VideoFrames(new UserAtTime { user_id = user, time = long.MaxValue }, VideoTrack.RenderedGame).Copied;
                Console.WriteLine($"    video: init packet at {init.Value.meta.common_meta.rendered_time}, then {frames.Length} frames ({frames.Count(f => f.meta.common_meta.frame_type == Tobii.XR.Common.FrameType.KeyFrame)} key frames), ids {frames.First().meta.common_meta.frame_id}..{frames.Last().meta.common_meta.frame_id}");
            }
        }
    }

    /// <summary>Sets a private serialized field, as the engine does when it loads a scene.</summary>
    static void SetSerializedField(object target, string field, object value)
    {
        // GetField returns null when no private instance field has that name, so SetValue then
        // throws NullReferenceException.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}

/// <summary>A behaviour of the example's own, to own the gizmo recording's coroutines.</summary>
class SceneDriver : MonoBehaviour
{
}

/// <summary>The example's scene and devices: what a headset, its controllers and the tracker supply.</summary>
class Scene : IDisposable
{
    public Camera Camera;
    public GameObject Cube, Sphere;
    public InputDevice RightController;
    /// <summary>
    /// Handle of the native device, made in Build and destroyed in Dispose.
    /// </summary>
    public IntPtr Device;
    /// <summary>
    /// Advanced by 11,111 on each Feed, so the first fed sample carries 1,011,111.
    /// </summary>
    private long _deviceTime = 1_000_000;

    public static Scene Build()
    {
        var scene = new Scene();
        SystemInfo.graphicsDeviceVendorID = 4318;
        SystemInfo.graphicsDeviceName = "Stand-in GPU";

        // XR rig: floor-level root, offset, and the head camera 1.6 m up.
        var rig = new GameObject("XR Rig");
        var offset = new GameObject("Camera Offset");
        offset.transform.SetParent(rig.transform);
        // The MainCamera tag is what Unity's Camera.main looks up.
        var head = new GameObject("Main Camera") { tag = "MainCamera" };
        head.transform.SetParent(offset.transform);
        head.transform.localPosition = new Vector3(0, 1.6f, 0);
        scene.Camera = head.AddComponent<Camera>();

        // A single-pass stereo display: one texture-array pass with a view and projection per eye.
        var descriptor = new RenderTextureDescriptor(1024, 1024) { dimension = TextureDimension.Tex2DArray, volumeDepth = 2 };
        // Both eyes share one projection: 100 degree field of view, aspect 1, near 0.1, far 100.
        var projection = Matrix4x4.Perspective(100, 1, 0.1f, 100);
        var display = new XRDisplaySubsystem();
        // One pass with two parameters is the single-pass case:
        // XRDisplaySubSystemHelper.TryGetRenderParameters reads parameter 0 as left and parameter
        // 1 as right. A view of Translate(0.032, -1.6, 0) is the inverse of an eye at (-0.032,
        // 1.6, 0).
        display.SetRenderPasses(new XRDisplaySubsystem.XRRenderPass(descriptor, new RenderTexture(descriptor),
            new XRDisplaySubsystem.XRRenderParameter { view = Matrix4x4.Translate(new Vector3(0.032f, -1.6f, 0)), projection = projection },
            new XRDisplaySubsystem.XRRenderParameter { view = Matrix4x4.Translate(new Vector3(-0.032f, -1.6f, 0)), projection = projection }));
        SubsystemManager.Register(display);
        // Registering and starting the display makes it the running display, and its one pass
        // makes XRDisplaySubSystemHelper.IsRendering true.
        display.Start();

        var input = new XRInputSubsystem();
        input.TrySetTrackingOriginMode(TrackingOriginModeFlags.Floor);
        // Two controllers 1.2 m high and 0.3 m forward, at x -0.2 and 0.2, with identity rotation
        // and the trigger released. The right one is kept so Feed can press its trigger.
        foreach (var (name, side, x) in new[] { ("Left", InputDeviceCharacteristics.Left, -0.2f), ("Right", InputDeviceCharacteristics.Right, 0.2f) })
        {
            var controller = InputDevices.Register(name + " controller", InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.HeldInHand | side, input);
            controller.SetFeatureValue(CommonUsages.devicePosition, new Vector3(x, 1.2f, 0.3f));
            controller.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.identity);
            controller.SetFeatureValue(CommonUsages.triggerButton, false);
            if (side == InputDeviceCharacteristics.Right) scene.RightController = controller;
        }

        // Colliders and meshes: a cube with a box collider in front of the viewer, a moving sphere,
        // a trigger capsule, a static-batched floor and a skinned mesh.
        scene.Cube = MeshObject("Cube", new Vector3(0, 1.6f, 2), Vector3.one * 0.5f);
        // The cube is centred at eye height, 2 m ahead, with half size 0.5, so it is 1 m across.
        // Feed aims every gaze sample at it.
        scene.Cube.AddComponent<BoxCollider>();
        scene.Sphere = new GameObject("Sphere");
        scene.Sphere.transform.position = new Vector3(1, 1, 2);
        // The sphere rises 0.01 on each Feed, so its collider moves between frames.
        scene.Sphere.AddComponent<SphereCollider>().radius = 0.25f;
        var capsule = new GameObject("Capsule");
        capsule.transform.position = new Vector3(-1, 1, 2);
        var capsuleCollider = capsule.AddComponent<CapsuleCollider>();
        // In Unity, a direction of 1 puts the capsule's axis along Y.
        capsuleCollider.direction = 1;
        capsuleCollider.isTrigger = true;
        var floor = MeshObject("Floor", Vector3.zero, new Vector3(5, 0.05f, 5));
        // The floor measures 10 m by 0.1 m by 10 m around the origin, and its MeshCollider shares
        // the same mesh as its MeshFilter.
        floor.AddComponent<MeshCollider>().sharedMesh = floor.GetComponent<MeshFilter>().sharedMesh;
        StaticBatchingUtility.Combine(floor);
        var skinned = new GameObject("Skinned");
        // The skinned object gets only a renderer with the Arm mesh and no collider.
        skinned.AddComponent<SkinnedMeshRenderer>().sharedMesh = CubeMesh(new Vector3(0.1f, 0.4f, 0.1f), "Arm");

        // The eye tracker: a device with the limited eye image stream, gaze with every capability.
        scene.Device = DeviceStandIn.Create();
        // Only the limited eye-image stream is marked supported, and it is the same stream
        // HandInEyeImage hands frames to.
        DeviceStandIn.SetStreamSupported(scene.Device, (int)EyeImageStreamer.tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE, true);
        // Dispose sets this provider back to null.
        TobiiXR.Internal.Provider = new TobiiProvider(scene.Device);
        // Every advanced capability is switched on, and Feed marks all the matching values valid.
        TobiiXR.Advanced.Capabilities = new AdvancedCapabilities { ConvergenceDistance = true, PositionGuide = true, EntrancePupil = true };
        return scene;
    }

    static Mesh CubeMesh(Vector3 halfSize, string name)
    {
        var mesh = new Mesh { name = name };
        // The mesh is filled around its own origin, so objects are placed through their transform.
        MeshHelper.FillCubeMeshFrom(Vector3.zero, halfSize, mesh);
        return mesh;
    }

    static GameObject MeshObject(string name, Vector3 position, Vector3 halfSize)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<MeshFilter>().sharedMesh = CubeMesh(halfSize, name + " mesh");
        go.AddComponent<MeshRenderer>();
        return go;
    }

    /// <summary>What the devices report before a frame: a gaze sample aimed at the cube, an entrance
    /// pupil sample, every third frame an eye image; the sphere moves and the trigger is pressed once.</summary>
    public void Feed(int frame)
    {
        // Device time steps by 11,111 per call. The system timestamp is read once and shared by
        // the gaze sample, the pupil sample and the eye image.
        _deviceTime += 11_111;
        var now = TobiiXR.Advanced.GetSystemTimestamp();
        var eye = Camera.transform.position;
        // With the eye at (0, 1.6, 0) and the cube at (0, 1.6, 2), the direction comes out as (0,
        // 0, 1).
        var towardsCube = (Cube.transform.position - eye).normalized;
        // For the left eye, x is -0.032, giving pupil diameter 3.468 and position guide x 0.468.
        // The right eye gets 3.532 and 0.532.
        TobiiXR_AdvancedPerEyeData Eye(float x) => new TobiiXR_AdvancedPerEyeData
        {
            GazeRay = new TobiiXR_GazeRay { Origin = eye + new Vector3(x, 0, 0), Direction = towardsCube, IsValid = true },
            PupilDiameter = 3.5f + x, PupilDiameterValid = true,
            PositionGuide = new Vector2(0.5f + x, 0.5f), PositionGuideValid = true,
        };
        TobiiXR.Advanced.QueuedData.Add(new TobiiXR_AdvancedEyeTrackingData
        {
            DeviceTimestamp = _deviceTime, SystemTimestamp = now,
            GazeRay = new TobiiXR_GazeRay { Origin = eye, Direction = towardsCube, IsValid = true },
            ConvergenceDistance = 2, ConvergenceDistanceIsValid = true,
            Left = Eye(-0.032f), Right = Eye(0.032f),
        });
        TobiiXR.Advanced.EntrancePupilSamples.Add(new Tobii.XR.EntrancePupilData
        {
            DeviceTimestamp = _deviceTime, SystemTimestamp = now,
            Left = new Vector3(-0.032f, 0, 0.01f), Right = new Vector3(0.032f, 0, 0.01f),
        });
        Sphere.transform.position += new Vector3(0, 0.01f, 0);
        // The trigger is held for frames 15 to 19, five frames, so the button state changes twice.
        RightController.SetFeatureValue(CommonUsages.triggerButton, frame >= 15 && frame < 20);
        // Frames 0, 3 and so on up to 27 carry an image, which makes 10 images over 30 frames.
        if (frame % 3 == 0) HandInEyeImage(now, frame);
    }

    void HandInEyeImage(long time, int frame)
    {
        const int width = 16, height = 12;
        // 16 by 12 gives 192 one-byte pixels. Each value is index plus frame, wrapped by the byte
        // cast.
        var pixels = Enumerable.Range(0, width * height).Select(i => (byte)(i + frame)).ToArray();
        var memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(pixels.Length);
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, memory, pixels.Length);
        // Both eyes point at the same pixel memory.
        var eyeImage = new EyeImageStreamer.tobii_wearable_limited_image_eye_t { width = width, height = height, data_size = (IntPtr)pixels.Length, data = memory };
        DeviceStandIn.HandInFrame(Device, (int)EyeImageStreamer.tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE,
            new EyeImageStreamer.tobii_wearable_limited_image_t { timestamp_us = time, bits_per_pixel = 8, left = eyeImage, right = eyeImage });
        // The pixels are freed as soon as HandInFrame returns, so they stay valid only for the
        // length of that call.
        System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
    }

    public void Dispose()
    {
        // The provider is cleared before the device it wraps is destroyed.
        TobiiXR.Internal.Provider = null;
        DeviceStandIn.Destroy(Device);
    }
}

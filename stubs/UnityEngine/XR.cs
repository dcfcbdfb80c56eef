// Engine stand-in: subsystems (SubsystemManager), the XR display subsystem with its render passes
// and parameters, and XR input devices with characteristics, feature values and tracking origin.
// What a headset would supply is set by the host through the members marked "Host".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public interface ISubsystem
    {
        bool running { get; }
        void Start();
        void Stop();
        void Destroy();
    }

    // A subsystem that runs between Start and Stop; Destroy also unregisters it.
    public abstract class IntegratedSubsystem : ISubsystem
    {
        public bool running { get; private set; }
        public void Start() => running = true;
        public void Stop() => running = false;

        public void Destroy()
        {
            Stop();
            SubsystemManager.Unregister(this);
        }
    }

    public static class SubsystemManager
    {
        private static readonly List<ISubsystem> s_instances = new List<ISubsystem>();

        public static void GetInstances<T>(List<T> instances) where T : ISubsystem
        {
            instances.Clear();
            instances.AddRange(s_instances.OfType<T>());
        }

        // Host: makes a subsystem visible to GetInstances, or hides it again.
        public static void Register(ISubsystem subsystem)
        {
            if (!s_instances.Contains(subsystem)) s_instances.Add(subsystem);
        }

        public static void Unregister(ISubsystem subsystem) => s_instances.Remove(subsystem);

        internal static void Reset() => s_instances.Clear();
    }
}

namespace UnityEngine.XR
{
    public class XRDisplaySubsystem : IntegratedSubsystem
    {
        private XRRenderPass[] _passes = Array.Empty<XRRenderPass>();

        public int GetRenderPassCount() => _passes.Length;
        public void GetRenderPass(int renderPassIndex, out XRRenderPass renderPass) => renderPass = _passes[renderPassIndex];

        // Host: single-pass rendering is one pass with two parameters and a Tex2DArray target;
        // multi-pass rendering is two passes with one parameter each.
        public void SetRenderPasses(params XRRenderPass[] passes) => _passes = (XRRenderPass[])passes.Clone();

        public struct XRRenderPass
        {
            private readonly XRRenderParameter[] _parameters;
            public RenderTargetIdentifier renderTarget;
            public RenderTextureDescriptor renderTargetDesc;

            // Host: a pass drawing into renderTarget, described by renderTargetDesc, one parameter per view.
            public XRRenderPass(RenderTextureDescriptor renderTargetDesc, RenderTargetIdentifier renderTarget, params XRRenderParameter[] parameters)
            {
                this.renderTargetDesc = renderTargetDesc;
                this.renderTarget = renderTarget;
                _parameters = (XRRenderParameter[])parameters.Clone();
            }

            public int GetRenderParameterCount() => _parameters?.Length ?? 0;

            // The parameters are the host's; the camera only has to be given.
            public void GetRenderParameter(Camera camera, int renderParameterIndex, out XRRenderParameter renderParameter)
            {
                if (camera == null) throw new ArgumentNullException(nameof(camera));
                if (renderParameterIndex < 0 || renderParameterIndex >= GetRenderParameterCount())
                    throw new IndexOutOfRangeException($"Render parameter {renderParameterIndex} does not exist.");
                renderParameter = _parameters[renderParameterIndex];
            }
        }

        public struct XRRenderParameter
        {
            public Matrix4x4 view;
            public Matrix4x4 projection;
            public Rect viewport;
            public int textureArraySlice;
        }
    }

    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0,
        HeadMounted = 1,
        Camera = 2,
        HeldInHand = 4,
        HandTracking = 8,
        EyeTracking = 16,
        TrackedDevice = 32,
        Controller = 64,
        TrackingReference = 128,
        Left = 256,
        Right = 512,
        Simulated6DOF = 1024,
    }

    [Flags]
    public enum TrackingOriginModeFlags
    {
        Unknown = 0,
        Device = 1,
        Floor = 2,
        TrackingReference = 4,
        Unbounded = 8,
    }

    public class XRInputSubsystem : IntegratedSubsystem
    {
        private TrackingOriginModeFlags _trackingOrigin = TrackingOriginModeFlags.Unknown;

        public TrackingOriginModeFlags GetTrackingOriginMode() => _trackingOrigin;

        // Host (and scripts): every mode is accepted here.
        public bool TrySetTrackingOriginMode(TrackingOriginModeFlags origin)
        {
            // Unity returns false for a mode the tracking provider does not support; here every
            // value is stored, including Unknown and combined flags, and the call always succeeds.
            _trackingOrigin = origin;
            return true;
        }
    }

    public struct InputFeatureUsage<T> : IEquatable<InputFeatureUsage<T>>
    {
        public InputFeatureUsage(string usageName) => name = usageName;

        public string name { get; }

        public bool Equals(InputFeatureUsage<T> other) => name == other.name;
        public override bool Equals(object other) => other is InputFeatureUsage<T> usage && Equals(usage);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public static class CommonUsages
    {
        public static InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static InputFeatureUsage<bool> primaryTouch = new InputFeatureUsage<bool>("PrimaryTouch");
        public static InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static InputFeatureUsage<bool> secondaryTouch = new InputFeatureUsage<bool>("SecondaryTouch");
        public static InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static InputFeatureUsage<bool> primary2DAxisTouch = new InputFeatureUsage<bool>("Primary2DAxisTouch");
        public static InputFeatureUsage<bool> secondary2DAxisClick = new InputFeatureUsage<bool>("Secondary2DAxisClick");
        public static InputFeatureUsage<bool> secondary2DAxisTouch = new InputFeatureUsage<bool>("Secondary2DAxisTouch");
        public static InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
    }

    // A handle on a registered device; it stays a valid handle until the host removes the device.
    public struct InputDevice : IEquatable<InputDevice>
    {
        private readonly ulong _id;

        internal InputDevice(ulong id) => _id = id;

        internal ulong id => _id;
        private InputDevices.Device State => InputDevices.Find(_id);

        public bool isValid => State != null;
        public string name => State?.name;
        public InputDeviceCharacteristics characteristics => State?.characteristics ?? InputDeviceCharacteristics.None;
        public XRInputSubsystem subsystem => State?.subsystem;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => TryGet(usage, out value);

        // Host: the value the device reports for that usage from now on.
        public void SetFeatureValue<T>(InputFeatureUsage<T> usage, T value)
        {
            var state = State ?? throw new InvalidOperationException("The input device is not valid.");
            state.values[(usage.name, typeof(T))] = value;
        }

        private bool TryGet<T>(InputFeatureUsage<T> usage, out T value)
        {
            if (State is { } state && state.values.TryGetValue((usage.name, typeof(T)), out var stored))
            {
                value = (T)stored;
                return true;
            }

            value = default;
            return false;
        }

        public bool Equals(InputDevice other) => _id == other._id;
        public override bool Equals(object other) => other is InputDevice device && Equals(device);
        public override int GetHashCode() => _id.GetHashCode();
        public static bool operator ==(InputDevice a, InputDevice b) => a.Equals(b);
        public static bool operator !=(InputDevice a, InputDevice b) => !a.Equals(b);
    }

    public static class InputDevices
    {
        internal sealed class Device
        {
            public string name;
            public InputDeviceCharacteristics characteristics;
            public XRInputSubsystem subsystem;
            public readonly Dictionary<(string, Type), object> values = new Dictionary<(string, Type), object>();
        }

        private static readonly SortedDictionary<ulong, Device> s_devices = new SortedDictionary<ulong, Device>();
        private static ulong s_lastId;

        internal static Device Find(ulong id) => s_devices.TryGetValue(id, out var device) ? device : null;

        // Devices having all of the desired characteristics, in registration order.
        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            foreach (var entry in s_devices)
                if ((entry.Value.characteristics & desiredCharacteristics) == desiredCharacteristics)
                    inputDevices.Add(new InputDevice(entry.Key));
        }

        // Host: connects a device; its feature values are set with InputDevice.SetFeatureValue.
        public static InputDevice Register(string name, InputDeviceCharacteristics characteristics, XRInputSubsystem subsystem)
        {
            s_devices[++s_lastId] = new Device { name = name, characteristics = characteristics, subsystem = subsystem };
            return new InputDevice(s_lastId);
        }

        // Host: disconnects a device; its handles become invalid.
        public static void Remove(InputDevice device) => s_devices.Remove(device.id);

        internal static void Reset() => s_devices.Clear();
    }
}

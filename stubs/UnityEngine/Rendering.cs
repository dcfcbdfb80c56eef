// Engine stand-in: shaders, materials, textures and render textures, and the scriptable render
// pipeline pieces the project uses (camera-rendering event, render context, command buffers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();
        private static Dictionary<string, Shader> s_shaders;

        private Shader(string name) => this.name = name;

        // Only the shaders that a *.shader file under the application's directory declares exist
        // here: the first `Shader "Name"` line of each file names it. Files are read once.
        public static Shader Find(string name)
        {
            if (s_shaders == null)
            {
                s_shaders = new Dictionary<string, Shader>();
                var declaration = new Regex(@"^\s*Shader\s+""([^""]+)""", RegexOptions.Multiline);
                foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.shader", SearchOption.AllDirectories))
                {
                    var match = declaration.Match(File.ReadAllText(file));
                    if (match.Success) s_shaders.TryAdd(match.Groups[1].Value, new Shader(match.Groups[1].Value));
                }
            }

            return s_shaders.TryGetValue(name, out var shader) ? shader : null;
        }

        // The same id for the same name for the whole run.
        public static int PropertyToID(string name)
        {
            lock (s_propertyIds)
            {
                if (!s_propertyIds.TryGetValue(name, out var id)) s_propertyIds[name] = id = s_propertyIds.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        // Ints are kept as floats, as the engine does.
        private readonly Dictionary<int, float> _values = new Dictionary<int, float>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var value) ? value : 0f;
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        BGRA32 = 14,
        R8 = 63,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9,
        ARGBFloat = 11,
        R8 = 16,
        BGRA32 = 20,
    }

    public enum VRTextureUsage
    {
        None,
        OneEye,
        TwoEyes,
        DeviceSpecific,
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
    }

    // CPU pixels only; rows start at the bottom, as in the engine.
    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        private int _width, _height;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored, so only one level of pixels exists here; Unity allocates a full mip
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public override int width => _width;
        public override int height => _height;
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        // New size, cleared pixels.
        public bool Resize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size can't be negative.");
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
            return true;
        }

        // The channels the format lacks read back as the engine gives them (alpha 255, R8 red only).
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length)
                throw new ArgumentException($"SetPixels32 needs {_pixels.Length} pixels, got {colors.Length}.");
            for (var i = 0; i < colors.Length; i++)
            {
                var c = colors[i];
                _pixels[i] = format switch
                {
                    TextureFormat.RGB24 or TextureFormat.RGB565 => new Color32(c.r, c.g, c.b, 255),
                    TextureFormat.R8 or TextureFormat.R16 => new Color32(c.r, 0, 0, 255),
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, c.a),
                    _ => c,
                };
            }
        }

        public Color32[] GetPixels32()
        {
            if (isReadable) return (Color32[])_pixels.Clone();
            // Unity throws an exception for a texture that is not readable; this stub only logs an
            // error and returns an empty array.
            Debug.LogError($"Texture '{name}' is not readable.");
            return Array.Empty<Color32>();
        }

        // There is no GPU copy to upload to; makeNoLongerReadable drops the CPU copy.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // updateMipmaps is ignored because there are no smaller levels here; in Unity, true
            // rebuilds the mip levels from level 0.
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            dimension = TextureDimension.Tex2D;
            volumeDepth = 1;
            msaaSamples = 1;
            var eightBit = colorFormat == RenderTextureFormat.Default || colorFormat == RenderTextureFormat.ARGB32;
            // Only Default and ARGB32 get a graphics format here; every other colorFormat leaves
            // graphicsFormat at None, whereas Unity picks a matching format for it.
            graphicsFormat = !eightBit ? GraphicsFormat.None
                : QualitySettings.activeColorSpace == ColorSpace.Linear ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public VRTextureUsage vrUsage { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
    }

    // Create allocates width * height * 4 bytes of unmanaged memory as the "native texture";
    // Release and Destroy free it.
    public class RenderTexture : Texture
    {
        private IntPtr _native;

        public RenderTexture(RenderTextureDescriptor desc) => descriptor = desc;

        public RenderTexture(int width, int height, int depth)
            : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth)) { }

        ~RenderTexture() => Release();

        public RenderTextureDescriptor descriptor { get; set; }
        public override int width => descriptor.width;
        public override int height => descriptor.height;

        public unsafe bool Create()
        {
            if (_native == IntPtr.Zero)
                _native = (IntPtr)NativeMemory.AllocZeroed((nuint)Math.Max(0, width) * (nuint)Math.Max(0, height) * 4);
            return true;
        }

        public bool IsCreated() => _native != IntPtr.Zero;

        public unsafe void Release()
        {
            if (_native == IntPtr.Zero) return;
            NativeMemory.Free((void*)_native);
            _native = IntPtr.Zero;
        }

        // Creates the texture first if needed, as the engine does.
        public IntPtr GetNativeTexturePtr()
        {
            Create();
            return _native;
        }

        internal override void Teardown() => Release();
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        /// <summary>
        /// These numbers run from 0 to 4 and do not match Unity's GraphicsFormat values, so casting
        /// between an int and this enum gives different formats than in Unity.
        /// </summary>
        None = 0,
        R8G8B8A8_SRGB,
        R8G8B8A8_UNorm,
        B8G8R8A8_SRGB,
        B8G8R8A8_UNorm,
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Unknown = -1,
        None = 0,
        Any = 1,
        Tex2D = 2,
        Tex3D = 3,
        Cube = 4,
        Tex2DArray = 5,
        CubeArray = 6,
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21,
    }

    public static class RenderPipelineManager
    {
        // Raised by EngineHost.Step for each enabled camera on an active object.
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void EndCameraRendering(ScriptableRenderContext context, Camera camera) =>
            endCameraRendering?.Invoke(context, camera);

        internal static void Reset() => endCameraRendering = null;
    }

    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        private readonly Texture _texture;
        private readonly int _nameID;

        public RenderTargetIdentifier(Texture texture) => (_texture, _nameID) = (texture, 0);
        public RenderTargetIdentifier(int nameID) => (_texture, _nameID) = (null, nameID);

        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);

        public bool Equals(RenderTargetIdentifier other) => ReferenceEquals(_texture, other._texture) && _nameID == other._nameID;
        public override bool Equals(object other) => other is RenderTargetIdentifier id && Equals(id);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
        public override int GetHashCode() => HashCode.Combine(_texture, _nameID);
        public override string ToString() => _texture is null ? $"NameID {_nameID}" : $"Texture {_texture.name}";
    }

    public struct ScriptableRenderContext
    {
        private List<CommandBuffer.Command> _queue;

        // Copies the buffer's commands, so the buffer can be cleared or reused at once.
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) =>
            (_queue ??= new List<CommandBuffer.Command>()).AddRange(commandBuffer.commands);

        // Runs what was queued, in order: plugin events call their native function right here.
        public unsafe void Submit()
        {
            if (_queue == null) return;
            var queued = _queue.ToArray();
            _queue.Clear();
            foreach (var command in queued)
                if (command.callback != IntPtr.Zero)
                    ((delegate* unmanaged[Cdecl]<int, IntPtr, void>)command.callback)(command.eventID, command.data);
        }
    }

    public class CommandBuffer : IDisposable
    {
        // A plugin event; a blit is recorded with no callback, as there is no GPU to copy with.
        internal readonly struct Command
        {
            public readonly IntPtr callback;
            public readonly int eventID;
            public readonly IntPtr data;

            public Command(IntPtr callback, int eventID, IntPtr data) => (this.callback, this.eventID, this.data) = (callback, eventID, data);
        }

        internal readonly List<Command> commands = new List<Command>();

        public string name { get; set; } = "";

        /// <summary>
        /// source, dest and mat are ignored and dest keeps its contents, whereas Unity draws source
        /// into dest through mat; Submit skips the empty command recorded here.
        /// </summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => commands.Add(default);

        // callback is a native `void callback(int eventID, void* data)` (cdecl).
        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data)
        {
            if (callback == IntPtr.Zero) throw new ArgumentException("Null callback specified.", nameof(callback));
            commands.Add(new Command(callback, eventID, data));
        }

        public void Clear() => commands.Clear();
        public void Release() => Clear();
        public void Dispose() => Clear();
    }

    public static class CommandBufferPool
    {
        private static readonly Stack<CommandBuffer> s_pool = new Stack<CommandBuffer>();

        public static CommandBuffer Get() => Get("");

        public static CommandBuffer Get(string name)
        {
            var buffer = s_pool.Count > 0 ? s_pool.Pop() : new CommandBuffer();
            buffer.name = name;
            return buffer;
        }

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            s_pool.Push(buffer);
        }
    }
}

/*
 * Subscribes to one of the native wearable eye image streams and keeps the latest frame of each
 * camera in shared buffers. Native callbacks recover the single streamer from the GCHandle passed
 * as user data, then copy the frame bytes and region geometry into _eyeBuffers under _bufferLock.
 * Readers take the same lock: Tick turns each buffer into a Unity texture, and CopyIfNewer copies
 * cropped pixels out for recording. Start must run before frames arrive; Stop or a later Start
 * unsubscribes and drops the buffers and textures.
 */
using AOT;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Tobii.Ocumen.Common;
using Original = Tobii.StreamEngine;

namespace Tobii.Ocumen.EyeImages
{
    /// <summary>
    /// One camera's latest frame. Pixel (x, y) is read from Data[y * Stride + x + XOffset], so
    /// Width and Height give the region size, Stride the row pitch and XOffset where the region
    /// starts in Data.
    /// </summary>
    internal class EyeImageBuffer
    {
        public int Width, Height, Stride, XOffset;
        public byte[] Data;
    }

    public class EyeImageStreamer
    {
        /// <summary>
        /// These values are passed as ints to tobii_internal_stream_supported and must match the
        /// native stream identifiers.
        /// </summary>
        public enum tobii_internal_stream_t
        {
            TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE = 7,
            TOBII_INTERNAL_STREAM_WEARABLE_DIAGNOSTICS_IMAGE = 13,
            TOBII_INTERNAL_STREAM_WEARABLE_IMAGE = 14
        }

        /// <summary>
        /// The callbacks receive these structs by ref from native memory, so field order and types
        /// must mirror the native layout; data_size is pointer-sized and is read back with ToInt32.
        /// </summary>
        public struct tobii_wearable_limited_image_eye_t
        {
            public int width;
            public int height;
            public IntPtr data_size;
            public IntPtr data;
        }

        public struct tobii_wearable_limited_image_t
        {
            public long timestamp_us;
            public int bits_per_pixel;
            public tobii_wearable_limited_image_eye_t left;
            public tobii_wearable_limited_image_eye_t right;
        }

        public struct tobii_wearable_diagnostics_image_t
        {
            public long timestamp_tracker_us;
            public long timestamp_system_us;
            public int bits_per_pixel;
            public int padding_per_pixel;
            public int image_regions_count;
            /// <summary>
            /// This array is marshaled as a fixed four-entry array, and only the first
            /// image_regions_count entries are read.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public tobii_wearable_image_region_t[] image_regions;
            public IntPtr data_size;
            public IntPtr data;
        }

        public struct tobii_wearable_image_t
        {
            public long timestamp_tracker_us;
            public long timestamp_system_us;
            public int bits_per_pixel;
            public int padding_per_pixel;
            public int image_regions_count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public tobii_wearable_image_region_t[] image_regions;
            public IntPtr data_size;
            public IntPtr data;
        }

        public struct tobii_wearable_image_region_t
        {
            public uint camera;
            public int width;
            public int height;
            public int stride;
            public int offset;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void tobii_wearable_limited_image_callback_t(ref tobii_wearable_limited_image_t data, IntPtr user_data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void tobii_wearable_diagnostics_image_callback_t(ref tobii_wearable_diagnostics_image_t data, IntPtr user_data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void tobii_wearable_image_callback_t(ref tobii_wearable_image_t data, IntPtr user_data);

        private const string stream_engine_dll = "tobii_stream_engine";

        [DllImport(stream_engine_dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern Original.tobii_error_t tobii_wearable_limited_image_subscribe(IntPtr device, tobii_wearable_limited_image_callback_t callback, IntPtr user_data = default);

        [DllImport(stream_engine_dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern Original.tobii_error_t tobii_wearable_limited_image_unsubscribe(IntPtr device);

        [DllImport(stream_engine_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern Original.tobii_error_t tobii_wearable_diagnostics_image_subscribe(IntPtr device, tobii_wearable_diagnostics_image_callback_t callback, IntPtr user_data = default);

        [DllImport(stream_engine_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern Original.tobii_error_t tobii_wearable_diagnostics_image_unsubscribe(IntPtr device);

        [DllImport(stream_engine_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern Original.tobii_error_t tobii_wearable_image_subscribe(IntPtr device, tobii_wearable_image_callback_t callback, IntPtr user_data = default);

        [DllImport(stream_engine_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern Original.tobii_error_t tobii_wearable_image_unsubscribe(IntPtr device);

        /// <summary>
        /// Created lazily by Instance and shared by every caller.
        /// </summary>
        private static EyeImageStreamer _instance;

        public long SystemTimestamp { get; private set; }

        private readonly object _bufferLock = new object();
        private readonly List<EyeImageBuffer> _eyeBuffers = new List<EyeImageBuffer>();
        /// <summary>
        /// Reused Color32 staging buffer for CopyBufferToTexture, sized to match the 200 × 200
        /// textures Tick first creates and resized when a frame differs.
        /// </summary>
        private Color32[] _intermediateBuffer = new Color32[200 * 200];
        /// <summary>
        /// Timestamp of the latest frame written by a callback; it is guarded by _bufferLock and
        /// copied to SystemTimestamp only in Tick.
        /// </summary>
        private long _internalTimestamp;
        /// <summary>
        /// Handle to this instance whose IntPtr form is passed as user_data when subscribing, so
        /// the static callbacks can get back to the streamer.
        /// </summary>
        private GCHandle _thisPointer;
        public readonly List<Texture2D> EyeTextures = new List<Texture2D>();
        /// <summary>
        /// Which stream is subscribed, or null when none; Start and Stop use it to pick the
        /// matching unsubscribe call.
        /// </summary>
        private tobii_internal_stream_t? _currentImageStream;


        private EyeImageStreamer()
        {
            _thisPointer = GCHandle.Alloc(this);
        }

        public static EyeImageStreamer Instance()
        {
            return _instance ?? (_instance = new EyeImageStreamer());
        }

        ~EyeImageStreamer()
        {
            if (_thisPointer.IsAllocated)
                _thisPointer.Free();
        }

        /// <summary>
        /// Subscribes to the requested stream, first unsubscribing any current one, which also
        /// drops its buffers and textures. For EyeImage the limited wearable stream is preferred
        /// and the full wearable image stream is the fallback. With no device handle it returns
        /// without subscribing or logging, and a failed subscribe leaves no stream recorded.
        /// </summary>
        public void Start(EyeImageStreamType type)
        {
            IntPtr device = StreamEngineHelper.GetDeviceHandle();
            if (device == IntPtr.Zero)
            {
                return;
            }

            if (_currentImageStream.HasValue)
            {
                StopInternal(device, _currentImageStream.Value);
            }

            Original.tobii_error_t result;
            switch (type)
            {
                case EyeImageStreamType.DiagnosticsImage:
                    result = tobii_wearable_diagnostics_image_subscribe(device, DiagnosticsWearableDataCallback,
                        GCHandle.ToIntPtr(_thisPointer));
                    _currentImageStream = tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_DIAGNOSTICS_IMAGE;
                    break;
                case EyeImageStreamType.EyeImage:
                    // Try limited wearable
                    var limitedWearableStreamType = tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE;
                    // When the stream is supported, the subscribe call overwrites this query's
                    // result, so the error check below then reports on the subscribe.
                    result = ExtendedInterop.tobii_internal_stream_supported(device, (int) limitedWearableStreamType, out var isLimitedWearableSupported);
                    if (isLimitedWearableSupported)
                    {
                        result = tobii_wearable_limited_image_subscribe(device, LimitedWearableDataCallback,
                            GCHandle.ToIntPtr(_thisPointer));
                        _currentImageStream = tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE;
                    }
                    else
                    {
                        var imageType = tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_IMAGE;
                        result = ExtendedInterop.tobii_internal_stream_supported(device, (int) imageType, out var isWearableImageSupported);
                        if (isWearableImageSupported)
                        {
                            result = tobii_wearable_image_subscribe(device, WearableImageDataCallback,
                                GCHandle.ToIntPtr(_thisPointer));
                            _currentImageStream = tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_IMAGE;
                        }
                        else
                        {
                            Debug.LogError("No normal image stream is supported on this device.");
                        }
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
            
            // result holds the last native call made above: the subscribe, or the support query
            // when no subscribe was attempted.
            if (result != Original.tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                _currentImageStream = null;
                string errorMessage = Original.Interop.tobii_error_message(result);
                Debug.LogError("Error subscribing to image stream: " + errorMessage);
            }
        }

        /// <summary>
        /// Unsubscribes the current stream and forgets it. With no running stream it only warns.
        /// With no device handle it returns with the stream still recorded, so a later Stop or
        /// Start can try again.
        /// </summary>
        public void Stop()
        {
            if (!_currentImageStream.HasValue)
            {
                Debug.LogWarning("No image stream running");
                return;
            }

            IntPtr device = StreamEngineHelper.GetDeviceHandle();
            if (device == IntPtr.Zero)
            {
                return;
            }
            
            StopInternal(device, _currentImageStream.Value);
            _currentImageStream = null;
        }

        /// <summary>
        /// Calls the unsubscribe that matches the given stream, so the value passed must be the one
        /// Start subscribed.
        /// </summary>
        private void StopInternal(IntPtr device, tobii_internal_stream_t stream)
        {
            Original.tobii_error_t result;
            switch (stream)
            {
                case tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_DIAGNOSTICS_IMAGE:
                    result = tobii_wearable_diagnostics_image_unsubscribe(device);
                    break;
                case tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE:
                    result = tobii_wearable_limited_image_unsubscribe(device);
                    break;
                case tobii_internal_stream_t.TOBII_INTERNAL_STREAM_WEARABLE_IMAGE:
                    result = tobii_wearable_image_unsubscribe(device);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(stream), stream, null);
            }
            
            if (result != Original.tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                string errorMessage = Original.Interop.tobii_error_message(result);
                Debug.LogError("Error unsubscribing to image stream: " + errorMessage);
            }

            // Buffers and textures are cleared even when unsubscribing fails, so stale frames are
            // not reported afterwards. Textures are engine objects and are destroyed here, on the
            // main thread.
            foreach (var texture in EyeTextures)
                UnityEngine.Object.Destroy(texture);
            ClearBuffers();
        }

        /// <summary>
        /// Must run on Unity's main thread, since it creates and fills textures. Each buffer gets a
        /// texture at the same index, created at 200 × 200 when missing and resized by
        /// CopyBufferToTexture. Holding the lock keeps callbacks from changing sizes or bytes
        /// mid-copy, and it also makes SystemTimestamp match the textures.
        /// </summary>
        public void Tick()
        {
            lock (_bufferLock)
            {
                for (var i = 0; i < _eyeBuffers.Count; i++)
                {
                    while (EyeTextures.Count < i + 1)
                    {
                        EyeTextures.Add(new Texture2D(200, 200, TextureFormat.RGB24, false));
                    }
                    CopyBufferToTexture(_eyeBuffers[i], EyeTextures[i]);
                }
                SystemTimestamp = _internalTimestamp;
            }
        }

        /// <summary>
        /// Copies every eye buffer into output as tightly packed width × height bytes, using the
        /// first buffer's size for all of them. It returns true only when the latest frame's
        /// timestamp is greater than previousTimestamp. The list is grown or trimmed to one array
        /// per buffer even when it returns false, and once any buffer exists, width, height and
        /// timestamp are set on that path too.
        /// </summary>
        public bool CopyIfNewer(ref List<byte[]> output, out int width, out int height, out long timestamp,
            long previousTimestamp)
        {
            width = height = 0;
            timestamp = 0;
            lock (_bufferLock)
            {
                if (_eyeBuffers.Count == 0)
                {
                    return false;
                }

                width = _eyeBuffers[0].Width;
                height = _eyeBuffers[0].Height;

                var dataSize = width * height;
                while (output.Count < _eyeBuffers.Count)
                    output.Add(new byte[dataSize]);
                while (output.Count > _eyeBuffers.Count)
                    output.RemoveAt(output.Count - 1);

                timestamp = _internalTimestamp;
                // Equal timestamps count as already copied, so a caller that passes back the
                // timestamp it got never receives the same frame twice.
                if (previousTimestamp >= timestamp || _eyeBuffers[0].Data == null)
                {
                    return false;
                }

                for (var z = 0; z < _eyeBuffers.Count; z++)
                {
                    var eyeBuffer = _eyeBuffers[z];
                    var outputBuffer = output[z];
                    if (outputBuffer.Length != dataSize)
                    {
                        Array.Resize(ref outputBuffer, dataSize);
                        output[z] = outputBuffer;
                    }

                    // Cropping drops the stride padding and the offset. With Stride 640, XOffset
                    // 320 and Width 320, row y is read from Data[y * 640 + 320] onward and written
                    // to outputBuffer[y * 320] onward.
                    for (var y = 0; y < eyeBuffer.Height; y++)
                        for (var x = 0; x < eyeBuffer.Width; x++)
                            outputBuffer[y * width + x] = eyeBuffer.Data[y * eyeBuffer.Stride + x + eyeBuffer.XOffset];
                }

                return true;
            }
        }

        /// <summary>
        /// Frames are stored top row first, while Unity's SetPixels32 starts at the bottom row, so
        /// source row height - y - 1 goes to texture row y. Gray bytes fill red, green and blue
        /// with full alpha, and a buffer without data leaves the texture unchanged.
        /// </summary>
        private void CopyBufferToTexture(EyeImageBuffer buffer, Texture2D tex)
        {
            if (buffer.Data == null || buffer.Data.Length == 0)
                return;

            var width = buffer.Width;
            var height = buffer.Height;
            if (tex.width != width || tex.height != height)
                tex.Resize(width, height);

            if (_intermediateBuffer.Length != width * height)
                Array.Resize(ref _intermediateBuffer, width * height);

            var col32 = new Color32 { a = 255 };
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    col32.r = col32.g = col32.b = buffer.Data[(height - y - 1) * buffer.Stride + x + buffer.XOffset];
                    _intermediateBuffer[y * width + x] = col32;
                }

            tex.SetPixels32(_intermediateBuffer);
            tex.Apply();
        }

        /// <summary>
        /// The managed array is reallocated only when the native size changes, so same-sized frames
        /// reuse it.
        /// </summary>
        private static void CopyLimitedImageData(ref tobii_wearable_limited_image_eye_t image, EyeImageBuffer buffer)
        {
            var size = image.data_size.ToInt32();
            if (buffer.Data == null || buffer.Data.Length != size)
            {
                buffer.Data = new byte[size];
            }

            Marshal.Copy(image.data, buffer.Data, 0, size);
        }

        [MonoPInvokeCallback(typeof(tobii_wearable_limited_image_callback_t))]
        private static void OnLimitedWearableData(ref tobii_wearable_limited_image_t image, IntPtr user_data)
        {
            var handle = GCHandle.FromIntPtr(user_data);
            var streamer = (EyeImageStreamer) handle.Target;
            // Sizes and bytes change together under the lock, so a reader never sees new sizes
            // with the old bytes.
            lock (streamer._bufferLock)
            {
                // This stream's frame carries one left and one right image, so any other count is
                // replaced by exactly two buffers: from an empty list, EnsureBuffersCanHold(1)
                // adds indices 0 and 1. The nested locks taken by ClearBuffers and
                // EnsureBuffersCanHold do not block, because C# locks are reentrant on the same
                // thread.
                if (streamer._eyeBuffers.Count != 2)
                {
                    streamer.ClearBuffers();
                    streamer.EnsureBuffersCanHold(1);
                }

                streamer._eyeBuffers[0].Width = image.left.width;
                streamer._eyeBuffers[0].Height = image.left.height;
                // Each eye's bytes are read with rows width bytes apart and no offset.
                streamer._eyeBuffers[0].Stride = image.left.width;
                streamer._eyeBuffers[0].XOffset = 0;
                streamer._eyeBuffers[1].Width = image.right.width;
                streamer._eyeBuffers[1].Height = image.right.height;
                streamer._eyeBuffers[1].Stride = image.right.width;
                streamer._eyeBuffers[1].XOffset = 0;
                CopyLimitedImageData(ref image.left, streamer._eyeBuffers[0]);
                CopyLimitedImageData(ref image.right, streamer._eyeBuffers[1]);
                streamer._internalTimestamp = image.timestamp_us;
            }
        }

        /// <summary>
        /// Every region gets a full copy of the same frame bytes, and that region's stride and
        /// offset then pick out its camera's pixels when reading. The buffer index equals the
        /// camera number, so camera 3 grows the list to four buffers, and cameras missing from a
        /// frame keep their previous contents. This path stamps frames with the system timestamp,
        /// while the limited stream uses timestamp_us.
        /// </summary>
        private static void CopyDiagnosticsImageData(long timestamp, int regionCount,
            tobii_wearable_image_region_t[] regions, int dataSize, IntPtr data, EyeImageStreamer self)
        {
            lock (self._bufferLock)
            {
                for (var i = 0; i < regionCount; ++i)
                {
                    var region = regions[i];
                    self.EnsureBuffersCanHold(region.camera);
                    var buffer = self._eyeBuffers[(int) region.camera];
                    if (buffer.Data == null || buffer.Data.Length != dataSize)
                    {
                        buffer.Data = new byte[dataSize];
                    }

                    Marshal.Copy(data, buffer.Data, 0, dataSize);
                    buffer.Width = region.width;
                    buffer.Height = region.height;
                    buffer.Stride = region.stride;
                    buffer.XOffset = region.offset;
                }

                self._internalTimestamp = timestamp;
            }
        }

        /// <summary>
        /// Empties both lists but does not destroy the textures; StopInternal destroys them before
        /// calling this.
        /// </summary>
        private void ClearBuffers()
        {
            lock (_bufferLock)
            {
                _eyeBuffers.Clear();
                EyeTextures.Clear();
            }
        }

        /// <summary>
        /// Appends empty buffers until cameraIndex is a valid index; from an empty list,
        /// cameraIndex 1 adds two.
        /// </summary>
        private void EnsureBuffersCanHold(uint cameraIndex)
        {
            lock (_bufferLock)
            {
                while (cameraIndex >= _eyeBuffers.Count)
                {
                    _eyeBuffers.Add(new EyeImageBuffer());
                }
            }
        }

        /// <summary>
        /// Both region-based streams pass the same fields to CopyDiagnosticsImageData, which takes
        /// the lock again.
        /// </summary>
        [MonoPInvokeCallback(typeof(tobii_wearable_diagnostics_image_callback_t))]
        private static void OnDiagnosticsWearableData(ref tobii_wearable_diagnostics_image_t image, IntPtr user_data)
        {
            var handle = GCHandle.FromIntPtr(user_data);
            var streamer = (EyeImageStreamer) handle.Target;
            lock (streamer._bufferLock)
            {
                CopyDiagnosticsImageData(image.timestamp_system_us, image.image_regions_count, image.image_regions,
                    image.data_size.ToInt32(), image.data, streamer);
            }
        }

        [MonoPInvokeCallback(typeof(tobii_wearable_image_callback_t))]
        private static void OnWearableImage(ref tobii_wearable_image_t image, IntPtr user_data)
        {
            var handle = GCHandle.FromIntPtr(user_data);
            var streamer = (EyeImageStreamer) handle.Target;
            lock (streamer._bufferLock)
            {
                CopyDiagnosticsImageData(image.timestamp_system_us, image.image_regions_count, image.image_regions,
                    image.data_size.ToInt32(), image.data, streamer);
            }
        }

        /// <summary>
        /// Static fields keep these delegates alive for as long as native code may call them after
        /// subscribing.
        /// </summary>
        private static readonly tobii_wearable_limited_image_callback_t LimitedWearableDataCallback =
            OnLimitedWearableData;

        private static readonly tobii_wearable_diagnostics_image_callback_t DiagnosticsWearableDataCallback =
            OnDiagnosticsWearableData;

        private static readonly tobii_wearable_image_callback_t WearableImageDataCallback = OnWearableImage;
    }

    /// <summary>
    /// DiagnosticsImage selects the diagnostics stream; EyeImage lets Start choose between the
    /// limited and the full wearable image stream.
    /// </summary>
    public enum EyeImageStreamType
    {
        DiagnosticsImage,
        EyeImage,
    }
}

/*
 * Feeds eye image frames to a device made by DeviceStandIn and checks what EyeImageStreamer makes
 * of them: the latest frame's texture, frames copied out to a caller, and frames written by
 * TobiiEyeImageRecorder to one image track per camera or eye (127 for camera 0 or the left eye,
 * 128 for the next). Device chooses the streams the device offers and installs a TobiiProvider
 * around it; AddImageRecording sets up a recording of one stream type; HandIn puts a frame's
 * pixels in unmanaged memory and passes a frame struct pointing at them. The last test covers
 * BitmapHelper's conversion of raw gray bytes to a BMP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Tobii.Ocumen.EyeImages;
using Tobii.Ocumen.IO;
using Tobii.Ocumen.Recording;
using Tobii.XR;
using UnityEngine;
using Xunit;
using Stream = Tobii.Ocumen.EyeImages.EyeImageStreamer.tobii_internal_stream_t;

namespace Tests
{
    /// <summary>Eye images streamed from the device and recorded per camera; the bitmap helper.</summary>
    public class EyeImageTests : EngineTest
    {
        /// <summary>
        /// With no streams given, the device supports none, which the missing-stream test relies
        /// on.
        /// </summary>
        private IntPtr Device(params Stream[] supported)
        {
            var device = DeviceStandIn.Create();
            foreach (var stream in supported)
            {
                DeviceStandIn.SetStreamSupported(device, (int)stream, true);
            }
            TobiiXR.Internal.Provider = new TobiiProvider(device);
            return device;
        }

        private static TobiiRecordingManager AddImageRecording(EyeImageStreamType type)
        {
            var go = new GameObject("Recording");
            // The object stays inactive while components are added, so the recorder's imageStream
            // field is already set when activation runs their start-up callbacks; one Step then
            // lets the recording begin.
            go.SetActive(false);
            var manager = go.AddComponent<TobiiRecordingManager>();
            SetField(go.AddComponent<TobiiEyeImageRecorder>(), "imageStream", type);
            go.SetActive(true);
            EngineHost.Step();
            return manager;
        }

        /// <summary>
        /// frame receives the unmanaged pointer and builds the frame struct around it; the memory
        /// is freed as soon as HandInFrame returns, so the device has to take the pixels during
        /// that call.
        /// </summary>
        private static void HandIn(IntPtr device, Stream stream, byte[] pixels, Func<IntPtr, object> frame)
        {
            var memory = Marshal.AllocHGlobal(pixels.Length);
            Marshal.Copy(pixels, 0, memory, pixels.Length);
            Assert.Equal(Tobii.StreamEngine.tobii_error_t.TOBII_ERROR_NO_ERROR, DeviceStandIn.HandInFrame(device, (int)stream, frame(memory)));
            Marshal.FreeHGlobal(memory);
        }

        /// <summary>
        /// Bytes i * 7 + seed, wrapping at 256; for seed 1 they start 1, 8, 15, so frames and
        /// cameras differ at almost every position.
        /// </summary>
        private static byte[] Pattern(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

        [Fact]
        public void DiagnosticsFramesAreRecordedOncePerCameraTrackWithStrideAndOffsetStripped()
        {
            const int width = 4, height = 3;
            var device = Device(Stream.TOBII_INTERNAL_STREAM_WEARABLE_DIAGNOSTICS_IMAGE);
            var manager = AddImageRecording(EyeImageStreamType.DiagnosticsImage);
            // Each frame holds both 4 x 3 cameras side by side, 24 bytes in all.
            var frames = new[] { Pattern(2 * width * height, 1), Pattern(2 * width * height, 2) };
            for (var f = 0; f < frames.Length; f++)
            {
                // Both cameras side by side in one block: camera 1 starts width bytes into each row.
                HandIn(device, Stream.TOBII_INTERNAL_STREAM_WEARABLE_DIAGNOSTICS_IMAGE, frames[f], data => new EyeImageStreamer.tobii_wearable_diagnostics_image_t
                {
                    timestamp_system_us = 1000 * (f + 1), bits_per_pixel = 8, image_regions_count = 2,
                    image_regions = new[]
                    {
                        new EyeImageStreamer.tobii_wearable_image_region_t { camera = 0, width = width, height = height, stride = 2 * width, offset = 0 },
                        new EyeImageStreamer.tobii_wearable_image_region_t { camera = 1, width = width, height = height, stride = 2 * width, offset = width },
                        default, default,
                    },
                    data_size = (IntPtr)frames[f].Length, data = data,
                });
                EngineHost.Step(2);
            }

            var streamer = EyeImageStreamer.Instance();
            // Tick refreshes the eye textures from the latest frame, frames[1].
            streamer.Tick();
            var texture = streamer.EyeTextures[1].GetPixels32();
            manager.StopRecording();

            // Index of pixel (x, y) of a camera in the side-by-side block: row y starts at y * 8
            // and camera 1 adds 4, so camera 1's (0, 1) is byte 12.
            byte Pixel(byte[] frame, int camera, int x, int y) => frame[y * 2 * width + camera * width + x];
            // Texture pixels run from the bottom row up, so texture pixel i comes from row height
            // - 1 - i / width; the red channel carries the gray value.
            Assert.Equal(Enumerable.Range(0, width * height).Select(i => Pixel(frames[1], 1, i % width, height - 1 - i / width)), texture.Select(c => c.r));
            using var recording = new OpenRecording(RecordedFile);
            for (var camera = 0; camera < 2; camera++)
            {
                // Each camera track holds both frames with the row stride and the other camera's
                // bytes removed: 12 bytes each, rows top down.
                var images = recording.Reader.Image(All, (byte)(127 + camera)).Copied;
                Assert.Equal(2, images.Length);
                for (var f = 0; f < 2; f++)
                {
                    var expected = Enumerable.Range(0, width * height).Select(i => Pixel(frames[f], camera, i % width, i / width));
                    Assert.Equal(expected, images[f].data.ToArray());
                    Assert.Equal((uint)(width * height), images[f].descriptor.image_data_length);
                    Assert.Equal(ImageFormat.RawMonochromeU8, images[f].descriptor.format);
                }
            }
            // Each frame is stamped once per camera track with its system timestamp.
            Assert.Equal(new long[] { 1000, 1000, 2000, 2000 }, recording.Times(TrackedData.Images));
        }

        [Fact]
        public void EyeImagePrefersTheLimitedStreamWithOneTrackPerEye()
        {
            // Both streams are offered but only a limited frame is handed in; the recording
            // receiving it shows the limited stream was chosen.
            var device = Device(Stream.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE, Stream.TOBII_INTERNAL_STREAM_WEARABLE_IMAGE);
            var manager = AddImageRecording(EyeImageStreamType.EyeImage);
            var left = Pattern(6, 1);
            var right = Pattern(6, 9);
            HandIn(device, Stream.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE, left, leftData =>
            {
                // The left pixels come from HandIn; the right eye needs its own unmanaged block.
                var rightData = Marshal.AllocHGlobal(right.Length);
                Marshal.Copy(right, 0, rightData, right.Length);
                return new EyeImageStreamer.tobii_wearable_limited_image_t
                {
                    timestamp_us = 500, bits_per_pixel = 8,
                    left = new EyeImageStreamer.tobii_wearable_limited_image_eye_t { width = 3, height = 2, data_size = (IntPtr)6, data = leftData },
                    right = new EyeImageStreamer.tobii_wearable_limited_image_eye_t { width = 3, height = 2, data_size = (IntPtr)6, data = rightData },
                };
            });
            EngineHost.Step();
            manager.StopRecording();

            using var recording = new OpenRecording(RecordedFile);
            // The left eye goes to track 127 and the right to 128, each 3 x 2 bytes unchanged.
            Assert.Equal(left, recording.Reader.Image(All, 127)[0].data.ToArray());
            Assert.Equal(right, recording.Reader.Image(All, 128)[0].data.ToArray());
        }

        [Fact]
        public void LimitedFramesThatChangeSizeOnTheDeviceThreadAreCopiedOutWhole()
        {
            var device = Device(Stream.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE);
            var streamer = EyeImageStreamer.Instance();
            streamer.Start(EyeImageStreamType.EyeImage);
            var fed = 0;
            // Each frame's pixels hold its width, so a copy mixing two frames shows.
            var feeder = new Thread(() =>
            {
                // 2000 frames alternate between 4 x 4 and 40 x 40, so a copy taken while the size
                // changes would pair one frame's size with another frame's pixels.
                for (var f = 1; f <= 2000; f++)
                {
                    var width = f % 2 == 0 ? 4 : 40;
                    var pixels = Enumerable.Repeat((byte)width, width * width).ToArray();
                    HandIn(device, Stream.TOBII_INTERNAL_STREAM_WEARABLE_LIMITED_IMAGE, pixels, data => new EyeImageStreamer.tobii_wearable_limited_image_t
                    {
                        timestamp_us = f, bits_per_pixel = 8,
                        left = new EyeImageStreamer.tobii_wearable_limited_image_eye_t { width = width, height = width, data_size = (IntPtr)pixels.Length, data = data },
                        right = new EyeImageStreamer.tobii_wearable_limited_image_eye_t { width = width, height = width, data_size = (IntPtr)pixels.Length, data = data },
                    });
                    // Publishes progress to the reading thread, whose loop ends once the last
                    // frame is handed in.
                    Volatile.Write(ref fed, f);
                }
            });
            feeder.Start();
            try
            {
                var output = new List<byte[]>();
                while (Volatile.Read(ref fed) < 2000)
                {
                    if (streamer.CopyIfNewer(ref output, out var width, out var height, out _, 0))
                    {
                        // When a newer frame was copied, each eye must be exactly width * height
                        // bytes, all equal to width: 16 bytes of 4 or 1600 bytes of 40.
                        Assert.All(output, eye => Assert.True(eye.Length == width * height && eye.All(b => b == width)));
                    }
                }
            }
            finally
            {
                // Joining first keeps the feeder from handing frames in after the streamer stops,
                // even when an assert failed.
                feeder.Join();
                streamer.Stop();
            }
        }

        [Fact]
        public void WithoutASupportedStreamTheErrorIsLoggedAndWithoutADeviceStartDoesNothing()
        {
            Device();
            var manager = AddImageRecording(EyeImageStreamType.EyeImage);
            EngineHost.Step();
            manager.StopRecording();
            Assert.True(Logged(LogType.Error, "No normal image stream is supported on this device."));
            using (var recording = new OpenRecording(RecordedFile))
            {
                // Nothing was recorded, so user 1 has no tracks.
                Assert.Empty(recording.Reader.TrackedData(1));
            }

            TobiiXR.Internal.Provider = null;
            // Clearing the log makes the check below see only what Start and Stop log.
            Logs.Clear();
            EyeImageStreamer.Instance().Start(EyeImageStreamType.DiagnosticsImage);
            EyeImageStreamer.Instance().Stop();
            // Start without a device starts nothing, so Stop finds no running stream.
            Assert.True(Logged(LogType.Warning, "No image stream running"));
        }

        [Fact]
        public void RawImageBecomesATopDownThirtyTwoBitBitmap()
        {
            var gray = new byte[] { 0, 50, 100, 150, 200, 250 };
            var bitmap = new byte[0];
            // The helper fills the passed array, which starts empty.
            BitmapHelper.RawImageToBitmap(ref bitmap, gray, 3, 2);

            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bitmap, 0, 2));
            Assert.Equal((uint)bitmap.Length, BitConverter.ToUInt32(bitmap, 2));
            // Offset of the pixel data, read from the header.
            var pixels = BitConverter.ToUInt32(bitmap, 10);
            Assert.Equal(3, BitConverter.ToInt32(bitmap, 18));
            // A negative height marks rows stored top down, per the BMP format.
            Assert.Equal(-2, BitConverter.ToInt32(bitmap, 22));
            Assert.Equal(32, BitConverter.ToUInt16(bitmap, 28));
            for (var i = 0; i < gray.Length; i++)
            {
                // Each pixel takes 4 bytes with the gray value in its first three; 32-bit rows
                // need no padding, so pixel i sits at offset + 4 * i.
                Assert.Equal(new[] { gray[i], gray[i], gray[i] }, bitmap.Skip((int)pixels + 4 * i).Take(3));
            }
        }
    }
}

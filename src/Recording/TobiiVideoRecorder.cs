using System;
using System.Collections;
using System.Runtime.InteropServices;
using AOT;
using Tobii.Ocumen.IO;
using Tobii.Video.Encoder;
using Tobii.XR.Common;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;

namespace Tobii.Ocumen.Recording
{
    /// <summary>
    /// The video recorder using the XR video encoder.
    ///
    /// Only supports GPUs from Nvidia.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TobiiRecordingManager))]
    public class TobiiVideoRecorder : RecorderBase
    {
        
        private bool _loggingInitialized = false;
        private bool _running = false; // controls the main loop in Run()
        private ulong _userId = 0;
        private WorldWriter _writer;
        private ITimestampProvider _timeStampProvider;
        private VideoFrameDescriptor _videoFrameDescriptor;
        private VideoEncoder _videoEncoder;

        /// <summary>
        /// PCI vendor ID checked against SystemInfo.graphicsDeviceVendorID; every other GPU vendor
        /// makes Run end at once.
        /// </summary>
        private const int NvidiaVendorId = 4318;
        /// <summary>
        /// Fixed encoded video resolution in pixels, passed to both the encoder configuration and
        /// the output texture.
        /// </summary>
        private const int Width = 512;
        private const int Height = 512;
        
        private EncoderContext _encoderContext;
        // Unity command buffer
        private CommandBuffer _commandBuffer;
        private int _prevFrameCount;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays alive for as long as the
        /// recorder does.
        /// </summary>
        private readonly EncoderCallback _encoderCallback = FrameCallback;

        /// <summary>
        /// Coroutine: checks the GPU, waits until XR is rendering, starts the encoder, then pulls
        /// encoded frames once per frame until Destroy clears _running.
        /// </summary>
        public override IEnumerator Run(WorldWriter writer, ulong userId, ITimestampProvider timestampProvider)
        {
            if (SystemInfo.graphicsDeviceVendorID != NvidiaVendorId)
            {
                Debug.LogError("No video encoder supported for GPU: " + SystemInfo.graphicsDeviceName);
                yield break;
            }

            Debug.Log("Graphics API: " + SystemInfo.graphicsDeviceType);
            if (!_loggingInitialized)
            {
                var c = new LoggerConfiguration();
                c.max_log_wait_ms = 1000;
                c.log_level = LogLevel.Trace;
                Tobii.Video.Encoder.Interop.init_logging(c);
                _loggingInitialized = true;
            }

            // Yields one frame before storing the writer and starting, so encoder setup never
            // happens in the same frame as the start call.
            yield return null;

            _writer = writer;
            _userId = userId;
            _timeStampProvider = timestampProvider;
            _running = true;

            // The XR render passes have to exist before VideoEncoder reads their render target
            // descriptor.
            while (!XRDisplaySubSystemHelper.IsRendering())
                yield return null;

            InitializeEncoder(Width, Height);

            //  Allocate a handle to this object so that this can be used in the static callback
            GCHandle gcHandleEncodedFrameHandler = GCHandle.Alloc(this);
            // This pointer is the userData that FrameCallback turns back into this recorder; the
            // handle has to stay allocated until the loop ends.
            IntPtr recorderPtr = GCHandle.ToIntPtr(gcHandleEncodedFrameHandler);

            // Frames are written from inside EncodedFrames, on the main thread, one callback per
            // frame that is ready.
            while (_running)
            {
                // Try to output an encoded frame
                _encoderContext.EncodedFrames(_encoderCallback, recorderPtr);
                // Poll for native logs that have been written since last
                Tobii.Video.Encoder.Interop.process_log_messages(OnLogMessage);

                yield return null;
            }

            //  Free the handle that was allocated for static call back
            gcHandleEncodedFrameHandler.Free();
        }

        /// <summary>
        /// Settings: 8 Mbit/s at 90 fps, an I-frame every 10 frames, so about every 0.11 s at that
        /// rate.
        /// </summary>
        void InitializeEncoder(int width, int height)
        {
            Tobii.Video.Encoder.Configuration configuration = new Tobii.Video.Encoder.Configuration
            {
                bit_rate = 8_000_000, // 8 megabits per second.
                fps = 90,
                height = (uint)height,
                width = (uint)width,
                iframe_interval = 10
            };

            _encoderContext = Tobii.Video.Encoder.EncoderContext.New(configuration);
            _videoFrameDescriptor = new VideoFrameDescriptor
            {
                format = VideoFormat.CommonVideoH264v1,
                dimensions = new FrameDimension
                {
                    width = configuration.width,
                    height = configuration.height
                },
                track = VideoTrack.RenderedGame
            };

            // Encoder starts running
            _encoderContext.Start();

            // Has to come after Start and before the camera hook below, because the hook uses
            // _videoEncoder.
            _videoEncoder = new VideoEncoder(_encoderContext.Context, _timeStampProvider, width, height);

            // register for this event on this RecorderBase only
            RenderPipelineManager.endCameraRendering += RenderPipelineManagerOnEndCameraRendering;
            Debug.Log("Video Encoder Started");
        }

        private void RenderPipelineManagerOnEndCameraRendering(ScriptableRenderContext context, Camera cam)
        {
            if (cam.cameraType != CameraType.Game)
            {
                return;
            }

            // Single-pass and multi-camera setups can end several game-camera renders in one
            // frame; only the first render in each frame is encoded.
            if (Time.frameCount == _prevFrameCount)
            {
                return;
            }

            _prevFrameCount = Time.frameCount;
            CommandBuffer cmd = CommandBufferPool.Get("VideoRenderPass");

            _videoEncoder.SendFrameToEncoder(cam, cmd);

            context.ExecuteCommandBuffer(cmd);
            context.Submit();
            CommandBufferPool.Release(cmd);
        }

        /// <summary>
        /// The static call back function. This will be subscribed to the native XR encoder using the
        ///     gcHandleEncodedFrameHandler as the parameter
        /// </summary>
        /// <param name="encoded"> Unmanaged struct containing the frame meta data and encoded data</param>
        /// <param name="userData">This (the TobiiVideoRecorder) </param>
        /// <returns>Always 0.</returns>
        [MonoPInvokeCallback(typeof(EncoderCallback))]
        private static int FrameCallback(XR.Common.EncodedVideoFrame encoded, IntPtr userData)
        {
            // Resolves the GCHandle allocated in Run, which stays valid only while Run's loop is
            // active.
            TobiiVideoRecorder recorder = (TobiiVideoRecorder)GCHandle.FromIntPtr(userData).Target;
            /* This (0) timestamp will confuse `ocuread`'s time sync algorithm state machine.
             * Review the algorithm implementation before removing this if-block. When this is changed,
             * also remove the same check in `ocuread/src/video.c:decode_process_video_track`. */
            if (encoded.meta.frame_type == FrameType.Init && encoded.meta.rendered_time == 0)
            {
                encoded.meta.rendered_time = VideoEncoder.InitTimestamp; 
            }
            // The shared descriptor is changed in place for each frame; this is safe because the
            // callback runs on the thread that calls EncodedFrames.
            recorder._videoFrameDescriptor.common_meta = encoded.meta;
            recorder._writer.VideoFrame(recorder._userId,
                ref recorder._videoFrameDescriptor, encoded.data);
            return 0;
        }

        public override void Destroy() {
            // Unhooks first so no camera callback touches _videoEncoder after it is set to null.
            RenderPipelineManager.endCameraRendering -= RenderPipelineManagerOnEndCameraRendering;
            _videoEncoder?.Release();
            _videoEncoder = null;
            // Ends Run's loop on its next step, which then frees the GCHandle.
            _running = false;
            _encoderContext?.Dispose();
            _encoderContext = null;
        }
        
        [MonoPInvokeCallback(typeof(Tobii.Video.Encoder.LogCallback))]
        private static void OnLogMessage(LogMessage message) {
            string log_message = $"{message.file}:{message.line} - {message.message}";
            switch (message.level) {
                case LogLevel.Error: Debug.LogError(log_message); break;
                case LogLevel.Warn: Debug.LogWarning(log_message); break;
                case LogLevel.Info: Debug.Log(log_message); break;
                case LogLevel.Debug: Debug.Log(log_message); break;
                case LogLevel.Trace: Debug.Log(log_message); break;
                case LogLevel.Off: break;
                default: throw new ArgumentOutOfRangeException();
            }
        }
    }
}

/* MACHINE GENERATED FILE, DO NOT EDIT */
using Tobii.XR.Common;
using System;
using System.Runtime.InteropServices;

namespace Tobii.Video.Encoder
{
	public static partial class Interop
	{
		public const string NativeLib = "encoderlib";

		public const int UNITY_FEED_IMAGE = 1;
		public const int UNITY_RELEASE_ENCODER = 2;
		public const int UNITY_INIT_ENCODER = 0;

		[DllImport(NativeLib, EntryPoint = "tvenc_rndr_ext_unity_event_hook", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tvenc_rndr_ext_unity_event_hook();

		[DllImport(NativeLib, EntryPoint = "api_guard", CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt64 api_guard();

		[DllImport(NativeLib, EntryPoint = "init_logging", CallingConvention = CallingConvention.Cdecl)]
		public static extern void init_logging(LoggerConfiguration config);

		[DllImport(NativeLib, EntryPoint = "process_log_messages", CallingConvention = CallingConvention.Cdecl)]
		public static extern void process_log_messages(LogCallback f);

		[DllImport(NativeLib, EntryPoint = "process_log_messages", CallingConvention = CallingConvention.Cdecl)]
		public static extern void process_log_messages(IntPtr f);

		[DllImport(NativeLib, EntryPoint = "device_context_destroy", CallingConvention = CallingConvention.Cdecl)]
		public static extern Error device_context_destroy(ref IntPtr context);

		[DllImport(NativeLib, EntryPoint = "device_context_new", CallingConvention = CallingConvention.Cdecl)]
		public static extern Error device_context_new(ref IntPtr context, Configuration config);

		[DllImport(NativeLib, EntryPoint = "device_context_render_display_request", CallingConvention = CallingConvention.Cdecl)]
		public static extern Error device_context_render_display_request(IntPtr context);

		[DllImport(NativeLib, EntryPoint = "device_context_start", CallingConvention = CallingConvention.Cdecl)]
		public static extern Error device_context_start(IntPtr context);

		[DllImport(NativeLib, EntryPoint = "device_context_stop", CallingConvention = CallingConvention.Cdecl)]
		public static extern Error device_context_stop(IntPtr context);

		[DllImport(NativeLib, EntryPoint = "device_context_encoded_frames", CallingConvention = CallingConvention.Cdecl)]
		public static extern Error device_context_encoded_frames(IntPtr context, EncoderCallback callback, IntPtr data);

		[DllImport(NativeLib, EntryPoint = "device_context_encoded_frames", CallingConvention = CallingConvention.Cdecl)]
		public static extern Error device_context_encoded_frames(IntPtr context, IntPtr callback, IntPtr data);

		static Interop()
		{
			var expectedHash = 6683494470728052861UL;
			var discoveredHash = api_guard();
			if (discoveredHash != expectedHash)
			{
				throw new Exception($"API reports hash {discoveredHash} which differs from hash in bindings ({expectedHash}). You probably forgot to update / copy either the bindings or the library.");
			}
		}
	}

	public static partial class Interop
	{
		public static void device_context_destroy_checked(ref IntPtr context)
		{
			Error e = device_context_destroy(ref context);
			if (e != Error.Ok)
			{
				throw new InteropException<Error>(e);
			}
		}

		public static void device_context_new_checked(ref IntPtr context, Configuration config)
		{
			Error e = device_context_new(ref context, config);
			if (e != Error.Ok)
			{
				throw new InteropException<Error>(e);
			}
		}

		public static void device_context_render_display_request_checked(IntPtr context)
		{
			Error e = device_context_render_display_request(context);
			if (e != Error.Ok)
			{
				throw new InteropException<Error>(e);
			}
		}

		public static void device_context_start_checked(IntPtr context)
		{
			Error e = device_context_start(context);
			if (e != Error.Ok)
			{
				throw new InteropException<Error>(e);
			}
		}

		public static void device_context_stop_checked(IntPtr context)
		{
			Error e = device_context_stop(context);
			if (e != Error.Ok)
			{
				throw new InteropException<Error>(e);
			}
		}

		public static void device_context_encoded_frames_checked(IntPtr context, EncoderCallback callback, IntPtr data)
		{
			Error e = device_context_encoded_frames(context, callback, data);
			if (e != Error.Ok)
			{
				throw new InteropException<Error>(e);
			}
		}
	}

	public class EncoderContext : IDisposable
	{
		private IntPtr _context = IntPtr.Zero;

		public static EncoderContext New(Configuration config)
		{
			EncoderContext ec = new EncoderContext();
			Error e = Interop.device_context_new(ref ec._context, config);
			if (e != Error.Ok)
			{
				throw new InteropException<Error>(e);
			}
			return ec;
		}

		private EncoderContext()
		{

		}

		public void Dispose()
		{
			Error e = Interop.device_context_destroy(ref _context);
			if (e != Error.Ok)
			{
                throw new InteropException<Error>(e);
            }
		}

		public void RenderDisplayRequest()
		{
			Error e = Interop.device_context_render_display_request(_context);
			if (e != Error.Ok)
			{
                throw new InteropException<Error>(e);
            }
		}

		public void Start()
		{
			Error e = Interop.device_context_start(_context);
			if (e != Error.Ok)
			{
                throw new InteropException<Error>(e);
            }
		}

		public void Stop()
		{
			Error e = Interop.device_context_stop(_context);
			if (e != Error.Ok)
			{
                throw new InteropException<Error>(e);
            }
		}

		// you are responsible for managing the lifetime of the callback
		public void EncodedFrames(EncoderCallback callback, IntPtr data)
		{
			Error e = Interop.device_context_encoded_frames(_context, callback, data);
			if (e != Error.Ok)
			{
                throw new InteropException<Error>(e);
            }
		}

		// the callback-argument is expected to be a function pointer to an EncoderCallback
		public void EncodedFrames(IntPtr callback, IntPtr data)
		{
			Error e = Interop.device_context_encoded_frames(_context, callback, data);
			if (e != Error.Ok)
			{
                throw new InteropException<Error>(e);
            }
		}

		public IntPtr Context { get { return _context; } }
	}
}

/*
 * Shared value types for the encoder and IO code: encoded frames with their metadata, an error
 * code, log messages with their level, logger settings, a quaternion and a version number.
 */
using System;
using System.Runtime.InteropServices;

namespace Tobii.XR.Common
{
    [Serializable]
    public struct EncodedVideoFrame
    {
        public FrameMeta meta;
        public Sliceu8 data;
    }

    public enum Error
    {
        /// <summary>
        /// Ok is zero, so a default Error value reads as success.
        /// </summary>
        Ok = 0,
        NullPointerPassed = 1,
        Panic = 2,
        Error = 3,
    }

    [Serializable]
    public struct FrameMeta
    {
        public FrameType frame_type;
        public uint frame_id;
        public Optionu32 depends_on;
        public long rendered_time;
    }

    public enum FrameType
    {
        Unknown = 0,
        Init = 1,
        KeyFrame = 2,
        DependsOnPrior = 3,
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(LogMessage message);

    public enum LogLevel
    {
        Off = 0,
        Error = 1,
        Warn = 2,
        Info = 3,
        Debug = 4,
        Trace = 5,
    }

    [Serializable]
    public struct LogMessage
    {
        public LogLevel level;
        public string message;
        public string file;
        public uint line;
    }

    [Serializable]
    public struct LoggerConfiguration
    {
        public LogLevel log_level;
        public uint max_log_wait_ms;
    }

    [Serializable]
    public struct Quaternionf32
    {
        public float s;
        public Vector3f32 v;
    }

    /// <summary>
    /// This Version is a separate type from Tobii.Ocumen.IO.Version despite identical fields, so
    /// values must be copied field by field between them.
    /// </summary>
    [Serializable]
    public struct Version
    {
        public byte major;
        public byte minor;
        public byte patch;
        public long build;
    }
}

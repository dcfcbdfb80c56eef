/*
 * Declares plain data types for recorded sessions: numbered kinds of tracked data, serializable
 * records that tie a user id to one time or to a time range, and video frame types that reuse
 * FrameMeta from Tobii.XR.Common for their shared frame fields. The types hold only fields and no
 * methods, so nothing here enforces ranges, ordering or consistency between fields.
 */
using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    public enum TrackedData
    {
        /// <summary>
        /// Each member has an explicit number, so reordering or inserting members leaves existing
        /// values unchanged.
        /// </summary>
        CameraPose = 0,
        StereoViews = 1,
        StereoProjections = 2,
        FrameNumber = 3,
        GazeDeviceTime = 4,
        GazeCombined = 5,
        GazeBinocular = 6,
        GazeConvergenceDistance = 7,
        GazePositionGuide = 8,
        GazePupilSize = 9,
        GazeBlinkState = 10,
        GazeEntrancePupil = 11,
        Objects = 12,
        Meshes = 13,
        Colliders = 14,
        Images = 15,
        Gizmos = 16,
        Videos = 17,
        ControllerPose = 18,
        ControllerButtons = 19,
    }

    [System.Serializable]
    public struct TrackedWellKnownInfo
    {
        public string cls;
        public string prop;
        public ulong entity;
        public ulong user;
    }

    [System.Serializable]
    public struct UserAtTime
    {
        public ulong user_id;
        public long time;
    }

    [System.Serializable]
    public struct UserInTimeRange
    {
        public ulong user_id;
        public long first_inclusive;
        public long last_inclusive;
    }

    public enum VideoFormat
    {
        /// <summary>
        /// Unknown is zero, so a default-initialized field of this enum reads as Unknown; the same
        /// holds for VideoTrack and XRInputDevice.
        /// </summary>
        Unknown = 0,
        CommonVideoH264v1 = 1,
    }

    [System.Serializable]
    public struct VideoFrame
    {
        public VideoFrameDescriptor meta;
        public Sliceu8 data;
    }

    [System.Serializable]
    public struct VideoFrameDescriptor
    {
        public VideoTrack track;
        public VideoFormat format;
        public FrameDimension dimensions;
        public FrameMeta common_meta;
    }

    public enum VideoTrack
    {
        Unknown = 0,
        RenderedGame = 1,
    }

    public enum XRInputDevice
    {
        Unknown = 0,
        Left = 1,
        Right = 2,
        Gamepad = 3,
        Other = 4,
    }
}

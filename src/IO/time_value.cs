using System.Runtime.InteropServices;
using Tobii.XR.Common;



namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a value BinocularGaze at a particular moment in time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct TimeValueBinocularGaze
    {
        /// <summary>
        /// The time is in the same ticks as RecordingInformation.
        /// </summary>
        public long time;
        public BinocularGaze value;
    }

    /// <summary>
    /// Represents a value BlinkState at a particular moment in time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimeValueBlinkState
    {
        /// <summary>
        /// Unlike its neighbours this struct has no Pack setting, so the default layout applies.
        /// </summary>
        public long time;
        public BlinkState value;
    }

    /// <summary>
    /// Represents a value CombinedGaze at a particular moment in time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct TimeValueCombinedGaze
    {
        public long time;
        public CombinedGaze value;
    }

    /// <summary>
    /// Represents a value ConvergenceDistance at a particular moment in time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct TimeValueConvergenceDistance
    {
        public long time;
        public ConvergenceDistance value;
    }

    /// <summary>
    /// Represents a value EntrancePupilData at a particular moment in time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct TimeValueEntrancePupilData
    {
        public long time;
        public EntrancePupilData value;
    }

    /// <summary>
    /// Represents a value EyeTrackerDeviceTimestamp at a particular moment in time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct TimeValueEyeTrackerDeviceTimestamp
    {
        public long time;
        public EyeTrackerDeviceTimestamp value;
    }

    /// <summary>
    /// Represents a value PositionGuide at a particular moment in time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct TimeValuePositionGuide
    {
        public long time;
        public PositionGuide value;
    }

    /// <summary>
    /// Represents a value PupilSizeAbsolute at a particular moment in time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [System.Serializable]
    public struct TimeValuePupilSizeAbsolute
    {
        public long time;
        public PupilSizeAbsolute value;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesCameraPose
    {
        /// <summary>
        /// Column storage: times[i] belongs with values[i], so both slices must be the same length.
        /// </summary>
        public Slicei64 times;
        public SliceCameraPose values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesColliderPose
    {
        public Slicei64 times;
        public SliceColliderPose values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesColliderShape
    {
        public Slicei64 times;
        public SliceColliderShape values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesGizmo3D
    {
        public Slicei64 times;
        public SliceGizmo3D values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesInstanceLifetime
    {
        public Slicei64 times;
        public SliceInstanceLifetime values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesObjectMesh
    {
        public Slicei64 times;
        public SliceObjectMesh values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesObjectPose
    {
        public Slicei64 times;
        public SliceObjectPose values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesStereoProjections
    {
        public Slicei64 times;
        public SliceStereoProjections values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesStereoViews
    {
        public Slicei64 times;
        public SliceStereoViews values;
    }

    /// <summary>
    /// Times -> value (represented as column storage type).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct TimesValuesu32
    {
        /// <summary>
        /// Paired with Sliceu32 values, for example the frame numbers from LatestFrameNumbersFor.
        /// </summary>
        public Slicei64 times;
        public Sliceu32 values;
    }
} /// namespace Tobii.Ocumen.IO

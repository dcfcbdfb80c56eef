/*
 * Wraps each of fourteen value types in a struct that pairs the value with a one-byte presence
 * flag, giving an optional form that holds no nullable field. FromNullable builds a wrapper from a
 * C# nullable and ToNullable turns it back, so a round trip keeps both a present value and an
 * absent one. A default-constructed wrapper has its flag at zero and therefore reads back as null.
 * Four WorldView queries return these wrappers, and callers unwrap them with ToNullable.
 */
using System;

namespace Tobii.Ocumen.IO
{
    #pragma warning disable RECS0122 // Initializing type with StructLayout attribute can be simplified


    /// <summary>
    /// Optional BinocularGaze, returned by WorldView.GazeBinocular; its two fields and two
    /// conversions are the pattern that every other struct in this file repeats with its own value
    /// type.
    /// </summary>
    [Serializable]
    public struct OptionBinocularGaze
    {
        /// <summary>
        /// Holds the wrapped value; it is meaningful only when is_some is 1, and otherwise stays at
        /// the default value of BinocularGaze.
        /// </summary>
        BinocularGaze t;
        /// <summary>
        /// Presence flag, where 1 means t holds a value and 0 means absent; ToNullable treats any
        /// byte other than 1 as absent as well.
        /// </summary>
        byte is_some;

        public static OptionBinocularGaze FromNullable(BinocularGaze? nullable)
        {
            // Starts from the all-default struct, so the flag is already 0 and the result already
            // means absent if no value is supplied.
            var op = new OptionBinocularGaze();

            // Only a non-null input sets the flag and copies the value; for null the default
            // wrapper is returned untouched.
            if (nullable != null)
            {
                op.is_some = 1;
                // The cast unwraps the nullable and cannot throw here, because the null case was
                // excluded just above.
                op.t = (BinocularGaze)nullable;
            }

            return op;
        }

        public BinocularGaze? ToNullable()
        {
            // Tests for exactly 1, so FromNullable(null) leaves the flag at 0 and this returns
            // null, while FromNullable(g) sets it to 1 and this returns g.
            if (is_some != 1)
            {
                return null;
            };
            // The stored value converts implicitly to the nullable return type.
            return t;
        }
    }
    /// <summary>
    /// Optional ConvergenceDistance with the same flag rule, returned by
    /// WorldView.GazeConvergenceDistance.
    /// </summary>
    [Serializable]
    public struct OptionConvergenceDistance
    {
        ConvergenceDistance t;
        byte is_some;

        public static OptionConvergenceDistance FromNullable(ConvergenceDistance? nullable)
        {
            var op = new OptionConvergenceDistance();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (ConvergenceDistance)nullable;
            }

            return op;
        }

        public ConvergenceDistance? ToNullable()
        {
            // As in every wrapper here, a flag of 0 or any other byte but 1 yields null.
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    /// <summary>
    /// Optional EntrancePupilData with the same flag rule, returned by WorldView.GazeEntrancePupil.
    /// </summary>
    [Serializable]
    public struct OptionEntrancePupilData
    {
        EntrancePupilData t;
        byte is_some;

        public static OptionEntrancePupilData FromNullable(EntrancePupilData? nullable)
        {
            var op = new OptionEntrancePupilData();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (EntrancePupilData)nullable;
            }

            return op;
        }

        public EntrancePupilData? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    /// <summary>
    /// Optional PupilSizeAbsolute with the same flag rule, returned by WorldView.GazePupilSize.
    /// </summary>
    [Serializable]
    public struct OptionPupilSizeAbsolute
    {
        PupilSizeAbsolute t;
        byte is_some;

        public static OptionPupilSizeAbsolute FromNullable(PupilSizeAbsolute? nullable)
        {
            var op = new OptionPupilSizeAbsolute();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (PupilSizeAbsolute)nullable;
            }

            return op;
        }

        public PupilSizeAbsolute? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    /// <summary>
    /// The wrappers from here on follow the identical pattern for time-value records and video
    /// frame types.
    /// </summary>
    [Serializable]
    public struct OptionTimeValueBinocularGaze
    {
        TimeValueBinocularGaze t;
        byte is_some;

        public static OptionTimeValueBinocularGaze FromNullable(TimeValueBinocularGaze? nullable)
        {
            var op = new OptionTimeValueBinocularGaze();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (TimeValueBinocularGaze)nullable;
            }

            return op;
        }

        public TimeValueBinocularGaze? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    /// <summary>
    /// Optional TimeValueBlinkState; FromNullable sets the flag and ToNullable reads it exactly as
    /// in OptionBinocularGaze.
    /// </summary>
    [Serializable]
    public struct OptionTimeValueBlinkState
    {
        TimeValueBlinkState t;
        byte is_some;

        public static OptionTimeValueBlinkState FromNullable(TimeValueBlinkState? nullable)
        {
            var op = new OptionTimeValueBlinkState();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (TimeValueBlinkState)nullable;
            }

            return op;
        }

        public TimeValueBlinkState? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    [Serializable]
    public struct OptionTimeValueCombinedGaze
    {
        TimeValueCombinedGaze t;
        byte is_some;

        public static OptionTimeValueCombinedGaze FromNullable(TimeValueCombinedGaze? nullable)
        {
            var op = new OptionTimeValueCombinedGaze();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (TimeValueCombinedGaze)nullable;
            }

            return op;
        }

        public TimeValueCombinedGaze? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    [Serializable]
    public struct OptionTimeValueConvergenceDistance
    {
        TimeValueConvergenceDistance t;
        byte is_some;

        public static OptionTimeValueConvergenceDistance FromNullable(TimeValueConvergenceDistance? nullable)
        {
            var op = new OptionTimeValueConvergenceDistance();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (TimeValueConvergenceDistance)nullable;
            }

            return op;
        }

        public TimeValueConvergenceDistance? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    [Serializable]
    public struct OptionTimeValueEntrancePupilData
    {
        TimeValueEntrancePupilData t;
        byte is_some;

        public static OptionTimeValueEntrancePupilData FromNullable(TimeValueEntrancePupilData? nullable)
        {
            var op = new OptionTimeValueEntrancePupilData();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (TimeValueEntrancePupilData)nullable;
            }

            return op;
        }

        public TimeValueEntrancePupilData? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    [Serializable]
    public struct OptionTimeValueEyeTrackerDeviceTimestamp
    {
        TimeValueEyeTrackerDeviceTimestamp t;
        byte is_some;

        public static OptionTimeValueEyeTrackerDeviceTimestamp FromNullable(TimeValueEyeTrackerDeviceTimestamp? nullable)
        {
            var op = new OptionTimeValueEyeTrackerDeviceTimestamp();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (TimeValueEyeTrackerDeviceTimestamp)nullable;
            }

            return op;
        }

        public TimeValueEyeTrackerDeviceTimestamp? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    [Serializable]
    public struct OptionTimeValuePositionGuide
    {
        TimeValuePositionGuide t;
        byte is_some;

        public static OptionTimeValuePositionGuide FromNullable(TimeValuePositionGuide? nullable)
        {
            var op = new OptionTimeValuePositionGuide();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (TimeValuePositionGuide)nullable;
            }

            return op;
        }

        public TimeValuePositionGuide? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    [Serializable]
    public struct OptionTimeValuePupilSizeAbsolute
    {
        TimeValuePupilSizeAbsolute t;
        byte is_some;

        public static OptionTimeValuePupilSizeAbsolute FromNullable(TimeValuePupilSizeAbsolute? nullable)
        {
            var op = new OptionTimeValuePupilSizeAbsolute();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (TimeValuePupilSizeAbsolute)nullable;
            }

            return op;
        }

        public TimeValuePupilSizeAbsolute? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    /// <summary>
    /// Optional VideoFrame; an absent frame leaves t at its default value, which ToNullable never
    /// exposes.
    /// </summary>
    [Serializable]
    public struct OptionVideoFrame
    {
        VideoFrame t;
        byte is_some;

        public static OptionVideoFrame FromNullable(VideoFrame? nullable)
        {
            var op = new OptionVideoFrame();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (VideoFrame)nullable;
            }

            return op;
        }

        public VideoFrame? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }
    /// <summary>
    /// Optional VideoFrameDescriptor, the last wrapper in the file, with the same behaviour.
    /// </summary>
    [Serializable]
    public struct OptionVideoFrameDescriptor
    {
        VideoFrameDescriptor t;
        byte is_some;

        public static OptionVideoFrameDescriptor FromNullable(VideoFrameDescriptor? nullable)
        {
            var op = new OptionVideoFrameDescriptor();

            if (nullable != null)
            {
                op.is_some = 1;
                op.t = (VideoFrameDescriptor)nullable;
            }

            return op;
        }

        public VideoFrameDescriptor? ToNullable()
        {
            if (is_some != 1)
            {
                return null;
            };
            return t;
        }
    }


    #pragma warning restore RECS0122 // Initializing type with StructLayout attribute can be simplified
}

using System.Runtime.InteropServices;

using Tobii.XR.Common;

using UnityEngine;

// Ignore Spelling: Eyeball

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// State about which eye (if any) is "closed" or "blinking". True if the eyelid completely covers the pupil.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct BlinkState
    {
        /// <summary>
        /// Each eye has its own state; Invalid is not the same as Open, so handle it on its own.
        /// </summary>
        public BlinkStatePerEye left;
        public BlinkStatePerEye right;
    }

    /// <summary>
    /// Describes the state of a particular eye regarding closed / blink.
    ///
    /// The tracker makes a best effort to determine wether a particular eye is "closed" / in a "blink" phase.
    /// It may send different messages with varying degree of certainty. E.g. it might report "Invalid" rather than "Close" during a transition between "Close" and "Open" states.
    /// </summary>
    public enum BlinkStatePerEye
    {
        /// <summary>
        /// The numbers must match the native values, which is why they are written out.
        /// </summary>
        Invalid = 0,
        Open = 1,
        Close = 2,
    }
} /// namespace Tobii.Ocumen.IO

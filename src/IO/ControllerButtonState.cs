/*
 * Holds one snapshot of a controller's eleven button and touch flags together with the
 * XRInputDevice they belong to, and compares two snapshots flag by flag.
 */
using System;
using Unity.Collections;

namespace Tobii.Ocumen.IO
{
    [Serializable]
    public struct ControllerButtonState
    {
        public XRInputDevice device;
        public bool primary_button;
        public bool primary_touch;
        public bool primary_2d_axis_click;
        public bool primary_2d_axis_touch;
        public bool secondary_button;
        public bool secondary_touch;
        public bool secondary_2d_axis_click;
        public bool secondary_2d_axis_touch;
        public bool trigger_button;
        public bool grip_button;
        public bool menu_button;

        /// <summary>
        /// Returns true only when all eleven flags match, and the &amp;&amp; chain stops at the
        /// first mismatch; device is not compared, so identical flags on two different devices
        /// count as equal.
        /// </summary>
        public bool Equals(ControllerButtonState other)
        {
            return primary_button == other.primary_button && primary_touch == other.primary_touch &&
                   primary_2d_axis_click == other.primary_2d_axis_click &&
                   primary_2d_axis_touch == other.primary_2d_axis_touch && secondary_button == other.secondary_button &&
                   secondary_touch == other.secondary_touch &&
                   secondary_2d_axis_click == other.secondary_2d_axis_click &&
                   secondary_2d_axis_touch == other.secondary_2d_axis_touch && trigger_button == other.trigger_button &&
                   grip_button == other.grip_button && menu_button == other.menu_button;
        }
    }
}

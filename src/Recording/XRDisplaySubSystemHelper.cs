using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace Tobii.Ocumen.Recording
{
    /// <summary>
    /// Answers from the engine's XR display subsystems: whether XR is present and renders, and the
    /// per-eye render passes and parameters of the running display. Single-pass rendering has one
    /// pass with a parameter per eye; multi-pass rendering has one pass per eye.
    /// </summary>
    public static class XRDisplaySubSystemHelper
    {
        private static readonly List<XRDisplaySubsystem> Displays = new List<XRDisplaySubsystem>();

        private static XRDisplaySubsystem GetRunningDisplay()
        {
            SubsystemManager.GetInstances(Displays);
            foreach (var display in Displays)
            {
                if (display.running)
                {
                    return display;
                }
            }

            return null;
        }

        /// <summary>
        /// True while an XR display exists that does not render yet; false without XR at all.
        /// </summary>
        public static bool IsXRButNotRenderingYet()
        {
            SubsystemManager.GetInstances(Displays);
            return Displays.Count > 0 && !IsRendering();
        }

        public static bool IsRendering()
        {
            var display = GetRunningDisplay();
            return display != null && display.GetRenderPassCount() > 0;
        }

        /// <summary>
        /// In single-pass rendering both eyes share the one pass.
        /// </summary>
        public static bool TryGetRenderPasses(out XRDisplaySubsystem.XRRenderPass left, out XRDisplaySubsystem.XRRenderPass right)
        {
            left = right = default;
            var display = GetRunningDisplay();
            if (display == null || display.GetRenderPassCount() == 0)
            {
                return false;
            }

            display.GetRenderPass(0, out left);
            right = left;
            if (display.GetRenderPassCount() > 1)
            {
                display.GetRenderPass(1, out right);
            }

            return true;
        }

        public static bool TryGetRenderParameters(Camera camera, out XRDisplaySubsystem.XRRenderParameter left, out XRDisplaySubsystem.XRRenderParameter right)
        {
            left = right = default;
            if (!TryGetRenderPasses(out var leftPass, out var rightPass))
            {
                return false;
            }

            if (leftPass.GetRenderParameterCount() > 1)
            {
                leftPass.GetRenderParameter(camera, 0, out left);
                leftPass.GetRenderParameter(camera, 1, out right);
                return true;
            }

            if (leftPass.GetRenderParameterCount() > 0 && rightPass.GetRenderParameterCount() > 0)
            {
                leftPass.GetRenderParameter(camera, 0, out left);
                rightPass.GetRenderParameter(camera, 0, out right);
                return true;
            }

            return false;
        }
    }
}

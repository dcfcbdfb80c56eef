/*
 * Returns the native device handle from the active provider, or IntPtr.Zero when there is no
 * provider or it is not a TobiiProvider.
 */
using System;

using Tobii.XR;

using UnityEngine;

namespace Tobii.Ocumen.Common
{
    public static class StreamEngineHelper
    {
        public static IntPtr GetDeviceHandle()
        {
            // No provider gives a silent zero, while a non-Tobii provider logs an error; a zero
            // device handle is logged but still returned.
            if (TobiiXR.Internal.Provider == null) return IntPtr.Zero;

            var tobiiProvider = TobiiXR.Internal.Provider as TobiiProvider;

            if (tobiiProvider == null)
            {
                Debug.LogError("Trying to use a feature that requires Tobii Provider with " + TobiiXR.Internal.Provider.GetType().Name);
                return IntPtr.Zero;
            }

            var handle = tobiiProvider.InternalHandle.Device;

            if (handle == IntPtr.Zero)
                Debug.LogError("No eye tracker connected.");

            return handle;
        }
    }
} /// namespace Tobii.Ocumen.Common

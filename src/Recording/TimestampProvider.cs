using UnityEngine;
using Tobii.XR;

namespace Tobii.Ocumen.Recording
{
    /// <summary>
    /// Provides the system timestamp, refreshed on each tick.
    /// </summary>
    class TimestampProvider : ITimestampProvider
    {
        private long _timestamp;
       
        /// <summary>
        /// Ticks at construction so GetTimestamp is valid before the first frame tick.
        /// </summary>
        public TimestampProvider()
        {
            Tick();
        }

        /// <summary>
        /// Returns the same value until the next Tick.
        /// </summary>
        public long GetTimestamp()
        {
            return _timestamp;
        }

        public void Tick()
        {
            // Get the current system timestamp
            _timestamp = TobiiXR.Advanced.GetSystemTimestamp();
        }
    }
}

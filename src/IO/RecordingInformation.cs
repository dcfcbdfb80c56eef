/*
 * Holds a recording's duration and first and last timestamps, as returned by
 * WorldReader.RecordingInformation.
 */
using System.Runtime.InteropServices;


namespace Tobii.Ocumen.IO
{
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct RecordingInformation
    {
        public long duration;
        public long first;
        public long last;
    }
} /// namespace Tobii.Ocumen.IO

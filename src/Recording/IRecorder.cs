using System.Collections;
using Tobii.Ocumen.IO;
using UnityEngine.XR;

namespace Tobii.Ocumen.Recording
{
    public interface IRecorder
    {
        /// <summary>
        /// Returns an enumerator so it can run as a coroutine; every sample is stamped with the
        /// given user id and provider time.
        /// </summary>
        IEnumerator Run(WorldWriter recorder, ulong userId, ITimestampProvider timestampProvider);

        void Destroy();
    }

    public interface ITimestampProvider
    {
        /// <summary>
        /// Timestamps from one provider should be comparable with each other, since recorded
        /// samples are ordered by them.
        /// </summary>
        long GetTimestamp();
    }

    /// Image track identifiers. Track identifiers must be in the range 127-137 (inclusive) and unique across all image streaming sessions.
    public enum ImageTrack : byte
    {
        /// First possible image track ID for eye images. Start value of range.
        EyeImagesStart = 127, // 0x7F

        /// Last possible image track ID for eye images. End value of range.
        EyeImagesEnd = 135, // 0x87

        /// Track ID used for the id buffer stream
        IdBuffer = 136, // 0x88
    }
}

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// The semver version of this library.
    /// </summary>
    [System.Serializable]
    public struct Version
    {
        /// The major version.
        public byte major;
        /// The minor version.
        public byte minor;
        /// The patch version.
        public byte patch;
        /// Some other info.
        public long build;
    }

    /// <summary>
    /// Pairs a track handle with the element type its samples are expected to hold.
    /// </summary>
    [System.Serializable]
    public struct WellKnownTypedTrack
    {
        /// A track handle that should reference a well known track.
        public TrackHandle track_handle;
        /// The well known type of this track.
        public WellKnownType track_type;
    }

    /// <summary>
    /// Fields are private, so a handle can only be copied and passed along, never built or altered
    /// from managed code.
    /// </summary>
    [System.Serializable]
    public struct TrackHandle
    {
        private ushort size_of;
        private byte _unused1;
        private byte _unused2;
        private uint id;
    }

    /// <summary>
    /// Values are fixed integers; renumbering breaks any reader relying on them.
    /// </summary>
    public enum WellKnownType
    {
        Unknown = 0,
        F32 = 1,
    }
}

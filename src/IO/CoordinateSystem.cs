namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// The values are written out because they must match the native side.
    /// </summary>
    public enum CoordinateSystem
    {
        /// <summary>
        /// World coordinates
        /// </summary>
        World = 0,

        /// <summary>
        /// Headset coordinates
        /// </summary>
        Head = 1,
    }
} /// namespace Tobii.Ocumen.IO

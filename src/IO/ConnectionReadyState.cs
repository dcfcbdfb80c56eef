namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Later members count up from zero, so HeadersReady is 1.
    /// </summary>
    public enum ConnectionReadyState
    {
        /// <summary>
        /// Internal enum to flag the client as not ready to start reading state.
        /// </summary>
        NotReady = 0,

        /// <summary>
        /// The client has successfully connected to the recording file and it is not empty.
        /// </summary>
        HeadersReady,
    }
} /// namespace Tobii.Ocumen.IO

namespace Tobii.Video.Encoder
{
    /// <summary>
    /// The render events VideoEncoder issues to the encoder's render-event hook.
    /// </summary>
    public enum TVRendEventId
    {
        TVRENDERING_INIT = Interop.UNITY_INIT_ENCODER,
        TVRENDERING_ENCODE = Interop.UNITY_FEED_IMAGE,
    }
}

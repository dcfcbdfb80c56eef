namespace Tobii.Ocumen.IO
{
    public enum ColliderType
    {
        // no longer used, let's skip value 0
        Physical = 1,
        /// <summary>
        /// Gets the value 2, one more than Physical.
        /// </summary>
        Trigger,
    }
} /// namespace Tobii.Ocumen.IO

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a value to check if the particular gaze ray is hitting target or not.
    /// </summary>
    /// <remarks>
    /// Currently supports only LeftEye, RightEye and EitherEye. Other enumeration items are included only for compatibility.
    /// </remarks>
    public enum LookedAtWith
    {
        /// <summary>
        /// Only the first three are supported; BothEyes is kept so the numbering stays the same.
        /// </summary>
        LeftEye = 0,
        RightEye,
        EitherEye,
        BothEyes,
    }
} /// namespace Tobii.Ocumen.IO

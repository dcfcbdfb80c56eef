using System.Runtime.InteropServices;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a single entity label.
    /// </summary>
    /// <remarks>
    /// User out param structure, memory allocated on Reader level.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct EntityLabel
    {
        /// <summary>
        ///  Meta information for the label
        /// </summary>
        public EntityLabelID meta;

        /// <summary>
        /// The text label.
        /// </summary>
        public string label;
    }

    /// <summary>
    /// Represents a meta information about the label.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct EntityLabelID
    {
        /// <summary>
        /// The entity id.
        /// </summary>
        public ulong entity;

        /// <summary>
        /// Length of the label string.
        /// </summary>
        public uint label_len;
    }
} /// namespace Tobii.Ocumen.IO

using System.Runtime.InteropServices;

using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents the image data - it's descriptor and timestamped data with dimensions defined in descriptor dimensions.
    /// </summary>
    /// <remarks>
    /// User out param structure, memory allocated on Reader level.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct ImageData
    {
        /// <summary>
        /// The image descriptor.
        /// </summary>
        public ImageDescriptor descriptor;

        /// <summary>
        /// The image data.
        /// </summary>
        public Sliceu8 data;
    }

    /// <summary>
    /// Represents the image descriptor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.Serializable]
    public struct ImageDescriptor
    {
        /// <summary>
        /// The specific track that the image is getting stored under.
        /// </summary>
        public byte track;

        /// <summary>
        /// The image format.
        /// </summary>
        public ImageFormat format;

        /// <summary>
        /// Dimension of the image.
        /// </summary>
        public FrameDimension dimensions;

        /// <summary>
        /// The image data length.
        /// </summary>
        public uint image_data_length;
    }

    /// <summary>
    /// Describes the format of the image.
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// Parsing error or the image is empty.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Raw Monochrome format. 1 byte per pixel.
        /// </summary>
        RawMonochromeU8,
    }
} /// namespace Tobii.Ocumen.IO

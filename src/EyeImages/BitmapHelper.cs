/*
 * Packs a one-byte-per-pixel grayscale image into an in-memory 32-bit BMP. The layout is a 14-byte
 * file header, then a 40-byte info header, each marshaled from a struct, then four bytes per
 * source pixel. RawImageToBitmap builds both headers, reuses or resizes the caller's array, and
 * spreads each gray byte across the blue, green and red slots.
 */
namespace Tobii.Ocumen.EyeImages
{
    using System;
    using System.Runtime.InteropServices;

    public static class BitmapHelper
    {
        /// <summary>
        /// Only input.Length sets the pixel count, while width and height go only into the header,
        /// so input must hold exactly width × height bytes. For a 200 × 200 image, dataSize is
        /// 160000 and the buffer is 160054 bytes. The fourth byte of each pixel is never written,
        /// so a reused output keeps whatever it held there.
        /// </summary>
        public static void RawImageToBitmap(ref byte[] output, byte[] input, int width, int height)
        {
            var dataSize = input.Length * 4;
            var fileHeader = Serialize(BitmapFileHeader.Create((uint) dataSize));
            var infoHeader = Serialize(BitmapInfoHeader.Create(width, height, (uint) dataSize));
            var bufferSize = fileHeader.Length + infoHeader.Length + dataSize;
            if (output.Length != bufferSize)
                Array.Resize(ref output, bufferSize);
            Array.Copy(fileHeader, 0, output, 0, fileHeader.Length);
            Array.Copy(infoHeader, 0, output, fileHeader.Length, infoHeader.Length);

            for (var i = 0; i < input.Length; i++)
            {
                var pixel = fileHeader.Length + infoHeader.Length + i * 4;
                output[pixel] = output[pixel + 1] = output[pixel + 2] = input[i];
            }
        }

        private static byte[] Serialize<T>(T s) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(s, ptr, true);
            Marshal.Copy(ptr, bytes, 0, size);
            Marshal.FreeHGlobal(ptr);
            return bytes;
        }


        /// <summary>
        /// Pack = 2 keeps this header at 14 bytes; default alignment would pad two bytes after Type
        /// and shift every later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        [Serializable]
        public struct BitmapFileHeader
        {
            public ushort Type;
            public uint Size;
            public ushort Reserved1;
            public ushort Reserved2;
            public uint OffBits;

            public static BitmapFileHeader Create(uint imageSize)
            {
                // Type puts 'B' in the low byte, so the little-endian bytes read "BM"; OffBits of
                // 54 places the pixels right after both headers.
                return new BitmapFileHeader
                {
                    Type = 'M' << 8 | 'B',
                    Size = 14 + 40 + imageSize,
                    OffBits = 14 + 40
                };
            }
        }

        [Serializable]
        public struct BitmapInfoHeader
        {
            public uint Size;
            public int Width;
            public int Height;
            public ushort Planes;
            public ushort BitCount;
            public uint Compression;
            public uint SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public uint ClrUsed;
            public uint ClrImportant;

            public static BitmapInfoHeader Create(int width, int height, uint imageSize)
            {
                // The negative height marks rows as stored top-down, matching the order the copy
                // loop writes them; 2835 pixels per meter is about 72 dpi.
                return new BitmapInfoHeader
                {
                    Size = (uint) Marshal.SizeOf<BitmapInfoHeader>(),
                    Width = width,
                    Height = -height,
                    Planes = 1,
                    BitCount = 32,
                    SizeImage = imageSize,
                    XPelsPerMeter = 2835,
                    YPelsPerMeter = 2835
                };
            }
        }
    }
}

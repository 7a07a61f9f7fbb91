using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace zentenix.system.Data
{
    public static class Compression
    {
        /// <summary>
        /// Compress a string using GZip. First 4 bytes are a 32 bit integer
        /// indicating the original size of the string (this is needed for decompression).
        /// </summary>
        /// <param name="text">Text to compress.</param>
        /// <returns>Compressed, base 64 encoded data.</returns>
        public static string Compress(string text)
        {
            return Compress(text, Encoding.UTF8);
        }

        /// <summary>
        /// Compress a string using GZip with the specified text encoding.
        /// First 4 bytes are a 32 bit integer
        /// indicating the original size of the string (this is needed for decompression).
        /// </summary>
        /// <param name="text">Text to compress.</param>
        /// <param name="encoding">Encoding for text.</param>
        /// <returns>Compressed, base 64 encoded data.</returns>
        public static string Compress(string text, Encoding encoding)
        {
            byte[] data = encoding.GetBytes(text);
            byte[] compressedData = null;

            using (var targetStream = new MemoryStream())
            {
                // The stream is left open so the compressed bytes can be read back after the GZip
                // footer is flushed on dispose.
                using (var compressor = new GZipStream(targetStream, CompressionMode.Compress, true))
                {
                    compressor.Write(data, 0, data.Length);
                }

                // Reading only starts after the compressor is disposed, because GZipStream writes
                // its final block and footer at that point.
                targetStream.Position = 0;
                compressedData = new byte[targetStream.Length];
                targetStream.Read(compressedData, 0, compressedData.Length);
            }

            // Move the compressed bytes into a new array so we can insert the size of the raw data
            // at the front of the array (for decompression).
            var compressedWithSize = new byte[compressedData.Length + 4];
            // Layout: 4-byte little-endian raw length, then GZip data. A 1000-byte input that
            // compresses to 120 bytes gives a 124-byte array.
            Buffer.BlockCopy(compressedData, 0, compressedWithSize, 4, compressedData.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, compressedWithSize, 0, 4);

            return Convert.ToBase64String(compressedWithSize);
        }

        /// <summary>
        /// Decompress a string using GZip.
        /// </summary>
        /// <param name="compressedText">Base 64 encoded string.</param>
        /// <returns>Decompressed string.</returns>
        public static string Decompress(string compressedText)
        {
            return Decompress(compressedText, Encoding.UTF8);
        }

        /// <summary>
        /// Decompress a string using GZip and a specific text encoding.
        /// </summary>
        /// <param name="compressedText">Base 64 encoded string.</param>
        /// <param name="encoding">Encoding to use for data.</param>
        /// <returns>Decompressed string.</returns>
        public static string Decompress(string compressedText, Encoding encoding)
        {
            byte[] compressedWithSize = Convert.FromBase64String(compressedText);

            using (var sourceStream = new MemoryStream())
            {
                // The first 4 bytes hold the uncompressed byte count written by Compress, and this
                // sizes the output buffer.
                int rawLength = BitConverter.ToInt32(compressedWithSize, 0);
                sourceStream.Write(compressedWithSize, 4, compressedWithSize.Length - 4);

                var raw = new byte[rawLength];
                sourceStream.Position = 0;

                using (var decompressor = new GZipStream(sourceStream, CompressionMode.Decompress))
                {
                    // Read repeatedly until the buffer is filled, since one call may return
                    // fewer bytes than requested.
                    int offset = 0;
                    int read;
                    while (offset < raw.Length && (read = decompressor.Read(raw, offset, raw.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                }

                return encoding.GetString(raw);
            }
        }
    }
}

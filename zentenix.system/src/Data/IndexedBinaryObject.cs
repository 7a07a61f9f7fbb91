using zentenix.system.Security;
using System;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.system.Data
{
    /// <summary>
    /// Packed layout: 4-byte index length, then 12 bytes per entry (key, absolute offset, length),
    /// then the data in dictionary order.
    /// </summary>
    public class IndexedBinaryObject : IDisposable
    {
        // Data cache for storing binary data.
        private Dictionary<int, byte[]> DataCache { get; set; }

        #region Dispose Stuff

        /// <summary>
        /// IDisposable method to dispose of memory.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method. 
        /// </summary>
        /// <param name="disposing">Will get called in Dispose().</param>
        public void Dispose(bool disposing)
        {
            // Dispose only drops the cache; a later Add starts a new empty cache.
            if (DataCache != null)
            {
                DataCache.Clear();
                DataCache = null;
            }
        }

        #endregion // Dispose Stuff

        /// <summary>
        /// Adds data at the specified index. Data may be base 64 encoded before
        /// saving.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="data">Data.</param>
        /// <param name="base64EncodeFirst">True to encode data before saving.</param>
        public void AddDataAtIndex(int index, byte[] data, bool base64EncodeFirst = false)
        {
            // The cache is created on first add, so it is null until then or after Dispose.
            if (DataCache == null)
            {
                DataCache = new Dictionary<int, byte[]>();
            }

            if (base64EncodeFirst)
            {
                // We're going to store the data in Base 64 format, this
                // allows us to later use the string functions if we want.
                data = Encryption.StringToBytes(Encryption.BytesToBase64String(data));
            }

            if (DataCache.ContainsKey(index))
            {
                // Overwrite old data.
                DataCache[index] = data;
                return;
            }

            DataCache.Add(index, data);
        }

        /// <summary>
        /// Adds text data at the specified index.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="data">String data.</param>
        public void AddDataAtIndex(int index, string data)
        {
            var dataBytes = Encryption.StringToBytes(data);
            AddDataAtIndex(index, dataBytes, false);
        }

        /// <summary>
        /// Gets the byte array of data at the specified index.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="base64Encoded">True if data is to be base 64 encoded.</param>
        /// <returns>Byte array data at the specified position.</returns>
        public byte[] GetDataAtIndex(int index, bool base64Encoded = false)
        {
            // A missing key throws IndexOutOfRangeException, not KeyNotFoundException.
            if (DataCache == null || DataCache.Count == 0 || !DataCache.ContainsKey(index))
            {
                throw new IndexOutOfRangeException("Invalid index: " + index.ToString());
            }

            var output = DataCache[index];

            if (base64Encoded)
            {
                // Assumes that data stored at an index has already been
                // base 64 encoded, so we want to decode it first.
                output = Encryption.Base64StringToBytes(Encryption.BytesToString(output));
            }

            return output;
        }

        /// <summary>
        /// Gets the string representation stored at the specified index.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <returns>String data from byte array stored at specified index.</returns>
        public string GetStringAtIndex(int index)
        {
            return Encryption.BytesToString(GetDataAtIndex(index));
        }

        /// <summary>
        /// Convert an integer to a 4 byte binary array.
        /// </summary>
        /// <param name="intValue">32 bit signed integer.</param>
        /// <returns>4 byte array.</returns>
        private byte[] Int32ToBytes(int intValue)
        {
            // Little-endian order, least significant byte first; 0x01020304 becomes 04 03 02 01.
            var output = new byte[4] { 0x00, 0x00, 0x00, (byte)(intValue >> 24) };
            output[2] = (byte)(intValue >> 16);
            output[1] = (byte)(intValue >> 8);
            output[0] = (byte)intValue;
            return output;
        }

        /// <summary>
        /// Convert a 4 byte binary array to a 32 bit integer.
        /// </summary>
        /// <param name="bytes">4 byte array.</param>
        /// <returns>32 bit signed integer.</returns>
        private int BytesToInt32(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 4)
            {
                // -1 marks malformed input, so callers cannot tell it apart from a stored value of
                // -1.
                return -1;
            }

            return (bytes[3] << 24) + (bytes[2] << 16) + (bytes[1] << 8) + bytes[0];
        }

        /// <summary>
        /// Builds the index (metadata) for this instance.
        /// </summary>
        /// <param name="totalDataLength">Total length of the packed data.</param>
        /// <param name="index">Index bytes.</param>
        private void BuildIndex(out int totalDataLength, out byte[] index)
        {
            // number of array positions (keys) * ( index + location + length) * 4 (bytes)
            var indexLength = DataCache.Count * 12;

            // The first 4 bytes are where the index starts
            // so the next position is always index length + 4 bytes.
            var lenPos = 4 + indexLength;
            // Entries are 12 bytes each: three entries give 36 index bytes, and the first data
            // offset is 40.
            index = new byte[indexLength];

            int curPos = 0;

            foreach (KeyValuePair<int, byte[]> pair in DataCache)
            {
                var keyBytes = Int32ToBytes(pair.Key); // int (4 bytes)
                // Despite the names, lenBytes holds the absolute offset and posBytes the data
                // length; ReadIndex reads them in that order.
                var lenBytes = Int32ToBytes(lenPos);   // int (4 bytes)
                var posBytes = Int32ToBytes(pair.Value.Length); // int (4 bytes)

                // Generate the index for each data position.
                index[curPos] = keyBytes[0];
                index[curPos + 1] = keyBytes[1];
                index[curPos + 2] = keyBytes[2];
                index[curPos + 3] = keyBytes[3];

                index[curPos + 4] = lenBytes[0];
                index[curPos + 5] = lenBytes[1];
                index[curPos + 6] = lenBytes[2];
                index[curPos + 7] = lenBytes[3];

                index[curPos + 8] = posBytes[0];
                index[curPos + 9] = posBytes[1];
                index[curPos + 10] = posBytes[2];
                index[curPos + 11] = posBytes[3];

                curPos += 12; // position (int) + len data (int) + index (int)
                // The offsets increase in enumeration order, so Pack must write the data in this
                // same order.
                lenPos += pair.Value.Length; // length + start of data
            }

            // The total is the header, the index and all data: 4 + 12n + the sum of the lengths.
            totalDataLength = lenPos;
        }

        /// <summary>
        /// Read the index from packed data.
        /// </summary>
        /// <param name="packedData">Packed data to read index from.</param>
        private Dictionary<int, IndexPositionData> ReadIndex(byte[] packedData)
        {
            if (packedData == null || packedData.Length < 4)
            {
                throw new ArgumentException("Invalid packed data");
            }

            var lengthBytes = new byte[4];

            Array.Copy(packedData, 0, lengthBytes, 0, 4);
            var indexLength = BytesToInt32(lengthBytes);

            // A negative value comes either from the -1 marker or from a high bit in the header.
            if (indexLength < 0)
            {
                throw new ArgumentException("Invalid data.");
            }

            if (packedData.Length < (4 + indexLength))
            {
                throw new ArgumentException("Invalid index in packed data.");
            }

            // The index must be a whole number of 12-byte entries.
            if ((indexLength % 12) != 0)
            {
                throw new ArgumentException("Invalid index size.");
            }

            // Copy index from packed data array and store the
            // index in a Dictionry<K,V> for easy retrieval.
            var index = new byte[indexLength];
            Array.Copy(packedData, 4, index, 0, indexLength);

            var indexDict = new Dictionary<int, IndexPositionData>();
            // Iterate over the index ('length' number of bytes)
            for (int currentPos = 0; currentPos < indexLength; currentPos += 12)
            {
                var indexBytes = new byte[4];
                var locationBytes = new byte[4];
                var lengthValueBytes = new byte[4];

                Array.Copy(index, currentPos, indexBytes, 0, 4);
                Array.Copy(index, currentPos + 4, locationBytes, 0, 4);
                Array.Copy(index, currentPos + 8, lengthValueBytes, 0, 4);

                // A duplicate key throws ArgumentException from Add.
                indexDict.Add(BytesToInt32(indexBytes), new IndexPositionData
                {
                    Location = BytesToInt32(locationBytes),
                    Length = BytesToInt32(lengthValueBytes)
                });
            }

            return indexDict;
        }

        /// <summary>
        /// Packs all data into a single array.
        /// </summary>
        /// <returns>Packed byte[] array.</returns>
        public byte[] Pack()
        {
            // An empty or disposed object packs to null, not to an empty array.
            if (DataCache == null || DataCache.Count == 0)
            {
                return null;
            }

            int totalDataLength;
            byte[] indexData;

            // build the index == build positions of data.
            BuildIndex(out totalDataLength, out indexData);

            // Final output package.
            var output = new byte[totalDataLength];
            var outputPos = 0;

            // First 4 bytes register the length of the index.
            Array.Copy(Int32ToBytes(indexData.Length), 0, output, outputPos, 4);
            outputPos += 4;

            // next copy the index itself.
            Array.Copy(indexData, 0, output, outputPos, indexData.Length);
            outputPos += indexData.Length;

            // finally, we save the data
            foreach (var entry in DataCache)
            {
                Array.Copy(entry.Value, 0, output, outputPos, entry.Value.Length);
                outputPos += entry.Value.Length;
            }

            return output;
        }

        /// <summary>
        /// Unpacks data from the specified packed data array.
        /// </summary>
        /// <param name="packedData">Packed data.</param>
        public void UnPack(byte[] packedData)
        {
            var index = ReadIndex(packedData);
            // Unpacking replaces the existing contents and does not merge with them.
            DataCache = new Dictionary<int, byte[]>();

            foreach (var idx in index)
            {
                // Does this datum index have locations beyond the
                // length of the packed data.
                //  - This can happen if the index locations don't
                //    match the packed data positions (i.e., indexes
                //    dont correspond to data).
                if ((idx.Value.Location + idx.Value.Length) > packedData.Length)
                {
                    throw new IndexOutOfRangeException("Data location is outside of packed data array.");
                }

                var data = new byte[idx.Value.Length];

                Array.Copy(packedData, idx.Value.Location, data, 0, idx.Value.Length);
                DataCache.Add(idx.Key, data);
            }
        }

        private struct IndexPositionData
        {
            public int Location;
            public int Length;
        }
    }
}

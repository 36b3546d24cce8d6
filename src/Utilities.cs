/*
 * Static helpers for Windows Runtime data: shortening a GUID to a 16-bit ID and copying an IBuffer
 * into a byte array.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Storage.Streams;

namespace MuseV3Viewer
{
    public static class Utilities
    {
        public static ushort ConvertUuidToShortId(Guid uuid)
        {
            // Get the short Uuid
            var bytes = uuid.ToByteArray();
            // Guid.ToByteArray stores the first field little-endian, so bytes 0 and 1 are its low
            // 16 bits: 12345678-... gives 0x5678.
            var shortUuid = (ushort)(bytes[0] | (bytes[1] << 8));
            return shortUuid;
        }

        public static byte[] ReadBufferToBytes(IBuffer buffer)
        {
            // The array is sized to the whole buffer and ReadBytes fills it completely; the reader
            // is disposed after the copy.
            byte[] data = new byte[buffer.Length];
            using (var reader = DataReader.FromBuffer(buffer))
            {
                reader.ReadBytes(data);
            }
            return data;
        }
    }
}

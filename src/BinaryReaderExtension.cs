/*
 * Reads a UTF-8 string of a caller-given byte length, the counterpart of the writer's
 * length-prefixed strings.
 */
using System.IO;
using System.Text;

namespace TranSec
{
    public static class BinaryReaderExtension
    {
        public static string ReadByteString(this BinaryReader reader, int byteLength)
        {
            var dataBytes = reader.ReadBytes(byteLength);
            return Encoding.UTF8.GetString(dataBytes);
        }

    }
}

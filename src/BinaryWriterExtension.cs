/*
 * Writes a string as an Int32 UTF-8 byte count and then those bytes, so 'héllo' is written with a
 * count of 6.
 */
using System.IO;
using System.Text;

namespace TranSec
{
    public static class BinaryWriterExtension
    {
        public static void WriteString(this BinaryWriter writer, string data)
        {
            var dataBytes = Encoding.UTF8.GetBytes(data);
            writer.Write(dataBytes.Length);
            writer.Write(dataBytes);
        }
    }
}

/*
 * Reads a stream to its end as text or as bytes, and disposes it. The text version disposes it
 * through its reader, and the byte version copies it into memory first.
 */
using System.IO;

namespace Syvidor.Daltavia.Stubble
{
    static class StreamExtensions
    {
        public static string ReadAllTextAndDispose(this Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static byte[] ReadAllBytesAndDispose(this Stream stream)
        {
            using (stream)
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}

using System.IO;
using System.IO.Compression;

namespace NSEC.Core.Util
{
    public static class CompressionHelper
    {
        public static byte[] Compress(CompressionType type, byte[] data)
        {
            // Any type but GZip returns the very same array, not a copy.
            if (type != CompressionType.GZip)
            {
                return data;
            }
            using (var output = new MemoryStream())
            {
                // The gzip stream must close before ToArray, or its last block is missing.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public static byte[] DeCompress(CompressionType type, byte[] data)
        {
            if (type != CompressionType.GZip)
            {
                return data;
            }
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    // Data that is not valid GZip throws InvalidDataException here.
                    gzip.CopyTo(output);
                }
                return output.ToArray();
            }
        }
    }
}

/*
 * Streams one gzip file through a decompressing reader into an output file that is created or
 * truncated, closing all three streams even when a read fails.
 */
using System.IO;
using System.IO.Compression;

namespace DalneDex
{
    /// <summary>
    /// gzip decompression.
    /// </summary>
    public static class GZip
    {
        /// <summary>Decompress one gzip file from disk to another on disk.</summary>
        public static void DecompressFile(string inputPath, string outputPath)
        {
            using (FileStream input = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
            using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
            using (FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[256 * 1024];
                int n;
                // Read may return fewer bytes than the 262,144-byte buffer holds, so only the
                // first n are written; zero marks the end.
                while ((n = gz.Read(buf, 0, buf.Length)) != 0)
                    output.Write(buf, 0, n);
            }
        }
    }
}

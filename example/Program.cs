using System;

namespace DalneDex
{
    /// <summary>
    /// Example of what the client program does with the library:
    ///   dotnet run --project example -- [--rehash] FILE...
    /// A FILE ending in .gz is decompressed beside itself first, and its output is hashed.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            bool rehash = args.Length > 0 && args[0] == "--rehash";
            HashCache cache = new HashCache();
            for (int i = rehash ? 1 : 0; i < args.Length; i++)
            {
                string path = args[i];
                if (path.EndsWith(".gz"))
                {
                    string output = path.Substring(0, path.Length - ".gz".Length);
                    try { GZip.DecompressFile(path, output); }
                    catch (Exception ex)
                    {
                        Console.WriteLine(path + ": " + ex.Message);
                        continue;
                    }
                    path = output;
                }

                bool cached = !rehash && cache.HasFresh(path);
                string md5 = rehash ? cache.Recompute(path) : cache.GetOrCompute(path);
                if (md5 == null)
                    Console.WriteLine(path + ": not found");
                else
                    Console.WriteLine(md5 + "  " + path + "  " + (cached ? "cached" : "hashed"));
            }
            cache.Save();
            Console.WriteLine("cache has " + cache.Count + " entries");
        }
    }
}

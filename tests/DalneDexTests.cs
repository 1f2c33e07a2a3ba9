/*
 * Tests for GZip.DecompressFile and HashCache, where HashCache keeps one tab-separated line per
 * file (path, size, UTC write ticks, md5) in DalneDex/hashcache.bin under LocalApplicationData.
 * Each test gets its own temporary folder as XDG_DATA_HOME, so on Linux every HashCache it makes
 * reads and writes only that folder, and Dispose restores the variable and deletes the folder. The
 * cache tests write or alter that file directly and then check freshness by size and time, forced
 * rehashing, missing files, malformed lines, and a Save that fails before a later one succeeds.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace DalneDex
{
    /// <summary>
    /// All tests that make a HashCache stay in this class, so none runs in parallel with another
    /// while XDG_DATA_HOME (LocalApplicationData on Linux) points at this test's folder.
    /// </summary>
    public sealed class DalneDexTests : IDisposable
    {
        /// <summary>
        /// Fake is no hash of the test data, so getting it back proves the value came from the
        /// cache and not from hashing.
        /// </summary>
        private const string Abc = "900150983cd24fb0d6963f7d28e17f72";   // md5 of "abc"
        private const string Abcd = "e2fc714c4727ee9395f324cd2e7f331f";  // md5 of "abcd"
        private const string Fake = "0123456789abcdef0123456789abcdef";

        private readonly string _dir;
        private readonly string _oldDataHome;

        public DalneDexTests()
        {
            // A new GUID per test instance keeps one test's cache file and data out of another's.
            _dir = Path.Combine(Path.GetTempPath(), "DalneDexTests-" + Guid.NewGuid().ToString("N"));
            // The DalneDex folder must exist before any HashCache does, because CacheFake and the
            // Save test write CachePath directly.
            Directory.CreateDirectory(Path.Combine(_dir, "DalneDex"));
            // A null old value means the variable was unset, and setting null in Dispose removes
            // it again.
            _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            Directory.Delete(_dir, true);
        }

        private string CachePath { get { return Path.Combine(_dir, "DalneDex", "hashcache.bin"); } }

        private string WriteAbc()
        {
            string path = Path.Combine(_dir, "file.txt");
            File.WriteAllText(path, "abc");
            return path;
        }

        /// <summary>A cache file recording <see cref="Fake"/> for the file's current size and time.</summary>
        private void CacheFake(string path)
        {
            FileInfo fi = new FileInfo(path);
            // For "abc" this writes path, 3, the current write ticks and Fake, which is exactly
            // what HashCache treats as fresh.
            File.WriteAllText(CachePath,
                path + "\t" + fi.Length + "\t" + fi.LastWriteTimeUtc.Ticks + "\t" + Fake + "\n");
        }

        [Fact]
        public void DecompressFile_RestoresExactBytesBeyondOneBuffer()
        {
            // 300 KiB of seeded random bytes compress poorly and are far more than one buffer, so
            // the decompression must loop and join several reads.
            byte[] data = new byte[300 * 1024];
            new Random(1).NextBytes(data);
            string gz = Path.Combine(_dir, "data.gz");
            using (FileStream fs = File.Create(gz))
            using (GZipStream z = new GZipStream(fs, CompressionMode.Compress))
                z.Write(data, 0, data.Length);

            string output = Path.Combine(_dir, "data");
            GZip.DecompressFile(gz, output);
            Assert.Equal(data, File.ReadAllBytes(output));
        }

        [Fact]
        public void DecompressFile_ThrowsOnInputThatIsNotGzip()
        {
            string bad = Path.Combine(_dir, "bad.gz");
            File.WriteAllText(bad, "this is not gzip data");
            // Plain text has no gzip header, so the decompression throws before writing useful
            // output.
            Assert.Throws<InvalidDataException>(() => GZip.DecompressFile(bad, Path.Combine(_dir, "bad")));
        }

        [Fact]
        public void GetOrCompute_UsesCacheWhileSizeAndTimeMatch_ElseRehashes()
        {
            string path = WriteAbc();
            CacheFake(path);
            HashCache cache = new HashCache();
            Assert.True(cache.HasFresh(path));
            Assert.Equal(Fake, cache.GetOrCompute(path));

            // Same size, other time.
            DateTime old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Only the time changes here; the size stays at 3 bytes.
            File.SetLastWriteTimeUtc(path, old);
            Assert.False(cache.HasFresh(path));
            Assert.Equal(Abc, cache.GetOrCompute(path));
            Assert.True(cache.HasFresh(path));

            // Other size, same time.
            File.WriteAllText(path, "abcd");
            // Writing "abcd" also moved the time, so it is reset to old to leave the size, now 4,
            // as the only difference.
            File.SetLastWriteTimeUtc(path, old);
            Assert.False(cache.HasFresh(path));
            Assert.Equal(Abcd, cache.GetOrCompute(path));
        }

        [Fact]
        public void Recompute_IgnoresFreshCachedHash()
        {
            string path = WriteAbc();
            CacheFake(path);
            HashCache cache = new HashCache();
            // Recompute hashes although the Fake entry is fresh, and the next GetOrCompute shows
            // that entry was replaced.
            Assert.Equal(Abc, cache.Recompute(path));
            Assert.Equal(Abc, cache.GetOrCompute(path));
        }

        [Fact]
        public void MissingFile_GivesNullAndIsNeverFresh()
        {
            string path = Path.Combine(_dir, "missing.txt");
            HashCache cache = new HashCache();
            Assert.Null(cache.GetOrCompute(path));
            Assert.Null(cache.Recompute(path));
            Assert.False(cache.HasFresh(path));
            // A missing file adds no entry.
            Assert.Equal(0, cache.Count);
        }

        [Fact]
        public void Save_WritesCacheThatNextInstanceLoads_SkippingMalformedLines()
        {
            string path = WriteAbc();
            // Only the "d" line is kept: the others lack tabs, have a non-numeric size or time, or
            // carry a fifth field.
            string text = "not a cache line\n"
                + "a\tsize\t1\t" + Fake + "\n"
                + "b\t1\ttime\t" + Fake + "\n"
                + "c\t1\t2\t" + Fake + "\textra\n"
                + "d\t1\t2\t" + Fake + "\n";
            File.WriteAllText(CachePath, text);
            HashCache cache = new HashCache();
            Assert.Equal(1, cache.Count);

            // Nothing changed yet, so the file is left as it was.
            cache.Save();
            Assert.Equal(text, File.ReadAllText(CachePath));

            Assert.Equal(Abc, cache.GetOrCompute(path));
            cache.Save();
            HashCache reloaded = new HashCache();
            Assert.Equal(2, reloaded.Count);
            Assert.True(reloaded.HasFresh(path));

            // A failed write (a folder in the file's place) leaves the change for the next Save.
            File.WriteAllText(path, "abcd");
            Assert.Equal(Abcd, cache.GetOrCompute(path));
            File.Delete(CachePath);
            // A folder at CachePath makes the write fail, and Save must not throw, or the test
            // would stop here.
            Directory.CreateDirectory(CachePath);
            cache.Save();
            Directory.Delete(CachePath);
            // The change kept from the failed Save is written now, so a new instance finds the
            // "abcd" entry fresh.
            cache.Save();
            Assert.True(new HashCache().HasFresh(path));
        }
    }
}

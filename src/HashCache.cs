// HashCache.cs
//
// Persistent per-user MD5 cache for the gunzclient. Without it, every
// update check must read every file in the asset tree to compute its
// MD5.
//
// Cache validity is defined by three things: the file's path, its size,
// and its LastWriteTimeUtc. If a file's size or mtime changed since we
// cached its MD5, we recompute and update. As long as the file still has
// the recorded size+mtime, the recorded hash is used.
//
// File format (one entry per line, TAB-separated):
//   <path>\t<size>\t<mtimeTicks>\t<hex md5>\n
//
// Stored at %LOCALAPPDATA%\DalneDex\hashcache.bin.
//
// Corruption handling: malformed lines are skipped; an I/O error while
// reading leaves whatever was parsed so far.

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalneDex
{
    /// <summary>
    /// Maps each path to the size, modification time and MD5 recorded when it was hashed. Lookups,
    /// stores and saves take a lock on the dictionary.
    /// </summary>
    internal sealed class HashCache
    {
        private struct Entry
        {
            public long Size;
            public long MtimeTicks;
            public string Md5;
        }

        /// <summary>
        /// Keys ignore case, so Windows paths that differ only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries
            = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly string _cachePath;
        private bool _dirty;

        public HashCache()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalneDex");
            Directory.CreateDirectory(dir);
            // The cache lives under the per-user local application data folder, in a DalneDex
            // subfolder.
            _cachePath = Path.Combine(dir, "hashcache.bin");
            Load();
        }

        /// <summary>
        /// Return the MD5 of <paramref name="path"/> as a 32-char lower hex
        /// string. Reads the cache first; recomputes only when the file's
        /// current (size, mtime) doesn't match the cached pair.
        /// </summary>
        public string GetOrCompute(string path)
        {
            FileInfo fi;
            // If FileInfo rejects the path, ComputeAndStore tries it anyway and returns null if
            // the open also fails.
            try { fi = new FileInfo(path); }
            catch { return ComputeAndStore(path); }

            // A missing file yields null and leaves any old entry in place.
            if (!fi.Exists) return null;

            Entry entry;
            bool hit;
            lock (_entries) hit = _entries.TryGetValue(path, out entry);
            // Size and modification time must both match exactly. A rewrite that keeps the size
            // still changes the time and forces a rehash.
            if (hit && entry.Size == fi.Length && entry.MtimeTicks == fi.LastWriteTimeUtc.Ticks)
                return entry.Md5;

            return ComputeAndStore(path);
        }

        /// <summary>
        /// Compute and store, ignoring any cached value.
        /// </summary>
        public string Recompute(string path)
        {
            return ComputeAndStore(path);
        }
        public bool HasFresh(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) return false;
                Entry e;
                // Only the lookup needs the lock. The comparison runs on the copied struct.
                lock (_entries) { if (!_entries.TryGetValue(path, out e)) return false; }
                return e.Size == fi.Length && e.MtimeTicks == fi.LastWriteTimeUtc.Ticks;
            }
            catch { return false; }
        }

        private string ComputeAndStore(string path)
        {
            try
            {
                // Size and time are read before hashing. A file changed during the hash then no
                // longer matches the stored pair, and is hashed again on the next lookup.
                FileInfo fi = new FileInfo(path);
                long size = fi.Length;
                long mtimeTicks = fi.LastWriteTimeUtc.Ticks;
                string md5;
                using (FileStream fs = File.OpenRead(path))
                using (MD5 hasher = MD5.Create())
                {
                    // Hex of the 16-byte hash without dashes, giving 32 lowercase characters.
                    md5 = BitConverter.ToString(hasher.ComputeHash(fs))
                        .Replace("-", "")
                        .ToLowerInvariant();
                }
                lock (_entries)
                {
                    _entries[path] = new Entry
                    {
                        Size = size,
                        MtimeTicks = mtimeTicks,
                        Md5 = md5,
                    };
                    // Set under the same lock as the write, so Save sees every stored entry.
                    _dirty = true;
                }
                return md5;
            }
            catch
            {
                // file unreadable / locked; don't cache a bad hash.
                return null;
            }
        }

        /// <summary>
        /// Parse the cache file. Malformed lines are skipped; a missing file
        /// leaves the in-memory dictionary empty.
        /// </summary>
        public void Load()
        {
            // Clears the dictionary first, so a missing or unreadable file leaves the cache empty
            // rather than stale.
            _entries.Clear();
            if (!File.Exists(_cachePath)) return;
            try
            {
                string[] lines = File.ReadAllLines(_cachePath);
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    string[] parts = line.Split('\t');
                    // A line needs exactly four fields. A path containing a tab makes the line
                    // fail here, and it is dropped.
                    if (parts.Length != 4) continue;      // tab-stripped or corrupt
                    long size, mtime;
                    if (!long.TryParse(parts[1], out size)) continue;
                    if (!long.TryParse(parts[2], out mtime)) continue;
                    // The hash text is not validated. A later duplicate path overwrites the
                    // earlier entry.
                    _entries[parts[0]] = new Entry { Size = size, MtimeTicks = mtime, Md5 = parts[3] };
                }
            }
            catch
            {
                // Ignore: next Save() will overwrite the broken one.
            }
        }

        /// <summary>
        /// Replace the cache file with the current in-memory dictionary.
        /// A dirty flag avoids rewriting the file when nothing changed.
        /// </summary>
        public void Save()
        {
            try
            {
                StringBuilder sb;
                lock (_entries)
                {
                    // With nothing changed since the last save or load, the file is left
                    // untouched.
                    if (!_dirty) return;
                    // The capacity is only an estimate of about 80 characters per line.
                    sb = new StringBuilder(_entries.Count * 80);
                    foreach (KeyValuePair<string, Entry> kv in _entries)
                    {
                        sb.Append(kv.Key).Append('\t')
                          .Append(kv.Value.Size).Append('\t')
                          .Append(kv.Value.MtimeTicks).Append('\t')
                          .Append(kv.Value.Md5).Append('\n');
                    }
                    _dirty = false;
                }
                // The text is built under the lock but written outside it, so the disk write does
                // not block lookups.
                File.WriteAllText(_cachePath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // disk full / permission; cache write failure is non-fatal, and the next Save()
                // tries again.
                lock (_entries) _dirty = true;
            }
        }

        /// <summary>Count for diagnostics ("cache has N entries").</summary>
        public int Count { get { return _entries.Count; } }
    }
}

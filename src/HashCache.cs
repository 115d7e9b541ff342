namespace RenlaZo;

// Per-client hash memo keyed by (path, size, write time). JSON in a hidden dot folder;
// every failure degrades cache-miss only, never the patch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

internal sealed record HashCacheEntry(long Size, long WriteTicks, string Sha256);

internal sealed class HashCache
{
    // Path-keyed memo (case-insensitive: the client folder lives on a filesystem that is).
    private readonly Dictionary<string, HashCacheEntry> entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly string? file;
    private bool dirty;

    public HashCache(string root)
    {
        try
        {
            string dir = Path.Combine(Path.GetFullPath(root), ".patcher");
            // Never touch anything at the slot that is not a plain directory.
            if (Directory.Exists(dir) && new DirectoryInfo(dir).LinkTarget != null)
            {
                // Leaving file null makes Save a no-op, so a linked slot is never written.
                return;
            }

            this.file = Path.Combine(dir, "hash-cache.json");
            if (!File.Exists(this.file))
            {
                return;
            }
            Dictionary<string, HashCacheEntry>? loaded =
                JsonSerializer.Deserialize<Dictionary<string, HashCacheEntry>>(File.ReadAllText(this.file));
            if (loaded is not null)
            {
                foreach (KeyValuePair<string, HashCacheEntry> kv in loaded)
                {
                    // Drops null entries and entries without a hash, so a hit always yields a
                    // hash.
                    if (kv.Value?.Sha256 is not null)
                    {
                        this.entries[kv.Key] = kv.Value;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or JsonException or NotSupportedException)
        {
            this.entries.Clear();   // corrupt/unreadable cache: re-hash, never fail.
        }
    }

    /// <summary>
    /// A hit needs exact size and write-tick matches, so any edit or touch forces a re-hash.
    /// </summary>
    public string? TryGet(string relative, FileInfo info) =>
        this.entries.TryGetValue(relative, out HashCacheEntry? e)
        && info.Exists && info.Length == e.Size && info.LastWriteTimeUtc.Ticks == e.WriteTicks
            ? e.Sha256
            : null;

    public void Set(string relative, FileInfo info, string sha256)
    {
        info.Refresh();     // the memo must carry the on-disk mtime, not the pre-hash one.
        if (!info.Exists)
        {
            return;
        }
        this.entries[relative] = new HashCacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, sha256.ToLowerInvariant());
        this.dirty = true;
    }

    public void Save()
    {
        if (!this.dirty || this.file is null)
        {
            return;
        }
        try
        {
            string dir = Path.GetDirectoryName(this.file)!;
            if (!Directory.Exists(dir))
            {
                DirectoryInfo made = Directory.CreateDirectory(dir);
                // Hidden is applied only when this call creates the folder.
                made.Attributes |= FileAttributes.Hidden;
            }
            // Writing a temp file and moving it over the old one means an interrupted write never
            // leaves a truncated cache.
            string tmp = this.file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this.entries));
            File.Move(tmp, this.file, overwrite: true);
            // Cleared only after the move succeeds, so a failed save is retried on the next call.
            this.dirty = false;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

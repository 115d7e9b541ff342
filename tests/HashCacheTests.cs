/*
 * Tests the persisted hash memo kept under .patcher in a root directory. Each test fills its own
 * temporary root, drives HashCache through Set, TryGet and Save, and then checks either the
 * returned hash or the memo file on disk. Together they pin down when a cached hash may be reused,
 * when Save writes at all, and how the memo copes with damaged contents, a linked directory and a
 * failed write.
 */
namespace RenlaZo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

public sealed class HashCacheTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh directory, and
    /// Dispose removes it recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(this.root, true);

    private string Memo => Path.Combine(this.root, ".patcher", "hash-cache.json");

    private FileInfo Write(string name, string text)
    {
        File.WriteAllText(Path.Combine(this.root, name), text);
        return new FileInfo(Path.Combine(this.root, name));
    }

    [Fact]
    public void HitNeedsExactSizeAndWriteTime()
    {
        FileInfo file = this.Write("a.bin", "abc");
        HashCache cache = new HashCache(this.root);
        cache.Set("a.bin", file, "ABC");
        // The lookup succeeds under a differently cased key, and the hash stored as ABC comes back
        // lowercased.
        Assert.Equal("abc", cache.TryGet("A.BIN", file));

        cache.Save();
        Assert.Equal("abc", new HashCache(this.root).TryGet("a.bin", file));

        DateTime written = file.LastWriteTimeUtc;
        File.SetLastWriteTimeUtc(file.FullName, written.AddSeconds(1));
        // A fresh FileInfo is needed because an existing FileInfo keeps the attributes it has
        // already read.
        Assert.Null(cache.TryGet("a.bin", new FileInfo(file.FullName)));
        File.WriteAllText(file.FullName, "abcd");
        File.SetLastWriteTimeUtc(file.FullName, written);
        // The write time is restored but the length is now 4 bytes, so size alone is enough to
        // force a miss.
        Assert.Null(cache.TryGet("a.bin", new FileInfo(file.FullName)));
    }

    [Fact]
    public void SavesOnlyWhatWasSet()
    {
        new HashCache(this.root).Save();
        HashCache cache = new HashCache(this.root);
        cache.Set("gone", new FileInfo(Path.Combine(this.root, "gone")), "00");
        cache.Save();
        // Neither an empty cache nor an entry for a file that does not exist causes the directory
        // to be created.
        Assert.False(Directory.Exists(Path.GetDirectoryName(this.Memo)));
    }

    [Fact]
    public void BadMemoLoadsEmpty()
    {
        FileInfo file = this.Write("c", "c");
        Directory.CreateDirectory(Path.GetDirectoryName(this.Memo)!);
        // A truncated memo must load as an empty cache instead of throwing.
        File.WriteAllText(this.Memo, "{");
        Assert.Null(new HashCache(this.root).TryGet("c", file));

        HashCacheEntry good = new HashCacheEntry(file.Length, file.LastWriteTimeUtc.Ticks, "cc");
        File.WriteAllText(this.Memo, JsonSerializer.Serialize(new Dictionary<string, HashCacheEntry?>
        {
            ["a"] = null, ["b"] = good with { Sha256 = null! }, ["c"] = good,
        }));
        HashCache cache = new HashCache(this.root);
        Assert.Equal("cc", cache.TryGet("c", file));
        // Setting c again gives Save something to write, and the rewritten memo keeps only c,
        // dropping the null and hashless entries.
        cache.Set("c", file, "cc");
        cache.Save();
        Assert.Equal(new[] { "c" }, JsonSerializer.Deserialize<Dictionary<string, HashCacheEntry>>(File.ReadAllText(this.Memo))!.Keys);
    }

    [Fact]
    public void NeverWritesThroughALinkedSlot()
    {
        string other = Directory.CreateDirectory(Path.Combine(this.root, "other")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(this.root, ".patcher"), other);
        HashCache cache = new HashCache(this.root);
        cache.Set("x", this.Write("x", "x"), "00");
        cache.Save();
        // The target of the link stays untouched.
        Assert.Empty(Directory.GetFileSystemEntries(other));
    }

    [Fact]
    public void FailedSaveIsRetried()
    {
        string slot = Path.GetDirectoryName(this.Memo)!;
        // A file sitting where the directory should go makes the first Save fail without throwing,
        // and the entry stays pending for the next Save.
        File.WriteAllText(slot, "");
        HashCache cache = new HashCache(this.root);
        cache.Set("x", this.Write("x", "x"), "00");
        cache.Save();
        File.Delete(slot);
        cache.Save();
        Assert.True(File.Exists(this.Memo));
    }
}

/*
 * Runs the program end to end on a temporary tree and parses its standard output into a map from
 * relative path to hash. The test compares that map against SHA-256 hashes computed directly from
 * each file. It then edits the memo the first run left behind to check which hashes are reused,
 * and also checks the exit code for a root that does not exist.
 */
namespace RenlaZo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

public sealed class ProgramTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(this.root, true);

    private Dictionary<string, string> Run()
    {
        TextWriter stdout = Console.Out;
        StringWriter captured = new StringWriter();
        // Standard output is restored in finally, so a failed assertion cannot leave later tests
        // writing into this buffer.
        Console.SetOut(captured);
        try
        {
            Assert.Equal(0, Program.Main(new[] { this.root }));
        }
        finally
        {
            Console.SetOut(stdout);
        }
        // Each line holds 64 hex characters, then two separator characters, then the path, so the
        // path begins at index 66.
        return captured.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .ToDictionary(line => line.Substring(66), line => line.Substring(0, 64));
    }

    [Fact]
    public void HashesEveryFileAndReusesTheMemo()
    {
        string a = Path.Combine(this.root, "a.txt");
        string b = Path.Combine(this.root, "sub", "b.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(b)!);
        File.WriteAllText(a, "alpha");
        File.WriteAllText(b, "beta");
        string bRelative = Path.Combine("sub", "b.txt");
        string aHash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(a)));
        string bHash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(b)));
        // Besides the hashes, this first run leaves behind the memo that is read below.
        Assert.Equal(new Dictionary<string, string> { ["a.txt"] = aHash, [bRelative] = bHash }, this.Run());

        // A memo that lies shows which hashes come from it: a for an unchanged file, not b once touched.
        string memo = Path.Combine(this.root, ".patcher", "hash-cache.json");
        Dictionary<string, HashCacheEntry> entries =
            JsonSerializer.Deserialize<Dictionary<string, HashCacheEntry>>(File.ReadAllText(memo))!;
        string fake = new string('0', 64);
        foreach (string key in entries.Keys.ToList())
        {
            entries[key] = entries[key] with { Sha256 = fake };
        }
        File.WriteAllText(memo, JsonSerializer.Serialize(entries));
        // Moving the write time back five seconds no longer matches b's memo entry, so b is hashed
        // again.
        File.SetLastWriteTimeUtc(b, File.GetLastWriteTimeUtc(b).AddSeconds(-5));
        Assert.Equal(new Dictionary<string, string> { ["a.txt"] = fake, [bRelative] = bHash }, this.Run());

        // A root that does not exist must give a nonzero exit code.
        Assert.NotEqual(0, Program.Main(new[] { Path.Combine(this.root, "missing") }));
    }
}

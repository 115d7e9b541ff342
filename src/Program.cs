/*
 * Prints a SHA-256 hex line for each file under the folder named by the first argument, or the
 * current folder. A hash is reused from HashCache while the file's size and write time still
 * match; otherwise it is computed and memoized. Progress goes to stderr, and the memo is saved
 * once after the loop.
 */
namespace RenlaZo;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

// What a stage resolved to.
public enum PatchOutcome
{
    Ready,
    PatcherUpdated,
}

internal static class Program
{
    public static int Main(string[] args)
    {
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        if (!Directory.Exists(root))
        {
            Console.Error.WriteLine($"no such folder: {root}");
            return 1;
        }

        HashCache cache = new HashCache(root);
        ProgressThrottle throttle = new ProgressThrottle();
        // The memo's own folder is not part of the client.
        string[] relatives = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path))
            .Where(relative => !relative.StartsWith(".patcher" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        for (int i = 0; i < relatives.Length; i++)
        {
            FileInfo info = new FileInfo(Path.Combine(root, relatives[i]));
            string? sha256 = cache.TryGet(relatives[i], info);
            // A miss or a stale memo; Set runs after the stream closes, so it records the write
            // time it re-reads.
            if (sha256 is null)
            {
                using (FileStream stream = info.OpenRead())
                {
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
                }
                cache.Set(relatives[i], info, sha256);
            }
            Console.WriteLine($"{sha256}  {relatives[i]}");
            // Progress goes to stderr so stdout holds only hash lines; the throttle reports the
            // first file, then at most once per 100 ms.
            if (throttle.Due())
            {
                Console.Error.WriteLine($"{i + 1}/{relatives.Length}");
            }
        }
        cache.Save();
        return 0;
    }
}

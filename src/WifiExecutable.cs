/*
 * Finds the Wi-Fi helper executable to launch. Builds with an embedded copy extract it into a
 * per-user folder named by its SHA-256 hash and reuse that file while its hash matches. Other
 * builds look for the helper in a wifi folder beside the assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

internal static class WifiExecutable
{
    internal static string Resolve()
    {
        Assembly assembly = typeof(WifiExecutable).Assembly;
        using (Stream embedded = assembly.GetManifestResourceStream("CydeDor.Wifi.Portable.exe"))
        {
            if (embedded == null)
            {
                string adjacent = Path.Combine(Path.GetDirectoryName(assembly.Location), "wifi", "CydeDor.Wifi.exe");
                // An empty string means no helper was found.
                return File.Exists(adjacent) ? adjacent : "";
            }
            string expected = Fingerprint(embedded);
            // The folder is keyed by hash, so each embedded build gets its own copy.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeDor", "Portable", expected);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "CydeDor.Wifi.exe");
            if (Matches(path, expected))
                return path;
            // Writing to a unique temp file and then moving it in means the target path never
            // holds a partial copy.
            string staging = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Hashing read the stream to its end, so it must be rewound before copying.
                embedded.Position = 0;
                using (FileStream output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    embedded.CopyTo(output);
                try
                {
                    if (File.Exists(path))
                        File.Replace(staging, path, null);
                    else
                        File.Move(staging, path);
                }
                catch (IOException)
                {
                    // Another process may have placed the file first; an identical copy is
                    // accepted, and anything else rethrows.
                    if (!Matches(path, expected))
                        throw;
                }
                return path;
            }
            finally
            {
                // File.Delete ignores a missing file, which is the normal case after a successful
                // move or replace.
                File.Delete(staging);
            }
        }
    }

    /// <summary>
    /// Produces 64 uppercase hex characters without dashes, which Matches compares exactly.
    /// </summary>
    private static string Fingerprint(Stream stream)
    {
        using (SHA256 sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
    }

    private static bool Matches(string path, string hash)
    {
        if (!File.Exists(path))
            return false;
        using (FileStream stream = File.OpenRead(path))
            return Fingerprint(stream) == hash;
    }
}

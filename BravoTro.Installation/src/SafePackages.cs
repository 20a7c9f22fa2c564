/*
 * File checks shared by the installer: refuses paths that pass through links or junctions,
 * verifies a package file against its catalog entry (exact length and SHA-256), and extracts a zip
 * only inside its destination folder and up to a byte limit.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace BravoTro.Installation;

internal static class SafePackages
{
    /// <summary>
    /// Checks the path and every existing folder above it; a path that does not exist yet is
    /// checked through its existing parents.
    /// </summary>
    public static void EnsureNoReparsePoints(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Installation paths must not pass through links or junctions: " + current);
        }
    }

    public static async Task VerifyAsync(string path, CatalogPackage package, CancellationToken cancellationToken)
    {
        EnsureNoReparsePoints(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != package.Length) throw new InvalidDataException("Package size does not match the release catalog.");
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(package.Sha256)))
            throw new CryptographicException("Package hash does not match the release catalog.");
    }

    /// <summary>
    /// Entries that would land outside destination, or existing files, are refused. The byte limit
    /// counts the bytes actually written, not the sizes the archive declares.
    /// </summary>
    public static void ExtractZip(Stream source, string destination, long maxBytes)
    {
        string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var zip = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        var buffer = new byte[128 * 1024]; long total = 0;
        foreach (var entry in zip.Entries)
        {
            string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/').TrimStart('/')));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package entry leaves its folder: " + entry.FullName);
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(target); EnsureNoReparsePoints(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); EnsureNoReparsePoints(target);
            using var input = entry.Open();
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += n;
                if (total > maxBytes) throw new InvalidDataException("Package expands beyond the allowed size.");
                output.Write(buffer, 0, n);
            }
        }
    }
}

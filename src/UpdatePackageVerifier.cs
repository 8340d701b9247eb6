/*
 * Extracts an update payload into a directory and checks that directory against the release
 * manifest. The set of files on disk must equal the listed set exactly, and each file's SHA-256
 * must match its listed hash. Any failure throws InvalidDataException naming the offending
 * relative path.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace PridaNix;

public static class UpdatePackageVerifier
{
    /// <summary>Extracts the payload zip; .NET refuses an entry that would land outside the directory.</summary>
    public static void ExtractPayload(VerifiedUpdatePackage package, string directory) =>
        ZipFile.ExtractToDirectory(new MemoryStream(package.Payload), directory);

    public static void VerifyDirectory(string directory, ReleaseManifest release)
    {
        // Keys become '/'-separated relative paths compared ordinally, so on Windows js\content.js
        // maps to js/content.js and lines up with the manifest keys.
        var files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .ToDictionary(file => Path.GetRelativePath(directory, file).Replace(Path.DirectorySeparatorChar, '/'), StringComparer.Ordinal);
        foreach (var unlisted in files.Keys.Except(release.Files.Keys, StringComparer.Ordinal))
            throw new InvalidDataException("安装内容包含更新包未列出的文件：" + unlisted);
        foreach (var (file, sha256) in release.Files)
        {
            if (!files.TryGetValue(file, out var path)) throw new InvalidDataException("安装内容缺少文件：" + file);
            // ToHexString yields uppercase hex, so the case-insensitive compare accepts manifests
            // that list hashes in lowercase.
            if (!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("文件校验失败：" + file);
        }
    }
}

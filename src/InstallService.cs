/*
 * Installs, updates or repairs a browser extension folder from a verified update package, and
 * finds existing copies of that extension. Detection reads every string in the Chrome and Edge
 * profile preference files. It keeps each rooted path whose manifest matches this product, and
 * also checks the default install folder. Installation first calls ValidateTarget for path policy,
 * reparse-point checks and the downgrade guard, and errors there are thrown. It then extracts into
 * a sibling staging folder, verifies it, moves any old folder aside as a backup and moves staging
 * into place. Failures after validation undo those moves and come back as a failed InstallResult
 * instead of an exception.
 */
using System.Text.Json;

namespace PridaNix;

public sealed class InstallService
{
    private readonly ProductConfig _product;
    /// <summary>
    /// Root under which both the browser user-data folders and the default install path are
    /// resolved; the constructor argument replaces the system local-app-data folder when given.
    /// </summary>
    private readonly string _localAppData;

    public InstallService(ProductConfig product, string? localAppDataOverride = null)
    {
        _product = product;
        _localAppData = localAppDataOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    /// <summary>
    /// Forward slashes in the configured relative path become the platform separator before
    /// combining, so "A/B" becomes A\B on Windows; GetFullPath then normalises any "." or ".."
    /// segments.
    /// </summary>
    public string DefaultInstallPath => Path.GetFullPath(Path.Combine(_localAppData, _product.DefaultInstallRelativePath.Replace('/', Path.DirectorySeparatorChar)));

    public List<DetectedInstall> DetectBrowserInstalls()
    {
        // Keyed by full path, ignoring case, so a folder named in several profiles, in both
        // preference files or as the default path is listed once, with the last match's labels.
        var results = new Dictionary<string, DetectedInstall>(StringComparer.OrdinalIgnoreCase);
        var roots = new[]
        {
            (Browser: "Chrome", UserData: Path.Combine(_localAppData, "Google", "Chrome", "User Data")),
            (Browser: "Edge", UserData: Path.Combine(_localAppData, "Microsoft", "Edge", "User Data"))
        };

        foreach (var root in roots)
        {
            if (!Directory.Exists(root.UserData)) continue;
            // Only "Default" and "Profile N" folders count as profiles; the trailing space in
            // "Profile " means "Profile 1" matches but "Profiles" does not.
            foreach (var profile in Directory.EnumerateDirectories(root.UserData).Where(path => Path.GetFileName(path).Equals("Default", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var fileName in new[] { "Preferences", "Secure Preferences" })
                {
                    var preferencesFile = Path.Combine(profile, fileName);
                    if (!File.Exists(preferencesFile)) continue;
                    foreach (var candidate in ExtractPossiblePaths(preferencesFile))
                    {
                        if (!TryReadInstalledVersion(candidate, out var version, true)) continue;
                        results[candidate] = new DetectedInstall(root.Browser, Path.GetFileName(profile), candidate, version);
                    }
                }
            }
        }

        // Added after the browser scan, so if a profile also referenced the default folder, its
        // entry is replaced with the default-folder labels.
        if (TryReadInstalledVersion(DefaultInstallPath, out var defaultVersion, true))
            results[DefaultInstallPath] = new DetectedInstall("默认目录", "本机", DefaultInstallPath, defaultVersion);

        return results.Values.OrderBy(item => item.Browser).ThenBy(item => item.Profile).ThenBy(item => item.Path).ToList();
    }

    public InstallResult Install(VerifiedUpdatePackage package, string targetPath, bool allowRepair = true) => InstallInternal(package, targetPath, allowRepair, null);

    /// <summary>
    /// The hook runs after the post-move verification but inside the try, so any exception it
    /// throws triggers the same rollback as a real install failure.
    /// </summary>
    internal InstallResult InstallInternal(VerifiedUpdatePackage package, string targetPath, bool allowRepair, Action<string>? afterSwapVerificationHook)
    {
        // Runs before the try block because nothing has been moved yet, so a validation exception
        // needs no rollback and reaches the caller.
        var target = ValidateTarget(targetPath, package.Release, allowRepair, out var existed, out var currentVersion);
        var parent = Directory.GetParent(target)?.FullName ?? throw new InvalidDataException("安装目录必须有父目录");
        Directory.CreateDirectory(parent);
        EnsureNotReparsePoint(parent);

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // Staging sits in the same parent as the target, which keeps the later Directory.Move
        // calls on one volume; the leading dot and a GUID keep the name from clashing with
        // anything existing.
        var staging = Path.Combine(parent, $".{Path.GetFileName(target)}.staging-{Guid.NewGuid():N}");
        // The timestamp has one-second resolution, so two installs in the same second would pick
        // the same name; the check before the move turns that into an error rather than an
        // overwrite.
        var backup = Path.Combine(parent, $"{Path.GetFileName(target)}.backup-{stamp}");
        // These two flags record which moves actually happened, so the catch block undoes only
        // those.
        var oldTargetMoved = false;
        var stagingMoved = false;

        try
        {
            Directory.CreateDirectory(staging);
            UpdatePackageVerifier.ExtractPayload(package, staging);
            UpdatePackageVerifier.VerifyDirectory(staging, package.Release);
            // Links inside the extracted tree are rejected before it can become the live folder.
            EnsureTreeHasNoReparsePoints(staging);

            if (existed)
            {
                if (Directory.Exists(backup)) throw new IOException("备份目录已存在，请稍后重试");
                Directory.Move(target, backup);
                oldTargetMoved = true;
            }

            Directory.Move(staging, target);
            stagingMoved = true;
            // Verified again at the final location, so a move that altered content fails here and
            // is rolled back.
            UpdatePackageVerifier.VerifyDirectory(target, package.Release);
            afterSwapVerificationHook?.Invoke(target);
            // Action compares version strings: with 1.2.0 installed, a 1.2.0 package reports
            // "repair" and a 1.3.0 package reports "update".
            return new InstallResult
            {
                Ok = true,
                Action = existed ? (currentVersion == package.Release.Version ? "repair" : "update") : "install",
                Version = package.Release.Version,
                TargetPath = target,
                BackupPath = oldTargetMoved ? backup : null,
                Message = existed ? "更新完成，请在扩展管理页点击重新加载。" : "安装完成，请在扩展管理页加载该目录。"
            };
        }
        catch (Exception ex)
        {
            string? rollbackError = null;
            try
            {
                // The target is deleted only when it holds our staged copy; otherwise it may still
                // be the original folder.
                if (stagingMoved && Directory.Exists(target)) Directory.Delete(target, true);
                // The backup is restored only when the target slot is empty, so a leftover folder
                // is never overwritten.
                if (oldTargetMoved && Directory.Exists(backup) && !Directory.Exists(target))
                    Directory.Move(backup, target);
            }
            catch (Exception rollback)
            {
                rollbackError = rollback.Message;
            }
            // Staging still exists only if the swap never happened; cleanup is best-effort and its
            // errors are ignored.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            // When restoring fails, the message carries the backup location so the user can
            // recover the old folder by hand.
            var reportedError = rollbackError == null ? ex.Message : $"{ex.Message}；自动恢复失败：{rollbackError}。备份位置：{backup}";
            return new InstallResult { Ok = false, TargetPath = target, Version = package.Release.Version, BackupPath = oldTargetMoved ? backup : null, Error = reportedError, Message = "安装未完成，原插件已尽量恢复。" };
        }
    }

    public string ValidateTarget(string targetPath, ReleaseManifest release, bool allowRepair, out bool existed, out string currentVersion)
    {
        if (string.IsNullOrWhiteSpace(targetPath)) throw new InvalidDataException("请选择安装目录");
        // Environment variables are expanded, so "%LOCALAPPDATA%\X" becomes an absolute path
        // before any policy checks.
        var target = Path.GetFullPath(Environment.ExpandEnvironmentVariables(targetPath.Trim()));
        RejectBroadOrSystemPath(target);
        EnsureExistingAncestorsSafe(target);
        existed = Directory.Exists(target);
        currentVersion = "";
        if (!existed) return target;

        EnsureNotReparsePoint(target);
        var children = Directory.EnumerateFileSystemEntries(target).Take(2).ToList();
        // An empty existing folder is accepted, but existed stays true, so InstallInternal still
        // moves it aside as a backup.
        if (children.Count == 0) return target;
        if (!TryReadInstalledVersion(target, out currentVersion, true)) throw new InvalidDataException("所选非空目录不属于多鸿助手，请选择空目录或正确插件目录");

        var current = VersionUtil.Parse(currentVersion);
        var packageVersion = VersionUtil.Parse(release.Version);
        // For example, installed 1.3.0 with package 1.2.0 is refused; equal versions pass only
        // when repair is allowed.
        if (current > packageVersion) throw new InvalidDataException($"本机版本 {currentVersion} 高于更新包 {release.Version}，禁止降级");
        if (current == packageVersion && !allowRepair) throw new InvalidDataException("本机已是相同版本");
        return target;
    }

    public bool TryReadInstalledVersion(string path, out string version, bool allowLegacy)
    {
        version = "";
        try
        {
            var full = Path.GetFullPath(path);
            if (!Directory.Exists(full)) return false;
            EnsureNotReparsePoint(full);
            var manifestFile = Path.Combine(full, "manifest.json");
            if (!File.Exists(manifestFile)) return false;
            var manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllBytes(manifestFile), ResourceLoader.JsonOptions);
            // Only Manifest V3 extensions are recognised.
            if (manifest == null || manifest.ManifestVersion != 3) return false;
            var installedVersion = VersionUtil.Parse(manifest.Version);
            var isSameProduct = manifest.Name == _product.ProductName;
            // The older product name is accepted only when allowLegacy is set and the installed
            // version is below 0.4.1.
            var isLegacyIdentity = allowLegacy && manifest.Name == "鸿图助手" && installedVersion < VersionUtil.Parse("0.4.1");
            if (!isSameProduct && !isLegacyIdentity) return false;

            // With an identity file, the manifest must carry the current name and the product id
            // must match. Without one, the folder is accepted only under allowLegacy and when all
            // three script files are present.
            var identityFile = Path.Combine(full, ".cytelix-product.json");
            if (File.Exists(identityFile))
            {
                var identity = JsonSerializer.Deserialize<ProductIdentity>(File.ReadAllBytes(identityFile), ResourceLoader.JsonOptions);
                if (!isSameProduct || identity?.ProductId != _product.ProductId) return false;
            }
            else if (!allowLegacy || !new[] { "content.js", "core.js", "service-worker.js" }.All(file => File.Exists(Path.Combine(full, file))))
            {
                return false;
            }

            version = manifest.Version;
            return true;
        }
        catch
        {
            // Any I/O or JSON failure is treated as "not this product", never as an error.
            return false;
        }
    }

    private IEnumerable<string> ExtractPossiblePaths(string preferencesFile)
    {
        try
        {
            // Any read or parse error falls through to the outer catch and yields no paths.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(preferencesFile));
            var values = new List<string>();
            Walk(doc.RootElement, values);
            // Keeps only rooted strings, drops those GetFullPath cannot normalise, and removes
            // case-insensitive duplicates.
            return values.Where(Path.IsPathRooted).Select(value =>
            {
                try { return Path.GetFullPath(value); }
                catch { return ""; }
            }).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    internal List<string> ExtractPossiblePathsForTest(string preferencesFile) => ExtractPossiblePaths(preferencesFile).ToList();

    private static void Walk(JsonElement element, List<string> values)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject()) Walk(property.Value, values);
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray()) Walk(child, values);
        }
        else if (element.ValueKind == JsonValueKind.String)
        {
            var text = element.GetString();
            // Blank strings and strings of 1024 characters or more are skipped.
            if (!string.IsNullOrWhiteSpace(text) && text.Length < 1024) values.Add(text);
        }
    }

    private static void RejectBroadOrSystemPath(string target)
    {
        // The drive root, for example "C:\", is trimmed to "C:" so it compares equal to a trimmed
        // target.
        var root = Path.GetPathRoot(target)?.TrimEnd(Path.DirectorySeparatorChar) ?? "";
        var normalized = target.TrimEnd(Path.DirectorySeparatorChar);
        var blocked = new[] { root, Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) };
        // This is an exact match, so the user-profile or app-data folders themselves are refused
        // but subfolders under them are allowed.
        if (blocked.Where(value => !string.IsNullOrWhiteSpace(value)).Any(value => string.Equals(normalized, value.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("禁止选择磁盘根目录、系统目录或范围过大的用户目录");

        // A trailing separator is appended so the prefix test covers only children, so
        // "C:\Windows\" does not match "C:\WindowsApps".
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Empty special-folder values are filtered out first, because a bare separator prefix
        // would match far too many paths.
        if (new[] { windows, programFiles, programFilesX86 }.Where(value => !string.IsNullOrWhiteSpace(value.TrimEnd(Path.DirectorySeparatorChar))).Any(value => target.StartsWith(value, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("禁止安装到Windows或Program Files系统目录");
    }

    private static void EnsureExistingAncestorsSafe(string path)
    {
        // Walks from the path up to its root and checks only levels that already exist, so a
        // not-yet-created target is still allowed.
        for (var directory = new DirectoryInfo(Path.GetFullPath(path)); directory != null; directory = directory.Parent)
        {
            if (directory.Exists) EnsureNotReparsePoint(directory.FullName);
        }
    }

    private static void EnsureNotReparsePoint(string path)
    {
        // GetAttributes throws when the path is missing, so callers use this only on paths they
        // have just confirmed or created.
        var attributes = File.GetAttributes(path);
        if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("禁止使用链接、Junction或重解析目录：" + path);
    }

    private static void EnsureTreeHasNoReparsePoints(string root)
    {
        EnsureNotReparsePoint(root);
        // Every file and folder at every depth is checked, not just the top level.
        foreach (var item in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
        {
            if (File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("安装内容包含重解析点：" + item);
        }
    }
}

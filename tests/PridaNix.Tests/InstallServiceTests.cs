/*
 * xUnit tests that drive InstallService against a fresh temporary root, building zip payloads and
 * matching release manifests in memory. They cover first install, update with backup, same-version
 * repair, refused targets, rollback of failed updates, payload and manifest mismatches,
 * browser-profile detection and legacy installs. Target refusals are expected to throw
 * InvalidDataException. Payload and verification failures are expected to come back as a result
 * with Ok false and an Error message.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace PridaNix.Tests;

public sealed class InstallServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own unique folder and never sees
    /// another test's installs.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pridanix-" + Guid.NewGuid().ToString("N"));
    private readonly InstallService _service;

    public InstallServiceTests()
    {
        Directory.CreateDirectory(_root);
        _service = new InstallService(new ProductConfig { ProductId = "duohong-assistant", ProductName = "多鸿助手", DefaultInstallRelativePath = "Cytelix/DuohongAssistant" }, _root);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The minimal file set of a product install: an extension manifest, the identity file naming
    /// this product ID, and a script whose text embeds the version so that each version hashes
    /// differently.
    /// </summary>
    private static Dictionary<string, string> Files(string version) => new()
    {
        ["manifest.json"] = $$"""{"manifest_version":3,"name":"多鸿助手","version":"{{version}}"}""",
        [".cytelix-product.json"] = """{"productId":"duohong-assistant"}""",
        ["js/content.js"] = "console.log('" + version + "');"
    };

    /// <summary>A package whose release lists <paramref name="listed"/> (by default the zip's own files) with their hashes.</summary>
    private static VerifiedUpdatePackage Package(string version, Dictionary<string, string>? zipped = null, Dictionary<string, string>? listed = null)
    {
        // Defaults to the standard file set; passing listed separately lets a test make the
        // manifest disagree with the zip.
        zipped ??= Files(version);
        using var stream = new MemoryStream();
        // The archive must be disposed before stream.ToArray(), because ZipArchive writes its
        // central directory on dispose; without that, the payload would not be a readable zip.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (path, text) in zipped)
            {
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        }
        // Hashes are taken from the listed texts, so a zipped file whose text differs from its
        // listed text fails verification.
        var release = new ReleaseManifest { Version = version, Files = (listed ?? zipped).ToDictionary(file => file.Key, file => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Value)))) };
        return new VerifiedUpdatePackage { Release = release, Payload = stream.ToArray() };
    }

    /// <summary>
    /// Returns "none" when no version can be read; the true argument is the setting under which the
    /// legacy test expects a pre-0.4.1 install to be readable.
    /// </summary>
    private string Version(string path) => _service.TryReadInstalledVersion(path, out var version, true) ? version : "none";

    [Fact]
    public void InstallsThenUpdatesKeepingBackup()
    {
        var target = Path.Combine(_root, "ext");
        var installed = _service.Install(Package("0.4.9"), target);
        Assert.True(installed.Ok, installed.Error);
        Assert.Equal(("install", "0.4.9", (string?)null), (installed.Action, Version(target), installed.BackupPath));

        var updated = _service.Install(Package("0.4.10"), target);
        Assert.True(updated.Ok, updated.Error);
        // 0.4.10 must count as newer than 0.4.9, which a part-by-part numeric comparison gives,
        // whereas an ordinal string comparison ranks "0.4.10" lower; the backup still holds 0.4.9.
        Assert.Equal(("update", "0.4.10", "0.4.9"), (updated.Action, Version(target), Version(updated.BackupPath!)));
    }

    [Fact]
    public void RepairsSameVersionOnlyWhenAllowed()
    {
        var target = Path.Combine(_root, "ext");
        Assert.True(_service.Install(Package("0.5.0"), target).Ok);
        // Deleting one script leaves a damaged 0.5.0 install that only a repair can restore.
        File.Delete(Path.Combine(target, "js", "content.js"));

        // Passing "0.5" checks that it is treated as the same version as 0.5.0; with allowRepair
        // false, that equality is refused.
        Assert.Equal("本机已是相同版本", Assert.Throws<InvalidDataException>(() => _service.Install(Package("0.5"), target, allowRepair: false)).Message);
        var repaired = _service.Install(Package("0.5.0"), target);
        Assert.True(repaired.Ok, repaired.Error);
        Assert.Equal("repair", repaired.Action);
        Assert.True(File.Exists(Path.Combine(target, "js", "content.js")));
    }

    [Fact]
    public void DetectsBrowserProfileAndDefaultInstalls()
    {
        var chromeInstall = Path.Combine(_root, "chrome-ext");
        var edgeInstall = Path.Combine(_root, "edge-ext");
        var other = Path.Combine(_root, "other");
        // Three real installs: two referenced from browser profiles and one at the service's
        // default path.
        foreach (var path in new[] { chromeInstall, edgeInstall, _service.DefaultInstallPath }) Assert.True(_service.Install(Package("1.2.0"), path).Ok);
        Directory.CreateDirectory(other);
        // A foreign extension with no identity file, which both profiles also reference; it must
        // not appear among the detected installs.
        File.WriteAllText(Path.Combine(other, "manifest.json"), """{"manifest_version":3,"name":"别的插件","version":"1.0"}""");

        void Preferences(string browserPath, string profile, string file, string install)
        {
            var directory = Path.Combine(_root, browserPath, "User Data", profile);
            Directory.CreateDirectory(directory);
            // Both files carry a stray top-level relative field naming chrome-ext, yet the
            // expected list still holds each install only once.
            File.WriteAllText(Path.Combine(directory, file), JsonSerializer.Serialize(new { extensions = new { settings = new { abc = new { path = install }, def = new { path = other } } }, relative = "chrome-ext" }));
        }
        Preferences("Google/Chrome", "Default", "Preferences", chromeInstall);
        Preferences("Microsoft/Edge", "Profile 1", "Secure Preferences", edgeInstall);

        // Expected order is Chrome, then Edge, then the default directory; the Edge entry shows
        // that a Secure Preferences file is read as well as Preferences.
        Assert.Equal(new[]
        {
            new DetectedInstall("Chrome", "Default", chromeInstall, "1.2.0"),
            new DetectedInstall("Edge", "Profile 1", edgeInstall, "1.2.0"),
            new DetectedInstall("默认目录", "本机", _service.DefaultInstallPath, "1.2.0")
        }, _service.DetectBrowserInstalls());
    }

    [Fact]
    public void RefusesUnsafeTargets()
    {
        string Refusal(string target) => Assert.Throws<InvalidDataException>(() => _service.Install(Package("1.0.0"), target)).Message;
        var other = Path.Combine(_root, "other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "notes.txt"), "x");
        var newer = Path.Combine(_root, "newer");
        Assert.True(_service.Install(Package("1.0.1"), newer).Ok);
        var link = Path.Combine(_root, "link");
        Directory.CreateSymbolicLink(link, newer);

        // Each refusal is a thrown InvalidDataException: a blank path, a broad user folder, a
        // non-empty unrelated folder, and a downgrade from 1.0.1 to 1.0.0.
        Assert.Equal("请选择安装目录", Refusal(" "));
        Assert.Equal("禁止选择磁盘根目录、系统目录或范围过大的用户目录", Refusal(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        Assert.Equal("所选非空目录不属于多鸿助手，请选择空目录或正确插件目录", Refusal(other));
        Assert.Equal("本机版本 1.0.1 高于更新包 1.0.0，禁止降级", Refusal(newer));
        // The link points at the 1.0.1 install, so getting the link message instead of the
        // downgrade one shows that links are rejected before any version check.
        Assert.StartsWith("禁止使用链接", Refusal(link));
    }

    [Fact]
    public void RollsBackFailedUpdates()
    {
        var target = Path.Combine(_root, "ext");
        Assert.True(_service.Install(Package("1.0.0"), target).Ok);

        var tampered = Files("1.1.0");
        tampered["js/content.js"] = "evil";
        // The zip carries a changed script while the manifest lists the genuine hashes, so
        // verification must fail.
        var mismatch = _service.Install(Package("1.1.0", tampered, Files("1.1.0")), target);
        Assert.Equal((false, "文件校验失败：js/content.js", "1.0.0"), (mismatch.Ok, mismatch.Error, Version(target)));
        // The old install stays at 1.0.0 and no other folder is left under the root.
        Assert.Equal(new[] { target }, Directory.GetDirectories(_root));

        // InstallInternal takes a hook that here throws IOException; its message becomes the
        // result's Error, and the target still reads as 1.0.0.
        var afterSwap = _service.InstallInternal(Package("1.1.0"), target, true, _ => throw new IOException("校验失败"));
        Assert.Equal((false, "校验失败", "1.0.0"), (afterSwap.Ok, afterSwap.Error, Version(target)));
        Assert.Equal(new[] { target }, Directory.GetDirectories(_root));
    }

    [Fact]
    public void RefusesPayloadsThatDoNotMatchTheRelease()
    {
        var target = Path.Combine(_root, "ext");
        // These failures come back in the result's Error instead of as thrown exceptions.
        string? Error(Dictionary<string, string> zipped, Dictionary<string, string> listed) => _service.Install(Package("1.0.0", zipped, listed), target).Error;
        var extra = Files("1.0.0");
        extra["extra.js"] = "x";
        var outside = Files("1.0.0");
        outside["../outside.js"] = "x";

        Assert.Equal("安装内容包含更新包未列出的文件：extra.js", Error(extra, Files("1.0.0")));
        Assert.Equal("安装内容缺少文件：extra.js", Error(Files("1.0.0"), extra));
        // An entry that reaches outside the target must fail even when the manifest lists it.
        Assert.NotNull(Error(outside, outside));
        // No failed install leaves anything under the root, not even the target folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
    }

    [Fact]
    public void ReadsLegacyInstallOnlyBefore041WithoutForeignIdentity()
    {
        string Legacy(string version, bool foreignIdentity = false)
        {
            // Appending the bool gives folders such as 0.4.0False and 0.4.0True, so the
            // foreign-identity variant never reuses the plain one's folder.
            var path = Path.Combine(_root, version + foreignIdentity);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "manifest.json"), $$"""{"manifest_version":3,"name":"鸿图助手","version":"{{version}}"}""");
            // Legacy installs have a different manifest name and no identity file, only these
            // three scripts.
            foreach (var file in new[] { "content.js", "core.js", "service-worker.js" }) File.WriteAllText(Path.Combine(path, file), "");
            if (foreignIdentity) File.WriteAllText(Path.Combine(path, ".cytelix-product.json"), """{"productId":"other-product"}""");
            return path;
        }

        // Only the plain 0.4.0 folder is read: 0.4.1 is too new to count as legacy, passing false
        // refuses legacy installs, and a foreign identity file rules the folder out.
        Assert.Equal("0.4.0", Version(Legacy("0.4.0")));
        Assert.Equal("none", Version(Legacy("0.4.1")));
        Assert.False(_service.TryReadInstalledVersion(Legacy("0.4.0"), out _, false));
        Assert.Equal("none", Version(Legacy("0.4.0", foreignIdentity: true)));
    }
}

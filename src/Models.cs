/*
 * Plain data types shared across the installer: product settings, detection and install results,
 * and the JSON shapes of the release manifest, the extension manifest and the product identity
 * file.
 */
using System.Text.Json.Serialization;

namespace PridaNix;

public sealed class ProductConfig
{
    public string ProductId { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string DefaultInstallRelativePath { get; init; } = "";
}

public sealed record DetectedInstall(string Browser, string Profile, string Path, string Version);

public sealed class InstallResult
{
    public bool Ok { get; init; }
    public string Action { get; init; } = "";
    public string Version { get; init; } = "";
    public string TargetPath { get; init; } = "";
    /// <summary>
    /// Null on a first install; after an update the tests read the earlier version back from this
    /// directory.
    /// </summary>
    public string? BackupPath { get; init; }
    public string Message { get; init; } = "";
    public string? Error { get; init; }
}

public sealed class ReleaseManifest
{
    public string Version { get; init; } = "";

    /// <summary>Each file of the release by its '/'-separated relative path, with its SHA-256 in hex.</summary>
    public Dictionary<string, string> Files { get; init; } = new();
}

public sealed class VerifiedUpdatePackage
{
    public required ReleaseManifest Release { get; init; }

    /// <summary>The bytes of the zip that holds the extension's files.</summary>
    public required byte[] Payload { get; init; }
}

public sealed class PluginManifest
{
    /// <summary>
    /// Named explicitly because the camelCase policy would otherwise look for "manifestVersion"
    /// instead of the snake_case key that extension manifests use.
    /// </summary>
    [JsonPropertyName("manifest_version")]
    public int ManifestVersion { get; init; }
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
}

public sealed class ProductIdentity
{
    public string ProductId { get; init; } = "";
}

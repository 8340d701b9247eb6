/*
 * Shared JSON options: camelCase property names, matched case-insensitively, used when Program
 * reads a release file.
 */
using System.Text.Json;

namespace PridaNix;

public static class ResourceLoader
{
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}

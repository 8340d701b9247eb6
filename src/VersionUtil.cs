namespace PridaNix;

public static class VersionUtil
{
    /// <summary>Parses an extension version; missing parts count as 0, so "0.4" equals "0.4.0".</summary>
    public static Version Parse(string text)
    {
        // Version.Parse needs at least two parts, so "3" becomes "3.0".
        var version = Version.Parse(text.Contains('.') ? text : text + ".0");
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }
}

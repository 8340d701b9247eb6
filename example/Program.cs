/*
 * Command-line front end with two commands. "detect" prints each found install as tab-separated
 * browser, profile, path and version. "install" reads a release manifest and a payload zip from
 * disk, installs them into the given or default directory and prints every result field. The exit
 * code is 0 only when the install reports Ok.
 */
using System.Text.Json;
using PridaNix;

var service = new InstallService(new ProductConfig { ProductId = "duohong-assistant", ProductName = "多鸿助手", DefaultInstallRelativePath = "Cytelix/DuohongAssistant" });

if (args is ["detect"])
{
    var installs = service.DetectBrowserInstalls();
    foreach (var install in installs) Console.WriteLine($"{install.Browser}\t{install.Profile}\t{install.Path}\t{install.Version}");
    if (installs.Count == 0) Console.WriteLine("未找到已安装的多鸿助手");
    return 0;
}

// The list pattern needs at least three arguments and the length check caps them at four, so
// "install r.json p.zip" uses the default path and a fourth argument picks the target.
if (args is not ["install", var releaseFile, var payloadFile, ..] || args.Length > 4)
{
    Console.WriteLine("用法：detect | install <release.json> <payload.zip> [target]");
    return 1;
}

var package = new VerifiedUpdatePackage
{
    Release = JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllBytes(releaseFile), ResourceLoader.JsonOptions)!,
    Payload = File.ReadAllBytes(payloadFile)
};
try
{
    var result = service.Install(package, args.Length == 4 ? args[3] : service.DefaultInstallPath);
    Console.WriteLine($"Ok: {result.Ok}\nAction: {result.Action}\nVersion: {result.Version}\nTargetPath: {result.TargetPath}\nBackupPath: {result.BackupPath}\nMessage: {result.Message}\nError: {result.Error}");
    return result.Ok ? 0 : 1;
}
catch (InvalidDataException ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}

// Stand-in for CmlLib.Core.Installer.Forge (package CmlLib.Core.Installer.Forge): installs a legacy (1.8.9-era)
// Forge installer, whose install_profile.json holds the version JSON and names the jar to extract; no Java runs.
using System.IO.Compression;
using System.Text.Json.Nodes;
using CmlLib.Core.Installer.Forge.Versions;

namespace CmlLib.Core.Installer.Forge;

public sealed class ForgeInstallOptions
{
    /// <summary>
    /// JavaPath is read nowhere in this stub, while the library uses it to run Java for Forge
    /// installers that need it.
    /// </summary>
    public string? JavaPath { get; init; }
    public bool SkipIfAlreadyInstalled { get; init; }
    public IProgress<string>? InstallerOutput { get; init; }
    public CancellationToken CancellationToken { get; init; }
}

public sealed class ForgeInstallerVersionMapper
{
    public ForgeInstaller CreateInstaller(ForgeVersion version) => new(version);
}

public sealed class ForgeInstaller(ForgeVersion version)
{
    public string VersionName { get; } = $"{version.MinecraftVersion}-forge{version.MinecraftVersion}-{version.ForgeVersionName}";

    public async Task Install(MinecraftPath path, GameInstaller gameInstaller, ForgeInstallOptions options)
    {
        var (ct, output, json) = (options.CancellationToken, options.InstallerOutput, path.GetVersionJsonPath(VersionName));
        if (options.SkipIfAlreadyInstalled && File.Exists(json)) return;
        var file = version.Files.FirstOrDefault(f => f.Type == "installer") ?? throw new InvalidDataException("Forge version has no installer.");
        output?.Report("Downloading " + file.DirectUrl);
        using var zip = new ZipArchive(new MemoryStream(await gameInstaller.GetAsync(file.DirectUrl!, file.SHA1, ct)));
        var profile = JsonNode.Parse(zip.GetEntry("install_profile.json")?.Open() ?? throw new InvalidDataException("install_profile.json missing."))!;
        var library = path.Library(MinecraftPath.MavenPath((string)profile["install"]!["path"]!));
        output?.Report("Extracting " + library);
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(library)!);
        zip.GetEntry((string)profile["install"]!["filePath"]!)!.ExtractToFile(library, true);
        // The version JSON comes last: SkipIfAlreadyInstalled trusts it.
        var info = profile["versionInfo"]!;
        info["id"] = VersionName;
        output?.Report("Writing " + json);
        Directory.CreateDirectory(Path.GetDirectoryName(json)!);
        await File.WriteAllTextAsync(json, info.ToJsonString(), ct);
    }
}

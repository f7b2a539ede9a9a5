// Stand-in for CmlLib.Core.Installer.Forge.Versions (package CmlLib.Core.Installer.Forge): a Forge build and its files.
namespace CmlLib.Core.Installer.Forge.Versions;

public sealed class ForgeVersion(string minecraftVersion, string forgeVersionName)
{
    public string MinecraftVersion { get; } = minecraftVersion;
    public string ForgeVersionName { get; } = forgeVersionName;
    public IEnumerable<ForgeVersionFile> Files { get; init; } = [];
}

public sealed class ForgeVersionFile
{
    public string? Type { get; init; }
    public string? SHA1 { get; init; }
    public string? DirectUrl { get; init; }
}

// Stand-in for CmlLib.Core.ProcessBuilder (package CmlLib.Core): what MinecraftLauncher.BuildProcessAsync reads.
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder;

public sealed class MLaunchOption
{
    public MSession? Session { get; set; }
    /// <summary>
    /// Only the maximum is kept in this stub; the library's class also has a MinimumRamMb setting.
    /// </summary>
    public int MaximumRamMb { get; set; }
    public string? JavaPath { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public string? GameLauncherName { get; set; }
    public string? GameLauncherVersion { get; set; }
}

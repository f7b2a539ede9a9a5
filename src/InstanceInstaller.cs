/*
 * Installs a Minecraft profile into its own directory and builds the game process from it.
 * InstallAsync validates the profile, installs the base version, chooses a Java major version and
 * path, and checks that Java. For the modded profile it also installs Forge with that Java, checks
 * the resulting version id and deploys the client JAR. It then writes an installation record and
 * returns an InstalledProfile. BuildAsync takes that result and a signed-in session, checks Java
 * again and has the library build the launch process.
 */
using CmlLib.Core;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Installer.Forge.Versions;
using CmlLib.Core.ProcessBuilder;
using System.Diagnostics;
using System.Text.Json;

namespace AlienLauncher.Core;

/// <summary>
/// Percent is null when no share of the total can be computed.
/// </summary>
public sealed record LauncherProgress(string Message, int? Percent = null);
public sealed record InstalledProfile(MinecraftLauncher Runtime, string VersionId, string JavaPath, string Directory, int JavaMajor);

/// <summary>
/// root is made absolute once, and each profile's directory is resolved beneath it.
/// </summary>
public sealed class InstanceInstaller(string root, ClientPayload payload)
{
    public string Root { get; } = Path.GetFullPath(root);
    public async Task<InstalledProfile> InstallAsync(LauncherProfile profile, string java8Override, IProgress<LauncherProgress>? progress = null, bool repair = false, CancellationToken ct = default)
    {
        profile.Validate();
        if (profile.Alien) await payload.VerifyAsync(ct);
        var directory = profile.DirectoryAt(Root); Directory.CreateDirectory(directory);
        var runtime = new MinecraftLauncher(new MinecraftPath(directory));
        // Shared with the progress handler, which may run on other threads, so it is only read and
        // written through Interlocked.
        long lastReport = 0;
        runtime.FileProgressChanged += (_, e) =>
        {
            var now = Environment.TickCount64;
            // Throttles reports to one per 120 ms, but the final one, where progressed equals
            // total, always passes. For example, 50/200 arriving 60 ms after the last report is
            // dropped.
            if (now - Interlocked.Read(ref lastReport) < 120 && e.ProgressedTasks < e.TotalTasks) return;
            Interlocked.Exchange(ref lastReport, now);
            // Uses a 64-bit multiply before dividing, so 37 of 80 gives 3700/80 = 46. The clamp
            // keeps the value within 0–100.
            progress?.Report(new($"Arquivos: {e.ProgressedTasks}/{e.TotalTasks} — {e.Name}", e.TotalTasks <= 0 ? null : Math.Clamp((int)(e.ProgressedTasks * 100L / e.TotalTasks), 0, 100)));
        };
        progress?.Report(new($"Verificando Minecraft {profile.Version} e o Java gerenciado...")); await runtime.InstallAsync(profile.Version, ct);
        var version = await runtime.GetVersionAsync(profile.Version, ct);
        // The modded profile always uses Java 8. Otherwise the version's declared major is used,
        // falling back to 8 when it is missing or not a number.
        var major = profile.Alien ? 8 : int.TryParse(version.JavaVersion?.MajorVersion, out var officialMajor) ? officialMajor : 8;
        // The override applies only when the required major is 8. Otherwise the managed Java path
        // is used, and a null path throws.
        var java = major == 8 && !string.IsNullOrWhiteSpace(java8Override) ? Path.GetFullPath(java8Override) : runtime.GetJavaPath(version) ?? throw new FileNotFoundException("O Java gerenciado não foi instalado; use Instalar / Reparar.");
        await RuntimePolicy.CheckAsync(java, major, ct);
        var id = profile.Version;
        if (profile.Alien)
        {
            progress?.Report(new("Instalando/verificando Forge 11.15.1.2318 com Java 8..."));
            // The Forge version is given a single installer file with its SHA-1 and a direct
            // download address.
            var forge = new ForgeVersion(profile.Version, LauncherProfile.ForgeBuild) { Files = [new ForgeVersionFile { Type = "installer", SHA1 = "ec0293ff0776b8831f2ed90511bab76e635dda0c", DirectUrl = "https://maven.minecraftforge.net/net/minecraftforge/forge/1.8.9-11.15.1.2318-1.8.9/forge-1.8.9-11.15.1.2318-1.8.9-installer.jar" }] };
            var installer = new ForgeInstallerVersionMapper().CreateInstaller(forge); id = installer.VersionName;
            // Runs the Forge installer only when repairing or when the version JSON is missing.
            // The version list is then reloaded so the new id can be resolved.
            if (repair || !File.Exists(runtime.MinecraftPath.GetVersionJsonPath(id))) { await installer.Install(runtime.MinecraftPath, runtime.GameInstaller, new ForgeInstallOptions { JavaPath = java, SkipIfAlreadyInstalled = !repair, InstallerOutput = new Progress<string>(_ => progress?.Report(new("Instalando Forge com Java 8..."))), CancellationToken = ct }); await runtime.GetAllVersionsAsync(ct); }
            // The id must start with the Minecraft version and mention both the Forge build and
            // "forge" before it is installed and launched.
            if (!id.StartsWith(LauncherProfile.MinecraftVersion, StringComparison.Ordinal) || !id.Contains(LauncherProfile.ForgeBuild, StringComparison.Ordinal) || !id.Contains("forge", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("O instalador retornou um perfil Forge inesperado.");
            await runtime.InstallAsync(id, ct);
            await payload.DeployAsync(directory, ct);
        }
        ct.ThrowIfCancellationRequested();
        // Mod and hash fields are null for a profile without the mod. A cancellation just before
        // this line leaves no record file.
        await File.WriteAllTextAsync(Path.Combine(directory, "alien-installation.json"), JsonSerializer.Serialize(new { Minecraft = profile.Version, profile.Alien, VersionId = id, Mod = profile.Alien ? LauncherProfile.ClientVersion : null, ModSha256 = profile.Alien ? LauncherProfile.ClientSha256 : null, JavaMajor = major, InstalledAt = DateTimeOffset.UtcNow }), ct);
        progress?.Report(new LauncherProgress($"Instalação verificada. Java {major}.", 100));
        return new InstalledProfile(runtime, id, java, directory, major);
    }

    public static async Task<Process> BuildAsync(InstalledProfile installed, CmlLib.Core.Auth.MSession session, int ram, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Java is checked again because the file may have changed since installation.
        if (string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.Username)) throw new InvalidOperationException("É necessário autenticar sua conta Minecraft Java.");
        await RuntimePolicy.CheckAsync(installed.JavaPath, installed.JavaMajor, ct);
        // RAM is clamped to 1024–16384 MB, so a request for 512 becomes 1024.
        return await installed.Runtime.BuildProcessAsync(installed.VersionId, new MLaunchOption { Session = session, MaximumRamMb = Math.Clamp(ram, 1024, 16384), JavaPath = installed.JavaPath, ScreenWidth = 1280, ScreenHeight = 720, GameLauncherName = "AlienLauncher", GameLauncherVersion = LauncherProfile.LauncherVersion }, ct);
    }
}

/*
 * Runs InstanceInstaller end to end on the stubs CmlLib with downloads read from stubs/mirror: a
 * vanilla 1.20.1 install with its files, Java, progress and record, the Java 8 gate for 1.8.9, the
 * Alien client check that must come before any download, and building and running the installed
 * game with a session.
 */
using CmlLib.Core.Auth;
using static AlienLauncher.Core.Tests.Helpers;

namespace AlienLauncher.Core.Tests;

public sealed class InstallerTests
{
    /// <summary>
    /// xUnit builds the class once per test, so every test sets this process-wide variable before
    /// installing and the stub's GetAsync reads files under the mirror instead of using HTTPS.
    /// </summary>
    public InstallerTests() => Environment.SetEnvironmentVariable("CMLLIB_MIRROR", Mirror());

    /// <summary>
    /// The payload folder is a fresh empty temp folder and the profile is always vanilla, which is
    /// enough here because only the Alien test needs a client jar.
    /// </summary>
    private static Task<InstalledProfile> InstallAsync(string root, string version, IProgress<LauncherProgress>? progress = null, string java8 = "") =>
        new InstanceInstaller(root, new ClientPayload(Temp())).InstallAsync(new(version, false), java8, progress);

    [Fact]
    public async Task VanillaInstallLeavesTheGameItsJavaAndTheRecord()
    {
        var (root, reports) = (Temp(), new List<LauncherProgress>());
        var installed = await InstallAsync(root, "1.20.1", new Sink<LauncherProgress>(reports.Add));
        var dir = Path.Combine(root, "instances", "vanilla-1.20.1");
        Assert.True(File.Exists(Path.Combine(dir, "versions", "1.20.1", "1.20.1.jar")));
        // The instance folder is the game's base path, so the downloaded runtime lands inside it,
        // and the record keeps major 17 from the version data.
        Assert.Equal((Path.Combine(dir, "runtime", "java-runtime-gamma", "bin", "java"), 17), (installed.JavaPath, installed.JavaMajor));
        Assert.Contains("\"JavaMajor\":17", File.ReadAllText(Path.Combine(dir, "alien-installation.json")));
        // The mirror's 1.20.1 data gives four files, and the message counting them is the one at
        // 100 percent; the last report must be 100 as well.
        Assert.Contains(reports, r => r.Message.StartsWith("Arquivos: 4/4") && r.Percent == 100);
        Assert.Equal(100, reports[^1].Percent);
    }

    [Fact]
    public async Task Vanilla189StopsAtTheJava8Check()
    {
        var root = Temp();
        // An empty Java 8 path fails with FileNotFoundException; the PATH java, expected to be 17
        // elsewhere, fails the Java 8 check.
        await Assert.ThrowsAsync<FileNotFoundException>(() => InstallAsync(root, "1.8.9"));
        Assert.Contains("requer Java 8", (await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(root, "1.8.9", null, Java()))).Message);
    }

    [Fact]
    public async Task AlienInstallStopsAtTheClientCheckBeforeAnyDownload()
    {
        var root = Temp();
        // The payload folder holds no jar, and no instances folder may exist afterwards, so the
        // client check runs before any instance work.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new InstanceInstaller(root, new ClientPayload(Temp())).InstallAsync(new("1.8.9", true), Java()));
        Assert.False(Directory.Exists(Path.Combine(root, "instances")));
    }

    [Fact]
    public async Task BuildRunsTheStandInGameWithTheSessionAndRefusesNoToken()
    {
        var installed = await InstallAsync(Temp(), "1.20.1");
        // A session without an access token is refused before any process is built.
        await Assert.ThrowsAsync<InvalidOperationException>(() => InstanceInstaller.BuildAsync(installed, new MSession { Username = "Steve" }, 4096));
        using var game = await InstanceInstaller.BuildAsync(installed, new MSession { Username = "Steve", AccessToken = "t0k3n", UUID = "u1" }, 512);
        // 512 MB is asked for but -Xmx1024m is expected, so BuildAsync raises memory to at least
        // 1024.
        Assert.Contains("-Xmx1024m", game.StartInfo.ArgumentList);
        game.StartInfo.RedirectStandardOutput = true;
        game.Start();
        var output = await game.StandardOutput.ReadToEndAsync();
        await game.WaitForExitAsync();
        Assert.Equal(0, game.ExitCode);
        // The game run here prints its arguments; the stub's BuildProcessAsync appends width and
        // height last only when both are above zero, so the expected ending shows BuildAsync sets
        // 1280 by 720.
        Assert.Contains("--username Steve", output);
        Assert.EndsWith("--width 1280 --height 720", output.Trim());
    }
}

/*
 * Checks the core rules that need no install: which profiles map to which instance folders and
 * labels, how preferences save, normalize and recover from a bad file, how the Java check reads
 * version output and exit codes, and what diagnostic cleaning hides and how long its result may
 * be. Tests that touch the disk each use a fresh temp folder from Helpers, and the runtime test
 * runs whatever java is first on PATH.
 */
using static AlienLauncher.Core.Tests.Helpers;

namespace AlienLauncher.Core.Tests;

public sealed class CoreTests
{
    [Fact]
    public void ProfileAllowsOfficialVersionsAndAlienOnlyWith189()
    {
        // DirectoryAt resolves against the full path of its root, so the expected value is built
        // from Path.GetFullPath("r"); an Alien 1.8.9 profile goes to instances/unified-1.8.9 and a
        // vanilla one to vanilla-<version>.
        Assert.Equal(Path.Combine(Path.GetFullPath("r"), "instances", "unified-1.8.9"), new LauncherProfile("1.8.9", true).DirectoryAt("r"));
        Assert.Equal(Path.Combine(Path.GetFullPath("r"), "instances", "vanilla-1.20"), new LauncherProfile("1.20", false).DirectoryAt("r"));
        Assert.Equal("Alien 0.11.0-alpha.1 / Forge 1.8.9", new LauncherProfile("1.8.9", true).Label);
        Assert.Equal("Minecraft 1.20.1 / Vanilla", new LauncherProfile("1.20.1", false).Label);
        // All five are built in the array without throwing, so the rejection is expected from
        // DirectoryAt: Alien on a version other than 1.8.9, a path escape, a trailing newline, a
        // four-part version and a null version.
        foreach (var bad in new LauncherProfile[] { new("1.20.1", true), new("../1.8", false), new("1.8.9\n", false), new("1.8.9.1", false), new(null!, false) })
            Assert.Throws<InvalidDataException>(() => bad.DirectoryAt("r"));
    }

    [Fact]
    public void PreferencesRoundTripNormalizeAndKeepABadFileAside()
    {
        var root = Temp();
        new LauncherPreferences { MemoryMb = 6144, Version = "1.20.1", Alien = false, Java8Path = "/opt/java8/bin/java" }.Save(root);
        var loaded = LauncherPreferences.Load(root);
        Assert.Equal((6144, "1.20.1", false, "/opt/java8/bin/java", ""), (loaded.MemoryMb, loaded.Version, loaded.Alien, loaded.Java8Path, loaded.RecoveryMessage));
        // Normalize is expected to raise 100 MB to 1024 and, with Alien kept true, move the
        // version from 1.20.1 to 1.8.9.
        var odd = new LauncherPreferences { MemoryMb = 100, Version = "1.20.1", Alien = true };
        odd.Normalize();
        Assert.Equal((1024, "1.8.9", true), (odd.MemoryMb, odd.Version, odd.Alien));
        // One file is not JSON and the other is valid JSON whose 17000-character Java8Path is too
        // long; each must load as the defaults 4096, 1.8.9 and Alien, with a message naming the
        // settings.invalid- copy.
        foreach (var bad in new[] { "{not json", "{\"Java8Path\":\"" + new string('x', 17000) + "\"}" })
        {
            File.WriteAllText(Path.Combine(root, "settings.json"), bad);
            var recovered = LauncherPreferences.Load(root);
            Assert.Equal((4096, "1.8.9", true), (recovered.MemoryMb, recovered.Version, recovered.Alien));
            Assert.Contains("settings.invalid-", recovered.RecoveryMessage);
        }
        // Each bad file is moved aside under its own name, so two copies remain, and the glob also
        // shows no settings.json or any file whose name starts with it is left behind.
        Assert.Equal(2, Directory.GetFiles(root, "settings.invalid-*.json").Length);
        Assert.Empty(Directory.GetFiles(root, "settings.json*"));
    }

    [Fact]
    public async Task RuntimeCheckReadsTheMachinesJavaAndRefusesAnother()
    {
        // Java() is the first java on PATH, so this expects that machine's Java to be 17;
        // CheckAsync returns the major it read.
        Assert.Equal(17, await RuntimePolicy.CheckAsync(Java(), 17));
        Assert.Contains("requer Java 8", (await Assert.ThrowsAsync<InvalidDataException>(() => RuntimePolicy.CheckAsync(Java(), 8))).Message);
        // A path inside an empty temp folder must fail with FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => RuntimePolicy.CheckAsync(Path.Combine(Temp(), "java"), 17));
        // A nonzero exit code is refused even when the output names the wanted version.
        Assert.Contains("código 1", Assert.Throws<InvalidDataException>(() => RuntimePolicy.ValidateVersionResult(1, "openjdk version \"17.0.2\"", 17)).Message);
        // The old 1.x scheme gives the second number, "1.8.0_392" giving 8, while "17.0.2" gives
        // its first number, 17.
        Assert.Equal(8, RuntimePolicy.ParseMajor("java version \"1.8.0_392\""));
        Assert.Equal(17, RuntimePolicy.ParseMajor("openjdk version \"17.0.2\" 2022-01-18"));
        Assert.Throws<InvalidDataException>(() => RuntimePolicy.ParseMajor("java: command not found"));
    }

    [Fact]
    public void CleanHidesTokensAndLinksAndBoundsLength()
    {
        // The passed token, a Bearer value, a refresh_token value, a URL and a three-part dotted
        // string are each replaced; the rest of the text stays as it was.
        Assert.Equal("sessao [token omitido] Bearer [token omitido] refresh_token=[token omitido] veja [link omitido] jwt [token omitido]",
            PrivateDiagnostics.Clean("sessao abc123 Bearer xyz.987 refresh_token=r3fr3sh veja https://example.com/a?b=c jwt eyJhbGciOi.eyJzdWIi.c2lnbmF0dXJl", "abc123"));
        // The one-argument call still caps output: 5000 characters come back as 2048.
        Assert.Equal(2048, PrivateDiagnostics.Clean(new string('a', 5000)).Length);
    }
}

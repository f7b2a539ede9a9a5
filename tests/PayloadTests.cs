/*
 * Checks that ClientPayload refuses jars it cannot validate: a missing, empty or unknown-hash jar
 * fails VerifyAsync, and a refused DeployAsync leaves the instance's mods folder as it was and
 * makes no backup folder.
 */
using static AlienLauncher.Core.Tests.Helpers;

namespace AlienLauncher.Core.Tests;

public sealed class PayloadTests
{
    [Fact]
    public async Task VerifyRefusesAMissingEmptyOrUnvalidatedJar()
    {
        var dir = Temp();
        var jar = Path.Combine(dir, LauncherProfile.JarName);
        // Missing jar gives FileNotFoundException, an empty one a size message, and a well-formed
        // fake an integrity message, since only its SHA-256 differs.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new ClientPayload(dir).VerifyAsync());
        File.WriteAllBytes(jar, []);
        Assert.Contains("Tamanho", (await Assert.ThrowsAsync<InvalidDataException>(() => new ClientPayload(dir).VerifyAsync())).Message);
        // The empty file is deleted first because ZipFile.Open in Create mode fails on a file that
        // already exists.
        File.Delete(jar);
        FakeJar(jar);
        Assert.Contains("Integridade", (await Assert.ThrowsAsync<InvalidDataException>(() => new ClientPayload(dir).VerifyAsync())).Message);
    }

    [Fact]
    public async Task DeployOfAnUnvalidatedPackageLeavesModsAsTheyWere()
    {
        var payload = Temp();
        FakeJar(Path.Combine(payload, LauncherProfile.JarName));
        var instance = Temp();
        var old = Path.Combine(instance, "mods", "1.8.9", "AlienClient-old.jar");
        FakeJar(old);
        await Assert.ThrowsAsync<InvalidDataException>(() => new ClientPayload(payload).DeployAsync(instance));
        // Only the old jar may remain under mods and no alien-backups folder may exist, so nothing
        // is moved or copied before validation passes.
        Assert.Equal([old], Directory.GetFiles(Path.Combine(instance, "mods"), "*", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(Path.Combine(instance, "alien-backups")));
    }
}

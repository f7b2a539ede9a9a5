/*
 * Checks a bundled client mod JAR against a fixed SHA-256 hash, a size limit, a required class and
 * its metadata, and installs it into an instance's mods folder. VerifyAsync checks the copy in
 * DirectoryPath and its checksum manifest. DeployAsync calls it first, copies the JAR to a staging
 * file and verifies the copy. It then moves any earlier copies of the mod into a backup folder and
 * renames the staging file into place. If a step fails after backups began, the moved files are
 * put back before the exception is rethrown, and the staging file is deleted in every case.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlienLauncher.Core;

public sealed class ClientPayload
{
    public ClientPayload(string directory) => DirectoryPath = Path.GetFullPath(directory);
    public string DirectoryPath { get; }
    public async Task VerifyAsync(CancellationToken ct = default)
    {
        var file = Path.Combine(DirectoryPath, LauncherProfile.JarName);
        if (!File.Exists(file)) throw new FileNotFoundException("Pacote Alien ausente. Extraia o ZIP completo do launcher.");
        await VerifyFileAsync(file, ct);
        var sums = Path.Combine(DirectoryPath, "SHA256SUMS.txt");
        // After trimming, the manifest must be exactly one line: the lowercase hash, two spaces,
        // then the JAR file name. Any extra line or differing spacing fails.
        if (!File.Exists(sums) || (await File.ReadAllTextAsync(sums, ct)).Trim() != $"{LauncherProfile.ClientSha256}  {Path.GetFileName(file)}")
            throw new InvalidDataException("O manifesto de integridade não corresponde ao client validado.");
    }

    public static async Task VerifyFileAsync(string file, CancellationToken ct = default)
    {
        // Rejects empty files and anything over 32 MiB (33,554,432 bytes) before the hash is
        // computed.
        if (new FileInfo(file).Length is <= 0 or > 32L * 1024 * 1024) throw new InvalidDataException("Tamanho inválido do pacote Alien.");
        await using var stream = File.OpenRead(file);
        if (Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant() != LauncherProfile.ClientSha256) throw new InvalidDataException("Integridade do Alien não confere com a compilação validada.");
        // Hashing reads the stream to its end, so it is rewound before the archive reads it.
        // leaveOpen true leaves closing the stream to the await using.
        stream.Position = 0;
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, true);
        if (zip.GetEntry("dev/alien/client/AlienClient.class") is null) throw new InvalidDataException("Mod Alien ausente do JAR.");
        using var marker = JsonDocument.Parse(ReadEntry(zip, "META-INF/alienclient/edition.json"));
        if (marker.RootElement.GetProperty("id").GetString() != "unified") throw new InvalidDataException("O pacote não é Unified.");
        using var metadata = JsonDocument.Parse(ReadEntry(zip, "mcmod.info"));
        // mcmod.info must be a JSON array with an entry whose modid and version both match. Any
        // entry path containing a smoke folder segment, in any letter case, also rejects the JAR.
        if (!metadata.RootElement.EnumerateArray().Any(m => m.GetProperty("modid").GetString() == "alienclient" && m.GetProperty("version").GetString() == LauncherProfile.ClientVersion) || zip.Entries.Any(e => e.FullName.Contains("/smoke/", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Versão ou conteúdo incorreto do pacote Alien.");
    }

    private static string ReadEntry(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException($"Metadado ausente: {name}");
        // Limits the declared uncompressed size to 64 KiB before the whole entry is read into a
        // string.
        if (entry.Length > 65536) throw new InvalidDataException("Metadado inválido no JAR.");
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }

    public async Task<string[]> DeployAsync(string instance, CancellationToken ct = default)
    {
        await VerifyAsync(ct);
        var mods = Path.Combine(instance, "mods");
        Directory.CreateDirectory(mods);
        var destination = Path.Combine(mods, LauncherProfile.JarName);
        // Candidates are JARs directly in mods plus those in a subfolder named after the Minecraft
        // version. Other subfolders are not scanned.
        var candidates = Directory.EnumerateFiles(mods, "*.jar").Concat(Directory.Exists(Path.Combine(mods, LauncherProfile.MinecraftVersion)) ? Directory.EnumerateFiles(Path.Combine(mods, LauncherProfile.MinecraftVersion), "*.jar") : []).ToArray();
        // Returns without backups when the deployed JAR already verifies and no other copy of the
        // mod is present. A failed check is swallowed and falls through to a fresh deployment.
        if (File.Exists(destination) && !candidates.Any(p => p != destination && IsAlien(p))) { try { await VerifyFileAsync(destination, ct); return []; } catch (InvalidDataException) { } }
        // The random suffix keeps concurrent deployments from writing to the same staging file.
        var staging = $"{destination}.{Guid.NewGuid():N}.tmp";
        var moved = new List<(string Original, string Backup)>();
        try
        {
            await using (var input = File.OpenRead(Path.Combine(DirectoryPath, LauncherProfile.JarName))) await using (var output = File.Create(staging)) await input.CopyToAsync(output, ct);
            await VerifyFileAsync(staging, ct);
            ct.ThrowIfCancellationRequested();
            foreach (var old in candidates.Where(p => p == destination || IsAlien(p)))
            {
                // Each backup gets its own folder named from a UTC timestamp and a GUID, keeping
                // the path relative to mods. For example, mods/<version>/x.jar goes to
                // alien-backups/<stamp>-<guid>/<version>/x.jar.
                var backup = Path.Combine(instance, "alien-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"), Path.GetRelativePath(mods, old));
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Move(old, backup);
                moved.Add((old, backup));
            }
            ct.ThrowIfCancellationRequested();
            // This move does not overwrite. It succeeds because an existing destination matched
            // the filter above and was already moved to a backup.
            File.Move(staging, destination);
            return [.. moved.Select(m => m.Backup)];
        }
        catch
        {
            // Undoes the moves newest first, skipping any original path that exists again.
            foreach (var m in moved.AsEnumerable().Reverse()) if (!File.Exists(m.Original)) File.Move(m.Backup, m.Original);
            throw;
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }
    /// <summary>
    /// Counts a JAR as a copy of the mod when it has the edition marker or an mcmod.info array
    /// listing the alienclient modid. Unreadable or malformed archives count as not the mod, so
    /// they don't abort a deployment.
    /// </summary>
    private static bool IsAlien(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            if (zip.GetEntry("META-INF/alienclient/edition.json") != null) return true;
            if (zip.GetEntry("mcmod.info") == null) return false;
            using var metadata = JsonDocument.Parse(ReadEntry(zip, "mcmod.info"));
            return metadata.RootElement.ValueKind == JsonValueKind.Array && metadata.RootElement.EnumerateArray().Any(m => m.TryGetProperty("modid", out var id) && id.GetString() == "alienclient");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or InvalidOperationException)
        { return false; }
    }
}

// Stand-in for CmlLib.Core (package CmlLib.Core, which no registry here serves): only the members that src/ calls,
// installing and launching from version data in Mojang's format. CMLLIB_MIRROR may point downloads at a folder.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core;

public sealed record JavaVersion(string Component, string MajorVersion);
public sealed record MinecraftVersion(string Id, JavaVersion? JavaVersion);
public sealed record FileProgressChangedEventArgs(string Name, int ProgressedTasks, int TotalTasks);

public sealed class MinecraftPath(string basePath)
{
    public string BasePath { get; } = Path.GetFullPath(basePath);
    public string GetVersionJsonPath(string id) => Path.Combine(BasePath, "versions", id, id + ".json");
    internal string Library(string path) => Path.Combine(BasePath, "libraries", path);

    /// <summary>group:artifact:version[:classifier][@ext] to group/path/artifact/version/artifact-version[-classifier].ext</summary>
    internal static string MavenPath(string name)
    {
        var at = name.Split('@');
        var s = at[0].Split(':');
        return $"{s[0].Replace('.', '/')}/{s[1]}/{s[2]}/{s[1]}-{s[2]}{(s.Length > 3 ? "-" + s[3] : "")}.{(at.Length > 1 ? at[1] : "jar")}";
    }
}

/// <summary>Fetches over HTTPS, or from the folder that CMLLIB_MIRROR names, laid out as host/path.</summary>
public sealed class GameInstaller
{
    private static readonly HttpClient Http = new();

    public async Task<byte[]> GetAsync(string url, string? sha1, CancellationToken ct)
    {
        var uri = new UriBuilder(url) { Scheme = "https", Port = -1 }.Uri;
        var mirror = Environment.GetEnvironmentVariable("CMLLIB_MIRROR");
        var data = string.IsNullOrEmpty(mirror) ? await Http.GetByteArrayAsync(uri, ct) : await File.ReadAllBytesAsync(Path.Combine(mirror, uri.Host, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'))), ct);
        if (sha1 is not null && !HasSha1(data, sha1)) throw new InvalidDataException("SHA-1 mismatch: " + url);
        return data;
    }

    /// <summary>A file already present with the right hash (or with none to check) is kept.</summary>
    public async Task DownloadAsync(string url, string path, string? sha1, CancellationToken ct)
    {
        if (File.Exists(path) && (sha1 is null || HasSha1(await File.ReadAllBytesAsync(path, ct), sha1))) return;
        var data = await GetAsync(url, sha1, ct);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, data, ct);
    }

    private static bool HasSha1(byte[] data, string sha1) => Convert.ToHexString(SHA1.HashData(data)).Equals(sha1, StringComparison.OrdinalIgnoreCase);
}

public sealed class MinecraftLauncher(MinecraftPath path)
{
    private const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    private const string RuntimesUrl = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
    private static readonly string Os = OperatingSystem.IsWindows() ? "windows-x64" : OperatingSystem.IsMacOS() ? "mac-os" : "linux";
    public MinecraftPath MinecraftPath { get; } = path;
    public GameInstaller GameInstaller { get; } = new();
    public event EventHandler<FileProgressChangedEventArgs>? FileProgressChanged;

    /// <summary>The version JSON (and its parents), then the client jar, libraries, assets and the Java runtime.</summary>
    public async Task InstallAsync(string id, CancellationToken ct = default)
    {
        var v = await LoadAsync(id, ct);
        var files = Libraries(v).Select(l => (l.Url, l.Path, l.Sha1, Executable: false)).ToList();
        if (v["downloads"]?["client"] is { } client) files.Add(((string)client["url"]!, ClientJar(v), (string?)client["sha1"], false));
        if (v["assetIndex"] is { } index)
        {
            var indexPath = Path.Combine(MinecraftPath.BasePath, "assets", "indexes", index["id"] + ".json");
            await GameInstaller.DownloadAsync((string)index["url"]!, indexPath, (string?)index["sha1"], ct);
            foreach (var (_, o) in JsonNode.Parse(await File.ReadAllBytesAsync(indexPath, ct))!["objects"]!.AsObject())
            {
                var hash = (string)o!["hash"]!;
                files.Add(($"https://resources.download.minecraft.net/{hash[..2]}/{hash}", Path.Combine(MinecraftPath.BasePath, "assets", "objects", hash[..2], hash), hash, false));
            }
        }
        // A component that the runtime list lacks for this system is left out; GetJavaPath then gives null.
        if ((string?)v["javaVersion"]?["component"] is { } component && JsonNode.Parse(await GameInstaller.GetAsync(RuntimesUrl, null, ct))![Os]?[component] is JsonArray { Count: > 0 } runtimes)
        {
            var manifest = runtimes[0]!["manifest"]!;
            foreach (var (name, f) in JsonNode.Parse(await GameInstaller.GetAsync((string)manifest["url"]!, (string?)manifest["sha1"], ct))!["files"]!.AsObject())
                if (f?["downloads"]?["raw"] is { } raw) files.Add(((string)raw["url"]!, Path.Combine(RuntimeFolder(component), name), (string?)raw["sha1"], (bool?)f["executable"] == true));
        }
        for (var i = 0; i < files.Count; i++)
        {
            var (url, file, sha1, executable) = files[i];
            await GameInstaller.DownloadAsync(url, file, sha1, ct);
            if (executable && !OperatingSystem.IsWindows()) File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            FileProgressChanged?.Invoke(this, new(Path.GetFileName(file), i + 1, files.Count));
        }
    }

    public async Task<MinecraftVersion> GetVersionAsync(string id, CancellationToken ct = default)
    {
        var java = (await LoadAsync(id, ct))["javaVersion"];
        return new(id, java is null ? null : new((string)java["component"]!, java["majorVersion"]!.ToString()));
    }

    public string? GetJavaPath(MinecraftVersion version)
    {
        if (version.JavaVersion is null) return null;
        var java = Path.Combine(RuntimeFolder(version.JavaVersion.Component), "bin", OperatingSystem.IsWindows() ? "java.exe" : "java");
        return File.Exists(java) ? java : null;
    }

    public async Task<string[]> GetAllVersionsAsync(CancellationToken ct = default)
    {
        var folder = Path.Combine(MinecraftPath.BasePath, "versions");
        var local = Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(d => Path.GetFileName(d)) : [];
        return [.. local.Concat((await ManifestAsync(ct)).Select(e => (string)e!["id"]!)).Distinct()];
    }

    /// <summary>A Process, not started, that runs option.JavaPath on the version's classpath and main class.</summary>
    public async Task<Process> BuildProcessAsync(string id, MLaunchOption option, CancellationToken ct = default)
    {
        var v = await LoadAsync(id, ct);
        var values = new Dictionary<string, string?>
        {
            ["auth_player_name"] = option.Session?.Username, ["auth_access_token"] = option.Session?.AccessToken, ["auth_uuid"] = option.Session?.UUID,
            ["user_type"] = "msa", ["user_properties"] = "{}", ["version_name"] = id, ["version_type"] = (string?)v["type"],
            ["game_directory"] = MinecraftPath.BasePath, ["assets_root"] = Path.Combine(MinecraftPath.BasePath, "assets"), ["assets_index_name"] = (string?)v["assetIndex"]?["id"],
        };
        // Only plain strings from arguments.game are used here; rule-bearing entries and all of
        // arguments.jvm are skipped, whereas CmlLib evaluates those rules and also passes the JVM
        // arguments.
        IEnumerable<string> game = v["minecraftArguments"] is { } legacy ? ((string)legacy!).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            : v["arguments"]?["game"]?.AsArray().OfType<JsonValue>().Select(a => (string)a!) ?? [];
        var start = new ProcessStartInfo(option.JavaPath!) { WorkingDirectory = MinecraftPath.BasePath, UseShellExecute = false };
        string[] arguments = [$"-Xmx{option.MaximumRamMb}m", $"-Dminecraft.launcher.brand={option.GameLauncherName}", $"-Dminecraft.launcher.version={option.GameLauncherVersion}",
            "-cp", string.Join(Path.PathSeparator, Libraries(v).Select(l => l.Path).Append(ClientJar(v))), (string)v["mainClass"]!,
            .. game.Select(a => Regex.Replace(a, @"\$\{(\w+)\}", m => values.GetValueOrDefault(m.Groups[1].Value) ?? m.Value)),
            .. option.ScreenWidth > 0 && option.ScreenHeight > 0 ? ["--width", option.ScreenWidth.ToString(), "--height", option.ScreenHeight.ToString()] : Array.Empty<string>()];
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return new Process { StartInfo = start };
    }

    private string RuntimeFolder(string component) => Path.Combine(MinecraftPath.BasePath, "runtime", component);
    private string ClientJar(JsonObject v) => Path.Combine(MinecraftPath.BasePath, "versions", (string)v["jar"]!, v["jar"] + ".jar");
    private async Task<JsonArray> ManifestAsync(CancellationToken ct) => JsonNode.Parse(await GameInstaller.GetAsync(ManifestUrl, null, ct))!["versions"]!.AsArray();

    /// <summary>Mojang's libraries by downloads.artifact; Forge's by maven name, from their url or Mojang's host; clientreq false leaves one out.</summary>
    private IEnumerable<(string Url, string Path, string? Sha1)> Libraries(JsonObject v)
    {
        // This stub reads no library rules or natives entries, so every listed library is
        // downloaded and put on the classpath; CmlLib itself drops libraries whose OS rules
        // exclude the current system and handles native libraries.
        foreach (var library in v["libraries"]?.AsArray() ?? [])
        {
            if ((bool?)library!["clientreq"] == false) continue;
            if (library["downloads"] is { } downloads)
            {
                if (downloads["artifact"] is { } a) yield return ((string)a["url"]!, MinecraftPath.Library((string)a["path"]!), (string?)a["sha1"]);
                continue;
            }
            var path = MinecraftPath.MavenPath((string)library["name"]!);
            yield return (((string?)library["url"] ?? "https://libraries.minecraft.net/").TrimEnd('/') + "/" + path, MinecraftPath.Library(path), (string?)library["checksums"]?[0]);
        }
    }

    /// <summary>The version JSON from versions/id/, else from the manifest. A version with inheritsFrom takes its parent's
    /// client jar, assets and Java, the parent's libraries and then its own, and its own mainClass and arguments.</summary>
    private async Task<JsonObject> LoadAsync(string id, CancellationToken ct)
    {
        var path = MinecraftPath.GetVersionJsonPath(id);
        if (!File.Exists(path))
        {
            var entry = (await ManifestAsync(ct)).FirstOrDefault(e => (string?)e?["id"] == id) ?? throw new KeyNotFoundException("Unknown version: " + id);
            await GameInstaller.DownloadAsync((string)entry["url"]!, path, (string?)entry["sha1"], ct);
        }
        var v = JsonNode.Parse(await File.ReadAllBytesAsync(path, ct))!.AsObject();
        if ((string?)v["inheritsFrom"] is not { } parent) { v["jar"] ??= id; return v; }
        var merged = await LoadAsync(parent, ct);
        foreach (var (key, value) in v)
            merged[key] = key == "libraries" ? new JsonArray([.. (merged["libraries"]?.AsArray() ?? []).Concat(value!.AsArray()).Select(n => n?.DeepClone())]) : value?.DeepClone();
        return merged;
    }
}

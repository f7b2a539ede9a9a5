/*
 * Defines the launcher's game profile, its saved preferences and its Java runtime check.
 * LauncherProfile validates a version string and maps it to an instance folder under a root.
 * LauncherPreferences loads and saves settings.json under a 16 KiB cap, and it repairs bad values
 * through the profile's Validate. RuntimePolicy runs the chosen java executable with -version and
 * compares the reported major version to a required one. PrivateDiagnostics masks token-like
 * strings and links in text and truncates the text.
 */
using System.Diagnostics; using System.Reflection; using System.Text.Json; using System.Text.Json.Serialization; using System.Text.RegularExpressions;
namespace AlienLauncher.Core;
public sealed record LauncherProfile(string Version,bool Alien){public const string ClientVersion="0.11.0-alpha.1";public const string MinecraftVersion="1.8.9";public const string ForgeBuild="11.15.1.2318";public const string JarName="AlienClient-Unified-1.8.9.jar";public const string ClientSource="1568db3f9cd76edc4c48fb3cc73961ca5a776f1f";public const string ClientRun="42027857579";public const string ClientSha256="0b3014421e5266088bba31d64fd04294713bcd1b14f2ba79e9de7e9c7eace41a";public static readonly string LauncherVersion=typeof(LauncherProfile).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];public string Label=>Alien?$"Alien {ClientVersion} / Forge {MinecraftVersion}":$"Minecraft {Version} / Vanilla";public void Validate(){if(Version is null||!Regex.IsMatch(Version,@"\A[0-9]{1,3}\.[0-9]{1,3}(\.[0-9]{1,3})?\z",RegexOptions.CultureInvariant)||Alien&&Version!=MinecraftVersion)throw new InvalidDataException("Escolha uma versão oficial válida; Alien requer Minecraft 1.8.9.");}
/// <summary>
/// Validation runs first, so an invalid version never yields a path. For example, Version "1.20"
/// with Alien false gives &lt;full root&gt;/instances/vanilla-1.20. The version pattern admits only
/// digits and dots, so the folder name cannot contain path separators.
/// </summary>
public string DirectoryAt(string root){Validate();return Path.Combine(Path.GetFullPath(root),"instances",Alien?"unified-1.8.9":"vanilla-"+Version);}public override string ToString()=>Label;}
/// <summary>
/// Normalize clamps memory to 1024–16384 MB (512 becomes 1024) and clears a null Java path or one
/// over 4096 characters. It resets an invalid version and Alien flag together to Alien on 1.8.9. A
/// missing file gives silent defaults. Size is checked from the stream length and again while
/// copying, so a file that grows during the read is still capped. On a listed failure, the bad file
/// is renamed with a UTC timestamp and a random suffix, and RecoveryMessage reports the outcome; it
/// is never serialized.
/// </summary>
public sealed class LauncherPreferences{private const int MaximumBytes=16*1024;public int MemoryMb{get;set;}=4096;public string Java8Path{get;set;}="";public string Version{get;set;}=LauncherProfile.MinecraftVersion;public bool Alien{get;set;}=true;[JsonIgnore]public string RecoveryMessage{get;private set;}="";public void Normalize(){MemoryMb=Math.Clamp(MemoryMb,1024,16*1024);if(Java8Path is null||Java8Path.Length>4096)Java8Path="";try{new LauncherProfile(Version,Alien).Validate();}catch{Version=LauncherProfile.MinecraftVersion;Alien=true;}}public static LauncherPreferences Load(string root){string path=Path.Combine(root,"settings.json");if(!File.Exists(path))return new();try{using var input=File.OpenRead(path);if(input.Length>MaximumBytes)throw new InvalidDataException("Configuração maior que 16 KiB.");using var memory=new MemoryStream();var buffer=new byte[4096];int read;while((read=input.Read(buffer))>0){if(memory.Length+read>MaximumBytes)throw new InvalidDataException("Configuração maior que 16 KiB.");memory.Write(buffer,0,read);}var result=JsonSerializer.Deserialize<LauncherPreferences>(memory.ToArray())??new();result.Normalize();return result;}catch(Exception ex)when(ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException){var defaults=new LauncherPreferences{RecoveryMessage="Configuração inválida; os valores padrão foram recuperados."};try{if(File.Exists(path)){var invalid=Path.Combine(root,"settings.invalid-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".json");File.Move(path,invalid);defaults.RecoveryMessage+=" O arquivo original foi preservado em "+Path.GetFileName(invalid)+".";}}catch(Exception e)when(e is IOException or UnauthorizedAccessException){defaults.RecoveryMessage+=" Não foi possível mover o arquivo original; verifique as permissões.";}return defaults;}}
/// <summary>
/// Normalizing first keeps out-of-range values off disk. An oversized payload throws before any
/// file is touched. The write goes to a uniquely named temp file that then replaces settings.json,
/// so a failed write leaves the old file whole. The finally block removes a leftover temp file.
/// </summary>
public void Save(string root){Normalize();Directory.CreateDirectory(root);string path=Path.Combine(root,"settings.json");string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";var payload=JsonSerializer.SerializeToUtf8Bytes(this);if(payload.Length>MaximumBytes)throw new InvalidDataException("Configuração maior que 16 KiB; o arquivo anterior foi preservado.");try{File.WriteAllBytes(temp,payload);File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}}
/// <summary>
/// Takes the quoted version after "java version" or "openjdk version" and skips a leading "1.". For
/// example, "1.8.0_392" gives 8 and "17.0.2" gives 17.
/// </summary>
public static class RuntimePolicy{public static int ParseMajor(string text){var match=Regex.Match(text,@"(?:openjdk|java) version \""(?:1\.)?(\d+)",RegexOptions.IgnoreCase);if(!match.Success||!int.TryParse(match.Groups[1].Value,out int result))throw new InvalidDataException("Não foi possível identificar a versão do Java selecionado.");return result;}
/// <summary>
/// The caller's token is linked to a 12-second timeout, and cancelling either one throws and kills
/// the whole process tree in finally. Both streams are read concurrently before waiting for exit,
/// so a full pipe cannot stall the child. They are joined because the version banner may appear on
/// either stream.
/// </summary>
public static async Task<int> CheckAsync(string java,int required,CancellationToken ct=default){if(!File.Exists(java))throw new FileNotFoundException("Java não encontrado. Use a seleção de Java 8 ou repare a instalação.");using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(12));using var process=new Process{StartInfo=new ProcessStartInfo(java){RedirectStandardError=true,RedirectStandardOutput=true,UseShellExecute=false,CreateNoWindow=true}};process.StartInfo.ArgumentList.Add("-version");process.Start();try{var stdout=process.StandardOutput.ReadToEndAsync(timeout.Token);var stderr=process.StandardError.ReadToEndAsync(timeout.Token);await process.WaitForExitAsync(timeout.Token);int exit=process.ExitCode;string output=await stdout+"\n"+await stderr;return ValidateVersionResult(exit,output,required);}finally{if(!process.HasExited)process.Kill(true);}}
/// <summary>
/// A non-zero exit throws with its code. Otherwise the major version must match exactly, so Java 17
/// is rejected when 8 is required.
/// </summary>
public static int ValidateVersionResult(int exitCode,string output,int required){if(exitCode!=0)throw new InvalidDataException("A consulta ao Java falhou com código "+exitCode+". Selecione outro Java ou repare a instalação.");int actual=ParseMajor(output);if(actual!=required)throw new InvalidDataException($"Este perfil requer Java {required}; o executável selecionado é Java {actual}.");return actual;}}
/// <summary>Removes secrets and links from log text and bounds its length.</summary>
public static class PrivateDiagnostics{public static string Clean(string text,string? accessToken=null){if(!string.IsNullOrEmpty(accessToken))text=text.Replace(accessToken,"[token omitido]",StringComparison.Ordinal);text=Regex.Replace(text,@"(?i)(bearer\s+)[^\s\""']+","$1[token omitido]");text=Regex.Replace(text,@"(?i)((?:access_?token|refresh_?token|authorization|client_secret|identity_?token|token|device_code|user_code)[\""']?\s*[:=]\s*[\""']?)[^\s\""',}]+","$1[token omitido]");text=Regex.Replace(text,@"https?://\S+","[link omitido]",RegexOptions.IgnoreCase);text=Regex.Replace(text,@"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+","[token omitido]");return text.Length<=2048?text:text[..2048];}}

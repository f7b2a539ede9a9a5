// A launcher's part, and no more: settings, install, launch, print the game's output cleaned, save.
// Usage: dotnet run --project example -- <folder> [version]   (a version runs it as vanilla)
using AlienLauncher.Core;
using CmlLib.Core.Auth;

if (args.Length == 0) { Console.Error.WriteLine("Uso: example <pasta> [versão]"); return 2; }
var settings = LauncherPreferences.Load(args[0]);
if (settings.RecoveryMessage != "") Console.WriteLine(settings.RecoveryMessage);
// The sign-in is not rebuilt here: an offline session with a throwaway token stands in for it.
var session = new MSession { Username = "Jogador", AccessToken = Guid.NewGuid().ToString("N"), UUID = Guid.NewGuid().ToString("N") };
try
{
    var profile = args.Length > 1 ? new LauncherProfile(args[1], false) : new LauncherProfile(settings.Version, settings.Alien);
    var installer = new InstanceInstaller(args[0], new ClientPayload(AppContext.BaseDirectory));
    var installed = await installer.InstallAsync(profile, settings.Java8Path, new Printer());
    using var game = await InstanceInstaller.BuildAsync(installed, session, settings.MemoryMb);
    game.StartInfo.RedirectStandardOutput = true;
    game.Start();
    Console.WriteLine(PrivateDiagnostics.Clean((await game.StandardOutput.ReadToEndAsync()).TrimEnd(), session.AccessToken));
    await game.WaitForExitAsync();
    settings.Save(args[0]);
    return game.ExitCode;
}
catch (Exception ex)
{
    Console.Error.WriteLine(PrivateDiagnostics.Clean(ex.Message, session.AccessToken));
    return 1;
}

sealed class Printer : IProgress<LauncherProgress>
{
    public void Report(LauncherProgress value) => Console.WriteLine(value.Percent is int percent ? $"[{percent}%] {value.Message}" : value.Message);
}

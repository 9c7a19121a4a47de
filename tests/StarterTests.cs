using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// 002_part's starter, run as a process from its build folder against the Game stand-ins that stubs/setup.sh laid out.
public class StarterTests : IDisposable
{
  const string Client = "/Users/Gracz/Desktop/PokePolandia";
  const string Kit = "/Users/Gracz/Documents/Codex/2026-10-25/referenced-chatgpt-conversation-this-is-an/outputs/PokemonOnline-zestaw";
  static readonly string Server = Kit + "/01-serwer-PokePolandia-SQLite", Legacy = Kit + "/02-klient";
  readonly Dictionary<string, string> logs = new Dictionary<string, string>();

  public StarterTests()
  {
    foreach (var folder in new[] { Client, Server, Legacy })
    {
      string log = Path.Combine(folder, "started.log");
      // null marks a log that did not exist, which Dispose then deletes instead of rewriting.
      logs[log] = File.Exists(log) ? File.ReadAllText(log) : null;
    }
  }

  public void Dispose()
  {
    foreach (var name in new[] { "PokePolandia", "PokePolandia-Launcher", "PokePolandia-Server", "PokePolandia-Legacy_OpenGL" }) Game.Kill(name);
    // Removes the launcher the first test places, so later runs find none there.
    File.Delete(Path.Combine(Client, "PokePolandia-Launcher.exe"));
    foreach (var log in logs)
      if (log.Value == null) File.Delete(log.Key); else File.WriteAllText(log.Key, log.Value);
  }

  static void Start(string args)
  {
    var info = new ProcessStartInfo("mono", "PokePolandia-Start.exe " + args) { WorkingDirectory = Path.Combine(Game.Repo, "002_part/bin/Debug/net48"), UseShellExecute = false };
    using (var starter = Process.Start(info)) Assert.True(starter.WaitForExit(120000));
  }

  [Fact]
  public void StartsTheClientOrElseItsLauncher()
  {
    int before = Game.Started(Client).Length;
    Start("");
    // The expected path uses the same Path.Combine, so on Unix it keeps the folder's backslashes
    // and joins Profil with '/'.
    Assert.Equal(new[] { "PokePolandia.exe --user-dir=" + Path.Combine(@"C:\Users\Gracz\Desktop\PokePolandia", "Profil") }, Game.Started(Client, before).Skip(before));

    Game.Place(Client, "PokePolandia-Launcher.exe");
    Start("");
    // Skip(before + 1) passes over the first run's line.
    Assert.Equal(new[] { "PokePolandia-Launcher.exe" }, Game.Started(Client, before + 1).Skip(before + 1));
  }

  [Fact]
  public void LegacyStartsTheServerThenTheClientOnce()
  {
    int server = Game.Started(Server).Length, legacy = Game.Started(Legacy).Length;
    Start("--legacy");
    Assert.Equal(new[] { "PokePolandia-Server.exe" }, Game.Started(Server, server).Skip(server));
    Assert.Equal(new[] { "PokePolandia-Legacy_OpenGL.exe" }, Game.Started(Legacy, legacy).Skip(legacy));
    // The stand-in server opens its port a second after it starts; the client must not start before that.
    Assert.True(File.GetLastWriteTimeUtc(Path.Combine(Legacy, "started.log")) - File.GetLastWriteTimeUtc(Path.Combine(Server, "started.log")) >= TimeSpan.FromSeconds(0.9));

    Start("--legacy");
    Thread.Sleep(1000);
    Assert.Equal(server + 1, Game.Started(Server).Length);
    Assert.Equal(legacy + 1, Game.Started(Legacy).Length);
  }
}

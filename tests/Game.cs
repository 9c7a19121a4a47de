using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the launcher's folder and the stand-ins' processes, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The Game stand-in (stubs/Game, built by stubs/setup.sh) as the tests place, start and end it.
static class Game
{
  public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

  public static void Place(string folder, string name)
  {
    string built = Path.Combine(Repo, "stubs/Game/bin/out");
    File.Copy(Path.Combine(built, "Game"), Path.Combine(folder, name), true);
    foreach (var file in new[] { "Game.dll", "Game.runtimeconfig.json" }) File.Copy(Path.Combine(built, file), Path.Combine(folder, file), true);
  }

  public static void Kill(string name)
  {
    foreach (var p in Process.GetProcessesByName(name)) { p.Kill(); p.WaitForExit(); }
  }

  // The lines of started.log in folder, waiting up to 10 s for more than skip of them.
  public static string[] Started(string folder, int skip = -1) => Lines(Path.Combine(folder, "started.log"), skip);

  // The lines of the log file, waiting up to 10 s for more than skip of them.
  public static string[] Lines(string log, int skip = -1)
  {
    for (int i = 0; i < 100; i++)
    {
      var lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
      if (lines.Length > skip) return lines;
      Thread.Sleep(100);
    }
    return new string[0];
  }
}

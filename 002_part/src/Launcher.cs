/*
 * Starts a game client, and in legacy mode first makes sure a local server process is running and
 * accepting TCP connections before the client starts. Without the legacy flag it starts a launcher
 * executable if one exists, otherwise the game itself, and returns. Any exception is shown in an
 * error message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

class Launcher
{
  [STAThread]
  static void Main(string[] args)
  {
    string server = @"C:\Users\Gracz\Documents\Codex\2026-10-25\referenced-chatgpt-conversation-this-is-an\outputs\PokemonOnline-zestaw\01-serwer-PokePolandia-SQLite";
    string client = @"C:\Users\Gracz\Desktop\PokePolandia";
    string game = "PokePolandia.exe";
    // The flag may appear anywhere in args; it switches both the client folder and the executable
    // name.
    if (Array.IndexOf(args, "--legacy") >= 0)
    {
      client = @"C:\Users\Gracz\Documents\Codex\2026-10-25\referenced-chatgpt-conversation-this-is-an\outputs\PokemonOnline-zestaw\02-klient";
      game = "PokePolandia-Legacy_OpenGL.exe";
    }
    try
    {
      if (Array.IndexOf(args, "--legacy") < 0)
      {
        string launcher = Path.Combine(client, "PokePolandia-Launcher.exe");
        var g = new ProcessStartInfo(File.Exists(launcher) ? launcher : Path.Combine(client, game));
        g.WorkingDirectory = client;
        g.UseShellExecute = true;
        // The profile-directory argument is passed only when the game is started directly, not
        // through the launcher.
        g.Arguments = (File.Exists(launcher)) ? "" : "--user-dir=\"" + Path.Combine(client, "Profil") + "\"";
        Process.Start(g);
        return;
      }
      // The server is started only when no process of that name is running, so repeated runs do
      // not start a second one.
      if (Process.GetProcessesByName("PokePolandia-Server").Length == 0)
      {
        var s = new ProcessStartInfo(Path.Combine(server, "PokePolandia-Server.exe"));
        s.WorkingDirectory = server;
        s.UseShellExecute = true;
        s.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(s);
      }
      bool ready = false;
      // Polls at most 120 times; each attempt waits up to 300 ms to connect, then sleeps 500 ms,
      // so about 96 seconds in total.
      for (int i = 0; i < 120; i++)
      {
        try
        {
          using (TcpClient t = new TcpClient())
          {
            var connecting = t.ConnectAsync("127.0.0.1", 7172);
            if (connecting.Wait(300) && t.Connected)
            {
              ready = true;
              break;
            }
          }
        }
        catch { }
        // Connection errors are ignored by the empty catch so polling goes on.
        Thread.Sleep(500);
      }
      if (!ready) throw new Exception("Serwer nie zakonczyl uruchamiania. Sprawdz jego dziennik.");
      // As with the server, the client is not started again if it is already running.
      if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game)).Length == 0)
      {
        var k = new ProcessStartInfo(Path.Combine(client, game));
        k.WorkingDirectory = client;
        k.UseShellExecute = true;
        k.Arguments = game == "PokePolandia.exe" ? "--user-dir=\"" + Path.Combine(client, "Profil") + "\"" : "";
        Process.Start(k);
      }
    }
    catch (Exception ex)
    {
      // This also reports the timeout thrown when the server never accepted a connection.
      MessageBox.Show(ex.Message, "PokePolandia", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }
}

// Stand-in for the game's executables (client, client launcher, legacy client, game server), copied under each of
// their file names: it records its start, listens on 7172 when it is the server, and exits after about 30 s.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

string name = Path.GetFileName(Environment.ProcessPath);
File.AppendAllText("started.log", (name + " " + string.Join(" ", args)).Trim() + "\n");
if (name.Contains("Server"))
{
  Thread.Sleep(1000);
  var listener = new TcpListener(IPAddress.Loopback, 7172);
  listener.Start();
  new Thread(() => { while (true) listener.AcceptTcpClient().Close(); }) { IsBackground = true }.Start();
}
Thread.Sleep(30000);

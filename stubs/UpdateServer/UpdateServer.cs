// Stand-in for the game's update publication at https://game.example/updates/: publishes a folder of client files
// as a signed update, writes the public key beside the launcher, and serves the published files with HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class UpdateServer
{
  const string Address = "https://game.example/updates/";

  public static void Publish(string files, string version, string launcher, string site)
  {
    files = Path.GetFullPath(files);
    Directory.CreateDirectory(site);
    var zipPath = Path.Combine(site, "client.zip");
    var hashes = new Dictionary<string, string>();
    File.Delete(zipPath);
    using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
      foreach (var file in Directory.GetFiles(files, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
      {
        string name = file.Substring(files.Length + 1).Replace('\\', '/');
        zip.CreateEntryFromFile(file, name);
        hashes[name] = Hash(File.ReadAllBytes(file));
      }
    var zipBytes = File.ReadAllBytes(zipPath);
    var manifest = new Dictionary<string, object> {
      { "version", version }, { "archive", Address + "client.zip" }, { "sha256", Hash(zipBytes) }, { "bytes", zipBytes.LongLength }, { "files", hashes } };
    var manifestBytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
    File.WriteAllBytes(Path.Combine(site, "manifest.json"), manifestBytes);
    using (var rsa = new RSACryptoServiceProvider(2048))
    {
      rsa.PersistKeyInCsp = false;
      File.WriteAllText(Path.Combine(site, "manifest.sig"), Convert.ToBase64String(rsa.SignData(manifestBytes, CryptoConfig.MapNameToOID("SHA256"))));
      File.WriteAllText(Path.Combine(launcher, "launcher-public-key.xml"), rsa.ToXmlString(false));
    }
  }

  static string Hash(byte[] data)
  {
    using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
  }

  // Serves the files of site under https://game.example/updates/ until the returned listener is stopped.
  public static HttpListener Serve(string site)
  {
    var listener = new HttpListener();
    listener.Prefixes.Add("https://game.example:443/updates/");
    listener.Start();
    new Thread(() =>
    {
      while (listener.IsListening)
      {
        HttpListenerContext context;
        try { context = listener.GetContext(); } catch (Exception) { return; }
        string path = Path.Combine(site, context.Request.Url.AbsolutePath.Substring("/updates/".Length));
        if (File.Exists(path))
        {
          var data = File.ReadAllBytes(path);
          context.Response.ContentLength64 = data.Length;
          context.Response.OutputStream.Write(data, 0, data.Length);
        }
        else context.Response.StatusCode = 404;
        context.Response.Close();
      }
    }) { IsBackground = true }.Start();
    return listener;
  }

  // UpdateServer.exe FILES VERSION LAUNCHER_FOLDER: publishes FILES as version VERSION and serves it until stopped.
  static void Main(string[] args)
  {
    string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates");
    Publish(args[0], args[1], args[2], site);
    Serve(site);
    Console.WriteLine("Aktualizacja " + args[1] + " jest dostępna pod " + Address);
    Thread.Sleep(Timeout.Infinite);
  }
}

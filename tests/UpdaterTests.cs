using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

// Updater.Update as the launcher calls it, against the stand-in update server; Updater.Root is the test output folder.
public class UpdaterTests : IDisposable
{
  static readonly string Root = Updater.Root;
  /// <summary>
  /// The Guid in "N" form gives each test its own folders.
  /// </summary>
  readonly string files = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), site;
  readonly HttpListener server;

  public UpdaterTests()
  {
    site = files + "-site";
    Directory.CreateDirectory(files);
    // Serving starts before any publish, so until then every request gets 404.
    server = UpdateServer.Serve(site);
  }

  public void Dispose()
  {
    server.Stop();
    Game.Kill("EvviRex");
    foreach (var name in new[] { files, site, "a.txt", "dane", "Profil", "launcher-public-key.xml", "launcher-version.txt", ".update" })
    {
      // files and site are absolute, and Path.Combine returns an absolute second argument
      // unchanged; dane may be a file or a folder.
      string path = Path.Combine(Root, name);
      if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
    }
  }

  void Publish(string version, params string[] namesAndTexts)
  {
    // namesAndTexts holds name and text pairs; with none, the folder is republished as it stands.
    for (int i = 0; i < namesAndTexts.Length; i += 2)
    {
      string path = Path.Combine(files, namesAndTexts[i]);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, namesAndTexts[i + 1]);
    }
    // Each call makes a new key pair and overwrites Root's public key, matching only the latest
    // signature.
    UpdateServer.Publish(files, version, Root, site);
  }

  static string Update() => Updater.Update(delegate { });

  static string Read(string name) => File.ReadAllText(Path.Combine(Root, name));

  [Fact]
  public void InstallsAPublishedUpdateOnce()
  {
    Publish("1.1", "a.txt", "nowy", "dane/b.txt", "drugi");
    Assert.Equal("Zainstalowano wersję 1.1. Możesz rozpocząć grę.", Update());
    Assert.Equal("nowy", Read("a.txt"));
    Assert.Equal("drugi", Read("dane/b.txt"));
    Assert.Equal("1.1", Read("launcher-version.txt"));
    Assert.Empty(Directory.GetDirectories(Path.Combine(Root, ".update")));

    var written = File.GetLastWriteTimeUtc(Path.Combine(Root, "a.txt"));
    Assert.Equal("Klient jest aktualny. Wersja 1.1", Update());
    Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(Root, "a.txt")));
  }

  [Fact]
  public void RefusesWhatItCannotTrust()
  {
    Assert.StartsWith("Automatyczne aktualizacje czekają na uruchomienie publikacji.", Update());

    File.WriteAllText(Path.Combine(Root, "a.txt"), "stary");
    Publish("1.2", "a.txt", "nowy");
    // Changing the version after signing breaks the signature while the archive and its hash stay
    // valid.
    File.WriteAllText(Path.Combine(site, "manifest.json"), File.ReadAllText(Path.Combine(site, "manifest.json")).Replace("1.2", "1.3"));
    Assert.Equal("Podpis aktualizacji jest nieprawidłowy. Pliki pozostały bez zmian.", Assert.ThrowsAny<Exception>(() => Update()).Message);
    Assert.Equal("stary", Read("a.txt"));

    Publish("1.2", "Profil/ustawienia.txt", "obce");
    // With no archive to fetch, the refusal must come from the manifest's file list.
    File.Delete(Path.Combine(site, "client.zip"));
    Assert.Equal("Aktualizacja próbuje zastąpić ustawienia gracza.", Assert.ThrowsAny<Exception>(() => Update()).Message);

    Directory.Delete(Path.Combine(files, "Profil"), true);
    Publish("1.2");
    Game.Place(site, "EvviRex.exe");
    Process.Start(new ProcessStartInfo(Path.Combine(site, "EvviRex.exe")) { WorkingDirectory = site }).Dispose();
    Game.Started(site, 0);
    Assert.Equal("Zamknij grę przed aktualizacją.", Assert.ThrowsAny<Exception>(() => Update()).Message);
    Assert.Equal("stary", Read("a.txt"));
  }

  [Fact]
  public void RollsBackAnInstallThatFailsPartway()
  {
    File.WriteAllText(Path.Combine(Root, "a.txt"), "stary");
    File.WriteAllText(Path.Combine(Root, "dane"), "plik, nie folder");
    Publish("1.4", "a.txt", "nowy", "dane/b.txt", "drugi");
    Assert.ThrowsAny<Exception>(() => Update());
    Assert.Equal("stary", Read("a.txt"));
    Assert.False(File.Exists(Path.Combine(Root, "launcher-version.txt")));
    Assert.Empty(Directory.GetDirectories(Path.Combine(Root, ".update")));
  }
}

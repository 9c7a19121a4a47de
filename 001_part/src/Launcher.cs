/*
 * Checks a signed remote manifest against a local RSA public key, downloads and unpacks the
 * archive it names, and copies the verified files into the launcher folder, then offers a button
 * that starts the game client. The form's Check runs Updater.Update on a worker thread and sends
 * Update's progress strings back to the UI thread; Update either returns a final message or
 * throws, and the form shows either one. The checks run in a fixed order (signature, manifest
 * limits, listed paths, archive size and hash, each unpacked file's hash) before any game file is
 * overwritten, and overwritten files are backed up so a failed install can be rolled back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// Filled from the signed JSON; files maps each relative path to a lowercase hex SHA-256 in the
/// same form Hash returns, so the two compare as plain strings.
/// </summary>
internal class Manifest {
  public string version; public string archive; public string sha256; public long bytes; public Dictionary<string,string> files;
}
internal class Updater {
  public static readonly string Root=AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// Bytes 0xAB,0x01 become "AB-01", then "ab01" after the dashes are removed and the text is
  /// lowercased.
  /// </summary>
  public static string Hash(string path){using(var f=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Slashes and case are normalized first, so "Profil\a.lua" and "profil/a.lua" hit the same rule;
  /// these are the paths an update must never write.
  /// </summary>
  public static bool Protected(string relative){var p=relative.Replace('\\','/').ToLowerInvariant();return p.StartsWith("profil/")||p.StartsWith("screenshots/")||p.StartsWith("logs/")||p.StartsWith(".update/")||p.EndsWith("rc.lua")||p.EndsWith(".otmm")||p=="launcher.exe"||p=="launcher-public-key.xml"||p=="launcher-version.txt";}
  /// <summary>
  /// Throws on drive colons, rooted paths or "..", then rechecks that the resolved path stays under
  /// Root; callers use it both as a validator and to get the absolute target.
  /// </summary>
  public static string Safe(string relative){if(string.IsNullOrWhiteSpace(relative)||relative.Contains(":")||relative.StartsWith("/")||relative.StartsWith("\\")||relative.Contains(".."))throw new Exception("Nieprawidłowa ścieżka aktualizacji.");var full=Path.GetFullPath(Path.Combine(Root,relative));if(!full.StartsWith(Root,StringComparison.OrdinalIgnoreCase))throw new Exception("Plik poza folderem klienta.");return full;}
  /// <summary>
  /// Only absolute https URLs on one fixed host, under /updates/, with no user info pass.
  /// </summary>
  private static void CheckUrl(string raw){Uri uri;if(!Uri.TryCreate(raw,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.Host!="game.example"||!uri.AbsolutePath.StartsWith("/updates/")||!String.IsNullOrEmpty(uri.UserInfo))throw new Exception("Niedozwolony adres aktualizacji.");}
  private static byte[] Download(string url){CheckUrl(url);using(var wc=new WebClient()){wc.Headers.Add("User-Agent","EvviRex-Launcher/1.0");return wc.DownloadData(url);}}
  public static string Update(Action<string> status){
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    var keyPath=Path.Combine(Root,"launcher-public-key.xml");
    // Returns a message rather than throwing, so a missing key shows as normal status instead of
    // an error.
    if(!File.Exists(keyPath))return "Automatyczne aktualizacje czekają na uruchomienie publikacji. Możesz grać obecną wersją.";
    var baseUrl="https://game.example/updates/"; status("Sprawdzanie podpisanej wersji klienta…");
    // The 1 MiB limit is applied to bytes already downloaded into memory.
    var manifestBytes=Download(baseUrl+"manifest.json"); if(manifestBytes.Length>1048576)throw new Exception("Manifest jest zbyt duży.");
    // The signature file holds base64 text; Trim drops surrounding whitespace before decoding.
    var signature=Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(Download(baseUrl+"manifest.sig")).Trim());
    // The raw bytes are verified before parsing, so the JSON that is deserialized is exactly the
    // signed content; PersistKeyInCsp=false keeps the imported key out of the key store.
    using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(File.ReadAllText(keyPath));if(!rsa.VerifyData(manifestBytes,CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("Podpis aktualizacji jest nieprawidłowy. Pliki pozostały bez zmian.");}
    var m=new JavaScriptSerializer().Deserialize<Manifest>(System.Text.Encoding.UTF8.GetString(manifestBytes));
    // Requires 1 to 100000 files and an archive size between 1 and 4,000,000,000 bytes.
    if(m==null||m.files==null||m.files.Count==0||m.files.Count>100000||m.bytes<=0||m.bytes>4000000000)throw new Exception("Nieprawidłowy manifest.");
    // Every listed path is validated before any download, so a bad manifest fails without touching
    // disk.
    CheckUrl(m.archive);foreach(var file in m.files){Safe(file.Key);if(Protected(file.Key))throw new Exception("Aktualizacja próbuje zastąpić ustawienia gracza.");}
    var versionPath=Path.Combine(Root,"launcher-version.txt");
    // When the recorded version matches, every file is rehashed; one missing or changed file
    // forces a full reinstall.
    if(File.Exists(versionPath)&&File.ReadAllText(versionPath).Trim()==m.version){
      bool same=true;foreach(var file in m.files){string target=Safe(file.Key);if(!File.Exists(target)||Hash(target)!=file.Value){same=false;break;}}
      if(same)return "Klient jest aktualny. Wersja "+m.version;
    }
    // Throws at the first running process with that name.
    foreach(var p in Process.GetProcessesByName("EvviRex")){p.Dispose();throw new Exception("Zamknij grę przed aktualizacją.");}
    // restored starts true so the folder is removed on success and on failures before install;
    // only the rollback sets it false.
    var tmp=Path.Combine(Root,".update",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(tmp);var zipPath=Path.Combine(tmp,"client.zip");bool restored=true;
    // The run's folder with the archive, its unpacked copy and the backups is deleted when the run ends,
    // unless a rollback failed and the backups are still needed.
    try{
    // Written to disk instead of memory because the archive may be up to 4,000,000,000 bytes.
    status("Pobieranie aktualizacji. Nie zamykaj launchera…");CheckUrl(m.archive);using(var wc=new WebClient()){wc.DownloadFile(m.archive,zipPath);}
    if(new FileInfo(zipPath).Length!=m.bytes||Hash(zipPath)!=m.sha256)throw new Exception("Nie udało się zweryfikować pobranej paczki. Pliki gry nie zostały zmienione.");
    // seen ignores case, so two entries differing only in case are rejected; total sums declared
    // uncompressed sizes.
    var unpack=Path.Combine(tmp,"unpack");Directory.CreateDirectory(unpack);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
    using(var zip=ZipFile.OpenRead(zipPath)){
      foreach(var entry in zip.Entries){
        // Directory entries are skipped; folders are created from file paths instead.
        string rel=entry.FullName.Replace('\\','/');if(rel.EndsWith("/")){continue;}Safe(rel);
        if(!m.files.ContainsKey(rel)||!seen.Add(rel)||Protected(rel))throw new Exception("Nieoczekiwany plik w paczce.");
        // The running sum fails at the first entry that pushes it past 12,000,000,000 bytes.
        total+=entry.Length;if(total>12000000000)throw new Exception("Paczka po rozpakowaniu jest zbyt duża.");
        // The trailing separator keeps a sibling folder whose name starts with "unpack" from
        // passing.
        string target=Path.GetFullPath(Path.Combine(unpack,rel));if(!target.StartsWith(unpack+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Nieprawidłowy plik.");
        Directory.CreateDirectory(Path.GetDirectoryName(target));entry.ExtractToFile(target);if(Hash(target)!=m.files[rel])throw new Exception("Uszkodzony plik aktualizacji.");
      }
    }
    // With the per-entry checks, equal counts mean the archive held exactly the manifest's files.
    if(seen.Count!=m.files.Count)throw new Exception("W paczce brakuje plików.");
    status("Instalowanie. Ustawienia gracza zostają zachowane…");
    // backedUp records which targets existed before, so the rollback knows whether to restore or
    // delete.
    var installed=new List<string>();var backedUp=new HashSet<string>();var backup=Path.Combine(tmp,"backup");
    try{
      foreach(var file in m.files){
        string source=Path.Combine(unpack,file.Key),target=Safe(file.Key),old=Path.Combine(backup,file.Key);
        if(File.Exists(target)){Directory.CreateDirectory(Path.GetDirectoryName(old));File.Copy(target,old,true);backedUp.Add(file.Key);}
        // The key is recorded before copying, so a copy that fails midway is still rolled back.
        Directory.CreateDirectory(Path.GetDirectoryName(target));installed.Add(file.Key);File.Copy(source,target,true);
      }
      // Written only after every copy succeeds, since the up-to-date check on the next run relies
      // on it.
      File.WriteAllText(versionPath,m.version);
    }catch{
      // Reverses the install order; if a restore throws, restored stays false and that exception
      // replaces the original one.
      restored=false;for(int i=installed.Count-1;i>=0;i--){string key=installed[i],target=Safe(key);if(backedUp.Contains(key))File.Copy(Path.Combine(backup,key),target,true);else if(File.Exists(target))File.Delete(target);}restored=true;
      throw;
    }
    return "Zainstalowano wersję "+m.version+". Możesz rozpocząć grę.";
    }finally{if(restored)Directory.Delete(tmp,true);}
  }
}
internal class Launcher:Form {
  /// <summary>
  /// busy is true while Check runs and blocks closing the form.
  /// </summary>
  Label status;Button update,play;bool busy;
  Launcher(){
    Text="EvviRex — launcher";Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);ClientSize=new System.Drawing.Size(650,380);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;BackColor=System.Drawing.Color.FromArgb(245,246,239);StartPosition=FormStartPosition.CenterScreen;
    var brand=new Label{Text="EvviRex",Font=new System.Drawing.Font("Segoe UI",31,System.Drawing.FontStyle.Bold),ForeColor=System.Drawing.Color.FromArgb(177,39,51),Location=new System.Drawing.Point(34,28),AutoSize=true};Controls.Add(brand);
    var sub=new Label{Text="Twoja przygoda zaczyna się tutaj.",Font=new System.Drawing.Font("Segoe UI",12),Location=new System.Drawing.Point(38,92),AutoSize=true};Controls.Add(sub);
    status=new Label{Text="Klient lokalny jest gotowy. Publikacja aktualizacji jest w przygotowaniu.",Location=new System.Drawing.Point(38,154),Size=new System.Drawing.Size(565,80),Font=new System.Drawing.Font("Segoe UI",11),ForeColor=System.Drawing.Color.FromArgb(60,83,68)};Controls.Add(status);
    update=new Button{Text="Sprawdź aktualizacje",Location=new System.Drawing.Point(38,260),Size=new System.Drawing.Size(240,48),FlatStyle=FlatStyle.Flat};update.Click+=async delegate{await Check();};Controls.Add(update);
    play=new Button{Text="GRAJ  →",Location=new System.Drawing.Point(375,260),Size=new System.Drawing.Size(230,48),BackColor=System.Drawing.Color.FromArgb(177,39,51),ForeColor=System.Drawing.Color.White,FlatStyle=FlatStyle.Flat,Font=new System.Drawing.Font("Segoe UI",14,System.Drawing.FontStyle.Bold)};
    play.Click+=delegate{
      try{string exe=Path.Combine(Updater.Root,"EvviRex.exe");if(!File.Exists(exe))throw new Exception("Nie znaleziono klienta EvviRex.exe w folderze launchera.");
      // Passes the Profil folder under Root as the user directory, and the launcher closes once
      // the client starts.
      Process.Start(new ProcessStartInfo(exe){WorkingDirectory=Updater.Root,Arguments="--user-dir=\"" + Path.Combine(Updater.Root,"Profil") + "\""});Close();}
      catch(Exception ex){status.Text=ex.Message;}
    };Controls.Add(play);
    var link=new LinkLabel{Text="Strona i konto gracza",Location=new System.Drawing.Point(38,335),AutoSize=true};link.LinkClicked+=delegate{Process.Start("https://game.example");};Controls.Add(link);
    FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;status.Text="Poczekaj na zakończenie aktualizacji.";}};
    // Automatic check on startup only when the public key is present.
    Shown+=async delegate{if(File.Exists(Path.Combine(Updater.Root,"launcher-public-key.xml")))await Check();};
  }
  async Task Check(){
    // Both buttons stay off so neither a second update nor the game can start mid-install.
    busy=true;update.Enabled=play.Enabled=false;
    // The callback runs on the worker thread; BeginInvoke posts each label change to the UI thread
    // without waiting.
    try{status.Text=await Task.Run<string>(()=>Updater.Update(delegate(string text){this.BeginInvoke((Action)delegate{status.Text=text;});}));}
    catch(Exception e){status.Text="Aktualizacja niedostępna: "+e.Message+" Możesz uruchomić obecną wersję.";}
    finally{busy=false;update.Enabled=play.Enabled=true;}
  }
  [STAThread] static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Launcher());}
}

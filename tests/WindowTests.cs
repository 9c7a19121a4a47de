/*
 * Creates the launcher window through its non-public constructor, shows it, and drives its link
 * and play button, reading the private status label by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The launcher window as its Main builds it, shown under Xvfb; its folder is the test output folder.
public class WindowTests : IDisposable
{
  static readonly string Root = Updater.Root, Browsed = "/tmp/xdg-open.log";

  public void Dispose()
  {
    Game.Kill("EvviRex");
    foreach (var name in new[] { "EvviRex.exe", "Game.dll", "Game.runtimeconfig.json", "started.log" }) File.Delete(Path.Combine(Root, name));
  }

  [Fact]
  public void PlayStartsTheClientAndTheLinkOpensThePlayersPage()
  {
    // Puts the stubs folder first on PATH so the program that opens the link is taken from there;
    // the test reads what it logs to Browsed.
    Environment.SetEnvironmentVariable("PATH", Path.Combine(Game.Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    var form = (Form)Activator.CreateInstance(typeof(Launcher), true);
    form.Show();
    var play = form.Controls.OfType<Button>().Single(b => b.Text.StartsWith("GRAJ"));
    var status = (Label)typeof(Launcher).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    int browsed = Game.Lines(Browsed).Length;
    var link = form.Controls.OfType<LinkLabel>().Single();
    // Calling the protected OnLinkClicked raises LinkClicked as a click would.
    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    Assert.Equal(new[] { "https://game.example" }, Game.Lines(Browsed, browsed).Skip(browsed));

    play.PerformClick();
    Assert.Equal("Nie znaleziono klienta EvviRex.exe w folderze launchera.", status.Text);
    // Without a client in Root the click only reports it, leaving the window open.
    Assert.True(form.Visible);

    Game.Place(Root, "EvviRex.exe");
    play.PerformClick();
    Assert.Equal(new[] { "EvviRex.exe --user-dir=" + Path.Combine(Root, "Profil") }, Game.Started(Root, 0));
    Assert.True(form.IsDisposed);
  }
}

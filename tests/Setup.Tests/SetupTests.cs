/*
 * xUnit tests that launch a setup program under mono with a fresh temporary HOME, then press its
 * message-box buttons by finding visible X windows with xdotool and clicking them. Start and Node
 * record each process they launch, so Dispose can kill the ones still running before it deletes
 * HOME. Node plants copies of sleep named node, which lets a test check which folders' node
 * processes setup stops. Paths come from assembly metadata, and the stub folder is put in front of
 * PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// Runs the built Setup.exe with mono under the X display, each run with its own HOME, and
// answers its dialogs by clicking the button windows as a user would; one class, so one run at a time.
public class SetupTests : IDisposable {
  /// <summary>
  /// Read once for the type; Single throws if a key is missing or appears twice.
  /// </summary>
  static readonly string SetupExe = Metadata("SetupExe"), Stubs = Metadata("Stubs");
  /// <summary>
  /// xUnit builds a new instance for each test, so every test gets its own HOME.
  /// </summary>
  readonly string home = Directory.CreateTempSubdirectory("setup-home").FullName;
  readonly string dir;
  readonly List<Process> started = new List<Process>();

  public SetupTests() {
    // The install folder the tests expect setup to use under this HOME.
    dir = Path.Combine(home, ".local", "share", "Programs", "FocusCoach");
  }

  public void Dispose() {
    // Kills leftovers, such as a 300-second node or a setup still waiting on a dialog after a
    // failed assert.
    foreach (Process p in started) if (!p.HasExited) p.Kill();
    try { Directory.Delete(home, true); } catch (IOException) {}
  }

  [Fact]
  public void TestUnpacksThePayloadIntoTheFolder() {
    string target = Path.Combine(home, "unpacked");
    Assert.Equal(0, Exit(Start(SetupExe, "/test", target)));
    Assert.True(File.Exists(Path.Combine(target, "START.bat")));
    Assert.True(File.Exists(Path.Combine(target, "app.ico")));
  }

  [Fact]
  public void FailureShowsTheErrorBoxAndExitsWithOne() {
    string plainFile = Path.Combine(home, "plain");
    File.WriteAllText(plainFile, "");
    // A folder cannot be created under a regular file, so setup has to fail and show its OK box.
    Process setup = Start(SetupExe, "/test", Path.Combine(plainFile, "sub"));
    Click(setup, "OK");
    Assert.Equal(1, Exit(setup));
  }

  [Fact]
  public void InstallUnpacksCopiesTheUninstallerAndStopsOnlyItsOwnNode() {
    // The sibling's path only adds "2" to the install path, so stopping it would mean matching by
    // prefix rather than by the exact folder.
    Process own = Node(dir), sibling = Node(dir + "2");
    Install();
    Assert.True(File.Exists(Path.Combine(dir, "START.bat")));
    Assert.True(File.Exists(Path.Combine(dir, "app.ico")));
    Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
    Assert.True(own.HasExited);
    Assert.False(sibling.HasExited);
  }

  [Fact]
  public void UninstallRemovesWhatInstallLeft() {
    Install();
    string gsiDir = Path.Combine(home, "steam cfg");
    string gsi = Path.Combine(gsiDir, "gamestate_integration_adhd_coach.cfg");
    Directory.CreateDirectory(gsiDir);
    File.WriteAllText(gsi, "");
    // Slashes become the JSON escape \/, so /tmp/a turns into \/tmp\/a.
    SetupJson("{\"cfgFile\": \"" + gsi.Replace("/", "\\/") + "\"}");
    string link = Path.Combine(home, "Desktop", "Focus Coach.lnk");
    Directory.CreateDirectory(Path.GetDirectoryName(link));
    File.WriteAllText(link, "");
    // A fake uninstall key laid out as files under ~/.mono/registry.
    string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
      "currentversion", "uninstall", "focuscoach");
    Directory.CreateDirectory(key);
    File.WriteAllText(Path.Combine(key, "values.xml"),
      "<values><value name=\"DisplayName\" type=\"string\">Focus Coach</value></values>");
    Process node = Node(dir);

    Process uninstall = Start(Path.Combine(dir, "uninstall.exe"), "/uninstall");
    Click(uninstall, "OK");
    Click(uninstall, "OK");
    Assert.Equal(0, Exit(uninstall));
    Assert.False(File.Exists(gsi));
    Assert.False(File.Exists(link));
    Assert.False(Directory.Exists(key));
    Assert.True(node.HasExited);
    // Polls up to 50 × 200 ms = 10 s, because the folder may still exist right after uninstall
    // exits.
    for (int i = 0; i < 50 && Directory.Exists(dir); i++) Thread.Sleep(200);
    Assert.False(Directory.Exists(dir));
  }

  [Fact]
  public void UninstallLeavesAConfigFileOfAnotherName() {
    string other = Path.Combine(home, "other.cfg");
    File.WriteAllText(other, "");
    // Unescaped slashes are also valid JSON; this file's name differs from the one uninstall
    // removes.
    SetupJson("{\"cfgFile\": \"" + other + "\"}");
    Process uninstall = Start(SetupExe, "/uninstall");
    Click(uninstall, "OK");
    Click(uninstall, "OK");
    Assert.Equal(0, Exit(uninstall));
    Assert.True(File.Exists(other));
  }

  [Fact]
  public void CancelOnTheFirstQuestionChangesNothing() {
    Process install = Start(SetupExe);
    Click(install, "Cancel");
    Assert.Equal(1, Exit(install));
    Assert.False(Directory.Exists(dir));

    // Second half: cancelling uninstall must leave the folder and its running node untouched.
    Directory.CreateDirectory(dir);
    Process node = Node(dir);
    Process uninstall = Start(SetupExe, "/uninstall");
    Click(uninstall, "Cancel");
    Assert.Equal(1, Exit(uninstall));
    Assert.True(Directory.Exists(dir));
    Assert.False(node.HasExited);
  }

  // Under Mono the shortcut step cannot activate Windows Script Host: its error box ends the run.
  void Install() {
    Process setup = Start(SetupExe);
    Click(setup, "OK");
    Click(setup, "OK");
    Exit(setup);
  }

  void SetupJson(string json) {
    Directory.CreateDirectory(Path.Combine(dir, "cache"));
    File.WriteAllText(Path.Combine(dir, "cache", "setup.json"), json);
  }

  // A copy of sleep named node, started from the given folder.
  Process Node(string folder) {
    Directory.CreateDirectory(folder);
    string node = Path.Combine(folder, "node");
    File.Copy("/bin/sleep", node);
    Process p = Process.Start(node, "300");
    started.Add(p);
    // Gives the copy time to start before setup looks for it.
    Thread.Sleep(200);
    return p;
  }

  Process Start(string exe, params string[] args) {
    ProcessStartInfo psi = new ProcessStartInfo("mono") { UseShellExecute = false };
    psi.ArgumentList.Add(exe);
    foreach (string a in args) psi.ArgumentList.Add(a);
    psi.Environment["HOME"] = home;
    // Stubs come first, so stub programs hide system programs of the same name.
    psi.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
    Process p = Process.Start(psi);
    started.Add(p);
    return p;
  }

  static int Exit(Process p) {
    Assert.True(p.WaitForExit(60000), "Setup did not exit");
    return p.ExitCode;
  }

  // Clicks the shown button window of that name, then waits until it is gone.
  static void Click(Process setup, string button) {
    string window = null;
    // Polls up to 300 × 200 ms = 60 s and stops early if setup exits.
    for (int i = 0; i < 300 && window == null && !setup.HasExited; i++) {
      if (i > 0) Thread.Sleep(200);
      window = Windows(button).FirstOrDefault();
    }
    Assert.True(window != null, "No " + button + " button showed; Setup exited: " + setup.HasExited);
    Thread.Sleep(300);
    // Moves the pointer 5 px into the window and left-clicks there.
    Process.Start("xdotool", "mousemove --window " + window + " 5 5 click 1").WaitForExit();
    // Waits up to 30 s for that window id to vanish, so a following Click cannot hit the same box
    // again.
    for (int i = 0; i < 150 && Windows(button).Contains(window); i++) Thread.Sleep(200);
  }

  static string[] Windows(string name) {
    // The ^ and $ anchors make the title match the button text exactly, so "OK" does not match
    // "OKAY". The output has one window id per line.
    Process search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name ^" + name + "$") {
      RedirectStandardOutput = true
    });
    string found = search.StandardOutput.ReadToEnd();
    search.WaitForExit();
    return found.Split('\n', StringSplitOptions.RemoveEmptyEntries);
  }

  static string Metadata(string key) {
    return typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
  }
}

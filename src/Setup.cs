using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup {
  const string Name = "Focus Coach";
  /// <summary>
  /// Under HKCU the entry is per-user and needs no elevation.
  /// </summary>
  const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FocusCoach";
  static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FocusCoach");
  static readonly string DesktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Focus Coach.lnk");
  static readonly string MenuLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Focus Coach.lnk");

  [STAThread]
  static int Main(string[] args) {
    Application.EnableVisualStyles();
    try {
      if (args.Length > 0 && args[0] == "/uninstall") return Uninstall();
      // Only unpacks into the given folder, with no prompts, shortcuts or registry entry.
      if (args.Length > 1 && args[0] == "/test") { Extract(args[1]); return 0; }
      return Install();
    } catch (Exception ex) {
      MessageBox.Show(ex.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  static int Install() {
    string ask = "Install Focus Coach " + AppVersion.Value + "?\n" +
      "\nFocus Coach نصب شود؟";
    if (MessageBox.Show(ask, Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 1;

    // Running copies are stopped first so locked files do not make the extraction fail.
    StopRunning();
    RunWithProgress("Installing…  /  در حال نصب…", () => Extract(Dir));

    string uninstaller = Path.Combine(Dir, "uninstall.exe");
    // The running setup copies itself as the uninstaller. Overwrite is allowed so a reinstall
    // replaces it, and the UninstallString below passes the /uninstall switch that Main checks.
    File.Copy(Application.ExecutablePath, uninstaller, true);
    string start = Path.Combine(Dir, "START.bat");
    string icon = Path.Combine(Dir, "app.ico");
    CreateShortcut(DesktopLink, start, icon);
    CreateShortcut(MenuLink, start, icon);

    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
      k.SetValue("DisplayName", Name);
      k.SetValue("DisplayVersion", AppVersion.Value);
      k.SetValue("Publisher", Name);
      k.SetValue("DisplayIcon", icon);
      k.SetValue("InstallLocation", Dir);
      k.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
      k.SetValue("NoModify", 1);
      k.SetValue("NoRepair", 1);
      // EstimatedSize is in kilobytes, e.g. 5,242,880 bytes gives 5120.
      k.SetValue("EstimatedSize", (int)(FolderSize(Dir) / 1024));
    }

    string done = "Installed! Start Focus Coach now?\n" +
      "\nنصب شد! همین الان اجرا بشه؟";
    if (MessageBox.Show(done, Name, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
      Process.Start(new ProcessStartInfo(start) { WorkingDirectory = Dir, WindowStyle = ProcessWindowStyle.Minimized });
    return 0;
  }

  static int Uninstall() {
    string ask = "Remove Focus Coach?\n\nFocus Coach حذف شود؟";
    if (MessageBox.Show(ask, Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 1;
    StopRunning();
    // Before deleting the folder, since the config file's path lives inside it.
    RemoveDotaConfig();
    File.Delete(DesktopLink);
    File.Delete(MenuLink);
    // With false, a missing key is ignored, so a second uninstall does not fail here.
    Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    MessageBox.Show("Removed.\n\nحذف شد.", Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
    // Cannot delete the folder while the uninstaller is running from it; schedule it.
    Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Dir + "\"") {
      WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true
    });
    return 0;
  }

  // Dota's GSI registration lives outside the install folder; its path is recorded
  // in cache/setup.json.
  static void RemoveDotaConfig() {
    try {
      string setup = Path.Combine(Dir, "cache", "setup.json");
      if (!File.Exists(setup)) return;
      Match m = Regex.Match(File.ReadAllText(setup), "\"cfgFile\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
      if (!m.Success) return;
      // This turns escaped backslashes back into single ones, e.g. C:\\Games\\x.cfg becomes
      // C:\Games\x.cfg.
      string cfg = Regex.Unescape(m.Groups[1].Value);
      // Not trusted blindly: it came from a writable file, so only delete our own
      // GSI file, and one that actually exists.
      if (cfg.EndsWith("gamestate_integration_adhd_coach.cfg", StringComparison.OrdinalIgnoreCase) && File.Exists(cfg)) File.Delete(cfg);
    } catch {}
  }

  // Our files are replaced from inside the folder being deleted/updated; a running
  // copy of node.exe holds locks that would break it.
  static void StopRunning() {
    // The trailing separator keeps a sibling folder like "FocusCoach2" from matching, so only node
    // processes started from this install are killed.
    string mark = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    foreach (Process p in Process.GetProcessesByName("node")) {
      try {
        // Reading MainModule can throw for some processes; the catch skips those instead of
        // aborting the loop.
        if (!p.MainModule.FileName.StartsWith(mark, StringComparison.OrdinalIgnoreCase)) continue;
        p.Kill();
        p.WaitForExit(5000);
      } catch {}
    }
  }

  static void Extract(string dir) {
    // The trailing separator makes the prefix test match only paths inside the folder, so a
    // sibling such as "FocusCoach2\x" fails the zip-slip check below.
    string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    Directory.CreateDirectory(root);
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
    using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read)) {
      foreach (ZipArchiveEntry e in z.Entries) {
        string path = Path.GetFullPath(Path.Combine(root, e.FullName));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // no zip-slip
        if (e.FullName.EndsWith("/")) Directory.CreateDirectory(path);
        else { Directory.CreateDirectory(Path.GetDirectoryName(path)); e.ExtractToFile(path, true); }
      }
    }
  }

  static void CreateShortcut(string lnk, string target, string icon) {
    Type wsh = Type.GetTypeFromProgID("WScript.Shell");
    object shell = Activator.CreateInstance(wsh);
    object sc = wsh.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
    Type t = sc.GetType();
    t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
    t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Dir });
    t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon });
    t.InvokeMember("WindowStyle", BindingFlags.SetProperty, null, sc, new object[] { 7 });
    t.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Live coach for Dota 2" });
    t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
  }

  static void RunWithProgress(string text, ThreadStart work) {
    Exception error = null;
    Form f = new Form();
    f.Text = Name;
    f.ClientSize = new System.Drawing.Size(380, 90);
    f.FormBorderStyle = FormBorderStyle.FixedDialog;
    f.StartPosition = FormStartPosition.CenterScreen;
    f.ControlBox = false;
    ProgressBar bar = new ProgressBar();
    bar.Style = ProgressBarStyle.Marquee;
    bar.Bounds = new System.Drawing.Rectangle(20, 50, 340, 20);
    Label lbl = new Label();
    lbl.Text = text;
    lbl.Bounds = new System.Drawing.Rectangle(20, 15, 340, 25);
    lbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
    f.Controls.Add(bar); f.Controls.Add(lbl);
    // The work starts only once the form is shown, so its handle exists before BeginInvoke runs.
    // It runs off the UI thread so the marquee keeps moving.
    f.Shown += delegate {
      // Close is marshalled to the UI thread, and any exception is saved so it can be rethrown
      // after Application.Run returns.
      new Thread(() => { try { work(); } catch (Exception ex) { error = ex; } f.BeginInvoke((MethodInvoker)f.Close); }).Start();
    };
    Application.Run(f);
    // A rethrown failure reaches Main's handler, which shows it and exits with 1, before shortcuts
    // or registry are written.
    if (error != null) throw error;
  }

  static long FolderSize(string dir) {
    long total = 0;
    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length;
    return total;
  }
}

static class AppVersion {
  public const string Value = "0.1.0";
}

/*
 * A three-step Windows Forms wizard that copies payload files embedded in the running assembly
 * into a chosen folder, then creates a Start menu shortcut and an optional desktop shortcut. The
 * step field picks which page Render builds; Forward and the back button change it. The chosen
 * folder and desktop choice live in target and desk, which Save copies out of the step-1 controls
 * before that page is torn down or the install runs. Install does the copying and can also run
 * without the form through a --self-test argument, which skips shortcuts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal class Setup : Form {
  static Color bg = Color.FromArgb(8, 6, 15), panel = Color.FromArgb(23, 15, 36), purple = Color.FromArgb(187, 134, 252), accent = Color.FromArgb(124, 58, 237), white = Color.White, muted = Color.FromArgb(194, 181, 212);
  /// <summary>
  /// Each name is read from the manifest resource "payload." plus the name; elroNia.exe is also the
  /// shortcut target and the program launched at the end.
  /// </summary>
  static readonly string[] Files = { "elroNia.exe", "ANLEITUNG.txt", "Windows.txt", "Fortnite.txt", "Restore.txt", "FPS-Vergleich.html" };
  /// <summary>
  /// 0 is the welcome page, 1 the folder choice, 2 the finished page.
  /// </summary>
  int step;
  string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "elroNia");
  bool desk = true;
  /// <summary>
  /// path and desktop are recreated on every step-1 render and start on every step-2 render, so
  /// each is only meaningful while its page is shown.
  /// </summary>
  Panel body; Button back, next; TextBox path; CheckBox desktop, start;
  Setup() {
    Text = "elroNia | Installation"; ClientSize = new Size(760, 510); MinimumSize = new Size(760, 550);
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = bg; ForeColor = white; Font = new Font("Segoe UI", 10f);
    Panel header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = panel, Padding = new Padding(30, 15, 20, 12) };
    header.Controls.Add(L("⚡ elroNia", 25, purple, true));
    FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, BackColor = panel, Padding = new Padding(20, 8, 10, 4) };
    // Back saves before leaving step 1 because Render clears the page and its inputs; since back
    // is enabled only on step 1, step always goes from 1 to 0.
    next = B("Weiter →", () => Forward()); back = B("← Zurück", () => { if (step == 1) Save(); step--; Render(); }, false);
    footer.Controls.Add(next); footer.Controls.Add(back); footer.Controls.Add(B("Abbrechen", () => Close(), false));
    // Render runs last because it sets the text and state of next and back, which must already
    // exist.
    body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(32, 18, 28, 10), BackColor = bg }; Controls.Add(body); Controls.Add(footer); Controls.Add(header); Render();
  }
  /// <summary>
  /// A MaximumSize width of 670 with height 0 makes long text wrap at 670 pixels with no height
  /// limit.
  /// </summary>
  Label L(string t, int size, Color c, bool bold = false) => new Label { Text = t, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = c, AutoSize = true, MaximumSize = new Size(670, 0), Margin = new Padding(0, 4, 0, 10) };
  Button B(string label, Action a, bool primary = true) {
    Button b = new Button { Text = label, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = white, BackColor = primary ? accent : panel, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Padding = new Padding(11, 6, 11, 6), Margin = new Padding(0, 4, 12, 4) };
    b.FlatAppearance.BorderColor = Color.FromArgb(57, 32, 82); b.Click += delegate { a(); }; return b;
  }
  /// <summary>
  /// Reads the step-1 controls, so it must only be called while that page exists.
  /// </summary>
  void Save() { target = path.Text.Trim(); desk = desktop.Checked; }
  void Render() {
    // Each page is rebuilt from scratch, which is why the step-1 inputs are re-seeded from target
    // and desk.
    body.Controls.Clear();
    FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
    body.Controls.Add(p);
    p.Controls.Add(L("SETUP  •  SCHRITT " + (step + 1) + " / 3", 10, purple, true));
    // Step 2 offers no way back, since the install has already happened.
    back.Enabled = step == 1;
    next.Text = step == 0 ? "Weiter →" : step == 1 ? "Installieren" : "Fertig";
    if (step == 0) {
      p.Controls.Add(L("Willkommen bei elroNia", 27, white, true));
      p.Controls.Add(L("Gaming Optimization • Desktop Beta", 14, purple, true));
      p.Controls.Add(L("Installiere die neue elroNia-App. Melde dich anschließend mit deinem Website-Konto an und nutze deine freigeschalteten Pakete.", 12, muted));
      p.Controls.Add(L("• Keine Administratorrechte erforderlich\n• Keine Änderungen an Windows beim Installieren\n• FREE, BASIC, PRO und ULTIMATE in einer App", 11, white));
    } else if (step == 1) {
      p.Controls.Add(L("Installationsordner wählen", 25, white, true));
      p.Controls.Add(L("Wähle den Speicherort der App. Ein neuer Ordner oder der bisherige elroNia-Ordner wird empfohlen.", 11, muted));
      path = new TextBox { Width = 610, Text = target, BackColor = panel, ForeColor = white, Font = new Font("Segoe UI", 12f) }; p.Controls.Add(path);
      p.Controls.Add(B("Durchsuchen …", () => { using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Installationsordner wählen", SelectedPath = path.Text }) if (d.ShowDialog() == DialogResult.OK) path.Text = d.SelectedPath; }, false));
      desktop = new CheckBox { Text = "Desktop-Verknüpfung erstellen", Checked = desk, AutoSize = true, ForeColor = white }; p.Controls.Add(desktop);
      p.Controls.Add(L("Eine Startmenü-Verknüpfung wird ebenfalls erstellt.", 10, muted));
    } else {
      p.Controls.Add(L("Installation abgeschlossen!", 26, white, true));
      p.Controls.Add(L("Die App wurde installiert. Du kannst dich jetzt anmelden und deine Pakete öffnen.", 12, muted));
      // Shows the absolute path, because Forward expanded target with GetFullPath before
      // installing.
      p.Controls.Add(L(target, 10, purple));
      start = new CheckBox { Text = "elroNia jetzt öffnen", Checked = true, AutoSize = true, ForeColor = white }; p.Controls.Add(start);
    }
  }
  void Forward() {
    if (step == 0) { step = 1; Render(); return; }
    // The app is launched from the installed folder only if the box is ticked; the wizard closes
    // either way.
    if (step == 2) { if (start.Checked) Process.Start(new ProcessStartInfo(Path.Combine(target, "elroNia.exe")) { UseShellExecute = true }); Close(); return; }
    try {
      // Any exception here, including an invalid path from GetFullPath, is shown in a message box
      // and the wizard stays on step 1; step advances only after Install returns.
      Save(); target = Path.GetFullPath(target);
      Install(target, desk, true); step = 2; Render();
    } catch (Exception e) { MessageBox.Show(e.Message, "Installation fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
  }
  static void Install(string dest, bool desktop, bool shortcuts) {
    // A drive root is refused because it equals its own path root, for example "C:\" against
    // "C:\".
    if (String.IsNullOrWhiteSpace(dest) || dest == Path.GetPathRoot(dest)) throw new Exception("Bitte einen eigenen Installationsordner auswählen.");
    // An existing folder is accepted only if it is empty or holds the elroNia.install marker, so
    // reinstalling over a previous install works but a folder with other files is refused.
    bool existed = Directory.Exists(dest); if (existed && Directory.EnumerateFileSystemEntries(dest).Any() && !File.Exists(Path.Combine(dest, "elroNia.install"))) throw new Exception("Der Ordner enthält bereits fremde Dateien. Wähle einen leeren Ordner oder einen neuen Unterordner.");
    // CreateDirectory does nothing if the folder already exists.
    Directory.CreateDirectory(dest); Assembly asm = Assembly.GetExecutingAssembly();
    foreach (string f in Files) {
      string output = Path.Combine(dest, f);
      // FileMode.Create overwrites a file left by an earlier install; a missing resource throws
      // after the earlier files in the list have already been written.
      using (Stream s = asm.GetManifestResourceStream("payload." + f)) { if (s == null) throw new Exception("Installationsdatei fehlt: " + f); using (FileStream o = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None)) s.CopyTo(o); }
    }
    // The marker is written after every payload file has been copied, and it is what lets a later
    // run reuse this folder.
    File.WriteAllText(Path.Combine(dest, "elroNia.install"), "elroNia Desktop Beta");
    if (shortcuts) {
      Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "elroNia.lnk"), dest);
      if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "elroNia.lnk"), dest);
    }
  }
  static void Shortcut(string path, string dir) {
    try {
      // The shell object is created late-bound from its ProgID; any failure is swallowed, so a
      // missing shortcut never fails the install.
      Type shellType = Type.GetTypeFromProgID("WScript.Shell"); dynamic shell = Activator.CreateInstance(shellType);
      dynamic link = shell.CreateShortcut(path);
      link.TargetPath = Path.Combine(dir, "elroNia.exe"); link.WorkingDirectory = dir; link.Description = "elroNia Gaming Optimization"; link.Save();
      // Releases both COM objects explicitly rather than waiting for garbage collection.
      Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
    } catch {}
  }
  [STAThread] static void Main(string[] args) {
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    // With exactly two arguments and the --self-test flag, installs to the given path without
    // shortcuts or a window; exceptions are not caught here.
    if (args.Length == 2 && args[0] == "--self-test") { Install(Path.GetFullPath(args[1]), false, false); return; }
    Application.Run(new Setup());
  }
}

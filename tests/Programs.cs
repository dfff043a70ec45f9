/*
 * Starts the built elroNia.exe and Setup.exe as separate processes from the test output folder and
 * checks their exit codes and the files they leave behind. The installer tests run Setup in
 * self-test mode against fresh temporary folders, which are deleted afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Programs {
  static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

  /// <summary>
  /// Runs one of the built programs as a user starts it (under Mono here) and returns its exit code.
  /// </summary>
  public static int Run(string exe, params string[] args) {
    // Each argument is wrapped in double quotes so that paths containing spaces stay one argument.
    string file = Path.Combine(Bin, exe), line = string.Join(" ", args.Select(a => "\"" + a + "\""));
    // The Mono.Runtime type exists only under Mono, where the exe is handed to mono as its first
    // argument.
    bool mono = Type.GetType("Mono.Runtime") != null;
    using (var p = Process.Start(new ProcessStartInfo(mono ? "mono" : file, mono ? "\"" + file + "\" " + line : line) { UseShellExecute = false })) { p.WaitForExit(); return p.ExitCode; }
  }

  static string NewFolder() { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); }

  [Fact]
  public void AppSelfTestPasses() { Assert.Equal(0, Run("elroNia.exe", "--self-test")); }

  [Fact]
  public void InstallerInstallsAllFilesAndReinstallsOverThem() {
    string dir = NewFolder();
    try {
      Assert.Equal(0, Run("Setup.exe", "--self-test", dir));
      // Ordinal ordering keeps the comparison stable; exactly these seven files must be present.
      Assert.Equal(new[] { "ANLEITUNG.txt", "FPS-Vergleich.html", "Fortnite.txt", "Restore.txt", "Windows.txt", "elroNia.exe", "elroNia.install" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
      Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "elroNia.exe")), File.ReadAllBytes(Path.Combine(dir, "elroNia.exe")));
      // Running again over an existing installation must also succeed.
      Assert.Equal(0, Run("Setup.exe", "--self-test", dir));
    } finally { Directory.Delete(dir, true); }
  }

  [Fact]
  public void InstallerRefusesForeignFolderAndRoot() {
    // A folder holding a file that is not part of the install must be refused and left with only
    // that file.
    string dir = NewFolder(); Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "foreign.txt"), "");
    try {
      Assert.NotEqual(0, Run("Setup.exe", "--self-test", dir));
      Assert.Equal(new[] { "foreign.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    } finally { Directory.Delete(dir, true); }
    // The drive root must be refused, and no exe may be written there.
    string root = Path.GetPathRoot(Bin);
    Assert.NotEqual(0, Run("Setup.exe", "--self-test", root));
    Assert.False(File.Exists(Path.Combine(root, "elroNia.exe")));
  }
}

/*
 * Tests the app's Profile and Tweaks, which change a Fortnite settings file and HKCU values and
 * keep backups under elroNia\backups in local app data. Each test runs inside AsFound, which notes
 * what existed beforehand and afterwards restores the file and deletes only the folders and keys
 * that the test created.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SeldeVo;
using Xunit;

public class Changes {
  static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Backups = Path.Combine(Local, "elroNia", "backups");
  const string Capture = @"Software\Microsoft\Windows\CurrentVersion\GameDVR", Gpu = @"Software\Microsoft\DirectX\UserGpuPreferences";

  /// <summary>
  /// Runs a test that writes to the user's local application data and HKCU, then removes the folders
  /// and the first new key on each key's path it made and puts the file's old text back.
  /// </summary>
  static void AsFound(Action test, string file, string[] folders, params string[] keys) {
    // Null covers both no file path and a missing file; in the cleanup, null means any file the
    // test created is deleted.
    string text = file != null && File.Exists(file) ? File.ReadAllText(file) : null;
    // Only folders absent before the test are deleted afterwards.
    var newFolders = folders.Where(f => !Directory.Exists(f)).ToArray();
    // Each key is split into growing prefixes, e.g. "Software", "Software\Microsoft", and so on;
    // the first prefix that fails to open is the topmost key the test will create, so deleting its
    // tree removes everything below it. A key that already exists yields null and is skipped.
    var newKeys = keys.Select(k => k.Split('\\')).Select(parts => Enumerable.Range(1, parts.Length).Select(n => string.Join("\\", parts.Take(n))).FirstOrDefault(k => { using (var r = Registry.CurrentUser.OpenSubKey(k)) return r == null; })).Where(k => k != null).ToArray();
    try { test(); } finally {
      if (text != null) File.WriteAllText(file, text); else if (file != null && File.Exists(file)) File.Delete(file);
      foreach (var f in newFolders) if (Directory.Exists(f)) Directory.Delete(f, true);
      // Passing false means a key the test never actually created does not throw.
      foreach (var k in newKeys) Registry.CurrentUser.DeleteSubKeyTree(k, false);
    }
  }
  /// <summary>
  /// Gives null when the key is missing.
  /// </summary>
  static object Value(string key, string name) { using (var k = Registry.CurrentUser.OpenSubKey(key)) return k?.GetValue(name); }

  [Fact]
  public void ProfileWritesTheSixValuesAndRestoresThem() {
    string ini = Path.Combine(Local, "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
    string sample = "[ScalabilityGroups]\r\nsg.ResolutionQuality=100.000000\r\nsg.ViewDistanceQuality=3\r\nsg.AntiAliasQuality=3\r\nsg.ShadowQuality=3\r\nsg.PostProcessQuality=3\r\nsg.TextureQuality=3\r\nsg.EffectsQuality=3\r\n\r\n[/Script/FortniteGame.FortGameUserSettings]\r\nFrameRateLimit=0.000000\r\n";
    AsFound(() => {
      // With the EffectsQuality line missing, Apply must fail naming it, leave the file untouched
      // and write no profile.json backup.
      Directory.CreateDirectory(Path.GetDirectoryName(ini)); File.WriteAllText(ini, sample.Replace("sg.EffectsQuality=3\r\n", ""));
      Assert.Contains("sg.EffectsQuality", Assert.ThrowsAny<Exception>(() => Profile.Apply(new[] { 75, 1, 2, 0, 1, 2 })).Message);
      Assert.Equal(sample.Replace("sg.EffectsQuality=3\r\n", ""), File.ReadAllText(ini));
      Assert.False(File.Exists(Path.Combine(Backups, "profile.json")));
      File.WriteAllText(ini, sample);
      Profile.Apply(new[] { 75, 1, 2, 0, 1, 2 });
      // The array maps in the order resolution 75, view distance 1, shadow 2, texture 0, effects
      // 1, post process 2; this differs from the file order, and 75 is written without decimals.
      Assert.Equal(sample.Replace("100.000000", "75").Replace("ViewDistanceQuality=3", "ViewDistanceQuality=1").Replace("ShadowQuality=3", "ShadowQuality=2").Replace("TextureQuality=3", "TextureQuality=0").Replace("EffectsQuality=3", "EffectsQuality=1").Replace("PostProcessQuality=3", "PostProcessQuality=2"), File.ReadAllText(ini));
      // A second Apply while a backup exists is refused.
      Assert.Contains("Bereits gesichert", Assert.ThrowsAny<Exception>(() => Profile.Apply(new[] { 100, 2, 1, 1, 1, 1 })).Message);
      Profile.Restore();
      Assert.Equal(sample, File.ReadAllText(ini));
      // A Restore with no backup left returns a message instead of throwing.
      Assert.Equal("Keine Sicherung vorhanden.", Profile.Restore());
    }, ini, new[] { Path.Combine(Local, "FortniteGame"), Path.Combine(Local, "elroNia") });
  }

  [Fact]
  public void CaptureTweakAppliesAndRestores() {
    AsFound(() => {
      object before = Value(Capture, "HistoricalCaptureEnabled");
      // The capture tweak writes a DWORD 0; Restore must bring back the earlier state, including
      // absence (null), and remove capture.json.
      Tweaks.Apply("capture", "");
      Assert.Equal(0, Value(Capture, "HistoricalCaptureEnabled"));
      using (var k = Registry.CurrentUser.OpenSubKey(Capture)) Assert.Equal(RegistryValueKind.DWord, k.GetValueKind("HistoricalCaptureEnabled"));
      Tweaks.Restore("capture");
      Assert.Equal(before, Value(Capture, "HistoricalCaptureEnabled"));
      Assert.False(File.Exists(Path.Combine(Backups, "capture.json")));
    }, null, new[] { Path.Combine(Local, "elroNia") }, Capture);
  }

  [Fact]
  public void GpuTweakAppendsPreferenceAndRestoreRefusesAChangedValue() {
    // An empty file with the game's exe name gives the GPU tweak a real path, which is used as the
    // registry value name.
    string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), exe = Path.Combine(dir, "FortniteClient-Win64-Shipping.exe");
    Directory.CreateDirectory(dir); File.WriteAllText(exe, "");
    AsFound(() => {
      // With an existing preference string, Apply appends GpuPreference=2 and Restore gives back
      // the original string.
      using (var k = Registry.CurrentUser.CreateSubKey(Gpu)) k.SetValue(exe, "SwapEffectUpgradeEnable=1;");
      Tweaks.Apply("gpu", exe);
      Assert.Equal("SwapEffectUpgradeEnable=1;GpuPreference=2;", Value(Gpu, exe));
      Tweaks.Restore("gpu");
      Assert.Equal("SwapEffectUpgradeEnable=1;", Value(Gpu, exe));
      Tweaks.Apply("gpu", exe);
      // Changing the value after Apply makes Restore refuse and keep gpu.json, so the test removes
      // both the value and the backup itself.
      using (var k = Registry.CurrentUser.CreateSubKey(Gpu)) k.SetValue(exe, "GpuPreference=1;");
      Assert.Contains("zwischenzeitlich verändert", Assert.ThrowsAny<Exception>(() => Tweaks.Restore("gpu")).Message);
      Assert.True(File.Exists(Path.Combine(Backups, "gpu.json")));
      using (var k = Registry.CurrentUser.CreateSubKey(Gpu)) k.DeleteValue(exe);
      File.Delete(Path.Combine(Backups, "gpu.json"));
    }, null, new[] { Path.Combine(Local, "elroNia"), dir }, Gpu);
  }
}

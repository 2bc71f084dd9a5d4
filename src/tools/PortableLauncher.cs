/*
 * Unpacks a client bundle embedded as the resource client.zip into per-user folders under
 * LOCALAPPDATA\SMP, then runs the unpacked launcher and returns its exit code. Main first takes an
 * exclusive lock file. InstallBundle then places the versioned bundle under versions\<version>,
 * and InstallLauncher places the launcher under launcher\<bundle id>. WebView2 is installed from
 * the bundle when the registry shows none. Both installers write into a temporary folder and move
 * it into place, so a half-written copy never takes the final name, and settings reach the
 * launcher through arguments and SMP_* environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Forms;

internal static class PortableLauncher {
  /// <summary>
  /// When a bundle has no smp-version.json, LegacyVersion names its folder and LegacyManifest is
  /// written into the staged copy so that it carries a manifest like newer bundles do.
  /// </summary>
  private const string Manifest = "smp-version.json", LegacyVersion = "0.3.0";
  private const string LegacyManifest = "{\"version\":\"0.3.0\",\"service\":[\"python/SMP-Host.exe\",\"catalog\"]}";
  /// <summary>
  /// Takes the first 16 of the 32 hex digits of the module version ID, which changes with each
  /// build; it keys the launcher folder, the .bundle-id marker and the .omit-bundle- marker.
  /// </summary>
  private static string BundleId(Assembly app) {
    return app.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 16);
  }
  private static string ReadEntry(ZipArchive zip, string name) {
    ZipArchiveEntry entry = zip.GetEntry(name);
    if (entry == null) return null;
    using (StreamReader text = new StreamReader(entry.Open())) return text.ReadToEnd();
  }
  /// <summary>
  /// Finds the version by pattern instead of parsing the JSON: "version": "1.20.3" yields 1.20.3,
  /// while "1.2" or a part longer than six digits throws, so a bad manifest stops the install
  /// before a folder name is chosen.
  /// </summary>
  private static string VersionOf(string manifest) {
    Match match = Regex.Match(manifest ?? "", "\"version\"\\s*:\\s*\"(\\d{1,6}\\.\\d{1,6}\\.\\d{1,6})\"");
    if (!match.Success) throw new InvalidDataException("В комплекте SMP повреждён smp-version.json.");
    return match.Groups[1].Value;
  }
  /// <summary>
  /// Rewrites only the two listed files of an installed version when they are missing or differ
  /// from the bundle, leaving other files untouched; entries absent from the archive are skipped.
  /// </summary>
  private static void RestoreStartupFiles(Assembly app, string directory) {
    string[] files = { "shvi/shvi_core.dll", "app/work/SMP-Absolute-RP/smp/adapters/gta6/open-world-1.0.2.1.zip" };
    using (Stream source = app.GetManifestResourceStream("client.zip"))
    using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read))
    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
      foreach (string file in files) {
        ZipArchiveEntry entry = archive.GetEntry(file);
        if (entry == null) continue;
        string path = Path.Combine(directory, file);
        if (File.Exists(path) && new FileInfo(path).Length == entry.Length) {
          using (FileStream current = File.OpenRead(path))
          using (Stream wanted = entry.Open())
            if (BitConverter.ToString(sha.ComputeHash(current)) == BitConverter.ToString(sha.ComputeHash(wanted))) continue;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The copy goes to a uniquely suffixed sibling first and only then takes the real name
        // through Replace or Move, so the target never holds a partial file.
        string temporary = path + "." + Guid.NewGuid().ToString("N");
        try {
          using (Stream input = entry.Open())
          using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output);
          if (File.Exists(path)) File.Replace(temporary, path, null);
          else {
            // If Move fails but the file now exists, another writer placed it first and that copy
            // is kept; the finally removes any leftover temporary file.
            try { File.Move(temporary, path); }
            catch (IOException) { if (!File.Exists(path)) throw; }
          }
        } finally { File.Delete(temporary); }
      }
    }
  }
  /// <summary>
  /// Writes every file entry under a fresh staging folder; CreateNew makes a duplicate entry name
  /// throw instead of overwriting.
  /// </summary>
  private static void Extract(ZipArchive zip, string staging) {
    staging = Path.GetFullPath(staging);
    Directory.CreateDirectory(staging);
    foreach (ZipArchiveEntry entry in zip.Entries) {
      if (entry.FullName.EndsWith("/")) continue;
      // Each resolved path must lie inside the staging folder plus a separator, so an entry using
      // .. or an absolute path aborts the whole install.
      string target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
      if (!target.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Некорректный путь в комплекте SMP.");
      Directory.CreateDirectory(Path.GetDirectoryName(target));
      using (Stream input = entry.Open()) using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output);
    }
  }
  /// <summary>
  /// Returns the version folder, or null when an omit marker exists and force is false; the out
  /// values are read from the archive before that early return.
  /// </summary>
  private static string InstallBundle(Assembly app, string versions, bool force, out string version, out string releasesUrl, out string endpoint) {
    string id = BundleId(app);
    using (Stream source = app.GetManifestResourceStream("client.zip"))
    using (ZipArchive zip = new ZipArchive(source, ZipArchiveMode.Read)) {
      string manifest = ReadEntry(zip, Manifest);
      version = manifest == null ? LegacyVersion : VersionOf(manifest);
      releasesUrl = (ReadEntry(zip, "releases-url.txt") ?? "").Trim();
      endpoint = (ReadEntry(zip, "server-address.txt") ?? "").Trim();
      Directory.CreateDirectory(versions);
      string destination = Path.Combine(versions, version);
      // .omit-bundle-<id> makes this build skip installing unless forced, and .remove-<version>
      // blocks reuse of the existing folder so it is extracted again.
      string omitted = Path.Combine(versions, ".omit-bundle-" + id);
      string removed = Path.Combine(versions, ".remove-" + version);
      if (!force && File.Exists(omitted)) return null;
      string marker = Path.Combine(destination, ".bundle-id");
      // A folder already stamped with this build's id is reused and only its startup files are
      // repaired; a different id, a missing marker or a .remove- marker falls through to a fresh
      // extract.
      if (!File.Exists(removed) && File.Exists(marker) && File.ReadAllText(marker).Trim() == id) {
        RestoreStartupFiles(app, destination);
        File.Delete(omitted);
        return destination;
      }
      string staging = Path.Combine(versions, ".staging-" + Guid.NewGuid().ToString("N"));
      string previous = null;
      try {
        Extract(zip, staging);
        if (manifest == null) File.WriteAllText(Path.Combine(staging, Manifest), LegacyManifest);
        File.WriteAllText(Path.Combine(staging, ".bundle-id"), id);
        // The existing version is moved aside rather than deleted, so it can be put back if the
        // final move fails.
        if (Directory.Exists(destination)) {
          string old = staging + ".previous";
          // If moving the old folder throws an I/O or access error, the existing install is used
          // as it is, unless a remove or omit marker is present, in which case the error
          // propagates.
          try { Directory.Move(destination, old); }
          catch (IOException) { if (File.Exists(removed) || File.Exists(omitted)) throw; return destination; }
          catch (UnauthorizedAccessException) { if (File.Exists(removed) || File.Exists(omitted)) throw; return destination; }
          previous = old;
        }
        try { Directory.Move(staging, destination); }
        catch { if (previous != null && !Directory.Exists(destination)) Directory.Move(previous, destination); throw; }
        // Markers are cleared only after a successful swap; failing to delete the old copy is
        // ignored because the new version is already in place.
        File.Delete(removed); File.Delete(omitted);
        if (previous != null) {
          try { Directory.Delete(previous, true); }
          catch (IOException) { }
          catch (UnauthorizedAccessException) { }
        }
      } finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
      return destination;
    }
  }
  /// <summary>
  /// Installs the launcher and its WebView2 loader once per build, then deletes the launcher
  /// folders of other builds where it can.
  /// </summary>
  private static string InstallLauncher(Assembly app, string data) {
    string root = Path.Combine(data, "launcher"), directory = Path.Combine(root, BundleId(app));
    string executable = Path.Combine(directory, "smp-launcher.exe");
    if (!File.Exists(executable)) {
      // A staging folder left by an interrupted run is cleared first; if the final move fails but
      // the executable exists, that existing copy is used.
      string temporary = directory + ".staging";
      if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
      Directory.CreateDirectory(temporary);
      using (Stream source = app.GetManifestResourceStream("client.zip"))
      using (ZipArchive zip = new ZipArchive(source, ZipArchiveMode.Read)) {
        foreach (string name in new string[] { "smp-launcher.exe", "WebView2Loader.dll" }) {
          ZipArchiveEntry entry = zip.GetEntry(name);
          if (entry != null)
            using (Stream input = entry.Open()) using (Stream output = File.Create(Path.Combine(temporary, name))) input.CopyTo(output);
        }
      }
      try { Directory.Move(temporary, directory); }
      catch (IOException) { if (!File.Exists(executable)) throw; }
    }
    foreach (string old in Directory.GetDirectories(root))
      if (!string.Equals(old, directory, StringComparison.OrdinalIgnoreCase)) {
        try { Directory.Delete(old, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
    return executable;
  }
  private static bool HasWebView() {
    string[] views = { "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node", "HKEY_CURRENT_USER\\Software" };
    foreach (string root in views) {
      Version version;
      string raw = Registry.GetValue(root + "\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", "") as string;
      if (Version.TryParse(raw, out version) && version > new Version(0, 0, 0, 0)) return true;
    }
    return false;
  }
  private static string Quote(string s) { return "\"" + s + "\""; }
  [STAThread]
  private static int Main(string[] args) {
    // Extract-only mode needs exactly that one argument; it forces InstallBundle past an omit
    // marker, stops after installing and reports errors on stderr instead of in a dialog.
    bool extractOnly = args.Length == 1 && args[0] == "--extract-only";
    FileStream installerLock = null;
    try {
      Assembly app = Assembly.GetExecutingAssembly();
      string data = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "SMP"), versions = Path.Combine(data, "versions");
      Directory.CreateDirectory(versions);
      // FileShare.None on versions.launcher-lock makes a second instance fail here; the lock is
      // held until the finally, including the wait for the launcher.
      try { installerLock = new FileStream(versions + ".launcher-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
      catch (IOException error) { throw new IOException("Не удалось открыть хранилище версий. Закройте другие окна SMP и повторите.", error); }
      string version, releases, endpoint, service = InstallBundle(app, versions, extractOnly, out version, out releases, out endpoint);
      string launcher = InstallLauncher(app, data);
      if (extractOnly) return 0;
      if (!HasWebView()) {
        // When the bundle was omitted, the setup program is copied out of the archive into the
        // launcher folder; otherwise it is expected in the installed version folder.
        string setup = Path.Combine(service ?? Path.GetDirectoryName(launcher), "MicrosoftEdgeWebview2Setup.exe");
        if (service == null)
          using (Stream source = app.GetManifestResourceStream("client.zip"))
          using (ZipArchive zip = new ZipArchive(source, ZipArchiveMode.Read))
          using (Stream input = zip.GetEntry("MicrosoftEdgeWebview2Setup.exe").Open()) using (Stream output = File.Create(setup)) input.CopyTo(output);
        // The registry is checked again after the silent setup exits, and its exit code goes into
        // the error if WebView2 is still not found.
        using (Process installer = Process.Start(setup, "/silent /install")) {
          installer.WaitForExit();
          if (!HasWebView()) throw new IOException("Не удалось установить WebView2. Код " + installer.ExitCode);
        }
      }
      string arguments = "--database " + Quote(Path.Combine(data, "servers.sqlite3")) + " --versions " + Quote(versions);
      if (releases.Length > 0) arguments += " --releases " + Quote(releases);
      ProcessStartInfo start = new ProcessStartInfo(launcher, arguments);
      // Shell execute must be off for the EnvironmentVariables changes below to reach the child
      // process.
      start.UseShellExecute = false;
      start.WorkingDirectory = Path.GetDirectoryName(launcher);
      // A non-blank nickname already in the environment is kept; otherwise a new one, Player_
      // followed by 10 hex digits, is made on each run.
      if (string.IsNullOrWhiteSpace(start.EnvironmentVariables["SMP_NICKNAME"]))
        start.EnvironmentVariables["SMP_NICKNAME"] = "Player_" + Guid.NewGuid().ToString("N").Substring(0, 10);
      // server-address.txt in the installed folder overrides the value read from the archive; an
      // empty result leaves SMP_PUBLIC_ENDPOINT unset.
      if (service != null && File.Exists(Path.Combine(service, "server-address.txt"))) endpoint = File.ReadAllText(Path.Combine(service, "server-address.txt")).Trim();
      if (endpoint.Length > 0) start.EnvironmentVariables["SMP_PUBLIC_ENDPOINT"] = endpoint;
      start.EnvironmentVariables["SMP_BUNDLE_ID"] = BundleId(app);
      start.EnvironmentVariables["SMP_BUNDLE_VERSION"] = version;
      start.EnvironmentVariables["SMP_BUNDLE_ROOT"] = versions;
      using (Process launched = Process.Start(start)) {
        launched.WaitForExit();
        return launched.ExitCode;
      }
    } catch (Exception error) {
      if (extractOnly) { Console.Error.WriteLine(error.Message); return 1; }
      MessageBox.Show(error.Message, "SMP Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    } finally { if (installerLock != null) installerLock.Dispose(); }
  }
}

/*
 * Runs the built PortableLauncher.exe under mono in a private LOCALAPPDATA and HOME, then checks
 * the files it leaves under SMP and the arguments and SMP_* values that the smp-launcher echo
 * program prints. Each test reads these through the Smp, WebViewValue and BundleId helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class PortableLauncherTests {
  private const string Version = "1.0.0", Endpoint = "SMP_PUBLIC_ENDPOINT=";
  /// <summary>
  /// Five levels up from the test output directory, then into the tools project's Debug net48
  /// output, so the tools project must be built first.
  /// </summary>
  private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/tools/bin/Debug/net48/PortableLauncher.exe"));
  /// <summary>
  /// xUnit creates a new class instance for each test, so every test starts with empty temporary
  /// directories.
  /// </summary>
  private readonly string home = Directory.CreateTempSubdirectory().FullName, local = Directory.CreateTempSubdirectory().FullName;
  private string Smp(string path) { return Path.Combine(local, "SMP", path); }
  /// <summary>
  /// The values file that the setup program's registry write creates under this HOME; if it is
  /// absent, the installer did not run.
  /// </summary>
  private string WebViewValue { get { return Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}/values.xml"); } }
  /// <summary>
  /// Assert.Single fails unless exactly one directory exists under launcher, and that directory's
  /// name is used as the bundle id.
  /// </summary>
  private string BundleId { get { return Path.GetFileName(Assert.Single(Directory.GetDirectories(Smp("launcher")))); } }

  // Runs PortableLauncher.exe with mono as users do, with this test's LOCALAPPDATA and HOME and no display.
  private (int Code, string Output, string Error) Run(string arguments = "", string nickname = null) {
    // The executable path is quoted so that a path with spaces stays a single argument to mono.
    ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
    start.Environment["LOCALAPPDATA"] = local;
    start.Environment["HOME"] = home;
    // With no nickname passed, the first test expects a generated Player_ name.
    start.Environment["SMP_NICKNAME"] = nickname;
    start.Environment.Remove("DISPLAY");
    using (Process process = Process.Start(start)) {
      // Stderr is drained asynchronously while stdout is read, so the child process cannot block
      // on a full pipe.
      var error = process.StandardError.ReadToEndAsync();
      string output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return (process.ExitCode, output, error.Result);
    }
  }

  [Fact]
  public void LaunchInstallsBundleAndWebViewAndStartsLauncher() {
    var run = Run();
    Assert.Equal(0, run.Code);
    Assert.Contains("<value name=\"pv\"", File.ReadAllText(WebViewValue));
    Assert.Equal(BundleId, File.ReadAllText(Smp("versions/" + Version + "/.bundle-id")));
    // The echo program prints one argument per line, so this checks both the values and their
    // order.
    Assert.Contains(string.Join("\n", "--database", Smp("servers.sqlite3"), "--versions", Smp("versions"), "--releases", "http://127.0.0.1:8080/releases") + "\n", run.Output);
    Assert.Matches("SMP_NICKNAME=Player_[0-9a-f]{10}\n", run.Output);
    Assert.Contains(Endpoint + "127.0.0.1:7777\n", run.Output);
    Assert.Contains("SMP_BUNDLE_ID=" + BundleId + "\nSMP_BUNDLE_VERSION=" + Version + "\nSMP_BUNDLE_ROOT=" + Smp("versions") + "\n", run.Output);
    Assert.Contains("SMP_NICKNAME=Tester\n", Run("", "Tester").Output);
  }

  [Fact]
  public void ExtractOnlyStartsNothingAndOverridesOmitMarker() {
    var run = Run("--extract-only");
    // Empty output shows that smp-launcher was never started.
    Assert.Equal((0, ""), (run.Code, run.Output));
    Assert.True(File.Exists(Smp("versions/" + Version + "/smp-launcher.exe")));
    Assert.True(File.Exists(Smp("launcher/" + BundleId + "/smp-launcher.exe")));
    Assert.False(File.Exists(WebViewValue));

    Directory.Delete(Smp("versions/" + Version), true);
    // With the version directory deleted and this marker present, a normal run is expected to
    // leave the version directory absent.
    File.WriteAllText(Smp("versions/.omit-bundle-" + BundleId), "");
    run = Run();
    Assert.Equal(0, run.Code);
    Assert.Contains("SMP_BUNDLE_VERSION=" + Version, run.Output);
    Assert.False(Directory.Exists(Smp("versions/" + Version)));
    Assert.True(File.Exists(Smp("launcher/" + BundleId + "/MicrosoftEdgeWebview2Setup.exe")));
    Assert.True(File.Exists(WebViewValue));

    // Running with --extract-only again is expected to restore the version and remove the omit
    // marker.
    Assert.Equal(0, Run("--extract-only").Code);
    Assert.True(File.Exists(Smp("versions/" + Version + "/.bundle-id")));
    Assert.False(File.Exists(Smp("versions/.omit-bundle-" + BundleId)));
  }

  [Fact]
  public void RelaunchRepairsVersionAndRemoveMarkerReinstallsIt() {
    Assert.Equal(0, Run().Code);
    // The next steps change a shipped file, delete another, add a user file, override the server
    // address and add a stale launcher directory.
    string version = Smp("versions/" + Version), adapter = Path.Combine(version, "app/work/SMP-Absolute-RP/smp/adapters/gta6/open-world-1.0.2.1.zip");
    File.WriteAllText(Path.Combine(version, "shvi/shvi_core.dll"), "changed");
    File.Delete(adapter);
    File.WriteAllText(Path.Combine(version, "user.txt"), "mine");
    File.WriteAllText(Path.Combine(version, "server-address.txt"), "127.0.0.1:9999");
    Directory.CreateDirectory(Smp("launcher/0123456789abcdef"));

    var run = Run();
    Assert.Equal(0, run.Code);
    Assert.Contains(Endpoint + "127.0.0.1:9999\n", run.Output);
    // Zero length means the shipped copy, which is empty in this build, replaced the changed file.
    Assert.Equal(0, new FileInfo(Path.Combine(version, "shvi/shvi_core.dll")).Length);
    Assert.True(File.Exists(adapter));
    Assert.True(File.Exists(Path.Combine(version, "user.txt")));
    Assert.False(Directory.Exists(Smp("launcher/0123456789abcdef")));

    // This marker makes the next run delete the whole version, including user.txt, reinstall it
    // and then remove the marker.
    File.WriteAllText(Smp("versions/.remove-" + Version), "");
    Assert.Equal(0, Run().Code);
    Assert.False(File.Exists(Path.Combine(version, "user.txt")));
    Assert.True(File.Exists(Path.Combine(version, "smp-version.json")));
    Assert.False(File.Exists(Smp("versions/.remove-" + Version)));
  }

  [Fact]
  public void FailureIsReportedOnStderrWithExtractOnly() {
    Directory.CreateDirectory(Smp(""));
    // A plain file named versions blocks creating that directory.
    File.WriteAllText(Smp("versions"), "");
    var run = Run("--extract-only");
    Assert.Equal((1, ""), (run.Code, run.Output));
    Assert.Contains(Smp("versions"), run.Error);
  }
}

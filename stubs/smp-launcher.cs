// Stand-in for smp-launcher.exe, the SMP launcher (a separate WebView2 desktop program, not in these sources):
// prints each argument it got and the SMP_* values it was started with, and exits 0.
using System;

internal static class SmpLauncher {
  private static int Main(string[] args) {
    foreach (string argument in args) Console.WriteLine(argument);
    foreach (string name in new string[] { "SMP_NICKNAME", "SMP_PUBLIC_ENDPOINT", "SMP_BUNDLE_ID", "SMP_BUNDLE_VERSION", "SMP_BUNDLE_ROOT" })
      Console.WriteLine(name + "=" + Environment.GetEnvironmentVariable(name));
    return 0;
  }
}

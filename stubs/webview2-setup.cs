// Stand-in for MicrosoftEdgeWebview2Setup.exe, Microsoft's WebView2 runtime installer: records the runtime as installed
// where PortableLauncher's HasWebView looks (Mono keeps HKEY_CURRENT_USER under ~/.mono/registry) and exits 0.
using Microsoft.Win32;

internal static class WebView2Setup {
  private static int Main(string[] args) {
    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", "120.0.0.0");
    return 0;
  }
}

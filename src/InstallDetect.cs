namespace ZenviFen;

using System.Runtime.InteropServices;
using Microsoft.Win32;
using Galrodor.Core;

/// <summary>
/// How this copy is installed, from this product's machine and user records
/// at Software\Galrodor Tools\ZenviFen.
///
/// The classic setup.exe wrote only an Uninstall\ZenviFen key, so
/// checking the product records alone would call that install portable
/// (<see cref="InstallInfo.Detect"/>'s Legacy rung covers it).
/// </summary>
static class InstallDetect
{
    /// <summary>
    /// Every architecture other than Arm64 is treated as x64, both for the manifest and for the
    /// download name.
    /// </summary>
    public static string ProcessArch =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    static InstallRecord? Read(RegistryHive hive)
    {
        try
        {
            // The 64-bit view is used so a 32-bit process still reads the same keys as the
            // installers.
            using var local = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var k = local.OpenSubKey("Software\\Galrodor Tools\\ZenviFen");
            // Missing or non-string values read as empty strings, so a record always has all five
            // fields.
            string S(string n) => k?.GetValue(n) as string ?? "";
            // A missing key gives null, which means no record in this hive; registry errors also
            // give null, so detection falls back to the next rung.
            return k == null ? null
                : new InstallRecord(S("InstallType"), S("InstallLocation"), S("Version"),
                                    S("Scope"), S("ProductCode"));
        }
        catch { return null; }
    }

    /// <summary>Old setup.exe's Uninstall key — the Legacy detection rung.</summary>
    static string? LegacyNsis()
    {
        try
        {
            using var local = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = local.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZenviFen");
            return k?.GetValue("InstallLocation") as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Both machine and user records are passed, along with the legacy key and the running folder,
    /// so per-machine and per-user installs are both recognized.
    /// </summary>
    public static InstallKind Detect(out InstallRecord? match) => InstallInfo.Detect(
        AppContext.BaseDirectory,
        Read(RegistryHive.LocalMachine),
        Read(RegistryHive.CurrentUser),
        LegacyNsis(),
        out match);
}

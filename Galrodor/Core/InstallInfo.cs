namespace Galrodor.Core;

public enum InstallKind { Portable, Msi, Setup }

/// <summary>The installers' registry record; missing values are "".</summary>
public record InstallRecord(string InstallType, string InstallLocation, string Version, string Scope, string ProductCode);

/// <summary>How this copy was installed, and what updating it takes.</summary>
public static class InstallInfo
{
    static bool SameDir(string a, string b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim().TrimEnd('\\', '/'), b.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    static InstallKind? KindOf(string type) => type?.Trim().ToLowerInvariant() switch
    {
        "msi" => InstallKind.Msi,
        "exe" or "nsis" or "setup" => InstallKind.Setup,
        _ => null,
    };

    /// <summary>A machine record, then a user record, installed in appDir gives its kind and is the
    /// match; else the legacy setup.exe location gives Setup (no match); else Portable.</summary>
    public static InstallKind Detect(string appDir, InstallRecord? machine, InstallRecord? user,
                                     string? legacyLocation, out InstallRecord? match)
    {
        foreach (var r in new[] { machine, user })
            if (r != null && SameDir(r.InstallLocation, appDir) && KindOf(r.InstallType) is { } k)
            {
                match = r;
                return k;
            }
        match = null;
        return SameDir(legacyLocation, appDir) ? InstallKind.Setup : InstallKind.Portable;
    }

    /// <summary>The record's version when it parses, else version.</summary>
    public static string Current(string version, InstallRecord? record) =>
        record != null && System.Version.TryParse(record.Version, out _) ? record.Version : version;

    public static string ManifestUrl(string baseUrl, InstallKind kind, string arch) =>
        baseUrl + (baseUrl.Contains('?') ? "&" : "?") + "kind=" + kind.ToString().ToLowerInvariant()
        + "&arch=" + Uri.EscapeDataString(arch);

    /// <summary>.msi for Msi, .exe for Setup, never for Portable.</summary>
    public static bool PackageMatches(string url, InstallKind kind)
    {
        if (kind == InstallKind.Portable) return false;
        var path = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.AbsolutePath : url;
        return path.EndsWith(kind == InstallKind.Msi ? ".msi" : ".exe", StringComparison.OrdinalIgnoreCase);
    }

    public static string DownloadName(string version, InstallKind kind, string arch) =>
        $"ZenviFen-{version}-{kind.ToString().ToLowerInvariant()}-{arch}{(kind == InstallKind.Msi ? ".msi" : ".exe")}";

    /// <summary>msiexec with a verbose log for Msi; the setup.exe silently (/S) for Setup.</summary>
    public static (string Bin, string Args) InstallerCommand(InstallKind kind, string file, string msiLog) =>
        kind == InstallKind.Msi
            ? ("msiexec.exe", $"/i \"{file}\" /passive /norestart /l*v \"{msiLog}\"")
            : (file, "/S");
}

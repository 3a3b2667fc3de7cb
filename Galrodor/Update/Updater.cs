using System.Security.Cryptography;
using System.Text.Json;
using Galrodor.Core;

namespace Galrodor.Update;

/// <summary>What the update server says is the newest version.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
}

public enum UpdateCheck { Invalid, UpCurrent, UpdateAvailable }

public static class Updater
{
    /// <summary>The only signer an installer may carry.</summary>
    public const string Publisher = "Galrodor Tools";

    /// <summary>Names are read case-insensitively; malformed JSON throws.</summary>
    public static UpdateManifest Parse(string json) =>
        JsonSerializer.Deserialize<UpdateManifest>(json, Json.Opts) ?? throw new JsonException("empty manifest");

    /// <summary>Compares the manifest's version with current; a manifest with a bad field is Invalid, and why names it.</summary>
    public static UpdateCheck Evaluate(UpdateManifest m, string current, out string why)
    {
        // Every field is checked first, so a bad address or hash is caught before any download.
        if (!System.Version.TryParse(m.Version, out var v))
            why = $"version '{m.Version}' does not parse";
        else if (!Uri.TryCreate(m.Url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            why = $"url '{m.Url}' is not an absolute http(s) address";
        else if (m.Sha256 is not { Length: 64 } || !m.Sha256.All(Uri.IsHexDigit))
            why = "sha256 is not 64 hex digits";
        else
            why = "";
        if (why != "") return UpdateCheck.Invalid;
        return Normalize(v) > Normalize(System.Version.Parse(current)) ? UpdateCheck.UpdateAvailable : UpdateCheck.UpCurrent;
    }

    // 1.2 and 1.2.0.0 are the same version.
    static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>A check is due with none on record, or 24 hours after the last.</summary>
    public static bool Due(DateTime? lastCheck, DateTime now) =>
        lastCheck is not { } last || now - last >= TimeSpan.FromHours(24);

    /// <summary>The file must hash to the manifest's SHA-256 and be signed by <see cref="Publisher"/>.</summary>
    public static bool VerifyInstaller(string path, UpdateManifest m, Func<string, string?> signer, out string reason)
    {
        // Both must hold: a signed but older installer, for example, fails the hash.
        string hash;
        using (var f = File.OpenRead(path))
        using (var sha = SHA256.Create())
            hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        if (!string.Equals(hash, m.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            reason = "SHA-256 does not match the manifest";
            return false;
        }
        var who = signer(path);
        if (who != Publisher)
        {
            reason = who == null ? "no valid Authenticode signature" : $"signed by '{who}', not {Publisher}";
            return false;
        }
        reason = "";
        return true;
    }
}

using System.Text;
using System.Text.Json;

namespace Galrodor.Update;

/// <summary>Usage counts waiting for the next report, the consent and the rollout bucket.</summary>
public sealed class TelemetryState
{
    /// <summary>0 to 99; a new state starts outside that range until <see cref="EnsureBucket"/>.</summary>
    public int Bucket { get; set; } = -1;
    public bool Consent { get; set; }
    public Dictionary<string, int> Counts { get; set; } = new();
    public DateTime? LastReport { get; set; }

    public void EnsureBucket()
    {
        if (Bucket is < 0 or > 99) Bucket = new Random().Next(100);
    }

    /// <summary>Turning consent off also drops the counts.</summary>
    public void SetConsent(bool on)
    {
        Consent = on;
        if (!on) Counts.Clear();
    }

    /// <summary>Adds one to the count for kind. Consent is checked by the callers, not here.</summary>
    public void Count(string kind)
    {
        Counts[kind] = Counts.GetValueOrDefault(kind) + 1;
    }
}

public static class UpdateClient
{
    public static string WithBucket(string url, int bucket) =>
        url + (url.Contains("?") ? "&" : "?") + "bucket=" + bucket;

    /// <summary>Posts the counts to &lt;baseUrl&gt;/report; on success clears them, sets LastReport
    /// and returns true; any failure returns false and leaves the state as it was.</summary>
    public static async Task<bool> ReportAsync(HttpClient http, string baseUrl, TelemetryState state,
        string product, string version, string channel)
    {
        var body = JsonSerializer.Serialize(new { product, version, channel, bucket = state.Bucket, counts = state.Counts });
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var res = await http.PostAsync(baseUrl.TrimEnd('/') + "/report", content);
            if (!res.IsSuccessStatusCode) return false;
        }
        catch { return false; }
        state.Counts.Clear();
        state.LastReport = DateTime.UtcNow;
        return true;
    }
}

using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TheBoardOfEarrape.Services;

/// <summary>What an activation or deactivation came to, with the message to show.</summary>
public sealed record LicenseResult(bool Ok, string Message);

/// <summary>
/// Asks the licence server to activate or release a key for this machine and keeps the licence it
/// grants in license.json. A kept licence counts only when the server granted it to this machine's
/// fingerprint, so a file copied from another machine shows as unverified.
/// </summary>
public sealed class LicenseClient
{
    private sealed record Request(string Key, string MachineFp);
    private sealed record Reply(bool Ok, string? Message, string? Grant);
    private sealed record Kept(string Key, string MachineFp, DateTime ActivatedAt, string Grant);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Uri server;
    private readonly string licensePath;
    private Kept? kept;

    public LicenseClient(string serverUrl, string licensePath)
    {
        server = new Uri(serverUrl);
        this.licensePath = licensePath;
        // A damaged file counts as no licence.
        try { if (File.Exists(licensePath)) kept = JsonSerializer.Deserialize<Kept>(File.ReadAllText(licensePath)); }
        catch (JsonException) { }
    }

    public string MachineFp { get; } = Fingerprint();
    public bool HasLicense => kept != null;
    public string? Key => kept?.Key;
    public DateTime? ActivatedAt => kept?.ActivatedAt;

    public bool IsValid() => kept != null && !string.IsNullOrEmpty(kept.Grant) && kept.MachineFp == MachineFp;

    public async Task<LicenseResult> ActivateAsync(string key)
    {
        key = key.Trim();
        var reply = await SendAsync("activate", key);
        if (reply == null) return Unreachable();
        bool granted = reply.Ok && !string.IsNullOrEmpty(reply.Grant);
        if (granted)
        {
            kept = new Kept(key, MachineFp, DateTime.UtcNow, reply.Grant!);
            Directory.CreateDirectory(Path.GetDirectoryName(licensePath)!);
            File.WriteAllText(licensePath, JsonSerializer.Serialize(kept));
        }
        return new LicenseResult(granted, reply.Message ?? "");
    }

    /// <summary>Asks the server to release this machine; the kept licence goes only when it agrees.</summary>
    public async Task<LicenseResult> DeactivateAsync()
    {
        if (kept == null) return new LicenseResult(false, LocalizationService.T("Settings.License.StatusNotActivated"));
        var reply = await SendAsync("deactivate", kept.Key);
        if (reply == null) return Unreachable();
        if (reply.Ok)
        {
            kept = null;
            File.Delete(licensePath);
        }
        return new LicenseResult(reply.Ok, reply.Message ?? "");
    }

    private async Task<Reply?> SendAsync(string action, string key)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(server, action), new Request(key, MachineFp));
            // A refusal comes with an error status and a reply body all the same.
            return await response.Content.ReadFromJsonAsync<Reply>();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private static LicenseResult Unreachable() => new(false, LocalizationService.T("Settings.License.Unreachable"));

    /// <summary>
    /// A hash of what names this machine and stays the same between starts: the machine name, the
    /// user's domain and the processor count.
    /// </summary>
    private static string Fingerprint()
    {
        var id = $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.ProcessorCount}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)), 0, 8);
    }
}

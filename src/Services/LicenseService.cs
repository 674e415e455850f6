/*
 * Tracks which licence tier is active and what it allows, activating and deactivating it against a
 * licence server over HTTP. The activation, with its key and a lasting installation id, is stored
 * as JSON encrypted with Windows DPAPI for the current user. Load restores it into the shared
 * static Current, which stays at the default LicenseInfo until Load or an activation sets it.
 * CanAddDevice reads Current to enforce the tier's device limit. Any failure to read the stored
 * activation falls back to the default LicenseInfo instead of throwing.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelraLin.Services;

public sealed class LicensePayload
{
    public string LicenseId { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Tier { get; set; } = LicenseTier.Free.ToString();
    public DateTime IssuedUtc { get; set; }
    public DateTime UpdatesUntilUtc { get; set; }
}

public sealed class LicenseInfo
{
    public LicenseTier Tier { get; init; }
    public string Customer { get; init; } = "Free user";
    public string LicenseId { get; init; } = "FREE";
    public DateTime? UpdatesUntilUtc { get; init; }
    /// <summary>
    /// Free and any other unlisted tier fall to the default of 3 devices.
    /// </summary>
    public int DeviceLimit => Tier switch
    {
        LicenseTier.Standard => 10,
        LicenseTier.Pro => 25,
        LicenseTier.Business => 100,
        _ => 3
    };
    public bool IsPaid => Tier != LicenseTier.Free;
    /// <summary>
    /// Free always counts as up to date. A paid licence stays active through the whole UTC day its
    /// updates end on, since only dates are compared.
    /// </summary>
    public bool UpdatesActive => !IsPaid || UpdatesUntilUtc.HasValue && UpdatesUntilUtc.Value.Date >= DateTime.UtcNow.Date;
    public string DisplayName => Tier == LicenseTier.Free ? "Free" : Tier.ToString();
}

/// <summary>
/// Keeps the key and installation id beside the tier, so deactivation can send the same pair the
/// server saw at activation.
/// </summary>
internal sealed class StoredActivation
{
    public string LicenseKey { get; set; } = "";
    public string InstallationId { get; set; } = "";
    public LicenseInfo Info { get; set; } = new();
}

internal sealed class ActivateResponse
{
    public bool Activated { get; set; }
    public string Error { get; set; }
    public string LicenseId { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Tier { get; set; } = "";
    public DateTime UpdatesUntilUtc { get; set; }
}

internal sealed class DeactivateResponse
{
    public bool Deactivated { get; set; }
    public string Error { get; set; }
}

public static class LicenseService
{
    public const string LicenseServerUrl = "https://licensing.example";
    /// <summary>
    /// One shared client with a 15-second timeout serves every request; the API paths below are
    /// relative to its base address.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(LicenseServerUrl), Timeout = TimeSpan.FromSeconds(15) };
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelraLin");
    private static readonly string LicensePath = Path.Combine(Folder, "license.dat");
    private static readonly string InstallationPath = Path.Combine(Folder, "installation.id");
    private static StoredActivation? _stored;
    public static LicenseInfo Current { get; private set; } = new();

    public static void Load()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            if (!File.Exists(LicensePath)) { Current = new LicenseInfo(); return; }
            // With CurrentUser scope only the same Windows account can decrypt the file; for
            // anyone else this throws and the catch resets to the default licence.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(LicensePath), null, DataProtectionScope.CurrentUser);
            _stored = JsonSerializer.Deserialize<StoredActivation>(bytes);
            Current = _stored?.Info ?? new LicenseInfo();
        }
        catch { _stored = null; Current = new LicenseInfo(); }
    }

    public static async Task<(bool Ok, string Message)> ActivateAsync(string key)
    {
        key = key.Trim();
        if (string.IsNullOrWhiteSpace(key)) return (false, "Enter a licence key.");
        try
        {
            var installationId = GetInstallationId();
            using var response = await Http.PostAsJsonAsync("/api/licences/activate", new
            {
                licenseKey = key,
                installationId,
                deviceName = Environment.MachineName
            });
            // The body is parsed whatever the status code, so an error message the server puts in
            // the JSON can reach the user. A body that is not JSON throws and lands in the general
            // catch.
            var result = JsonSerializer.Deserialize<ActivateResponse>(await response.Content.ReadAsStringAsync(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (!response.IsSuccessStatusCode || result?.Activated != true)
                return (false, result?.Error ?? $"Activation failed ({(int)response.StatusCode}).");
            // A Free or unrecognised tier from the server is refused instead of stored.
            if (!Enum.TryParse<LicenseTier>(result.Tier, true, out var tier) || tier == LicenseTier.Free)
                return (false, "The server returned an invalid licence tier.");
            var info = new LicenseInfo
            {
                Tier = tier,
                Customer = string.IsNullOrWhiteSpace(result.Customer) ? "Licensed user" : result.Customer,
                LicenseId = result.LicenseId,
                UpdatesUntilUtc = result.UpdatesUntilUtc
            };
            _stored = new StoredActivation { LicenseKey = key, InstallationId = installationId, Info = info };
            // Saving before setting Current means a failed write leaves the previous licence in
            // effect and reports failure.
            Save(_stored);
            Current = info;
            return (true, $"{info.DisplayName} licence activated successfully.");
        }
        catch (TaskCanceledException) { return (false, "The licence server did not respond in time. Check your internet connection and try again."); }
        catch (HttpRequestException ex) { return (false, "Could not contact the WelraLin licence server: " + ex.Message); }
        catch (Exception ex) { return (false, "The licence could not be activated: " + ex.Message); }
    }

    public static async Task<(bool Ok, string Message)> DeactivateAsync()
    {
        var current = _stored;
        // With no stored activation, for example after Load failed, nothing is sent to the server
        // and only the local file is removed.
        if (current is not null)
        {
            try
            {
                using var response = await Http.PostAsJsonAsync("/api/licences/deactivate", new
                {
                    licenseKey = current.LicenseKey,
                    installationId = current.InstallationId
                });
                var result = JsonSerializer.Deserialize<DeactivateResponse>(await response.Content.ReadAsStringAsync(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A server refusal or a network error returns before the local licence is touched,
                // so the installation keeps its tier until the server confirms.
                if (!response.IsSuccessStatusCode || result?.Deactivated != true)
                    return (false, result?.Error ?? "The licence server could not deactivate this installation.");
            }
            catch (Exception ex)
            {
                return (false, "Could not contact the licence server to deactivate this installation: " + ex.Message);
            }
        }
        // A file that cannot be deleted is ignored and the in-memory licence is still reset, but
        // Load would restore it on the next start.
        try { if (File.Exists(LicensePath)) File.Delete(LicensePath); } catch { }
        _stored = null;
        Current = new LicenseInfo();
        return (true, "Licence deactivated. WelraLin is now using the Free plan.");
    }

    public static bool CanAddDevice(int currentDeviceCount, out string message)
    {
        var limit = Current.DeviceLimit;
        // Example: Free allows 3 devices, so adding is allowed with 2 devices and refused with 3.
        if (currentDeviceCount < limit) { message = ""; return true; }
        message = $"Your {Current.DisplayName} licence allows up to {limit} monitored devices. Delete a device or activate a higher licence tier to add another device.";
        return false;
    }

    private static string GetInstallationId()
    {
        Directory.CreateDirectory(Folder);
        if (File.Exists(InstallationPath))
        {
            var existing = File.ReadAllText(InstallationPath).Trim();
            if (!string.IsNullOrWhiteSpace(existing)) return existing;
        }
        // The id is a 32-character hex GUID created once and reused by later activations; an empty
        // file gets a new one.
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(InstallationPath, id);
        return id;
    }

    private static void Save(StoredActivation state)
    {
        Directory.CreateDirectory(Folder);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        File.WriteAllBytes(LicensePath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }
}

/*
 * Tracks the app's license state by posting a key and device fingerprint to an HTTPS license
 * endpoint, mapping the JSON reply to a LicenseState, and keeping a protected local cache of the
 * last licensed reply for offline use. Every public path ends in SetState, which updates Current
 * and raises StateChanged, so listeners see each outcome, failures included. ActivateAsync works
 * from a key the user typed. ValidateForOperationAsync and DeactivateAsync work from the cached
 * key, so they fall back to Preview when no cache exists. InitializeAsync reads only the cache and
 * never calls the server.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PelsaDex.Infrastructure;
using PelsaDex.Models;

namespace PelsaDex.Services;

public sealed partial class LicenseService : IDisposable
{
    private const string ProductId = "pelsadex";
    private const string AppVersion = "2.1.0";
    private readonly AppConfiguration _configuration;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient itself; Dispose checks it so a
    /// caller-supplied client is left for the caller to dispose.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>
    /// Starts as Preview until a method replaces it; this initial value does not raise
    /// StateChanged.
    /// </summary>
    public LicenseState Current { get; private set; } = LicenseState.Preview();
    public event EventHandler? StateChanged;

    public LicenseService(AppConfiguration configuration, HttpClient? client = null)
    {
        _configuration = configuration;
        _ownsClient = client is null;
        _http = client ?? new HttpClient();
        // The timeout is applied even to a caller-supplied client. HttpClient throws if its
        // timeout is changed after it has already sent a request.
        _http.Timeout = TimeSpan.FromSeconds(configuration.RequestTimeoutSeconds);
    }

    public async Task InitializeAsync()
    {
        SetState(await LoadOfflineStateAsync());
    }

    public async Task<LicenseState> ActivateAsync(string enteredKey, CancellationToken cancellationToken = default)
    {
        var key = NormalizeKey(enteredKey);
        // The key is trimmed and upper-cased before matching, so a lowercase key with surrounding
        // spaces still passes the uppercase-only pattern; a failing key is rejected locally
        // without a request.
        if (!KeyPattern().IsMatch(key))
            return SetState(new LicenseState(LicenseStatus.Invalid, "Enter a valid AVMC license key."));
        // A missing, relative or non-HTTPS base URL yields ServerUnavailable without touching the
        // cache or the network.
        if (!TryGetEndpoint("activate", out var endpoint))
            return SetState(new LicenseState(LicenseStatus.ServerUnavailable, "License server is not configured. Preview Mode remains active."));

        var request = new LicenseRequest(key, DeviceFingerprintService.Create(), ProductId, AppVersion);
        return await SendAsync(endpoint, request, key, cancellationToken);
    }

    public async Task<LicenseState> ValidateForOperationAsync(CancellationToken cancellationToken = default)
    {
        // A cache that is missing, fails to unprotect or fails to parse all read as null, so there
        // is no key to validate and the state drops to Preview.
        var cached = await ReadCacheAsync();
        if (cached is null)
            return SetState(LicenseState.Preview());
        if (!TryGetEndpoint("validate", out var endpoint))
            return SetState(EvaluateOffline(cached));

        var request = new LicenseRequest(cached.LicenseKey, DeviceFingerprintService.Create(), ProductId, AppVersion);
        // Passing true enables the offline fallback: a network, timeout or JSON failure re-reads
        // the cache and applies EvaluateOffline instead of reporting ServerUnavailable.
        return await SendAsync(endpoint, request, cached.LicenseKey, cancellationToken, true);
    }

    public async Task<LicenseState> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var cached = await ReadCacheAsync();
        if (cached is null)
            return SetState(LicenseState.Preview());
        if (!TryGetEndpoint("deactivate", out var endpoint))
            return SetState(new LicenseState(LicenseStatus.ServerUnavailable, "License server is not configured; device deactivation requires an online server."));

        try
        {
            using var response = await _http.PostAsJsonAsync(endpoint,
                new LicenseRequest(cached.LicenseKey, DeviceFingerprintService.Create(), ProductId, AppVersion),
                cancellationToken);
            var body = await response.Content.ReadFromJsonAsync<LicenseResponse>(cancellationToken);
            // The cache is removed only when the server both returns a success code and reports
            // DEACTIVATED, compared case-insensitively.
            if (response.IsSuccessStatusCode && string.Equals(body?.Status, "DEACTIVATED", StringComparison.OrdinalIgnoreCase))
            {
                DeleteCache();
                return SetState(LicenseState.Preview("This device was deactivated. You can activate the license on another eligible device."));
            }
            // Other replies go through MapResponse, but unlike SendAsync this path neither writes
            // nor deletes the cache.
            return SetState(MapResponse(body, cached.LicenseKey));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return SetState(new LicenseState(LicenseStatus.ServerUnavailable, "Could not reach the license server. No local activation data was removed."));
        }
    }

    private async Task<LicenseState> SendAsync(Uri endpoint, LicenseRequest request, string key, CancellationToken cancellationToken, bool useOfflineOnNetworkFailure = false)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(endpoint, request, cancellationToken);
            var body = await response.Content.ReadFromJsonAsync<LicenseResponse>(cancellationToken);
            var state = MapResponse(body, key);
            // Only states that allow licensed actions are cached. Both timestamps are set to now,
            // which restarts the offline grace window and the clock-rollback reference point.
            if (state.AllowsLicensedActions)
            {
                var now = DateTimeOffset.UtcNow;
                await WriteCacheAsync(new CachedLicense(key, state.Status.ToString(), state.Plan, state.ExpiresAtUtc, now, now, state.DeviceStatus));
            }
            else if (state.Status is LicenseStatus.Revoked or LicenseStatus.Suspended or LicenseStatus.Invalid or LicenseStatus.DeviceLimitReached)
            {
                DeleteCache();
            }
            return SetState(state);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Activation passes false here, so a failed activation never reuses an older cached
            // license.
            if (useOfflineOnNetworkFailure)
            {
                var cached = await ReadCacheAsync();
                if (cached is not null) return SetState(EvaluateOffline(cached));
            }
            return SetState(new LicenseState(LicenseStatus.ServerUnavailable, "Could not reach the license server. Preview Mode remains active."));
        }
    }

    private LicenseState EvaluateOffline(CachedLicense cache)
    {
        var now = DateTimeOffset.UtcNow;
        // A clock more than five minutes behind the last seen time counts as rolled back. Example:
        // with LastSeenUtc 12:00, a clock reading of 11:54 gives Invalid, while 11:56 passes.
        if (now < cache.LastSeenUtc.AddMinutes(-5))
            return new LicenseState(LicenseStatus.Invalid, "The system clock moved backwards. Connect to validate the license online.", cache.Plan, cache.ExpiresAtUtc, cache.DeviceStatus, cache.LastValidatedUtc, Mask(cache.LicenseKey));
        // Expiry is checked before grace, so an expired cache reports Expired even inside the
        // grace window; a null expiry never expires offline.
        if (cache.ExpiresAtUtc is { } expiresAt && now >= expiresAt)
            return new LicenseState(LicenseStatus.Expired, "Your license has expired. Renew to continue using licensed features.", cache.Plan, expiresAt, cache.DeviceStatus, cache.LastValidatedUtc, Mask(cache.LicenseKey));
        // Example: with OfflineGraceDays 7 and LastValidatedUtc ten days ago, the check fails and
        // the result is ServerUnavailable; at exactly seven days it is still OfflineGrace.
        if (now - cache.LastValidatedUtc <= TimeSpan.FromDays(_configuration.OfflineGraceDays))
            return new LicenseState(LicenseStatus.OfflineGrace, "License server unavailable. Licensed features remain available during the offline grace period.", cache.Plan, cache.ExpiresAtUtc, cache.DeviceStatus, cache.LastValidatedUtc, Mask(cache.LicenseKey));
        return new LicenseState(LicenseStatus.ServerUnavailable, "Online validation is required because the offline grace period ended.", cache.Plan, cache.ExpiresAtUtc, cache.DeviceStatus, cache.LastValidatedUtc, Mask(cache.LicenseKey));
    }

    private static LicenseState MapResponse(LicenseResponse? response, string key)
    {
        if (response is null)
            return new LicenseState(LicenseStatus.ServerUnavailable, "The license server returned an unreadable response.");
        // Status is trimmed and upper-cased, so " active " maps to Active; a null or unrecognised
        // status becomes Invalid.
        var status = response.Status?.Trim().ToUpperInvariant() switch
        {
            "ACTIVE" or "VALID" => LicenseStatus.Active,
            "EXPIRED" => LicenseStatus.Expired,
            "REVOKED" => LicenseStatus.Revoked,
            "SUSPENDED" => LicenseStatus.Suspended,
            "DEVICE_LIMIT_REACHED" => LicenseStatus.DeviceLimitReached,
            "ACTIVATION_DEADLINE_EXPIRED" => LicenseStatus.ActivationDeadlineExpired,
            "SERVER_UNAVAILABLE" => LicenseStatus.ServerUnavailable,
            _ => LicenseStatus.Invalid
        };
        // The local message is only a fallback, because a non-blank server message replaces it.
        // ServerUnavailable has no case of its own here and gets the default text.
        var message = status switch
        {
            LicenseStatus.Active => "License active.",
            LicenseStatus.DeviceLimitReached => "This license is already activated on another computer. Deactivate it there or contact Quarator Technologies LLC.",
            LicenseStatus.Expired => "Your PelsaDex license has expired. Renew it to continue using licensed features.",
            LicenseStatus.Revoked => "This license has been revoked.",
            LicenseStatus.Suspended => "This license is suspended.",
            LicenseStatus.ActivationDeadlineExpired => "The activation deadline for this license has expired.",
            _ => "The license is not valid for this product."
        };
        // LastValidatedUtc is stamped with the current time for every readable reply, whatever its
        // status.
        return new LicenseState(status, string.IsNullOrWhiteSpace(response.Message) ? message : response.Message, response.Plan, response.ExpiresAtUtc, response.DeviceStatus, DateTimeOffset.UtcNow, Mask(key));
    }

    private bool TryGetEndpoint(string action, out Uri endpoint)
    {
        // On false the out value is null, so callers must check the return value before using it.
        endpoint = null!;
        if (!Uri.TryCreate(_configuration.LicenseApiBaseUrl, UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
            return false;
        endpoint = new Uri(baseUri, $"wp-json/quarator-license/v1/{action}");
        return true;
    }

    private async Task<LicenseState> LoadOfflineStateAsync()
    {
        var cached = await ReadCacheAsync();
        return cached is null ? LicenseState.Preview() : EvaluateOffline(cached);
    }

    private async Task<CachedLicense?> ReadCacheAsync()
    {
        try
        {
            if (!File.Exists(AppPaths.LicenseCacheFile)) return null;
            // Any exception from the read, unprotect or deserialize steps is caught below and
            // turned into null.
            return JsonSerializer.Deserialize<CachedLicense>(DpapiService.Unprotect(await File.ReadAllBytesAsync(AppPaths.LicenseCacheFile)));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The whole record is serialized, passed through DpapiService.Protect and overwrites any
    /// previous cache file.
    /// </summary>
    private async Task WriteCacheAsync(CachedLicense cache) =>
        await File.WriteAllBytesAsync(AppPaths.LicenseCacheFile, DpapiService.Protect(JsonSerializer.SerializeToUtf8Bytes(cache)));

    private static void DeleteCache()
    {
        // Deletion errors are ignored, so the caller's state change still happens even if the file
        // stays.
        try { if (File.Exists(AppPaths.LicenseCacheFile)) File.Delete(AppPaths.LicenseCacheFile); } catch { }
    }

    /// <summary>
    /// The event fires on every call, even when the new state equals the old one, and the same
    /// state is returned so callers can chain it.
    /// </summary>
    private LicenseState SetState(LicenseState state)
    {
        Current = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return state;
    }

    /// <summary>
    /// Property names are snake_case to match the server's JSON fields.
    /// </summary>
    private sealed record LicenseRequest(
        [property: JsonPropertyName("license_key")] string LicenseKey,
        [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
        [property: JsonPropertyName("product_id")] string ProductId,
        [property: JsonPropertyName("app_version")] string AppVersion);

    private sealed record LicenseResponse(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("plan")] string? Plan,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAtUtc,
        [property: JsonPropertyName("device_status")] string? DeviceStatus);

    /// <summary>
    /// Has no JsonPropertyName attributes, so the cache file uses the default property names;
    /// Status holds the enum name as a string.
    /// </summary>
    private sealed record CachedLicense(
        string LicenseKey,
        string Status,
        string? Plan,
        DateTimeOffset? ExpiresAtUtc,
        DateTimeOffset LastValidatedUtc,
        DateTimeOffset LastSeenUtc,
        string? DeviceStatus);

    /// <summary>
    /// Null becomes an empty string, so this never throws.
    /// </summary>
    public static string NormalizeKey(string? key) => (key ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Four groups of four characters after the AVMC- prefix, drawn from A–Z and 2–9, so the digits
    /// 0 and 1 and all lowercase letters are rejected.
    /// </summary>
    [GeneratedRegex("^AVMC-[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}$")]
    private static partial Regex KeyPattern();

    /// <summary>
    /// Keeps only the last four characters. Example: AVMC-ABCD-EFGH-JKLM-NPQR masks to
    /// AVMC-••••-••••-••••-NPQR, and keys shorter than nine characters get the short mask.
    /// </summary>
    private static string Mask(string key) => key.Length < 9 ? "AVMC-••••" : $"AVMC-••••-••••-••••-{key[^4..]}";

    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}

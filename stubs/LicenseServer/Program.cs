// Stand-in for the vendor's Quarator license server, which cannot be had here. It takes the requests that
// LicenseService posts, but it has issued no keys: it refuses every one with status INVALID and the reason,
// and never answers ACTIVE, VALID or DEACTIVATED.
using System.Text.Json.Serialization;

var app = WebApplication.CreateBuilder(args).Build();
foreach (var action in new[] { "activate", "validate", "deactivate" })
    app.MapPost($"/wp-json/quarator-license/v1/{action}", (LicenseRequest request) => Results.Json(
        new { status = "INVALID", message = $"This license server has issued no keys, so it cannot {action} {request.LicenseKey}." },
        statusCode: StatusCodes.Status403Forbidden));
app.Run();

sealed record LicenseRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
    [property: JsonPropertyName("product_id")] string ProductId,
    [property: JsonPropertyName("app_version")] string AppVersion);

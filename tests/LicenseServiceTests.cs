using System.Net;
using PelsaDex.Infrastructure;
using PelsaDex.Models;
using PelsaDex.Services;

namespace PelsaDex.Tests;

public sealed class LicenseServiceTests : DataDirectoryTest
{
    /// <summary>
    /// Counts StateChanged raises over one whole test.
    /// </summary>
    private int _stateChanges;

    private LicenseService Service(string baseUrl, HttpClient? client = null)
    {
        var service = new LicenseService(new AppConfiguration { LicenseApiBaseUrl = baseUrl }, client);
        service.StateChanged += (_, _) => _stateChanges++;
        return service;
    }

    [Fact]
    public async Task ActivationIsRefusedByTheStandInServer()
    {
        var baseUrl = Environment.GetEnvironmentVariable("PELSADEX_LICENSE_SERVER")
            ?? throw new InvalidOperationException("PELSADEX_LICENSE_SERVER is not set: run the tests with test.sh.");
        // A cached activation must be gone once the server refuses the key.
        await File.WriteAllTextAsync(AppPaths.LicenseCacheFile, "previous activation");
        using var service = Service(baseUrl);

        // Surrounding spaces and lowercase are accepted; the mask keeps the last group in
        // uppercase.
        var state = await service.ActivateAsync("  avmc-abcd-efgh-jkmn-pq23 ");

        Assert.Equal(LicenseStatus.Invalid, state.Status);
        Assert.Contains("has issued no keys", state.Message);
        Assert.EndsWith("PQ23", state.MaskedKey);
        Assert.False(File.Exists(AppPaths.LicenseCacheFile));
        // A refusal raises StateChanged exactly once.
        Assert.Equal(1, _stateChanges);
    }

    [Fact]
    public async Task PathsThatNeedNoServer()
    {
        using var service = Service("http://license.example/");

        // Both keys fail the local format check, so no request is sent.
        foreach (var key in new[] { "", "AVMC-1234-ABCD-EFGH-JKLM" })
            Assert.Equal(new LicenseState(LicenseStatus.Invalid, "Enter a valid AVMC license key."), await service.ActivateAsync(key));
        // This base URL counts as not configured, so no request is made.
        var unconfigured = await service.ActivateAsync("AVMC-ABCD-EFGH-JKMN-PQ23");
        Assert.Equal((LicenseStatus.ServerUnavailable, "License server is not configured. Preview Mode remains active."), (unconfigured.Status, unconfigured.Message));
        Assert.Equal(LicenseState.Preview(), await service.ValidateForOperationAsync());
        Assert.Equal(LicenseState.Preview(), await service.DeactivateAsync());

        // A cache file that is not protected data is ignored and the state stays Preview.
        await File.WriteAllTextAsync(AppPaths.LicenseCacheFile, "not a protected license");
        await service.InitializeAsync();
        Assert.Equal(LicenseState.Preview(), service.Current);
        // Six changes: two refusals, the unconfigured activation, validate, deactivate and
        // initialize.
        Assert.Equal(6, _stateChanges);
    }

    [Fact]
    public async Task UnreachableServerLeavesPreview()
    {
        // Nothing listens on port 1, so the request fails.
        using var service = Service("https://localhost:1/");

        var state = await service.ActivateAsync("AVMC-ABCD-EFGH-JKMN-PQ23");

        Assert.Equal(LicenseStatus.ServerUnavailable, state.Status);
        Assert.StartsWith("Could not reach the license server", state.Message);
    }

    [Fact]
    public async Task RefusalsAreMapped()
    {
        var answer = "";
        // The handler reads answer on every request, so each call gets the text set just before
        // it.
        using var client = new HttpClient(new AnsweringHandler(() => answer));
        using var service = Service("https://license.test/", client);

        answer = """{"status":"DEVICE_LIMIT_REACHED"}""";
        var limit = await service.ActivateAsync("AVMC-ABCD-EFGH-JKMN-PQ23");
        // The status is matched regardless of case, and a blank message gives the default text.
        answer = """{"status":"revoked","message":" "}""";
        var revoked = await service.ActivateAsync("AVMC-ABCD-EFGH-JKMN-PQ23");
        // A body that is not JSON is reported as ServerUnavailable.
        answer = "<html>maintenance</html>";
        var unreadable = await service.ActivateAsync("AVMC-ABCD-EFGH-JKMN-PQ23");

        Assert.Equal((LicenseStatus.DeviceLimitReached, "This license is already activated on another computer. Deactivate it there or contact Quarator Technologies LLC."), (limit.Status, limit.Message));
        Assert.Equal((LicenseStatus.Revoked, "This license has been revoked."), (revoked.Status, revoked.Message));
        Assert.Equal(LicenseStatus.ServerUnavailable, unreadable.Status);
    }

    private sealed class AnsweringHandler(Func<string> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent(answer()) });
    }
}

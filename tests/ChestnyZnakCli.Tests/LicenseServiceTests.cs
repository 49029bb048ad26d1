using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The licence service as the main window calls it, with a data folder of the test's own (the
/// service's first argument; the program passes null, its data folder) whose setting names a
/// licence server that refuses everything.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "license-tests-" + Guid.NewGuid().ToString("N"));

    public LicenseServiceTests()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, LicenseService.ServerSettingFile), "https://licence.test/");
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>A licence server that answers every request with 403 and its reason, and keeps what it was asked.</summary>
    private sealed class RefusingServer(string? state, string message) : HttpMessageHandler
    {
        public List<(Uri Address, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add((request.RequestUri!, body));
            return new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { state, message }), Encoding.UTF8, "application/json")
            };
        }
    }

    [Fact]
    public async Task A_refused_key_gives_a_snapshot_that_is_not_valid_with_the_servers_state_and_message()
    {
        var server = new RefusingServer(LicenseService.StateRevoked, "Ключ отозван.");
        var service = new LicenseService(_folder, server);

        var snapshot = await service.ActivateAsync(" AAAA-BBBB-CCCC ");

        Assert.False(snapshot.Valid);
        Assert.Equal(LicenseService.StateRevoked, snapshot.State);
        Assert.Equal("Ключ отозван.", snapshot.Message);
        Assert.Null(snapshot.Claims);
        // The key went to the server's address with this computer's id.
        var (address, body) = Assert.Single(server.Requests);
        Assert.Equal("https://licence.test/licensing/activate", address.AbsoluteUri);
        Assert.Contains("\"key\":\"AAAA-BBBB-CCCC\"", body);
        Assert.Contains(z.MachineFingerprint.Compute(), body);
        // The licence on record stays as it was: none.
        Assert.Equal(LicenseService.StateMissing, service.Peek().State);
        Assert.False(service.Peek().Valid);
    }

    [Fact]
    public async Task A_start_with_no_licence_on_disk_is_missing_and_stays_so_after_the_online_check()
    {
        var service = new LicenseService(_folder, new RefusingServer(null, "Для этого компьютера лицензия не найдена."));

        // The window's start: the licence on disk, then the online check of a computer without one.
        var start = service.CurrentSnapshot();
        Assert.False(start.Valid);
        Assert.Equal(LicenseService.StateMissing, start.State);
        Assert.Null(start.Claims);

        var online = await service.CheckOnlineAsync();
        var latest = service.CurrentSnapshot();

        Assert.False(online.Valid);
        Assert.Equal(LicenseService.StateMissing, online.State);
        Assert.False(latest.Valid);
        Assert.Equal(LicenseService.StateMissing, latest.State);
        Assert.Equal("Для этого компьютера лицензия не найдена.", latest.Message);
        Assert.Null(latest.Claims);
    }

    [Fact]
    public void A_cached_licence_whose_signature_does_not_check_is_not_valid()
    {
        var now = DateTimeOffset.UtcNow;
        var claims = new LicenseClaims(Guid.NewGuid().ToString(), "full", z.MachineFingerprint.Compute(),
            now.AddDays(-1), now.AddYears(1), now.AddDays(30), Trial: false, TransferUsed: false, Features: []);
        var stored = new LicenseService.StoredLicense(
            Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims)), Base64Url(RandomNumberGenerator.GetBytes(256)), CheckedAt: now);
        File.WriteAllText(Path.Combine(_folder, LicenseService.LicenseFile), JsonSerializer.Serialize(stored));

        var snapshot = new LicenseService(_folder, new RefusingServer(null, "Отказ.")).CurrentSnapshot();

        Assert.False(snapshot.Valid);
        Assert.Equal(LicenseService.StateModified, snapshot.State);
        Assert.Null(snapshot.Claims);
    }

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

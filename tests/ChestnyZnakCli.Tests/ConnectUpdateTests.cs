/*
 * Checks AppUpdateService against an HttpClient whose handler records each requested address and
 * answers with a scripted response. CheckAsync reads update-source.txt from the data folder and
 * asks nothing when that file is missing or its address is not https. It offers the described
 * update only when that version is newer than the running one and the installer address is https.
 * DownloadAsync needs no source: it saves the installer under the data folder's updates folder and
 * reports progress as a fraction.
 */
using System.Net;
using System.Text;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The update check: the update source is a setting in the data folder, and with none set nothing
/// is offered. Every test gets a data folder of its own as the user's local application data.
/// </summary>
public class ConnectUpdateTests : DataFolderTest
{
    private const string Source = "https://updates.example.test/markassist/latest.json";

    private readonly List<Uri> _requests = [];

    private string DataFolder => Path.Combine(DataHome, AppUpdateService.AppDataFolderName);

    private void SetSource(string address)
    {
        Directory.CreateDirectory(DataFolder);
        // The address is written with a trailing newline, so the reader has to trim it.
        File.WriteAllText(Path.Combine(DataFolder, "update-source.txt"), address + Environment.NewLine);
    }

    private HttpClient Server(Func<Uri, HttpResponseMessage> answer) => new(new Handler(uri =>
    {
        _requests.Add(uri);
        return answer(uri);
    }));

    /// <summary>
    /// The required flag is written as a bare JSON boolean, not as a string.
    /// </summary>
    private static HttpResponseMessage Description(string version, string url, bool required = false) =>
        new(HttpStatusCode.OK)
        {
            Content = new StringContent(
                $$"""{"version":"{{version}}","notes":"Исправления","url":"{{url}}","required":{{(required ? "true" : "false")}}}""",
                Encoding.UTF8, "application/json")
        };

    [Fact]
    public async Task Without_an_update_source_nothing_is_asked_or_offered()
    {
        using var http = Server(_ => Description("9.0.0", "https://updates.example.test/setup.exe"));

        Assert.Null(await AppUpdateService.CheckAsync(http, "1.0.0"));
        Assert.Empty(_requests);
    }

    [Fact]
    public async Task Newer_version_of_the_source_is_offered_as_described()
    {
        SetSource(Source);
        using var http = Server(_ => Description("1.3.0", "https://updates.example.test/setup-1.3.0.exe", required: true));

        // A pre-release of 1.2.5 counts as older than 1.3.0, so the update is offered, and the
        // source is asked exactly once.
        var update = await AppUpdateService.CheckAsync(http, "1.2.5-beta");

        Assert.Equal([new Uri(Source)], _requests);
        Assert.NotNull(update);
        Assert.Equal(("1.3.0", "Исправления", "https://updates.example.test/setup-1.3.0.exe", true),
            (update.Version, update.Notes, update.Url, update.Required));
    }

    /// <summary>
    /// An equal version is not offered either.
    /// </summary>
    [Theory]
    [InlineData("1.2.0")]
    [InlineData("1.1.9")]
    public async Task Same_or_older_version_is_not_offered(string offered)
    {
        SetSource(Source);
        using var http = Server(_ => Description(offered, "https://updates.example.test/setup.exe"));

        Assert.Null(await AppUpdateService.CheckAsync(http, "1.2.0"));
    }

    [Fact]
    public async Task Source_that_is_not_https_is_not_asked()
    {
        SetSource("http://updates.example.test/latest.json");
        using var http = Server(_ => Description("9.0.0", "https://updates.example.test/setup.exe"));

        Assert.Null(await AppUpdateService.CheckAsync(http, "1.0.0"));
        Assert.Empty(_requests);
    }

    [Fact]
    public async Task Installer_address_that_is_not_https_is_refused()
    {
        SetSource(Source);
        using var http = Server(_ => Description("2.0.0", "http://updates.example.test/setup.exe"));

        // A non-https installer address throws instead of returning null, unlike a non-https
        // source, which is skipped without error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdateService.CheckAsync(http, "1.0.0"));
    }

    [Fact]
    public async Task Installer_is_downloaded_into_the_data_folder_with_progress()
    {
        // The installer is 200,000 bytes cycling through 0 to 255.
        var installer = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        using var http = Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) });
        var update = new UpdateInfo { Version = "2.0.0", Url = "https://updates.example.test/files/setup-2.0.0.exe" };
        var reported = new List<double>();

        // SyncProgress reports on the calling thread. The library's Progress<T> posts its reports
        // asynchronously, so the list could still be incomplete when it is checked.
        var path = await AppUpdateService.DownloadAsync(http, update, new SyncProgress<double>(reported.Add));

        // The installer's file name is the last segment of its URL.
        Assert.Equal(Path.Combine(DataFolder, "updates", "setup-2.0.0.exe"), path);
        Assert.Equal(installer, File.ReadAllBytes(path));
        // The last report is 1, meaning the whole download.
        Assert.Equal(1d, reported[^1]);
        Assert.Equal([new Uri(update.Url)], _requests);
    }

    private sealed class Handler(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is answered at once by the test's function of the request address; the
        /// method and body are not read.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request.RequestUri!));
    }

    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

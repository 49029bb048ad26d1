/*
 * Holds the sandbox-or-production switch, reading it from settings on first access and caching it.
 * Every service base URL and the cache scope name are derived from that one flag.
 */
namespace ChestnyZnakCli;

public static class EnvironmentMode
{
    /// <summary>
    /// Null means settings have not been read yet.
    /// </summary>
    private static bool? _isSandbox;
    public static bool IsSandbox
    {
        get
        {
            if (_isSandbox.HasValue) return _isSandbox.Value;
            var value = Settings.LoadSandboxMode();
            _isSandbox = value;
            return value;
        }
        set
        {
            // Assigning the current value skips the settings write.
            if (_isSandbox == value) return;
            _isSandbox = value;
            Settings.SaveSandboxMode(value);
        }
    }
    public static string SuzBaseUrl => IsSandbox ? SuzClient.TestBaseUrl : SuzClient.ProdBaseUrl;
    public static string NationalCatalogBaseUrl => IsSandbox ? "https://maxkiz.mc.goznak.ru:38281" : "https://nk.crpt.ru";
    public static string TrueApiBaseUrlV3 => IsSandbox ? "https://maxkiz.mc.goznak.ru:38395/api/v3/true-api" : "https://markirovka.crpt.ru/api/v3/true-api";
    public static string TrueApiBaseUrlV4 => IsSandbox ? "https://maxkiz.mc.goznak.ru:38280" : "https://markirovka.crpt.ru:443";
    public static string EdoBaseUrl => IsSandbox ? "https://edo-gismt.sandbox.crptech.ru" : "https://edo-gismt.crpt.tech";
    public static string CacheScope => IsSandbox ? "sandbox" : "prod";
    public static string SuzAuthBaseUrl => IsSandbox ? "https://maxkiz.mc.goznak.ru:38395/api/v3/true-api" : "https://markirovka.crpt.ru/api/v3/true-api";
}

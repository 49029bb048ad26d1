using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>
/// Describes the licence check outcome; Trial and Valid are the only states that name a working
/// licence.
/// </summary>
public enum LicenseState
{
    NoLicense,
    LicenseRequired,
    InvalidLicense,
    InvalidPublicKey,
    Trial,
    Valid
}

/// <summary>
/// Данные лицензии; имена свойств JSON следуют серверному API.
/// </summary>
public sealed record LicenseClaims(
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("offline_until")] DateTimeOffset OfflineUntil,
    [property: JsonPropertyName("trial")] bool Trial,
    [property: JsonPropertyName("transfer_used")] bool TransferUsed,
    [property: JsonPropertyName("features")] string[] Features,
    [property: JsonPropertyName("user_name")] string? UserName = null);

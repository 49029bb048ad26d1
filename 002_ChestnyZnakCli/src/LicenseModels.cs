/*
 * Carries license data: LicenseSnapshot holds validity, state, message and optional claims, and
 * LicenseSupport holds support contacts read from JSON and formats them for display.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>
/// Снимок состояния лицензии.
/// </summary>
public sealed record LicenseSnapshot(bool Valid, string State, string Message, LicenseClaims? Claims)
{
  /// <summary>
  /// Returns an invalid snapshot with LicenseService's missing state and no claims.
  /// </summary>
  public static LicenseSnapshot Missing(string message = "Лицензия не активирована")
  {
    return new LicenseSnapshot(false, LicenseService.StateMissing, message, null);
  }
}

/// <summary>
/// Контакты поддержки, поставляемые вместе с лицензией.
/// </summary>
public sealed record LicenseSupport(
  [property: JsonPropertyName("phone")] string? Phone = null,
  [property: JsonPropertyName("email")] string? Email = null,
  [property: JsonPropertyName("telegram")] string? Telegram = null)
{
  /// <summary>
  /// True only when all three contacts are null, empty or whitespace.
  /// </summary>
  public bool IsEmpty
  {
    get { return string.IsNullOrWhiteSpace(Phone) && string.IsNullOrWhiteSpace(Email) && string.IsNullOrWhiteSpace(Telegram); }
  }

  public override string ToString()
  {
    // Skips blank contacts, so Phone "123" and Telegram "@x" give "123 · @x"; if all are blank,
    // the result is an empty string.
    return string.Join(" · ", new[] { Phone, Email, Telegram }.Where(x => !string.IsNullOrWhiteSpace(x)));
  }
}

using System.Diagnostics.CodeAnalysis;

namespace ChestnyZnakCli;

/// <summary>
/// Checks and brings to one form the identifiers typed by the user or read from certificates,
/// settings files and API answers: INN, GUIDs of the order station, GTINs and certificate
/// thumbprints. Every Try method leaves the input untouched and gives the normalised form only
/// when the value is valid.
/// </summary>
public static class InputValidation
{
    private static readonly int[] Inn10Weights = [2, 4, 10, 3, 5, 9, 4, 6, 8];
    private static readonly int[] Inn11Weights = [7, 2, 4, 10, 3, 5, 9, 4, 6, 8];
    private static readonly int[] Inn12Weights = [3, 7, 2, 4, 10, 3, 5, 9, 4, 6, 8];

    /// <summary>
    /// Accepts any form Guid.TryParse knows (with or without dashes or braces) and gives the
    /// lower-case "D" form, which is how the order station writes its omsId and connection ids.
    /// </summary>
    public static bool TryNormalizeGuid(string? value, out string normalized)
    {
        if (Guid.TryParse(value?.Trim(), out var guid))
        {
            normalized = guid.ToString("D");
            return true;
        }
        normalized = "";
        return false;
    }

    /// <summary>
    /// An INN is 10 digits for an organisation or 12 for an individual, and its control digits
    /// must match. Certificates write an organisation's INN as 12 digits with two leading zeros;
    /// that form becomes the 10-digit INN (no individual INN starts with 00, as there is no region
    /// 00).
    /// </summary>
    public static bool TryNormalizeInn(string? value, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        var inn = value?.Trim() ?? "";
        if (!inn.All(char.IsAsciiDigit)) return false;
        if (inn.Length == 12 && inn.StartsWith("00", StringComparison.Ordinal)) inn = inn[2..];
        var valid = inn.Length switch
        {
            10 => InnControlDigit(inn, Inn10Weights) == inn[9],
            12 => InnControlDigit(inn, Inn11Weights) == inn[10] && InnControlDigit(inn, Inn12Weights) == inn[11],
            _ => false
        };
        if (valid) normalized = inn;
        return valid;
    }

    /// <summary>
    /// Two INNs are equal when both are valid and their normalised forms match, so " 7701234567"
    /// and "007701234567" name the same organisation. An invalid or missing INN equals nothing.
    /// </summary>
    public static bool InnsEqual(string? first, string? second)
        => TryNormalizeInn(first, out var a) && TryNormalizeInn(second, out var b)
           && string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>
    /// The 14-digit key under which GTINs of different spellings compare equal, or null when the
    /// value is not a valid GTIN.
    /// </summary>
    public static string? ToGtinKey(string? value) => TryNormalizeGtin(value, out var gtin) ? gtin : null;

    /// <summary>
    /// A GTIN-8, -12, -13 or -14 given as digits only is left-padded with zeros to 14 digits, and
    /// its GS1 check digit must match. Anything else, such as a code with an AI 01 prefix, fails.
    /// </summary>
    public static bool TryNormalizeGtin(string? value, out string normalized)
    {
        normalized = "";
        var gtin = value?.Trim() ?? "";
        if (gtin.Length is not (8 or 12 or 13 or 14) || !gtin.All(char.IsAsciiDigit)) return false;
        gtin = gtin.PadLeft(14, '0');
        if (!HasValidCheckDigit(gtin)) return false;
        normalized = gtin;
        return true;
    }

    /// <summary>
    /// A SHA-1 thumbprint as 40 upper-case hex digits. Spaces and invisible marks (the
    /// certificate dialog puts a left-to-right mark in front of a copied thumbprint) are removed.
    /// Any other value gives an empty string, which the callers reject as shorter than 40.
    /// </summary>
    public static string NormalizeThumbprint(string? value)
    {
        var thumbprint = new string((value ?? "")
            .Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
            .ToArray()).ToUpperInvariant();
        return thumbprint.Length == 40 && thumbprint.All(char.IsAsciiHexDigit) ? thumbprint : "";
    }

    /// <summary>
    /// The GS1 mod-10 check over an all-digit key (GTIN, SSCC): weights 3 and 1 alternate from
    /// the digit next to the check digit.
    /// </summary>
    internal static bool HasValidCheckDigit(string digits)
    {
        var sum = 0;
        for (int i = digits.Length - 2, weight = 3; i >= 0; i--, weight = 4 - weight)
            sum += (digits[i] - '0') * weight;
        return (10 - sum % 10) % 10 == digits[^1] - '0';
    }

    private static char InnControlDigit(string inn, int[] weights)
    {
        var sum = 0;
        for (var i = 0; i < weights.Length; i++) sum += (inn[i] - '0') * weights[i];
        return (char)('0' + sum % 11 % 10);
    }
}

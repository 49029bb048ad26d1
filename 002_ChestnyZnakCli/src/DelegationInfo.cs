namespace ChestnyZnakCli;

/// <summary>
/// An organisation the connected certificate can work for in True API: the certificate's own
/// organisation (sign-in without an INN) or one it acts for under a power of attorney (sign-in with
/// that organisation's INN). The organisation combos show <see cref="Name"/>.
/// </summary>
public sealed class DelegationInfo
{
    private const string InnPrefix = "ИНН ";

    public string? OrganisationInn { get; set; }

    /// <summary>The organisation's name, or "ИНН …" while its name is not known.</summary>
    public string Name { get; set; } = "";

    /// <summary>True when the certificate signs in for this organisation by its INN (power of attorney).</summary>
    public bool ViaDelegation { get; init; }

    /// <summary>
    /// The name when it really names the organisation; null for a blank name, the INN itself or the
    /// "ИНН …" stand-in.
    /// </summary>
    public static string? ActualName(string? name, string? inn)
    {
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;
        var bareInn = inn?.Trim() ?? "";
        return bareInn.Length > 0 && (trimmed == bareInn || trimmed == InnPrefix + bareInn) ? null : trimmed;
    }

    /// <summary>"Name (ИНН …)", or "ИНН …" when there is no real name.</summary>
    public static string FormatOrganisation(string? name, string? inn)
    {
        var actual = ActualName(name, inn);
        var bareInn = inn?.Trim() ?? "";
        if (bareInn.Length == 0)
            return actual ?? "";
        return actual is null ? InnPrefix + bareInn : $"{actual} ({InnPrefix}{bareInn})";
    }
}

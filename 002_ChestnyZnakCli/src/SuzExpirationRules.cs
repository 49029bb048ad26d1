/*
 * Decides whether an expiration date must be supplied when codes are utilised, and rejects input
 * that leaves the question open. Required tests, in a fixed order, the profile and utilisation
 * type, the package kind, whether the product group needs card data, and then group-specific card
 * attributes. It returns true or false, or null when the answer depends on card data that are
 * missing or unreadable. Validate calls Required per product only when no expiration date was
 * given; when one was given, it only checks that the date is not before production.
 */
namespace ChestnyZnakCli;

/// <summary>Official SUZ expiration-date matrix for utilisation.</summary>
public static class SuzExpirationRules
{
    /// <summary>
    /// Only for these groups does a SET package need card attributes; for any other group a SET
    /// always requires the date.
    /// </summary>
    public static bool NeedsCard(string group) => group is "alcohol" or "perfumery" or "shoes" or "lp" or "water";

    /// <summary>True/false when the matrix is decidable; null means public card data are required but unavailable.</summary>
    public static bool? Required(SuzUtilisationProfiles.Profile profile, string package, ProductCardInfo? card)
    {
        // Profiles that forbid the date, or any utilisation type other than SELF_UTILISATION,
        // never require it.
        if (!profile.AllowsExpirationDate || profile.UtilisationType != "SELF_UTILISATION") return false;
        if (package is "BUNDLE" or "SOCKS" or "UNIT") return false;
        // Any package other than these three and SET is undecided, so the result is null.
        if (package != "SET") return null;
        if (!NeedsCard(profile.ProductGroup)) return true;
        if (card is null) return null;
        var attributes = card.GoodAttrs ?? [];
        // Takes the trimmed value of the first attribute whose name contains the fragment or
        // equals the 18+ marking name; it is empty when there is no such attribute or value.
        var restriction = attributes.FirstOrDefault(a => (a.AttrName ?? "").Contains("несоверш", StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(a.AttrName, "Маркировка товара знаком 18+", StringComparison.OrdinalIgnoreCase))
            ?.AttrValue?.Trim() ?? "";
        if (profile.ProductGroup == "alcohol")
        {
            // "Нет" is checked before "Да", so a value containing both requires the date. An empty
            // value also requires it, and any other value gives null.
            if (restriction.Length == 0 || restriction.Contains("Нет", StringComparison.OrdinalIgnoreCase)) return true;
            if (restriction.Contains("Да", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }
        if (profile.ProductGroup == "water")
        {
            // The 10-digit code is preferred, with the shorter one as fallback. Without four
            // leading ASCII digits the answer is null.
            var code = card.Tnved10 ?? card.Tnved;
            if (code is null || code.Length < 4 || !code.Take(4).All(char.IsAsciiDigit)) return null;
            // The date is not required only for codes starting 2201 that also have a filled
            // attribute matching the fragment. For example, 2202… gives true, and 2201… with such
            // an attribute gives false.
            return !code.StartsWith("2201", StringComparison.Ordinal)
                || !attributes.Any(a => (a.AttrName ?? "").Contains("лекар", StringComparison.OrdinalIgnoreCase)
                                     && !string.IsNullOrWhiteSpace(a.AttrValue));
        }
        // For the remaining card groups, the date is required when the restriction contains "Нет"
        // or a filled attribute matches the first name fragment but not the second.
        return restriction.Contains("Нет", StringComparison.OrdinalIgnoreCase)
            || attributes.Any(a => (a.AttrName ?? "").Contains("Подакциз", StringComparison.OrdinalIgnoreCase)
                                && !(a.AttrName ?? "").Contains("маркиров", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(a.AttrValue));
    }

    /// <summary>Validates explicit user input and every known utilisation profile against the official matrix.</summary>
    public static void Validate(SuzUtilisationProfiles.Profile profile, DateTime? expiration, DateTime? production,
        IEnumerable<(string NomenclaturaId, string Package, ProductCardInfo? Card)> products)
    {
        // Profiles without dates skip every check, even when dates were passed in.
        if (!profile.AllowsExpirationDate) return;
        if (expiration is null)
        {
            // Keeps SKUs whose result is true or null. Distinct on the (id, result) pair lists a
            // repeated SKU once.
            var changed = products.Select(p => (p.NomenclaturaId, Required(profile, p.Package, p.Card)))
                .Where(p => p.Item2 != false).Distinct().ToList();
            if (changed.Count == 0) return; // all packaging/card rules resolve to false; no value is needed
            // At most 12 SKUs are named; for 15, twelve are listed followed by "и ещё 3."
            string shown = string.Join(", ", changed.Take(12).Select(p => p.Item2 == true
                ? "SKU " + p.NomenclaturaId + " (указать)" : "SKU " + p.NomenclaturaId + " (проверить карточку)"));
            throw new InvalidOperationException($"Для профиля {ProductGroups.ToRu(profile.ProductGroup)} и выбранных SKU требуется явное правило срока годности: {shown}"
                + (changed.Count > 12 ? $" и ещё {changed.Count - 12}." : ""));
        }
        // Only calendar dates are compared, so an expiration earlier on the same day as production
        // passes.
        if (production is { } p && expiration.Value.Date < p.Date)
            throw new InvalidOperationException("Срок годности не может быть раньше даты производства.");
    }
}

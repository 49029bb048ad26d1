using System.Globalization;

namespace ChestnyZnakCli;

/// <summary>The documents list's directions, as the direction combo's items give them.</summary>
public static class DocumentDirections
{
    /// <summary>Both directions: what the list reads when no direction is chosen.</summary>
    public const string All = "ALL";
    public const string Incoming = "INCOME";
    public const string Outgoing = "OUTCOME";
}

/// <summary>
/// The documents section's filters over the pages of the documents list. The list is read across
/// product groups with only the status asked of the server, so the number, the receiver, the type
/// and the period are checked here.
/// </summary>
public static class DocumentDisplayFilters
{
    /// <summary>An entry is shown when it names a document: a number or a date.</summary>
    public static bool Matches(TrueApiDocument document) =>
        !string.IsNullOrWhiteSpace(document.Number) || !string.IsNullOrWhiteSpace(document.DocDate);

    /// <summary>
    /// The documents that pass every filter given; a null filter passes everything. The number and
    /// the receiver's INN match as parts (the INN filter holds only digits), the status and the
    /// type exactly, and the period (the API's local start and end of day) takes the document's
    /// date in local time; a document whose date can't be read is left out of a period.
    /// </summary>
    public static IEnumerable<TrueApiDocument> Matching(
        IEnumerable<TrueApiDocument> documents,
        string? number,
        string? receiverInn,
        string? status,
        List<string>? types,
        string? dateFrom,
        string? dateTo)
    {
        var from = ReadBound(dateFrom);
        var till = ReadBound(dateTo);
        return documents.Where(document =>
            (number is null || (document.Number ?? "").Contains(number, StringComparison.OrdinalIgnoreCase))
            && (receiverInn is null || (document.ReceiverInn ?? "").Contains(receiverInn, StringComparison.Ordinal))
            && (status is null || string.Equals(document.Status, status, StringComparison.OrdinalIgnoreCase))
            && (types is null || types.Contains(document.Type, StringComparer.Ordinal))
            && InPeriod(document, from, till));
    }

    private static bool InPeriod(TrueApiDocument document, DateTime? from, DateTime? till)
    {
        if (from is null && till is null)
            return true;
        if (!DateTimeOffset.TryParse(document.DocDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed))
            return false;
        var date = parsed.ToLocalTime().DateTime;
        return (from is null || date >= from) && (till is null || date <= till);
    }

    // The bounds come from DateFormat.ToApiStartOfDay/ToApiEndOfDay: local time without an offset.
    private static DateTime? ReadBound(string? value) =>
        DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var bound)
            ? bound
            : null;
}

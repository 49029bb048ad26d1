/*
 * Defines the fixed choices for the national catalog status filters and a classifier entry record.
 * Each status option pairs an API code with a display label from NationalCatalogWindowText, and
 * both lists begin with an entry whose Code is null.
 */
using System.Collections.Generic;

namespace ChestnyZnakCli;

public sealed record CatalogStatusOption(string? Code, string Name)
{
    /// <summary>
    /// Main status filter. Entries appear in the order listed here, with the null-code entry first.
    /// </summary>
    public static IReadOnlyList<CatalogStatusOption> MainStatuses { get; } =
    [
        new CatalogStatusOption(null, NationalCatalogWindowText.AllStatuses),
        new CatalogStatusOption("active", NationalCatalogWindowText.ActiveStatus),
        new CatalogStatusOption("draft", NationalCatalogWindowText.DraftStatus),
        new CatalogStatusOption("rejected", NationalCatalogWindowText.RejectedStatus),
        new CatalogStatusOption("reviewing", NationalCatalogWindowText.ReviewingStatus),
        new CatalogStatusOption("not_moderated", NationalCatalogWindowText.NotModeratedStatus),
        new CatalogStatusOption("inactive", NationalCatalogWindowText.InactiveStatus)
    ];

    /// <summary>
    /// Detailed-status list with its own code set. It includes inactive_deleted and has no
    /// reviewing or not_moderated code.
    /// </summary>
    public static IReadOnlyList<CatalogStatusOption> DetailedStatuses { get; } =
    [
        new CatalogStatusOption(null, NationalCatalogWindowText.AllDetailedStatuses),
        new CatalogStatusOption("active", NationalCatalogWindowText.ActiveStatus),
        new CatalogStatusOption("rejected", NationalCatalogWindowText.RejectedStatus),
        new CatalogStatusOption("inactive_deleted", NationalCatalogWindowText.DeletedStatus),
        new CatalogStatusOption("draft", NationalCatalogWindowText.NotModeratedStatus),
        new CatalogStatusOption("inactive", NationalCatalogWindowText.InactiveStatus)
    ];
}

public sealed record ProductClassifierItem(string Code, string Name, string[] Keywords, string? Okpd = null)
{
    /// <summary>
    /// Joins code and name with an em dash, so Code "01" and Name "Milk" give "01 — Milk".
    /// </summary>
    public string DisplayName => $"{Code} — {Name}";
}

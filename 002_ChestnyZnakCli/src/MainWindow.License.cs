namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>The INN of the organisation connected in True API, as the connect section shows it.</summary>
    internal string ConnectedOrganisationInn => ConnectedInnText.Text;

    /// <summary>
    /// True once the licence in hand is what the approved purchase paid for: a valid full licence
    /// issued no earlier than the purchase was made.
    /// </summary>
    private static bool CompletedApprovedPurchase(LicenseService.PurchaseStatus status, LicenseSnapshot snapshot) =>
        snapshot.Valid && snapshot.Claims is { Trial: false } claims
        && (status.CreatedAt is not { } created || claims.IssuedAt >= created);
}

/*
 * Immutable record that bundles a TrueApiClient with an INN, group, certificate thumbprint,
 * certificate info and a Delegated flag.
 */
using static ChestnyZnakCli.Signing;

namespace ChestnyZnakCli;

public sealed record MarketplaceConnection(TrueApiClient Client, string Inn, string Group, string Thumbprint, CertificateInfo Certificate, bool Delegated);

using System.Xml;
using System.Xml.Linq;

namespace ChestnyZnakCli;

/// <summary>EDO steps of the UPD wizard that stand apart from its form.</summary>
public static class EdoActions
{
    /// <summary>
    /// The buyer's route in the history of UPDs sent: the local archive keeps each EDO document
    /// this program uploaded under the connection, with its exact bytes. The newest one whose buyer
    /// has the INN (as typed or normalised) gives its recipient id, which <paramref name="onRoute"/>
    /// receives on the caller's context (null when none is found). A lookup that is cancelled or
    /// cannot read the history ends quietly without a call.
    /// </summary>
    public static async Task LoadSentRouteAsync(TrueApiClient client, string rawInn, string inn, Action<string?> onRoute,
        CancellationToken cancellationToken = default)
    {
        string? route;
        try
        {
            var scope = client.ArchiveScope;
            route = await Task.Run(() => FindSentRoute(scope, rawInn, inn, cancellationToken), cancellationToken);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Маршрут покупателя по истории УПД");
            return;
        }
        if (!cancellationToken.IsCancellationRequested)
            onRoute(route);
    }

    private static string? FindSentRoute(string scope, string rawInn, string inn, CancellationToken cancellationToken)
    {
        foreach (var document in DocumentArchive.Load(out _))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (document.Service != TrueApiClient.ServiceEdo || document.Scope != scope || document.Direction != "Out"
                || string.IsNullOrEmpty(document.SubmittedBase64))
                continue;
            var route = RecipientRoute(Convert.FromBase64String(document.SubmittedBase64), rawInn, inn);
            if (route is not null)
                return route;
        }
        return null;
    }

    /// <summary>
    /// The recipient id of a sent UPD whose buyer has the INN: СвУчДокОбор@ИдПол, else the part of
    /// ИдФайл after the kind (ON_KIND_recipient_sender_…). Null for another buyer, a file that is
    /// not XML or an id that is not a route.
    /// </summary>
    private static string? RecipientRoute(byte[] content, string rawInn, string inn)
    {
        XElement? root;
        try
        {
            using var stream = new MemoryStream(content, writable: false);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            root = XDocument.Load(reader).Root;
        }
        catch (XmlException) { return null; }
        var buyerInn = root?.Descendants("СвПокуп").Descendants().Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName is "ИННЮЛ" or "ИННФЛ")?.Value.Trim();
        if (string.IsNullOrEmpty(buyerInn) || (buyerInn != inn && buyerInn != rawInn))
            return null;
        var route = (string?)root!.Element("СвУчДокОбор")?.Attribute("ИдПол");
        if (string.IsNullOrWhiteSpace(route))
        {
            var parts = ((string?)root.Attribute("ИдФайл") ?? "").Split('_');
            route = parts.Length > 3 ? parts[2] : null;
        }
        return route is { Length: >= 3 } && BuyerEdoRoute.ManualFormatError(route) is null ? route : null;
    }
}

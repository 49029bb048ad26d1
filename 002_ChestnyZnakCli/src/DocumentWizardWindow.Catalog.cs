using System.Net.Http;
using System.Windows;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    /// <summary>Exactly ten digits, as documents take the TN VED code.</summary>
    private static bool IsTnved10(string? value) => value is { Length: 10 } && value.All(char.IsAsciiDigit);

    /// <summary>
    /// A code's TN VED can be corrected when its current code is known from the check and the
    /// National Catalog card gives the full ten digits it moves to; the hint says what is missing.
    /// </summary>
    private static bool CanChangeTnved(WizardCodeRow row, out string hint)
    {
        if (string.IsNullOrWhiteSpace(row.CurTnved))
        {
            hint = $"У кода {row.CodeDisplay} нет текущего кода ТН ВЭД: сначала проверьте коды.";
            return false;
        }
        if (!IsTnved10(row.Tnved))
        {
            hint = $"Карточка Национального каталога GTIN {row.Gtin} не даёт 10-значного кода ТН ВЭД.";
            return false;
        }
        hint = "";
        return true;
    }

    /// <summary>
    /// In the correction of code data the TN VED field is open only while every checked code can
    /// have its TN VED corrected; otherwise the field says why not.
    /// </summary>
    private void UpdateCorrectionTnvedAvailability(List<WizardCodeRow> rows)
    {
        if (Selected?.Code != Api.DocWithdraw)
        {
            Extra2TextBox.IsEnabled = true;
            return;
        }
        var blocked = rows.FirstOrDefault(row => !CanChangeTnved(row, out _));
        Extra2TextBox.IsEnabled = blocked is null;
        Extra2TextBox.ToolTip = blocked is not null && !CanChangeTnved(blocked, out var hint) ? hint : null;
    }

    /// <summary>
    /// Reads the National Catalog for the GTINs of the codes: the cards give the names and the
    /// TN VED codes; for introduction the cards must be published; the permit documents of each
    /// GTIN (its SGR apart) are read once and kept until a refused document clears them.
    /// </summary>
    private async Task LoadCatalogDataAsync()
    {
        var rows = ReadCodeRows();
        var gtins = rows.Select(row => row.Gtin.Length == 14 ? row.Gtin : ExtractGtin(row.Code))
            .Where(gtin => gtin.Length == 14).Distinct(StringComparer.Ordinal).ToList();
        _cardProblems = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_catalogClient is null || gtins.Count == 0)
        {
            if (_catalogClient is null)
                StatusText.Text = "Национальный каталог не подключён: карточки и разрешительные документы не проверены.";
            _catalogCheckedAt = Environment.TickCount64;
            return;
        }
        SetBusy(true, $"Национальный каталог: карточки {gtins.Count} GTIN…");
        try
        {
            var cards = (await _catalogClient.GetProductInfoAsync(gtins))
                .Where(card => !string.IsNullOrWhiteSpace(card.Gtin))
                .GroupBy(card => card.Gtin!.Trim().PadLeft(14, '0'), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            foreach (var row in rows)
            {
                if (!cards.TryGetValue(row.Gtin.Length == 14 ? row.Gtin : ExtractGtin(row.Code), out var card)) continue;
                if (string.IsNullOrWhiteSpace(row.ProductName) && card.ProductTitle is { } title) row.ProductName = title;
                if (!IsTnved10(row.Tnved) && card.Tnved10 is { } tnved) row.Tnved = tnved;
            }
            // Goods go into circulation only with a published card.
            if (IsIntroductionOperation(Selected?.Code ?? ""))
                foreach (var gtin in gtins)
                {
                    var status = CardStatusRu(cards.GetValueOrDefault(gtin)?.GoodStatus);
                    if (status != Strings.CardPublished) _cardProblems[gtin] = status;
                }
            var unanswered = 0;
            if (UsesPermitDocuments(Selected?.Code ?? ""))
            {
                foreach (var gtin in gtins.Where(gtin => !_permitLoadedAt.ContainsKey(gtin)))
                {
                    StatusText.Text = $"Национальный каталог: разрешительные документы GTIN {gtin}…";
                    try
                    {
                        var documents = await _catalogClient.GetPermissionDocumentsByGtinAsync(gtin, _participantInn, default);
                        _permitDocuments[gtin] = documents;
                        // A state registration certificate (SGR) of the card stands for the permit.
                        var sgr = documents.Where(document => (document.Type ?? "").Contains("регистрац", StringComparison.OrdinalIgnoreCase)
                            || (document.Type ?? "").Contains("СГР", StringComparison.OrdinalIgnoreCase)).ToList();
                        if (sgr.Count > 0) _cardSgr[gtin] = sgr;
                        else _cardSgr.Remove(gtin);
                        _permitRegistryMessages.Remove(gtin);
                        _permitLoadedAt[gtin] = DateTime.Now;
                    }
                    catch (HttpRequestException)
                    {
                        // A failed request is not remembered: the next load asks again.
                        unanswered++;
                    }
                    catch (InvalidOperationException ex)
                    {
                        _permitRegistryMessages[gtin] = ex.Message;
                    }
                }
                RefreshPermitColumn();
            }
            CodesGrid.Items.Refresh();
            StatusText.Text = $"Национальный каталог: карточек {cards.Count} из {gtins.Count}"
                + (_cardProblems.Count > 0 ? $", не опубликовано: {_cardProblems.Count}" : "")
                + (UsesPermitDocuments(Selected?.Code ?? "") ? $"; разрешительные документы по {gtins.Count(_permitLoadedAt.ContainsKey)} GTIN" : "")
                + (unanswered > 0 ? $", каталог не ответил по {unanswered} GTIN" : "") + ".";
            _catalogCheckedAt = Environment.TickCount64;
        }
        finally
        {
            SetBusy(false);
        }
    }
}

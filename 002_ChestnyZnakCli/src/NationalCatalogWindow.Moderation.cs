/*
 * Sends catalog cards to moderation, signs their documents, and then re-reads the cards from the
 * server until their statuses settle; it also builds and checks the single-card form data.
 * SubmitRowsAsync and SignVisibleButton_Click work on grid rows. Each sets the shared _submitting
 * flag and the busy state, handles rows one at a time while collecting per-row failures, and then
 * passes the rows to RefreshAfterActionAsync. That method polls the server, updates the details
 * cache and directory rows, and saves a directory snapshot. ModerateButton_Click and
 * SignButton_Click act on the single card entered in the form through RunAsync. BuildFeed and
 * ValidateDescription read the form fields, and ParseGoodId supplies the optional card id to all
 * of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static ChestnyZnakCli.CatalogSizeRun;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    /// <summary>
    /// Keeps only rows whose CanSubmitForModeration is true and asks for confirmation. It then
    /// re-reads their current state in one batch request before sending each card. Each row ends in
    /// one of four outcomes: submitted, already moderating, already advanced, or a failure line.
    /// The failures are shown together at the end. Nothing happens when a submission is already
    /// running or no row qualifies.
    /// </summary>
    private async Task SubmitRowsAsync(IEnumerable<NationalCatalogCardRow> candidates)
    {
        var rows = candidates.Where(static c => c.CanSubmitForModeration).ToList();
        if (_submitting || rows.Count == 0) return;
        // With one row the confirmation names its GTIN and good name; with several it shows only
        // the count.
        var goods = rows.Count == 1
            ? $"{j.daltedor.abvd()}{rows[0].Gtin}{j.daltedor.tsc()}{rows[0].GoodName}{j.daltedor.tnh()}"
            : $"{rows.Count}{j.daltedor.abvc()}";
        if (MessageBox.Show(OwnerWindow, j.daltedor.wkl() + goods + j.daltedor.abve(),
            j.daltedor.abvf(), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes)
        {
            return;
        }
        var failed = new List<string>();
        var submitted = 0; var alreadyModerating = 0; var alreadyAdvanced = 0;
        // The flag is set before the first await, so a second click during the run returns at the
        // check above. Both bulk buttons stay disabled for the whole run.
        _submitting = true;
        ModerateAllButton.IsEnabled = SignVisibleButton.IsEnabled = false;
        UpdateModerationButton();
        SetBusy(true);
        try
        {
            // One request fetches every selected GTIN. ToDictionary throws if the response repeats
            // a GoodId, and the outer catch then shows the error text and returns.
            var details = await _client.GetProductInfoAsync(
                rows.Select(static r => r.Gtin).ToList(), null, _context.Token);
            var current = details.ToDictionary(static c => c.GoodId);
            for (var index = 0; index < rows.Count; index++)
            {
                StatusText.Text = j.daltedor.abvg() + (index + 1) + j.daltedor.qqf() + rows.Count + j.daltedor.rjo();
                // Cancellation is checked once per row, so a cancel stops the run between rows,
                // and the outer filter returns without any message.
                _context.Token.ThrowIfCancellationRequested();
                // A row whose GoodId is absent from the fresh response is recorded as failed and
                // is never sent.
                if (!current.TryGetValue(rows[index].GoodId, out var info))
                {
                    failed.Add(rows[index].Gtin + j.daltedor.abvh());
                    continue;
                }
                // The fresh server status replaces the grid's possibly stale one, so the status
                // checks below judge the card as it is now.
                rows[index].ApplyStatus(info);
                if (rows[index].StatusKind == j.daltedor.svk()) { alreadyModerating++; continue; }
                if (rows[index].StatusKind == j.daltedor.svn()
                    || rows[index].StatusKind == j.daltedor.wnq()) { alreadyAdvanced++; continue; }
                // Only the two statuses j.daltedor.svi() and j.daltedor.svj() may be sent. Any other status
                // is reported with the text shown on its status chip.
                if (rows[index].StatusKind != j.daltedor.svi()
                    && rows[index].StatusKind != j.daltedor.svj())
                {
                    failed.Add(rows[index].Gtin + j.daltedor.plz() + rows[index].StatusChipText + j.daltedor.pmj());
                    continue;
                }
                try
                {
                    await _client.SendToModerationAsync(rows[index].GoodId, rows[index].Gtin,
                        _ownerInn, _context.Token);
                    // The row is marked locally with the same status that the check above counts
                    // as already moderating, so the grid shows the send before the server confirms
                    // it.
                    rows[index].SetWorkflowStatus(j.daltedor.svk());
                    submitted++;
                }
                catch (OperationCanceledException) when (_context.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var hint = j.daltedor.ple();
                    // When the card has a non-blank value for attribute 15452 but none for
                    // attribute 35, a specific hint replaces the default one appended to the
                    // error.
                    if (info.GoodAttrs?.Any(static a => a.AttrId == 15452 && !string.IsNullOrWhiteSpace(a.AttrValue)) == true
                        && !info.GoodAttrs.Any(static a => a.AttrId == 35 && !string.IsNullOrWhiteSpace(a.AttrValue)))
                    {
                        hint = j.daltedor.abvi();
                    }
                    failed.Add(rows[index].Gtin + j.daltedor.plz() + ex.Message + hint);
                }
            }
            // The grid is redrawn before polling starts, so the rows that were sent show their new
            // status at once.
            _cardsView?.Refresh(); UpdateCardsCount();
            // For example, with 5 rows, 3 sent, 1 already moderating and 1 advanced, the summary
            // reads 3 of 5 plus two extra parts. Each extra part is appended only when its count
            // is above zero.
            var result = j.daltedor.abvj() + submitted + j.daltedor.qqf() + rows.Count + j.daltedor.pmj();
            if (alreadyModerating > 0) result += j.daltedor.abvk() + alreadyModerating + j.daltedor.pmj();
            if (alreadyAdvanced > 0) result += j.daltedor.abvl() + alreadyAdvanced + j.daltedor.pmj();
            await RefreshAfterActionAsync(rows, result);
        }
        catch (OperationCanceledException) when (_context.IsCancellationRequested) { return; }
        catch (Exception ex) { StatusText.Text = j.daltedor.abvm() + ex.Message; return; }
        finally
        {
            // The finally block also runs on the early returns in the catches, so the flag and
            // busy state are reset on every path.
            _submitting = false;
            SetBusy(false);
            _cardsView?.Refresh(); UpdateCardsCount(); UpdateModerationButton();
        }
        // The failure dialog runs after the finally block, once the window is no longer busy. It
        // is skipped on errors or cancellation because those catches return. At most 20 lines are
        // listed.
        if (failed.Count > 0)
        {
            MessageBox.Show(OwnerWindow, j.daltedor.abvn()
                + Environment.NewLine + string.Join(Environment.NewLine, failed.Take(20)),
                j.daltedor.abvf(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Re-reads the rows up to four times until the server reflects the action. A row stays pending
    /// if the server omits it, or if the server still reports only the old status that the local
    /// change moved the row away from. Settled rows get the new details, a cache entry under the
    /// padded GTIN with a timestamp, and a full-card update on every directory row with the same
    /// GoodId. Rows still pending after the fourth attempt are left unchanged, and the status line
    /// reports how many of the total settled.
    /// </summary>
    private async Task RefreshAfterActionAsync(List<NationalCatalogCardRow> rows, string summary)
    {
        try
        {
            // После статусных действий обновляем карточки принудительно. Иначе
            // backend иногда возвращает объект до завершения ЧЗ-операции, кнопка
            // остается активной, а следующий клик дает «уже идет».
            var checkedCount = 0;
            var pending = rows;
            // The lookup is built once. A GoodId with no directory rows yields an empty group, so
            // the update loop below simply does nothing for it.
            var directoryRows = _directory.Rows.ToLookup(static r => r.Source.GoodId);
            // The first attempt runs at once, and the later ones wait 1, 2 and 3 seconds, which
            // gives about 6 seconds of waiting in all.
            for (var attempt = 0; attempt < 4 && pending.Count > 0; attempt++)
            {
                if (attempt > 0) await Task.Delay(TimeSpan.FromSeconds(attempt), _context.Token);
                var current = (await _client.GetProductInfoAsync(pending.Select(static r => r.Gtin).ToList(), null, _context.Token))
                    .ToDictionary(static c => c.GoodId);
                var stillPending = new List<NationalCatalogCardRow>();
                foreach (var row in pending)
                {
                    if (!current.TryGetValue(row.GoodId, out var details))
                    {
                        stillPending.Add(row);
                        continue;
                    }
                    var moderationNotApplied = row.StatusKind == j.daltedor.svk()
                        && details.DetailedStatuses?.SequenceEqual(new[] { j.daltedor.svi() })
                            == true;
                    var signatureQueued = row.StatusKind == j.daltedor.wnq()
                        && details.DetailedStatuses?.SequenceEqual(new[] { j.daltedor.svn() })
                            == true;
                    if (moderationNotApplied || signatureQueued)
                    {
                        stillPending.Add(row);
                        continue;
                    }
                    checkedCount++;
                    row.ApplyDetails(details);
                    // For example, the 8-digit GTIN 12345678 becomes 00000012345678, so GTINs of
                    // different lengths share one 14-character key format.
                    var gtin = row.Gtin.PadLeft(14, '0');
                    _detailsCache[gtin] = details;
                    _detailsLoadedAt[gtin] = DateTime.Now;
                    // Every directory row for the same card receives the same details object and
                    // the same load time as the cache.
                    foreach (var tableRow in directoryRows[row.GoodId])
                    {
                        tableRow.StoreFullCard(details, _detailsLoadedAt[gtin]);
                    }
                }
                pending = stillPending;
            }
            // The counter covers only rows that settled; for example, 4 of 5 means one row was
            // still pending or missing after the last attempt.
            StatusText.Text = summary + j.daltedor.abue()
                + $"{checkedCount}{j.daltedor.qqf()}{rows.Count}{j.daltedor.pmj()}";
        }
        catch (OperationCanceledException) when (_context.IsCancellationRequested) { return; }
        catch (Exception ex) { StatusText.Text = summary + j.daltedor.abuf() + ex.Message; }
        // Обновление ранее загруженных карточек после статусного действия —
        // тоже кэш: чтобы повторный вход без интернета показал свежий статус.
        try
        {
            // The snapshot is taken on the UI thread, and only the save moves to the thread pool.
            // The save also runs when polling failed, because the first try block handles its own
            // errors.
            var snapshot = _directory.Snapshot();
            await Task.Run(() => _directory.SaveSnapshot(snapshot));
        }
        catch (Exception ex) { StatusText.Text += j.daltedor.abug() + AppErrorLog.ForUser(ex); }
        _cardsView?.Refresh();
        UpdateCardsCount();
        UpdateModerationButton();
        // The side panel is redrawn only if it is open and the selected item is a card row, using
        // the details cache that polling has just refreshed.
        if (CardSidePanel.Visibility == Visibility.Visible
            && CardsGrid.SelectedItem is NationalCatalogCardRow selectedRow)
        {
            // Padding matches the cache key written above. A null GTIN falls back to the
            // j.daltedor.ple() key, and the panel is then shown with whatever that lookup yields.
            var key = selectedRow.Gtin?.PadLeft(14, '0') ?? j.daltedor.ple();
            _detailsCache.TryGetValue(key, out var updated);
            ShowSidePanel(selectedRow, updated);
        }
    }

    /// <summary>
    /// For each row it fetches the signing documents without the publication flag and takes the one
    /// whose GoodId matches. The XML is UTF-8 encoded, converted to Base64 and signed with
    /// _thumbprint, and then submitted alone. A row counts as signed only if the response lists its
    /// GoodId; otherwise the first returned error message or a default text becomes its error.
    /// Every selected row, signed or not, is then re-read through RefreshAfterActionAsync.
    /// </summary>
    private async void SignVisibleButton_Click(object sender, RoutedEventArgs e)
    {
        // Only visible rows with a j.daltedor.svn() status and a real positive GoodId are signed.
        var rows = _cardsView.Cast<NationalCatalogCardRow>()
            .Where(static r => r.StatusKind == j.daltedor.svn() && r.GoodId > 0)
            .ToList();
        if (_submitting || rows.Count == 0) return;
        if (MessageBox.Show(OwnerWindow, j.daltedor.abuv()
            + rows.Count + j.daltedor.abuw(), j.daltedor.abux(),
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes)
        {
            return;
        }
        var errors = new List<string>();
        var signed = 0;
        _submitting = true;
        SetBusy(true);
        UpdateCardsCount();
        try
        {
            foreach (var row in rows)
            {
                _context.Token.ThrowIfCancellationRequested();
                try
                {
                    // SingleOrDefault throws when more than one document matches the GoodId. No
                    // match leads to the explicit throw, and the per-row catch records either
                    // case.
                    var document = (await _client.GetSigningDocumentsAsync(row.GoodId, row.Gtin,
                            false, _context.Token))
                        .SingleOrDefault(d => d.GoodId == row.GoodId)
                        ?? throw new InvalidOperationException(j.daltedor.abuy());
                    var bytes = Encoding.UTF8.GetBytes(document.Xml);
                    var signature = new NationalCatalogSignature
                    {
                        GoodId = document.GoodId,
                        Base64Xml = Convert.ToBase64String(bytes),
                        Signature = Signing.SignBytes(_thumbprint, bytes, true)
                    };
                    var response = await _client.SubmitSignaturesAsync(new[] { signature }, _context.Token);
                    // The comparison with true treats a missing Signed list the same as a list
                    // that lacks this GoodId.
                    if (response.Signed?.Contains(row.GoodId) != true)
                    {
                        throw new InvalidOperationException(response.Errors?.FirstOrDefault()?.Message
                            ?? j.daltedor.abuz());
                    }
                    row.SetWorkflowStatus(j.daltedor.svy());
                    signed++;
                }
                catch (Exception ex) when (!_context.IsCancellationRequested)
                {
                    errors.Add(row.Gtin + j.daltedor.plz() + ex.Message);
                }
            }
            await RefreshAfterActionAsync(rows, j.daltedor.abva() + signed + j.daltedor.qqf() + rows.Count + j.daltedor.pmj());
            if (errors.Count > 0)
            {
                MessageBox.Show(OwnerWindow, string.Join(Environment.NewLine, errors), j.daltedor.abvb(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (OperationCanceledException) when (_context.IsCancellationRequested) { return; }
        finally
        {
            _submitting = false;
            SetBusy(false);
            UpdateCardsCount();
            UpdateModerationButton();
        }
    }

    /// <summary>
    /// Sends the card in the form after a warning prompt. A null GoodId from ParseGoodId is passed
    /// through unchanged, and a positive id returned by the server replaces the id in the text box.
    /// </summary>
    private async void ModerateButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(OwnerWindow,
            j.daltedor.abtw(), j.daltedor.abtx(),
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        await RunAsync(j.daltedor.abty(), async () =>
        {
            var goodId = ParseGoodId();
            var newId = await _client.SendToModerationAsync(goodId, GtinTextBox.Text, _ownerInn, default);
            if (newId is > 0) GoodIdTextBox.Text = newId.Value.ToString();
            ResultTextBox.Text = j.daltedor.absc();
        });
    }

    /// <summary>
    /// Signs every document returned for the form card and sends all signatures in one submission,
    /// passing the publication agreement checkbox. An empty document list ends the action with an
    /// error inside RunAsync. The result lists the signed ids, followed by each error as a GoodId
    /// and message pair.
    /// </summary>
    private async void SignButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(OwnerWindow,
            j.daltedor.abus(), j.daltedor.abut(),
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        await RunAsync(j.daltedor.abuu(), async () =>
        {
            var documents = await _client.GetSigningDocumentsAsync(
                ParseGoodId(), GtinTextBox.Text, PublicationAgreementCheckBox.IsChecked == true, default);
            if (documents.Count == 0)
            {
                throw new InvalidOperationException(j.daltedor.absd());
            }
            var signatures = new List<NationalCatalogSignature>();
            foreach (var document in documents)
            {
                var bytes = Encoding.UTF8.GetBytes(document.Xml);
                signatures.Add(new NationalCatalogSignature
                {
                    GoodId = document.GoodId,
                    Base64Xml = Convert.ToBase64String(bytes),
                    Signature = Signing.SignBytes(_thumbprint, bytes, true)
                });
            }
            var response = await _client.SubmitSignaturesAsync(signatures, default);
            var signed = response.Signed is { Count: > 0 }
                ? string.Join(j.daltedor.plb(), response.Signed) : j.daltedor.ziv();
            var errors = response.Errors is { Count: > 0 }
                ? j.daltedor.abse() + string.Join(j.daltedor.rmc(), response.Errors.Select(x => $"{x.GoodId}{j.daltedor.plz()}{x.Message}"))
                : j.daltedor.ple();
            ResultTextBox.Text = j.daltedor.absf() + signed + j.daltedor.pmj() + errors;
        });
    }

    /// <summary>
    /// Builds the entry from the form fields alone, with no generated GTIN or size.
    /// </summary>
    private NationalCatalogFeedEntry BuildFeed() => BuildFeed(null, null);

    /// <summary>
    /// A generated GTIN takes the place of the GTIN box. A generated size replaces the value of the
    /// form size fields and is added to the good name. When a GoodId is entered, the entry carries
    /// no GTIN, no identifier and no set items, so the card-type checks are skipped.
    /// </summary>
    private NationalCatalogFeedEntry BuildFeed(string? generatedGtin, string? generatedSize)
    {
        var goodId = ParseGoodId();
        // The card-type rules are applied only to new cards, that is when no GoodId is entered. An
        // assigned type needs no GTIN of its own, so identifier is left as j.daltedor.ple().
        var cardTypeAssigned = goodId is null && CatalogCardType.Assigned(SelectedCardType);
        var setItems = goodId is null
            ? CatalogCardType.Validate(_productGroup, SelectedCardType, RequiredCurrentTnved(),
                (generatedGtin ?? GtinTextBox.Text).Trim(), SetContentsBox.Text)
            : null;
        var identifier = cardTypeAssigned
            ? j.daltedor.ple()
            : RequiredDigits(generatedGtin ?? GtinTextBox.Text, j.daltedor.rht(), 8, 14);
        // An attribute is sent if its value is not blank. A form size field is also sent whenever
        // a generated size is supplied, even with an empty value.
        var attributes = _attributes
            .Where(x => !string.IsNullOrWhiteSpace(x.Value)
                || (!string.IsNullOrWhiteSpace(generatedSize) && IsFormSizeField(x)))
            .SelectMany(x =>
            {
                // Only attributes that will be sent are checked, so a blank attribute without an
                // id does not stop the build.
                if (x.AttributeId <= 0)
                {
                    throw new InvalidOperationException(j.daltedor.abso() + x.Name + j.daltedor.absp());
                }
                var value = x.Value.Trim();
                if (!string.IsNullOrWhiteSpace(generatedSize) && IsFormSizeField(x))
                {
                    value = generatedSize;
                }
                return ToFeedAttributes(new ProductDraftAttribute(
                    x.AttributeId, x.Name, value, x.ValueType, x.Required, x.Multiplicity));
            })
            .ToList();
        // The primary size is checked once all attributes have been converted to feed attributes.
        CatalogClothingSize.ValidatePrimary(attributes, FormUsesPrimarySize);
        var entry = new NationalCatalogFeedEntry
        {
            GoodId = goodId,
            Gtin = goodId is null && !cardTypeAssigned ? identifier : null,
            GoodName = string.IsNullOrWhiteSpace(generatedSize)
                ? Required(GoodNameTextBox.Text, j.daltedor.wib())
                : BuildSizedName(
                    Required(GoodNameTextBox.Text, j.daltedor.wmc()), generatedSize),
            Tnved = RequiredCurrentTnved(),
            Brand = Required(BrandTextBox.Text, j.daltedor.qku()),
            Moderation = 0,
            IsKit = null,
            IsSet = null,
            Categories = new List<long> { ((CategoryCombo.SelectedItem as NationalCatalogCategory)
                ?? throw new InvalidOperationException(j.daltedor.wit())).CatId },
            IdentifiedBy = goodId is null && !cardTypeAssigned
                ? new List<NationalCatalogIdentifier> { new()
                {
                    Value = identifier,
                    Unit = PackageUnitCombo.SelectedItem?.ToString() ?? j.daltedor.rfx()
                } } : null,
            Attributes = attributes
        };
        // Card-type rules are applied last, to the finished entry. For an existing card setItems
        // is null.
        return CatalogCardType.Apply(entry, _productGroup, SelectedCardType, setItems);
    }

    /// <summary>
    /// Runs checks in a fixed order and stops at the first problem with an
    /// InvalidOperationException whose message describes it. Passing false skips only the GTIN
    /// check. A new card also needs its attribute model loaded for the selected category and the
    /// current TNVED input. Attribute problems are reported as lists of at most 20 names.
    /// </summary>
    private void ValidateDescription(bool requireCurrentGtin = true)
    {
        if (requireCurrentGtin
            && !InputValidation.TryNormalizeGtin(RequiredDigits(GtinTextBox.Text, j.daltedor.rht(), 8, 14),
                out _))
        {
            throw new InvalidOperationException(j.daltedor.wmd());
        }
        var goodName = Required(GoodNameTextBox.Text, j.daltedor.wib());
        var brand = Required(BrandTextBox.Text, j.daltedor.qku());
        // The result of SelectedTechnicalRegulation is discarded here, as is the result of
        // RequiredCurrentTnved below.
        if (_isLightIndustry) SelectedTechnicalRegulation();
        if (goodName.Length < 2)
        {
            throw new InvalidOperationException(j.daltedor.wme());
        }
        if (brand.Length < 2)
        {
            throw new InvalidOperationException(j.daltedor.wmf());
        }
        if (goodName.Any(char.IsControl) || brand.Any(char.IsControl))
        {
            throw new InvalidOperationException(j.daltedor.wmg());
        }
        RequiredCurrentTnved();
        var okpdError = OkpdProblem();
        if (okpdError is not null)
        {
            throw new InvalidOperationException(okpdError);
        }
        if (CategoryCombo.SelectedItem is not NationalCatalogCategory selectedCategory)
        {
            throw new InvalidOperationException(j.daltedor.wit());
        }
        var goodId = ParseGoodId();
        // A new card is rejected if the category or the TNVED input has changed since the
        // attribute model was loaded.
        if (goodId is null && (_loadedModelCategoryId != selectedCategory.CatId
            || _lastLoadedCategoriesTnved != CurrentTnvedInput()))
        {
            throw new InvalidOperationException(j.daltedor.wmh());
        }
        if (_isLightIndustry && SelectedSizes().Count == 0)
        {
            throw new InvalidOperationException(j.daltedor.wmi());
        }
        if (_isLightIndustry)
        {
            ValidateSizeSelection();
        }

        var multipleSizes = _isLightIndustry && SelectedSizes().Count > 1;
        // A required attribute counts as missing only if it is not blocked, its value is blank,
        // and no attached document has the same attribute id. When several sizes are selected, the
        // form size fields are exempt.
        var requiredMissing = _attributes
            .Where(x => x.Required && !x.IsBlocked && string.IsNullOrWhiteSpace(x.Value)
                && (!multipleSizes || !IsFormSizeField(x))
                && !_documents.Any(d => d.Type.AttributeId == x.AttributeId))
            .Select(x => x.Name)
            .Take(20)
            .ToList();
        if (requiredMissing.Count > 0)
        {
            throw new InvalidOperationException(j.daltedor.wmj() + string.Join(j.daltedor.wmk(), requiredMissing));
        }
        // Preset values are checked on every attribute, blank ones included.
        var invalidPresets = _attributes.Where(x => !x.HasValidPresetValue)
            .Select(x => x.Name)
            .Take(20)
            .ToList();
        if (invalidPresets.Count > 0)
        {
            throw new InvalidOperationException(
                j.daltedor.wml() + string.Join(j.daltedor.wmk(), invalidPresets));
        }
        var controlChars = _attributes.Where(x =>
                !string.IsNullOrWhiteSpace(x.Value) && x.Value.Any(char.IsControl))
            .Select(x => x.Name)
            .Take(20)
            .ToList();
        if (controlChars.Count > 0)
        {
            throw new InvalidOperationException(
                j.daltedor.wmm() + string.Join(j.daltedor.wmk(), controlChars));
        }
    }

    /// <summary>
    /// Returns null for a blank, non-numeric, zero or negative id. For example, "0" and "-5" both
    /// give null, which the other methods treat as a new card.
    /// </summary>
    private long? ParseGoodId() =>
        long.TryParse(GoodIdTextBox.Text, out var id) && id > 0 ? id : null;
}

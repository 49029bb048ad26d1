/*
 * Creates code orders from the edited product rows and loads the order list. Creation checks the
 * rows, splits them into batches with OperationRequirements.SplitSuzOrders, asks for confirmation
 * and sends one order per batch. When there is more than one batch, a SuzSubmission links the
 * parts, and each part is saved through SuzOrderGroups under a scope built from the organisation
 * key and the OMS id. ReadOrdersAsync adds comments, saved parts and release method text to the
 * listed orders, then uses GroupOrders to merge those parts into one logical row.
 * RefreshOrdersAsync lets concurrent callers share one pending list request.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class SuzOrderWindow : UserControl
{
    private async void CreateOrderButton_Click(object sender, RoutedEventArgs e)
    {
        // SetBusy(true) is only called later, so the checks before the first await run while the
        // control is not yet marked busy.
        if (_busy) return;
        var createdIds = new List<string>();
        SuzSubmission submission = null;
        // The scope is read once, before any await, so parts are saved under the OMS that was
        // active at the click even if it changes during the requests.
        var scope = SuzPartsScope;
        try
        {
            EnsureVerified();
            // The cell edit is committed first, then the row edit, so a value still being typed
            // reaches _products. If either commit fails, the whole creation stops.
            if (!OrderProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true) ||
                !OrderProductsGrid.CommitEdit(DataGridEditingUnit.Row, true))
                throw new InvalidOperationException(SuzOrderTexts.GridEditFailed);
            if (_products.Count == 0) throw new InvalidOperationException(SuzOrderTexts.NoOrderRows);
            // GetValueOrDefault returns 0 for a group missing from the table, so a missing group
            // fails here in the same way as a non-positive template id.
            if (SuzReference.TemplateIdByProductGroup.GetValueOrDefault(_productGroup) <= 0)
                throw new InvalidOperationException(SuzOrderTexts.NoCodeTemplate);
            // A snapshot is taken because rows are removed from _products as each order succeeds,
            // while the checks and confirmation work on the full set.
            var rows = _products.ToList();
            var containsSet = rows.Any(static row => row.OutputType == "set");
            var batches = OperationRequirements.SplitSuzOrders(rows);
            if (batches.Count > 100)
                throw new InvalidOperationException(SuzOrderTexts.TooManyOrdersPrefix + batches.Count +
                                                    SuzOrderTexts.TooManyOrdersMiddle + 100 + SuzOrderTexts.TooManyOrdersSuffix);
            foreach (var batch in batches)
            foreach (var row in batch)
            {
                // The return value is not used here. The normalized GTIN is computed again when
                // each order product is built.
                NormalizeGtin(row.Gtin);
                if (!SuzCardType.IsSupported(_productGroup, row.CisType))
                    throw new InvalidOperationException(SuzOrderTexts.CodeTypeUnavailablePrefix + row.TypeDisplay + SuzOrderTexts.CodeTypeUnavailableSuffix);
                // A row alone in its batch may ask for up to 2000000 codes. Rows that share a
                // batch are limited by MaxQuantityInSharedOrder. For example, 2000001 fails even
                // for a single row, and 0 always fails.
                var maximum = batch.Count == 1 ? 2000000 : OperationRequirements.MaxQuantityInSharedOrder;
                if (row.Quantity < 1 || row.Quantity > maximum)
                    throw new InvalidOperationException(SuzOrderTexts.QuantityRangePrefix + row.Gtin + SuzOrderTexts.QuantityRangeMiddle + maximum
                                                        + SuzOrderTexts.QuantityRangeSuffix);
            }

            // The fixed release group always uses the fixed method and ignores the combo. Every
            // other group needs a combo selection, or the method throws.
            var release = _productGroup == SuzOrderTexts.FixedReleaseGroup
                ? new ReleaseMethodTypeItem(SuzOrderTexts.FixedReleaseMethod, SuzOrderTexts.FixedReleaseMethod)
                : ReleaseMethodCombo.SelectedItem as ReleaseMethodTypeItem ??
                  throw new InvalidOperationException(SuzOrderTexts.ChooseReleaseMethod);
            var needsAggregation = rows.Any(static row => row.OutputType is "box" or "piece");
            // The or-pattern applies only to release.Code, so this rejects box or piece output
            // rows when the method is either LK_REMARK or LK_REAPPLY.
            if (needsAggregation && release.Code is "LK_REMARK" or "LK_REAPPLY")
                throw new InvalidOperationException(SuzOrderTexts.ReleaseAggregationPrefix + release.DisplayName + SuzOrderTexts.ReleaseAggregationSuffix);
            // The chosen method must be one of those that SuzReference lists for the group. The
            // fixed group skips this check.
            if (_productGroup != SuzOrderTexts.FixedReleaseGroup && !SuzReference.GetReleaseMethods(_productGroup)
                .Any(item => item.Code == release.Code))
                throw new InvalidOperationException(SuzOrderTexts.ReleaseMethodUnavailable);
            if (SuzCardType.NeedsOrdinaryCard(_productGroup, release.Code))
            {
                SetBusy(true);
                CreateStatusText.Text = SuzOrderTexts.CheckingCatalogCards;
                var gtins = rows.Select(static row => row.Gtin).Distinct().ToList();
                // Cards are first requested as the owner. Returned GTINs are compared after
                // left-padding the row GTIN with zeros to 14 characters, so 13-digit 4600000000001
                // matches 04600000000001.
                var cards = await _catalogClient.GetProductInfoAsync(gtins);
                SuzCardType.CheckTechnicalCards(_productGroup, release.Code, cards);
                var known = cards.Where(static card => !string.IsNullOrWhiteSpace(card.Gtin))
                    .Select(static card => card.Gtin).ToHashSet();
                var technical = gtins.Where(value => !known.Contains(value.PadLeft(14, '0'))).ToList();
                // GTINs not found among the owner's cards are requested again with isOwner false,
                // and those cards are checked in the same way.
                if (technical.Count > 0)
                    SuzCardType.CheckTechnicalCards(_productGroup, release.Code,
                        await _catalogClient.GetProductInfoAsync(technical, isOwner: false));
            }
            // This dictionary maps a 14-digit padded GTIN to the producer INN of cards that belong
            // to another organisation. Rows with no entry get null from GetValueOrDefault when the
            // order products are built.
            var reapplyProducers = new Dictionary<string, string>(StringComparer.Ordinal);
            if (release.Code == "LK_REAPPLY")
            {
                SetBusy(true);
                if (rows.Any(static row => row.OutputType is "box" or "piece"))
                    throw new InvalidOperationException(
                        SuzOrderTexts.ReapplyAggregationPrefix + release.DisplayName + SuzOrderTexts.ReapplyAggregationSuffix);
                var gtins = rows.Select(static row => row.Gtin).Distinct().ToList();
                var cards = await _catalogClient.GetProductInfoAsync(gtins);
                var own = cards.Select(static card => card.Gtin).ToHashSet(StringComparer.Ordinal);
                // Only GTINs missing from the owner's cards are looked up as foreign cards. A card
                // is recorded only if it has a GTIN and a producer INN different from
                // _organisationInn.
                var foreignNotChecked = gtins.Where(value =>
                    !own.Contains(value.PadLeft(14, '0'))).ToList();
                if (foreignNotChecked.Count > 0)
                    foreach (var card in await _catalogClient.GetProductInfoAsync(foreignNotChecked,
                                 isOwner: false))
                        if (!string.IsNullOrWhiteSpace(card.Gtin) &&
                            !string.IsNullOrWhiteSpace(card.ProducerInn) &&
                            card.ProducerInn != _organisationInn)
                            reapplyProducers[card.Gtin.PadLeft(14, '0')] = card.ProducerInn;
            }
            // Factory details are read from the text boxes only for groups that require them. For
            // other groups, factory stays null and CreateOrderAsync gets no factory.
            var factory = SuzReference.RequiresFactoryDetails(_productGroup)
                ? new SuzFactoryDetails(FactoryId.Text, FactoryCountry.Text, FactorySku.Text,
                    FactoryDescription.Text)
                : null;
            // The filled dictionary is discarded, so this call matters only for what it does
            // before the confirmation is shown.
            factory?.Fill(new Dictionary<string, object>());
            if (_productGroup == SuzOrderTexts.CardIdRequiredGroup)
            {
                var missingGoodId = rows.FirstOrDefault(static row => string.IsNullOrWhiteSpace(row.GoodId));
                if (missingGoodId is not null)
                    throw new InvalidOperationException(SuzOrderTexts.MissingCardIdPrefix + missingGoodId.Gtin + SuzOrderTexts.MissingCardIdSuffix);
            }
            // Quantities are summed as long because up to 100 batches of up to 2000000 codes each
            // can go past the int range.
            var totalCodes = rows.Sum(static row => (long)row.Quantity);
            var confirmation = SuzOrderTexts.ConfirmQuestion + Environment.NewLine + Environment.NewLine +
                               SuzOrderTexts.ConfirmRowsPrefix + rows.Count + Environment.NewLine +
                               SuzOrderTexts.ConfirmTotalPrefix + totalCodes +
                               (batches.Count > 1
                                   ? Environment.NewLine + SuzOrderTexts.ConfirmSplitPrefix + batches.Count +
                                     SuzOrderTexts.SentenceSeparator
                                   : SuzOrderTexts.ConfirmSingleOrder) + Environment.NewLine + Environment.NewLine +
                               SuzOrderTexts.ConfirmContinue;
            // No is the default button, and any answer other than Yes returns. The finally block
            // still runs, and with no created ids it only clears the busy state.
            if (MessageBox.Show(DialogOwner, confirmation, SuzOrderTexts.ConfirmTitle, MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            SetBusy(true);
            // A submission exists only for a split, so a single order keeps no part record and no
            // group entry.
            if (batches.Count > 1)
                submission = new SuzSubmission(Guid.NewGuid().ToString(), DateTime.Now, batches.Count,
                    totalCodes);
            ResetCreateStatus();
            CreateOrdersProgressBar.Visibility = CreateOrdersProgressText.Visibility =
                batches.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            CreateOrdersProgressBar.Maximum = batches.Count;
            CreateOrdersProgressBar.Value = 0;
            for (var batchIndex = 0; batchIndex < batches.Count; batchIndex++)
            {
                var batch = batches[batchIndex];
                StatusText.Text = submission is not null
                    ? SuzOrderTexts.CreatingPartPrefix + (batchIndex + 1) + SuzOrderTexts.CreatingPartOf + batches.Count + SuzOrderTexts.Ellipsis
                    : SuzOrderTexts.CreatingOrder;
                CreateStatusText.Text = StatusText.Text;
                // The text shows how many parts are already done, for example "0 of 3" while the
                // first part is being sent. It becomes batchIndex + 1 after that part succeeds.
                CreateOrdersProgressText.Text = batchIndex + SuzOrderTexts.ProgressOf + batches.Count;
                var orderProducts = batch.Select(row =>
                    new SuzOrderProduct(NormalizeGtin(row.Gtin), row.OutputType, row.Quantity, row.GoodId,
                        reapplyProducers.GetValueOrDefault(NormalizeGtin(row.Gtin)), _productGroup, row.CisType, ShortCodeSelected))
                    .ToList();
            // The submission id stays local (the part record below). Each order gets its own call,
            // so earlier orders stay created if a later call throws.
            var response = await CreateClient().CreateOrderAsync(_productGroup, orderProducts,
                release.Code, paymentType: SelectedPaymentType, factory: factory);
            // An order without an id stops the loop. Orders created before it stay in createdIds
            // and are reported by the finally block.
            var orderId = response.OrderId ?? throw new InvalidOperationException(SuzOrderTexts.NoOrderIdReturned);
            createdIds.Add(orderId);
            // Sent rows leave the grid, so after a failure a new click resends only the rows that
            // were not ordered.
            foreach (var row in batch) _products.Remove(row);
            // Part numbers start at 1. DistinctBy stops ToDictionary from throwing when the same
            // GTIN appears twice in a batch.
            if (submission is not null)
                SuzOrderGroups.Save(scope, orderId,
                    new SuzOrderPart(submission, batchIndex + 1, batch.DistinctBy(static row => row.Gtin).ToDictionary(static row => row.Gtin,
                        static row => row.Name)));
            // For a split, the workspace is given the submission id instead of the part's own
            // order id.
            if (_workspaceCodes is not null) _workspaceOrders.Add(submission?.Id ?? orderId);
            // The release method and the trimmed comment are stored per organisation and order id.
            // ReadOrdersAsync reads them back when the list response has no method, and to fill in
            // comments.
            Settings.RememberSuzOrderMethod(_organisationInn, orderId, release.Code);
            var comment = OrderCommentTextBox.Text.Trim();
            if (comment.Length > 0) Settings.RememberSuzOrderComment(_organisationInn, orderId, comment);
            _orderGroups[orderId] = _productGroup;
            OrderIdTextBox.Text = orderId;
            CreateOrdersProgressBar.Value = batchIndex + 1;
            CreateOrdersProgressText.Text = batchIndex + 1 + SuzOrderTexts.ProgressOf + batches.Count;
            }
            CreateStatusText.Text = createdIds.Count == 1
                ? SuzOrderTexts.OrderCreatedPrefix + createdIds[0]
                : SuzOrderTexts.CreatedCountPrefix + createdIds.Count + SuzOrderTexts.CreatedCountSuffix;
            if (Application.Current.MainWindow is MainWindow main) main.NotifyBalanceMayHaveChanged();
            // A refresh failure is shown here as a warning and does not reach the outer catch, so
            // the success message below is still shown.
            try
            {
                await RefreshOrdersAsync();
            }
            catch (Exception refreshException)
            {
                MessageBox.Show(DialogOwner,
                    SuzOrderTexts.RefreshFailedPrefix + refreshException.Message +
                    SuzOrderTexts.RefreshFailedSuffix, SuzOrderTexts.OrderCodesTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            MessageBox.Show(DialogOwner,
                createdIds.Count == 1
                    ? SuzOrderTexts.OrderCreatedNumberPrefix + createdIds[0]
                    : SuzOrderTexts.OrderedCodesPrefix + totalCodes + SuzOrderTexts.OrderedCodesCreatedMiddle + createdIds.Count + SuzOrderTexts.CreatedCountSuffix,
                SuzOrderTexts.OrderCodesTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            // The set formation offer appears only if any row had output type set, and Yes is the
            // default answer. If the main window is not a MainWindow, the exception goes to the
            // outer catch and is shown as an error.
            if (containsSet && MessageBox.Show(DialogOwner,
                    SuzOrderTexts.GoToSetFormationQuestion,
                    SuzOrderTexts.SetFormationTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) ==
                MessageBoxResult.Yes)
            {
                if (Application.Current.MainWindow is MainWindow window)
                    window.NavigateToSetFormation();
                else
                    throw new InvalidOperationException(SuzOrderTexts.MainWindowNotFound);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), SuzOrderTexts.OrderErrorTitle, MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
            // Because this runs in finally, a split that failed partway still gets a card and a
            // status giving the count of created parts against submission.PartCount.
            if (createdIds.Count > 0 && submission is not null)
            {
                // Every order in one request is created with the same _productGroup, so the first
                // created order gives the group, or _productGroup itself when a failure came before
                // that order's group was stored.
                _orderGroups[submission.Id] = _orderGroups.GetValueOrDefault(createdIds[0], _productGroup);
                AddCreatedOrderCard(submission.Id);
                StatusText.Text = CreateStatusText.Text =
                    SuzOrderTexts.SplitCreatedPrefix + createdIds.Count + SuzOrderTexts.SentenceSeparator + submission.PartCount + SuzOrderTexts.SplitCreatedSuffix;
            }
            else if (createdIds.Count == 1)
            {
                // Without a submission there is at most one order, so this covers the single order
                // case.
                AddCreatedOrderCard(createdIds[0]);
                StatusText.Text = SuzOrderTexts.OrderCreated;
            }
        }
    }

    private async void RefreshOrdersButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureVerified();
            SetBusy(true);
            StatusText.Text = SuzOrderTexts.LoadingOrders;
            await RefreshOrdersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), SuzOrderTexts.OrderErrorTitle, MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
            // The status is set to Done even when loading failed.
            StatusText.Text = SuzOrderTexts.Done;
        }
    }

    /// <summary>
    /// A null OMS id turns into an empty string in the interpolation, so the scope then ends with
    /// the separator.
    /// </summary>
    private string SuzPartsScope =>
        $"{Settings.EnvironmentOrganisationKey(_organisationInn)}{SuzOrderTexts.ScopeSeparator}{_omsId?.Trim().ToLowerInvariant()}";

    private async Task RefreshOrdersAsync()
    {
        // A pending request is reused, so a button refresh and a refresh after creation await the
        // same task instead of listing twice.
        var request = _orderListRequest ??= ReadOrdersAsync();
        try
        {
            await request;
        }
        finally
        {
            // The field is cleared only if it still holds this task, so a request started after
            // this one is not forgotten.
            if (ReferenceEquals(_orderListRequest, request)) _orderListRequest = null;
        }
    }

    private async Task ReadOrdersAsync()
    {
        var scope = SuzPartsScope;
        var values = await CreateClient().ListOrdersAsync();
        // A release method saved at creation fills in orders whose list response has no method.
        foreach (var value in values)
            if (string.IsNullOrWhiteSpace(value.ApiReleaseMethodType) &&
                !string.IsNullOrWhiteSpace(value.OrderId))
                value.ReleaseMethodType = Settings.LoadSuzOrderMethod(_organisationInn, value.OrderId);
        // Orders that still have no API method but have saved codes are resolved one at a time. A
        // failure leaves only that order unresolved.
        foreach (var missingMethod in values.Where(x =>
                     string.IsNullOrWhiteSpace(x.ApiReleaseMethodType) && LoadSavedCodes(x).Count > 0))
            try
            {
                await ResolveReleaseMethodAsync(missingMethod);
            }
            catch
            {
                // Способ выпуска остаётся неизвестным.
            }

        var comments = Settings.LoadSuzOrderComments(_organisationInn);
        var parts = SuzOrderGroups.Load(scope);
        foreach (var value in values)
        {
            value.Comment = value.OrderId is not null
                ? comments.GetValueOrDefault(value.OrderId, string.Empty)
                : string.Empty;
            value.LocalPart = value.OrderId is not null
                ? parts.GetValueOrDefault(value.OrderId)
                : null;
            // The order's own display text comes first. If it is missing, the saved method code is
            // translated, and NotSpecified is used when neither exists.
            value.ReleaseMethodText = value.ReleaseMethodDisplay is { } releaseMethodText &&
                                      !string.IsNullOrWhiteSpace(releaseMethodText)
                ? releaseMethodText
                : value.OrderId is not null
                    ? Settings.LoadSuzOrderMethod(_organisationInn, value.OrderId) is { } methodCode
                        ? SuzReference.ReleaseMethodTypeToRu(methodCode)
                        : SuzOrderTexts.NotSpecified
                    : SuzOrderTexts.NotSpecified;
        }

        // The selected order id and GTIN are read before grouping so that the selection can be
        // restored after the list is replaced.
        var orderId = OrderIdTextBox.Text.Trim();
        var gtin = CodesGtinTextBox.Text.Trim();
        // Ответ для прежней ОМС не должен перезаписывать список после её смены.
        if (scope != SuzPartsScope) return;
        // Grouping needs LocalPart, which is set in the loop above.
        var logical = GroupOrders(values);
        foreach (var item in logical)
        {
            // For a merged row, a comment stored under the submission id is used. Otherwise the
            // comment copied from the first part stays.
            if (item.Parts is not null)
                item.Comment = comments.GetValueOrDefault(item.OrderId, item.Comment);
            // Receipts are refreshed only for the order in the id box and for orders that have a
            // created card.
            if (item.OrderId == orderId || _createdCards.Any(card => card.OrderId == item.OrderId))
                await RefreshOrderReceiptAsync(item);
            SetUtilisationStatus(item);
        }

        // The check is repeated because the receipt refreshes above await, and the OMS may change
        // meanwhile.
        if (scope != SuzPartsScope) return;
        DisplayOrders(logical);
        var selected = _orders.FirstOrDefault(x => x.OrderId == orderId);
        if (selected is null) return;
        OrdersGrid.SelectedItem = selected;
        // The buffer is found by GTIN among the reselected order's buffers, and the combo entry
        // that wraps that buffer is selected.
        var buffer = selected.Buffers?.FirstOrDefault(b => b.Gtin == gtin);
        if (buffer is not null)
            OrderBuffersCombo.SelectedItem =
                OrderBuffersCombo.Items.OfType<OrderPositionChoice>().FirstOrDefault(x => x.Buffer == buffer);
    }

    // Части одной отправки, созданные отдельными заказами, показываются одной логической заявкой.
    internal static List<OrderInfo> GroupOrders(List<OrderInfo> values)
    {
        var result = new List<OrderInfo>();
        // Orders with a saved part are indexed by submission id, so every part of a submission can
        // be collected when its first member is reached.
        var parts = values.Where(static o => o.LocalPart is not null)
            .ToLookup(static o => o.LocalPart.Submission.Id);
        // Each submission gives one row, placed where its first part appears in the input. Later
        // parts are skipped.
        var represented = new HashSet<string>();
        foreach (var value in values)
        {
            if (value.LocalPart is null)
            {
                result.Add(value);
                continue;
            }

            var submission = value.LocalPart.Submission;
            if (!represented.Add(submission.Id)) continue;
            // Parts are ordered by number, so fields such as timestamp, group and release method
            // come from part 1 when it is present.
            var submissionParts = parts[submission.Id].OrderBy(static p => p.LocalPart.Number).ToList();
            var first = submissionParts[0];
            // If all parts share a status, that status is used. If any two differ, for example A
            // and B, the row shows MixedPartStatuses.
            var statuses = submissionParts.Select(static p => p.OrderStatus).Distinct().ToList();
            result.Add(new OrderInfo
            {
                OrderId = submission.Id,
                Parts = submissionParts,
                CreatedTimestamp = first.CreatedTimestamp,
                ProductGroup = first.ProductGroup,
                ReleaseMethodType = first.ApiReleaseMethodType,
                ReleaseMethodText = first.ReleaseMethodText,
                Comment = first.Comment,
                OrderStatus = statuses.Count == 1 ? statuses[0] : SuzOrderTexts.MixedPartStatuses,
                Buffers = submissionParts.SelectMany(static p => p.Buffers ?? []).ToList()
            });
        }

        return result;
    }

    private void DisplayOrders(List<OrderInfo> values)
    {
        // The list is cleared and refilled rather than replaced, so _orders keeps the same
        // collection instance.
        _orders.Clear();
        foreach (var value in values) _orders.Add(value);
    }
}

/*
 * Backs the window's document tab: it exports the visible grid to Excel, loads incoming and
 * outgoing documents page by page with filters, shows a selected document's details, uploads a
 * prepared file or opens the creation window, and annuls eligible documents. The handlers share
 * _orgClient, _selectedThumbprint, the _documents collection and the operation handle from
 * BeginOperation/EndOperation. Long operations capture _connectionVersion at the start and compare
 * it after each await, so results from a previous connection never reach the UI. After a load,
 * sender and receiver names are filled from a per-certificate cache and then looked up by INN.
 */
using System.IO;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // The products summary grid takes precedence when it is visible; otherwise the codes grid
        // is exported, and the sheet name and the default file name follow the same choice.
        var showingProducts = ProductsSummaryGrid.Visibility == Visibility.Visible;
        var grid = showingProducts ? ProductsSummaryGrid : ResultsGrid;
        // The editable grid's placeholder row is dropped so it is neither counted nor written. The
        // count goes into the default file name: 42 rows give the products or codes name, an
        // underscore, 42, then the suffix.
        var rows = grid.Items.Cast<object>()
            .Where(row => row != CollectionView.NewItemPlaceholder).ToList();
        // With no data rows, the user is told and no save dialog opens.
        if (rows.Count == 0)
        {
            MessageBox.Show(this, L.T("Export_EmptyMessage"), L.T("Export_EmptyTitle"));
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = L.T("Export_Filter"),
            FileName = $"{(showingProducts ? L.T("Export_FileNameProducts") : L.T("Export_FileNameCodes"))}_{rows.Count}{L.T("Export_FileNameSuffix")}"
        };

        // ShowDialog returns a nullable bool, and both false and null (cancel or close) end the
        // handler.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The success message appears only after ExcelHelper returns. Any exception from the
            // export is shown in an error box instead of leaving the click handler.
            ExcelHelper.ExportCodesView(grid, rows, showingProducts ? L.T("Export_SheetProducts") : L.T("Export_SheetCodes"), dialog.FileName);
            MessageBox.Show(this, L.T("Export_Saved") + dialog.FileName, L.T("Common_DoneTitle"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), L.T("Export_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void LoadDocumentsButton_Click(object sender, RoutedEventArgs e)
    {
        // A client and a selected product group are both required. The group variable is not used
        // further; only its presence is checked.
        if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem selectedGroup)
        {
            MessageBox.Show(this, L.T("Common_ConnectFirst"), L.T("Common_InputTitle"));
            return;
        }

        // The INN comes from the connected-INN label and is replaced through the out parameter
        // with its normalized form. An invalid value stops the load before any request.
        var organisationInn = ConnectedInnText.Text.Trim();
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn))
        {
            MessageBox.Show(this, L.T("Val_BadInn"), L.T("Common_InputTitle"));
            return;
        }

        // Order is checked only when both dates are set; a single date acts as an open-ended
        // bound.
        if (DocumentDateFromPicker.SelectedDate is { } periodStart &&
            DocumentDateToPicker.SelectedDate is { } periodEnd &&
            periodStart > periodEnd)
        {
            MessageBox.Show(this, L.T("Val_PeriodOrder"), L.T("Val_PeriodOrderTitle"));
            return;
        }

        var number = string.IsNullOrWhiteSpace(DocumentNumberTextBox.Text) ? null : DocumentNumberTextBox.Text.Trim();
        // The receiver INN keeps only digits, so "77 01-23" becomes "770123". Fewer than three
        // digits is rejected, which also catches input with no digits at all: "ab" gives an empty
        // string of length 0.
        var receiverInn = string.IsNullOrWhiteSpace(DocumentReceiverInnTextBox.Text)
            ? null
            : new string(DocumentReceiverInnTextBox.Text.Where(char.IsDigit).ToArray());
        if (receiverInn is not null && receiverInn.Length < 3)
        {
            MessageBox.Show(this, L.T("Val_BadReceiverInn"), L.T("Val_BadReceiverInnTitle"));
            return;
        }
        var status = (DocumentStatusCombo.SelectedItem as DocumentFilterItem)?.Code;
        var types = (DocumentTypeCombo.SelectedItem as DocumentTypeFilterItem)?.Codes;
        // With no direction selected, both directions are read.
        var direction = (DocumentDirectionCombo.SelectedItem as DocumentDirectionItem)?.Code ?? DocumentDirections.All;
        // Each picked date becomes an API string that bounds a whole day: the start date from the
        // start of its day and the end date to the end of its day, so a one-day range covers that
        // day.
        var dateFrom = DocumentDateFromPicker.SelectedDate is { } from
            ? DateFormat.ToApiStartOfDay(from)
            : null;
        var dateTo = DocumentDateToPicker.SelectedDate is { } to
            ? DateFormat.ToApiEndOfDay(to)
            : null;
        // The client and connection version are snapshotted so the paging loop can tell whether
        // _orgClient was replaced or the connection changed while it awaited.
        var client = _orgClient;
        var operationConnectionVersion = _connectionVersion;

        // Old results are cleared and the buttons disabled before the first await, so a second
        // click cannot start an overlapping load. The finally block re-enables Load.
        _documents.Clear();
        DocumentDetailsTextBox.Text = L.T("Val_DocumentDetailsEmpty");
        LoadDocumentsButton.IsEnabled = false;
        ExportDocumentsButton.IsEnabled = false;
        DocumentsStatusText.Text = L.T("Val_DocumentsLoading");
        StatusBarText.Text = L.T("Val_DocumentsLoadingBar");
        // The returned operation's token cancels the requests; EndOperation in finally releases it
        // on every path.
        var operation = BeginOperation();

        try
        {
            // ReadDocumentsAsync and its page callback capture loaded and alreadyLoaded, so both
            // directions append into one list.
            var loaded = new List<TrueApiDocument>();
            var alreadyLoaded = 0;
            // When both directions are wanted, all incoming pages are read first and the outgoing
            // pages after them, one after another.
            if (direction is DocumentDirections.All or DocumentDirections.Incoming)
            {
                await ReadDocumentsAsync(true);
            }
            if (direction is DocumentDirections.All or DocumentDirections.Outgoing)
            {
                await ReadDocumentsAsync(false);
            }
            // If the connection changed or cancellation was requested while reading, the results
            // are dropped without touching the grid, and finally still runs.
            if (operationConnectionVersion != _connectionVersion || operation.IsCancellationRequested)
            {
                return;
            }
            // The display filter is applied again, the first document per key is kept, and the
            // rest are sorted newest first. The key is the number, or date, type and direction
            // when the number is null, so two entries numbered "A1" collapse to one. DocDate is
            // compared as an ordinal string.
            var ordered = loaded
                .Where(DocumentDisplayFilters.Matches)
                .GroupBy(item => item.Number ?? $"{item.DocDate}_{item.Type}_{item.IsIncoming}", StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderByDescending(item => item.DocDate, StringComparer.Ordinal)
                .ToList();
            foreach (var document in ordered)
            {
                _documents.Add(document);
            }
            // Rows appear before names are filled. Enrichment edits the same objects in place and
            // then refreshes the grid.
            await EnrichDocumentPartyNamesAsync(ordered, operationConnectionVersion, operation.Token);
            DocumentsStatusText.Text = L.T("Val_DocumentsLoaded") + _documents.Count;
            ExportDocumentsButton.IsEnabled = _documents.Count > 0;

            // Reads one direction from cursor 0. It stops on a page shorter than 100, when the
            // client reports nothing more, after 50 pages (at most 5000 raw documents per
            // direction), or when ReachedDisplayTarget accepts the shown count.
            async Task ReadDocumentsAsync(bool incoming)
            {
                var cursor = 0;
                var pagesRead = 0;
                while (true)
                {
                    // Cancellation is checked before each page. The loop returns quietly once the
                    // connection version has moved or _orgClient is no longer the captured client.
                    operation.Token.ThrowIfCancellationRequested();
                    if (operationConnectionVersion != _connectionVersion || ReferenceEquals(client, _orgClient) is false)
                    {
                        return;
                    }
                    var batchCount = 0;
                    // batchNumber is 1-based and is used only in the progress texts.
                    var batchNumber = pagesRead + 1;
                    // Pages of 100 are requested from the current cursor. The last argument passes
                    // the first loaded document, or null when none has been loaded yet.
                    var loadMore = await client.ProbeDocumentsAsync(
                        incoming,
                        organisationInn,
                        cursor,
                        100,
                        status,
                        atLeast => System.Windows.Application.Current.Dispatcher.Invoke(() => StatusBarText.Text = incoming
                            ? string.Format(L.T("Val_DocumentsIncomingFound"), batchNumber, atLeast)
                            : string.Format(L.T("Val_DocumentsOutgoingFound"), batchNumber, atLeast)),
                        found =>
                        {
                            // The raw page size is recorded for the cursor. Matching documents are
                            // appended unless loaded already holds one with the same number, date,
                            // type and direction; a repeat only increments alreadyLoaded.
                            batchCount = found.Count;
                            foreach (var added in DocumentDisplayFilters.Matching(found, number, receiverInn, status, types, dateFrom, dateTo))
                            {
                                // Each candidate is checked against the whole list, so the work
                                // grows with the number of documents loaded.
                                if (loaded.Any(item => item.Number == added.Number && item.DocDate == added.DocDate && item.Type == added.Type && item.IsIncoming == added.IsIncoming))
                                {
                                    alreadyLoaded++;
                                    continue;
                                }
                                loaded.Add(added);
                            }
                            // Status text is written only while the captured connection and client
                            // are still current.
                            if (operationConnectionVersion == _connectionVersion && ReferenceEquals(client, _orgClient))
                            {
                                DocumentsStatusText.Text = incoming
                                    ? string.Format(L.T("Val_DocumentsIncomingStatus"), batchNumber, found.Count, loaded.Count)
                                    : string.Format(L.T("Val_DocumentsOutgoingStatus"), batchNumber, found.Count, loaded.Count);
                            }
                        },
                        loaded.Count > 0 ? loaded[0] : null,
                        operation.Token);
                    // The cursor advances by the raw page size, not the count kept after
                    // filtering: a page of 100 with 30 matches moves it from 0 to 100.
                    cursor += batchCount;
                    // shownCount filters all of loaded again, and the stop test below uses it.
                    var shownCount = DocumentDisplayFilters.Matching(loaded, number, receiverInn, status, types, dateFrom, dateTo).Count();
                    pagesRead++;
                    // For example, a third page of 100 with loadMore true leaves pagesRead at 3,
                    // so reading continues unless ReachedDisplayTarget returns true. A page of 87
                    // ends this direction.
                    if (batchCount < 100 || !loadMore || pagesRead >= 50 || ReachedDisplayTarget(shownCount))
                    {
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel that arrives after a reconnect leaves the status alone, because that text
            // now belongs to the new connection.
            if (operationConnectionVersion == _connectionVersion)
            {
                DocumentsStatusText.Text = L.T("Common_Cancelled");
            }
        }
        catch (Exception ex)
        {
            DocumentsStatusText.Text = L.T("Val_DocumentDetailsEmpty");
            MessageBox.Show(this, AppErrorLog.ForUser(ex), L.T("Val_DocumentsLoadErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Buttons and the status bar are reset only for the same connection, and Load comes
            // back only while a client and a group exist. EndOperation runs regardless.
            if (operationConnectionVersion == _connectionVersion)
            {
                LoadDocumentsButton.IsEnabled = _orgClient is not null && ProductGroupCombo.SelectedItem is not null;
                StatusBarText.Text = L.T("Common_Ready");
            }
            EndOperation(operation);
        }
    }

    private void DocumentsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // No selection, or a selected item that is not a document, resets the pane and disables
        // both buttons.
        if (DocumentsGrid.SelectedItem is not TrueApiDocument item)
        {
            DocumentDetailsTextBox.Text = L.T("Val_DocumentDetailsEmpty");
            OpenDocumentButton.IsEnabled = false;
            AnnulDocumentButton.IsEnabled = false;
            return;
        }

        OpenDocumentButton.IsEnabled = true;
        // Open is always allowed for a document. Annul is allowed only under the
        // CanAutomaticallyAnnul rules.
        AnnulDocumentButton.IsEnabled = CanAutomaticallyAnnul(item);

        var builder = new StringBuilder();
        builder.AppendLine($"{L.T("Val_DocumentDetailType")}{item.TypeDisplay}");
        builder.AppendLine($"{L.T("Val_DocumentDetailStatus")}{item.StatusDisplay}");
        builder.AppendLine($"{L.T("Col_Direction")}: {item.DirectionDisplay}");
        builder.AppendLine($"{L.T("Val_DocumentDetailDate")}{item.DocDateDisplay}");
        builder.AppendLine($"{L.T("Val_DocumentDetailReceived")}{item.ReceivedAtDisplay}");
        builder.AppendLine($"{L.T("Val_DocumentDetailSender")}{item.SenderDisplay}");
        builder.AppendLine($"{L.T("Val_DocumentDetailReceiver")}{item.ReceiverDisplay}");
        // Invoice, related document, reason and errors lines appear only when non-blank. Errors
        // follow an empty line under their own heading.
        if (!string.IsNullOrWhiteSpace(item.InvoiceNumber))
        {
            builder.AppendLine($"{L.T("Val_DocumentDetailInvoice")}{item.InvoiceNumber}");
        }
        builder.AppendLine($"{L.T("Val_DocumentDetailNumber")}{item.Number}");
        if (!string.IsNullOrWhiteSpace(item.RelatedDocId))
        {
            builder.AppendLine($"{L.T("Val_DocumentDetailRelated")}{item.RelatedDocId}");
        }
        if (!string.IsNullOrWhiteSpace(item.EliminationReason))
        {
            builder.AppendLine($"{L.T("Val_DocumentDetailReason")}{item.EliminationReason}");
        }
        if (!string.IsNullOrWhiteSpace(item.ErrorsDisplay))
        {
            builder.AppendLine();
            builder.AppendLine(L.T("Val_DocumentDetailErrors"));
            builder.AppendLine(item.ErrorsDisplay);
        }
        // TrimEnd removes the line break left by the last AppendLine.
        DocumentDetailsTextBox.Text = builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Double-click and the Open button share OpenSelectedDocument.
    /// </summary>
    private void DocumentsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedDocument();
    }

    private void OpenDocumentButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedDocument();
    }

    /// <summary>
    /// Sends a file the user has already prepared as a document of the chosen type. It checks size
    /// and extension against the type, reads the bytes, asks for confirmation, then signs and
    /// sends.
    /// </summary>
    private async void UploadReadyDocumentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
        {
            MessageBox.Show(this, L.T("Val_UploadReady_Connect"), L.T("Common_AttentionTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The type combo's SelectedValue must be a non-blank string type code.
        if (UploadDocumentTypeCombo.SelectedValue is not string documentType || string.IsNullOrWhiteSpace(documentType))
        {
            MessageBox.Show(this, L.T("Val_UploadReady_PickType"), L.T("Common_AttentionTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Filter = L.T("Val_UploadReady_Filter"),
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var info = new FileInfo(dialog.FileName);
            // Empty files and files over 20,000,000 bytes are refused before reading, with the
            // same message for both cases.
            if (info.Length == 0 || info.Length > 20_000_000)
            {
                throw new InvalidOperationException(L.T("Val_UploadReady_FileTooBig"));
            }
            var extension = info.Extension.ToLowerInvariant();
            // The file extension alone decides the declared format, and a .json file is sent with
            // the Json format value. Any other extension is refused.
            var format = extension switch
            {
                ".json" => DocumentFormats.Json,
                ".xml" => DocumentFormats.Xml,
                ".bpm2" => DocumentFormats.Bpm2,
                _ => throw new InvalidOperationException(L.T("Val_UploadReady_BadExtension"))
            };
            // A type ending in "_SIGNED" needs an XML file and one ending in "_SIG" needs a BPM2
            // file. Ordinal comparison makes the suffix case-sensitive.
            if (documentType.EndsWith("_SIGNED", StringComparison.Ordinal) && format != DocumentFormats.Xml)
            {
                throw new InvalidOperationException(L.T("Val_UploadReady_SignedNeedsXml"));
            }
            if (documentType.EndsWith("_SIG", StringComparison.Ordinal) && format != DocumentFormats.Bpm2)
            {
                throw new InvalidOperationException(L.T("Val_UploadReady_SigNeedsBpm2"));
            }
            // The file is read only after validation. The confirmation defaults to No, and
            // anything but Yes ends without sending.
            var document = await File.ReadAllBytesAsync(dialog.FileName);
            if (MessageBox.Show(this,
                    L.T("Val_UploadReady_ConfirmFmt1") + info.Name + L.T("Val_UploadReady_ConfirmFmt2") + ApiDictionaries.FormatDocumentType(documentType) + L.T("Val_UploadReady_ConfirmFmt3"),
                    L.T("Val_UploadReady_ConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // The button is disabled only after confirmation. Finally re-enables it when a client
            // and a group are still present.
            UploadReadyDocumentButton.IsEnabled = false;
            UploadReadyDocumentStatusText.Text = L.T("Val_UploadReady_Sending");
            // The whole file is signed with a detached signature, as the other document uploads
            // are, using the certificate chosen at connection time.
            var signature = Signing.SignBytes(_selectedThumbprint!, document, detached: true);
            // The returned DocumentId is shown in both the upload status and the documents status.
            var created = await _orgClient.CreateDocumentAsync(group.Code, documentType, format, document, signature);
            UploadReadyDocumentStatusText.Text = L.T("Val_UploadReady_AddedStatus") + created.DocumentId;
            DocumentsStatusText.Text = UploadReadyDocumentStatusText.Text;
        }
        catch (Exception ex)
        {
            // Every failure, including the validation exceptions above, lands here and its message
            // is shown to the user.
            UploadReadyDocumentStatusText.Text = L.T("Val_UploadReady_Error");
            MessageBox.Show(this, AppErrorLog.ForUser(ex), L.T("Common_AttentionTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            UploadReadyDocumentButton.IsEnabled = _orgClient is not null && ProductGroupCombo.SelectedItem is not null;
        }
    }

    // A document of any type the service creates from a file (JSON, XML or XLSX, with the packing
    // list where the type has one) is checked, signed and sent in its own window.
    private void CreateDocumentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
        {
            MessageBox.Show(this, L.T("Val_UploadReady_Connect"), L.T("Common_AttentionTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The window receives the client, the certificate thumbprint and the group code. Status is
        // updated only when the window closes with a true result.
        var window = new CreateDocumentWindow(_orgClient, _selectedThumbprint!, group.Code) { Owner = this };
        if (window.ShowDialog() == true)
            DocumentsStatusText.Text = UploadReadyDocumentStatusText.Text = L.T("Val_UploadReady_AddedStatus") + window.CreatedDocumentId;
    }

    private void OpenSelectedDocument()
    {
        // Does nothing, without a message, if the client, the selected document or the group is
        // missing. The details window is modal.
        if (_orgClient is null || DocumentsGrid.SelectedItem is not TrueApiDocument item || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
        {
            return;
        }
        new DocumentDetailsWindow(_orgClient, item, group.Code) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Names already present on a document are never overwritten. A first pass applies cached
    /// names. Then up to 250 uncached INNs are looked up one at a time, and a second pass applies
    /// whatever was found. The grid is refreshed after each pass while the connection is unchanged.
    /// </summary>
    private async Task EnrichDocumentPartyNamesAsync(IReadOnlyCollection<TrueApiDocument> documents, int version, CancellationToken cancellationToken)
    {
        if (_orgClient is null || string.IsNullOrWhiteSpace(_selectedThumbprint))
        {
            return;
        }

        // The cache maps certificate thumbprint to INN to name. An unseen thumbprint gets a new
        // inner dictionary, which is saved only if a lookup adds a name.
        var cache = Settings.LoadOrgNamesCache();
        if (!cache.TryGetValue(_selectedThumbprint, out var certCache))
        {
            certCache = new Dictionary<string, string>();
            cache[_selectedThumbprint] = certCache;
        }

        foreach (var document in documents)
        {
            if (document.SenderInn is not null &&
                string.IsNullOrWhiteSpace(document.SenderName) &&
                certCache.TryGetValue(document.SenderInn, out var senderName))
            {
                document.SenderName = senderName;
            }
            if (document.ReceiverInn is not null &&
                string.IsNullOrWhiteSpace(document.ReceiverName) &&
                certCache.TryGetValue(document.ReceiverInn, out var receiverName))
            {
                document.ReceiverName = receiverName;
            }
        }
        // The documents were changed in place, so the grid must be refreshed to show the names.
        if (version == _connectionVersion)
        {
            DocumentsGrid.Items.Refresh();
        }

        // Candidates are both parties of every document, without blanks, cached INNs or
        // duplicates, capped at 250 in order of first appearance. Three documents with sender A
        // and receivers B, B and C, with B cached, give A and C.
        var inns = documents
            .SelectMany(document => (string?[])[document.SenderInn, document.ReceiverInn])
            .Where(inn => !string.IsNullOrWhiteSpace(inn) && !certCache.ContainsKey(inn!))
            .Select(inn => inn!)
            .Distinct(StringComparer.Ordinal)
            .Take(250)
            .ToList();

        var changed = false;
        for (var i = 0; i < inns.Count; i++)
        {
            // A reconnect does not stop the lookups; it only suppresses the progress text.
            cancellationToken.ThrowIfCancellationRequested();
            if (version == _connectionVersion)
            {
                DocumentsStatusText.Text = $"Уточняются наименования контрагентов: {i + 1}/{inns.Count}…";
            }
            try
            {
                // ConfigureAwait(true) resumes on the UI context, which the status text and grid
                // refresh in this loop need.
                var subscriber = await _orgClient.GetEdoSubscriberAsync(inns[i], cancellationToken).ConfigureAwait(true);
                // A blank name is not cached, so that INN is looked up again on the next load.
                if (!string.IsNullOrWhiteSpace(subscriber.Name))
                {
                    certCache[inns[i]] = subscriber.Name.Trim();
                    changed = true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes back to the loader. Any other failure for one INN is ignored,
                // and the next INN is tried.
                throw;
            }
            catch
            {
            }
        }

        if (changed)
        {
            // The whole cache, for every certificate, is written back only when a name was added.
            Settings.SaveOrgNamesCache(cache);
        }
        foreach (var document in documents)
        {
            if (document.SenderInn is not null &&
                string.IsNullOrWhiteSpace(document.SenderName) &&
                certCache.TryGetValue(document.SenderInn, out var senderName))
            {
                document.SenderName = senderName;
            }
            if (document.ReceiverInn is not null &&
                string.IsNullOrWhiteSpace(document.ReceiverName) &&
                certCache.TryGetValue(document.ReceiverInn, out var receiverName))
            {
                document.ReceiverName = receiverName;
            }
        }
        if (version == _connectionVersion)
        {
            DocumentsGrid.Items.Refresh();
        }
    }

    private static bool CanAutomaticallyAnnul(TrueApiDocument document)
    {
        return (document.Status == TrueApiDocumentStatuses.InProgress || document.Status == TrueApiDocumentStatuses.NewApp || document.Status == TrueApiDocumentStatuses.ToDo)
            && document.Type is
                DocumentTypes.LpIntroduction or
                DocumentTypes.LpOrderIntroduction or
                DocumentTypes.LpIntroductionUniversal or
                DocumentTypes.LpRealization or
                DocumentTypes.LpReturn or
                DocumentTypes.LpVipp or
                DocumentTypes.LpOrderRealization or
                DocumentTypes.IpLp
            && !string.IsNullOrWhiteSpace(document.Number);
    }

    /// <summary>
    /// Builds a JSON annulment for the selected document, signs it detached and sends it as a new
    /// document of the matching annulment type. The eligibility check is repeated because the
    /// selection may have changed after the button was enabled.
    /// </summary>
    private async void AnnulDocumentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient is null || DocumentsGrid.SelectedItem is not TrueApiDocument document ||
            ProductGroupCombo.SelectedItem is not ProductGroupItem group ||
            !CanAutomaticallyAnnul(document))
        {
            return;
        }
        var organisationInn = ConnectedInnText.Text.Trim();
        // An invalid INN ends the handler without any message.
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn))
        {
            return;
        }
        string annulmentType;
        Dictionary<string, object?> body;
        // The annulment type and body keys depend on the source type. Introduction types send
        // omsId set to the organisation INN, while the other types send organisationInn.
        if (document.Type is DocumentTypes.LpIntroduction or DocumentTypes.LpOrderIntroduction or DocumentTypes.LpIntroductionUniversal)
        {
            annulmentType = DocumentTypes.AnnulmentLpIntroduction;
            body = new(StringComparer.Ordinal)
            {
                ["omsId"] = organisationInn,
                ["attributesTurnover:documentId"] = document.Number
            };
        }
        else if (document.Type is DocumentTypes.LpRealization or DocumentTypes.LpReturn or DocumentTypes.LpVipp)
        {
            annulmentType = DocumentTypes.AnnulmentLpCirculation;
            body = new(StringComparer.Ordinal)
            {
                ["organisationInn"] = organisationInn,
                ["attributesTurnover:documentId"] = document.Number
            };
        }
        else if (document.Type == DocumentTypes.LpOrderRealization)
        {
            // Order realization uses its own attribute group and also sends withoutCis as 1.
            annulmentType = DocumentTypes.AnnulmentLpOrderRealization;
            body = new(StringComparer.Ordinal)
            {
                ["organisationInn"] = organisationInn,
                ["attributesOrderTurnover:documentId"] = document.Number,
                ["attributesOrderTurnover:withoutCis"] = 1
            };
        }
        else
        {
            // After the checks above, only the IpLp type, which CanAutomaticallyAnnul admits,
            // reaches this branch.
            annulmentType = DocumentTypes.AnnulmentIpLp;
            body = new(StringComparer.Ordinal)
            {
                ["organisationInn"] = organisationInn,
                ["attributesIp:documentId"] = document.Number
            };
        }
        // The prompt defaults to No, and nothing is sent unless the user answers Yes.
        if (MessageBox.Show(this,
                L.T("Val_AnnulDoc_ConfirmFmt1") + document.TypeDisplay + L.T("Val_AnnulDoc_ConfirmFmt2") + document.Number + L.T("Val_AnnulDoc_ConfirmFmt3"),
                L.T("Val_AnnulDoc_ConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The body is serialized once, and these exact bytes are both signed and sent.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        AnnulDocumentButton.IsEnabled = false;
        StatusBarText.Text = L.T("Val_AnnulDoc_Sending");
        var operation = BeginOperation();
        try
        {
            var signature = Signing.SignBytes(_selectedThumbprint!, bytes, detached: true);
            var created = await _orgClient.CreateDocumentAsync(
                group.Code,
                annulmentType,
                DocumentFormats.Json,
                bytes,
                signature,
                cancellationToken: operation.Token);
            MessageBox.Show(this, L.T("Val_AnnulDoc_CreatedFmt1") + created.DocumentId + L.T("Val_AnnulDoc_CreatedFmt2"), L.T("Val_AnnulDoc_CreatedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            DocumentsStatusText.Text = L.T("Val_AnnulDoc_Created");
        }
        catch (OperationCanceledException)
        {
            DocumentsStatusText.Text = L.T("Val_AnnulDoc_Cancelled");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), L.T("Val_AnnulDoc_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The serialized body is zeroed after the attempt on every path. The button state is
            // recomputed for the document captured at the start, not for the current selection.
            Array.Clear(bytes);
            StatusBarText.Text = L.T("Common_Ready");
            EndOperation(operation);
            AnnulDocumentButton.IsEnabled = CanAutomaticallyAnnul(document);
        }
    }
}

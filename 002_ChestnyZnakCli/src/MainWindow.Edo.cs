/*
 * Runs the EDO section of the main window. It loads the connected organisation's documents in one
 * or both directions and shows details for the selected one, drawing on the program's archive when
 * it holds a record. Open and print fetch the document's bytes from the archive or from the
 * operator. Signing a draft re-uploads the archived submitted bytes with a detached signature. A
 * new UPD shows a source choice over the section, then hosts the wizard in the same overlay. The
 * handlers share _orgClient, _selectedThumbprint, _connectionVersion and _edoDocuments; every
 * async handler captures the client before awaiting, so a reconnect cannot swap it mid-call.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace ChestnyZnakCli;

/// <summary>
/// The EDO section: the operator's documents of the connected organisation, what the program
/// keeps of them in its archive (open, print, sign a draft), the XML operations on a document or
/// a new one, and the new UPD (the choice of source, then the wizard over the section).
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Caption of the message boxes raised by this section.
    /// </summary>
    private const string EdoCaption = "ЭДО";

    /// <summary>The buttons that act on the selected document.</summary>
    private void SetEdoSelectionButtons(bool enabled)
    {
        // All four buttons switch together; the selection handler then narrows the sign-draft
        // button to outgoing documents.
        OpenEdoButton.IsEnabled = enabled;
        EdoPrintButton.IsEnabled = enabled;
        EdoActionButton.IsEnabled = enabled;
        EdoSignDraftButton.IsEnabled = enabled;
    }

    private async void LoadEdoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgClient is null)
        {
            MessageBox.Show(this, "Сначала подключитесь к кабинету организации.", EdoCaption);
            return;
        }
        // The filter values below are read now, before any await, so edits made during the load do
        // not change what this load asks for.
        var client = _orgClient;
        var inn = ConnectedInnText.Text.Trim();
        // With no direction item selected the code is null, which differs from both constants, so
        // both the incoming and the outgoing lists load.
        var direction = (EdoDirectionCombo.SelectedItem as DocumentDirectionItem)?.Code;
        var (partnerInn, dateFrom, dateTo) = (EdoPartnerInnTextBox.Text.Trim(), EdoDateFromPicker.SelectedDate, EdoDateToPicker.SelectedDate);
        // Results of a load that started under another connection are dropped.
        var operationConnectionVersion = _connectionVersion;
        // Clearing the list also clears the selection, so the selection buttons are switched off
        // until a row is picked again.
        _edoDocuments.Clear();
        EdoDetailsTextBox.Clear();
        SetEdoSelectionButtons(false);
        LoadEdoButton.IsEnabled = false;
        EdoStatusText.Text = "Загружаю документы ЭДО...";
        var operation = BeginOperation();
        try
        {
            // The organisation's own box: a failed lookup leaves the list to load all the same.
            try
            {
                var subscriber = await client.GetEdoSubscriberAsync(inn, operation.Token);
                // Every await is followed by a version check, so a reconnect during the request
                // leaves the new connection's screen untouched.
                if (operationConnectionVersion != _connectionVersion) return;
                EdoSubscriberText.Text = subscriber is null
                    ? "Организация не найдена среди абонентов оператора ЭДО."
                    : $"Абонент ЭДО: {subscriber.Name}, идентификатор {subscriber.Id}";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (operationConnectionVersion != _connectionVersion) return;
                EdoSubscriberText.Text = "Абонент ЭДО не определён: " + AppErrorLog.ForUser(ex);
            }
            var loaded = new List<EdoDocumentItem>();
            // With direction Incoming only the call passing true runs; with Outgoing only the call
            // passing false runs; with any other value both run.
            if (direction != DocumentDirections.Outgoing)
                loaded.AddRange(await client.GetAllEdoDocumentsAsync(true, operation.Token, partnerInn, dateFrom, dateTo));
            if (direction != DocumentDirections.Incoming)
                loaded.AddRange(await client.GetAllEdoDocumentsAsync(false, operation.Token, partnerInn, dateFrom, dateTo));
            // Documents are added only after both requests succeed, so a failure or a cancel
            // leaves the list empty rather than half filled.
            if (operationConnectionVersion != _connectionVersion || operation.IsCancellationRequested)
                return;
            foreach (var document in loaded)
                _edoDocuments.Add(document);
            EdoStatusText.Text = "Документов ЭДО: " + _edoDocuments.Count;
        }
        catch (OperationCanceledException)
        {
            // The cancel message is written only while the connection that started the load is
            // still current.
            if (operationConnectionVersion == _connectionVersion)
                EdoStatusText.Text = "Загрузка отменена.";
        }
        catch (Exception ex)
        {
            EdoStatusText.Text = "Документы ЭДО не загружены.";
            MessageBox.Show(this, AppErrorLog.ForUser(ex), EdoCaption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Under a newer connection the button is left as it stands; otherwise it is enabled
            // only while a client exists.
            if (operationConnectionVersion == _connectionVersion)
                LoadEdoButton.IsEnabled = _orgClient is not null;
            EndOperation(operation);
        }
    }

    private void EdoGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reached when the selection is cleared, for example by the list reload.
        if (EdoGrid.SelectedItem is not EdoDocumentItem item)
        {
            EdoDetailsTextBox.Clear();
            SetEdoSelectionButtons(false);
            return;
        }
        SetEdoSelectionButtons(true);
        // A draft is one the organisation uploaded unsigned.
        EdoSignDraftButton.IsEnabled = !item.IsIncoming;
        var text = new StringBuilder()
            .AppendLine("Номер: " + (string.IsNullOrWhiteSpace(item.Number) ? "—" : item.Number))
            .AppendLine("Статус: " + item.StatusDisplay)
            .AppendLine("Направление: " + (item.IsIncoming ? "входящий" : "исходящий"))
            .AppendLine("Идентификатор: " + item.Id);
        // The archive record adds the document type and its stored history lines; without one, an
        // explanation is shown instead.
        if (ArchivedEdo(item) is { } archived)
        {
            text.AppendLine("Тип: " + archived.Type);
            foreach (var line in archived.History)
                text.AppendLine(line);
        }
        else text.AppendLine("Документа нет в архиве программы: «Открыть» и «Печать» загрузят его у оператора ЭДО; подписать можно документы, отправленные из программы.");
        EdoDetailsTextBox.Text = text.ToString();
    }

    private void EdoGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (EdoGrid.SelectedItem is EdoDocumentItem)
            OpenEdoButton_Click(sender, e);
    }

    private async void OpenEdoButton_Click(object sender, RoutedEventArgs e)
    {
        // EdoContentAsync has already shown its reason when it returns null, so the handler just
        // stops.
        if (EdoGrid.SelectedItem is not EdoDocumentItem item || await EdoContentAsync(item) is not { } content)
            return;
        new EdoContentWindow(content, "Документ ЭДО " + EdoTitle(item)) { Owner = this }.ShowDialog();
    }

    private async void EdoPrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (EdoGrid.SelectedItem is not EdoDocumentItem item || await EdoContentAsync(item) is not { } content)
            return;
        // The content is fetched before the print dialog opens, so a failed download never shows
        // the dialog.
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;
        // The whole text goes into a single monospaced run; an infinite column width keeps one
        // column, and the page is sized to the printer's printable area.
        var document = new FlowDocument(new Paragraph(new Run(EdoText(content))))
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10,
            PagePadding = new Thickness(48),
            ColumnWidth = double.PositiveInfinity,
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
        };
        try
        {
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Документ ЭДО " + EdoTitle(item));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Печать", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void EdoArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        // The archive window receives the client as it stands, which may be null.
        new DocumentArchiveWindow(_orgClient, ConnectedInnText.Text.Trim()) { Owner = this }.ShowDialog();
    }

    /// <summary>An XML operation on the selected document (accept, reject, annul…).</summary>
    private void EdoActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (EdoGrid.SelectedItem is EdoDocumentItem item)
            OpenEdoXmlAction(item);
    }

    /// <summary>An XML operation of its own: the despatch advice and receipt events.</summary>
    private void EdoSignEventsButton_Click(object sender, RoutedEventArgs e) => OpenEdoXmlAction(null);

    private void OpenEdoXmlAction(EdoDocumentItem? item)
    {
        // The XML operations need both a connection and a selected certificate thumbprint.
        if (_orgClient is null || string.IsNullOrWhiteSpace(_selectedThumbprint))
        {
            MessageBox.Show(this, "Сначала подключитесь к кабинету организации с сертификатом.", EdoCaption);
            return;
        }
        // A null item opens the window for an operation not tied to an existing document.
        var window = new EdoXmlActionWindow(_orgClient, _selectedThumbprint, item) { Owner = this };
        if (window.ShowDialog() == true)
            EdoStatusText.Text = "Операция выполнена, идентификатор " + window.ResultId + ".";
    }

    /// <summary>
    /// Signs the selected draft: the file the program uploaded unsigned (its archive keeps the
    /// bytes and type) goes to the operator again with its detached signature, for that document.
    /// </summary>
    private async void EdoSignDraftButton_Click(object sender, RoutedEventArgs e)
    {
        if (EdoGrid.SelectedItem is not EdoDocumentItem item || _orgClient is null)
            return;
        // Only an archive record with non-empty submitted bytes counts as a draft; its stored Type
        // is reused for the upload.
        if (ArchivedEdo(item) is not { SubmittedBase64: { Length: > 0 } submitted } archived)
        {
            MessageBox.Show(this, "Черновика нет в архиве программы: подписать можно черновик, загруженный из неё.", EdoCaption);
            return;
        }
        // The default answer is No, so pressing Enter does not sign.
        if (MessageBox.Show(this, $"Подписать ЭП и передать документ {EdoTitle(item)}?", "Подписать черновик",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        var client = _orgClient;
        // The button stays disabled during signing and upload so the draft cannot be submitted
        // twice.
        EdoSignDraftButton.IsEnabled = false;
        try
        {
            // Malformed base64 throws here and lands in the catch below with the other failures.
            var content = Convert.FromBase64String(submitted);
            var signature = Signing.SignBytes(_selectedThumbprint, content, detached: true);
            EdoStatusText.Text = "Передаю подписанный документ...";
            // Passing item.Id ties the signed upload to the existing draft instead of creating a
            // new document.
            var id = await client.UploadEdoXmlAsync(archived.Type, content, EdoFileName(item, content), signature, item.Id);
            EdoStatusText.Text = "Черновик подписан и передан, идентификатор " + id + ".";
        }
        catch (Exception ex)
        {
            EdoStatusText.Text = "Черновик не подписан.";
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Подписать черновик", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { EdoSignDraftButton.IsEnabled = EdoGrid.SelectedItem is EdoDocumentItem { IsIncoming: false }; }
    }

    /// <summary>
    /// Uploading always starts with the choice of source.
    /// </summary>
    private void EdoUploadButton_Click(object sender, RoutedEventArgs e) => ShowEdoCreateChoice();

    /// <summary>The new UPD's first step over the section: its source, PDF or codes.</summary>
    private void ShowEdoCreateChoice()
    {
        // Clearing the host drops any wizard left from a previous run; the height is recalculated
        // after each visibility change.
        EdoWizardPageHost.Content = null;
        EdoCreateChoicePanel.Visibility = Visibility.Visible;
        EdoCreateOverlay.Visibility = Visibility.Visible;
        UpdateEmbeddedHeight();
    }

    private void EdoCreateBackButton_Click(object sender, RoutedEventArgs e) => CloseEdoCreate();

    private void CloseEdoCreate()
    {
        // The choice panel keeps its visibility; only the overlay that contains it is hidden.
        EdoWizardPageHost.Content = null;
        EdoCreateOverlay.Visibility = Visibility.Collapsed;
        UpdateEmbeddedHeight();
    }

    private void EdoCreateFromCodesButton_Click(object sender, RoutedEventArgs e) => OpenEdoWizard(fromPdf: false);

    private void EdoCreateFromPdfButton_Click(object sender, RoutedEventArgs e) => OpenEdoWizard(fromPdf: true);

    private void OpenEdoWizard(bool fromPdf)
    {
        // A UPD needs a client, a product group and certificate details, in addition to the
        // thumbprint passed along.
        if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group
            || CertCombo.SelectedItem is not Signing.CertificateInfo certificate)
        {
            MessageBox.Show(this, "Для УПД подключитесь к кабинету, выберите товарную группу и сертификат подписанта.", "Новый УПД");
            return;
        }
        var wizard = new EdoDocumentWizardWindow(_orgClient, _selectedThumbprint, ConnectedInnText.Text.Trim(), group.Code,
            _connectedViaDelegation, certificate);
        // Cancelling the wizard returns to the choice step, which also removes the wizard from the
        // host; completing closes the overlay.
        wizard.Cancelled += ShowEdoCreateChoice;
        wizard.Completed += id =>
        {
            CloseEdoCreate();
            EdoStatusText.Text = "УПД отправлен оператору ЭДО, идентификатор " + id + ".";
        };
        // The wizard is placed in the host before BeginImport runs, so its import starts with the
        // page already shown.
        EdoCreateChoicePanel.Visibility = Visibility.Collapsed;
        EdoWizardPageHost.Content = wizard;
        UpdateEmbeddedHeight();
        wizard.BeginImport(fromPdf);
    }

    /// <summary>The program's archive record of a document of the connection, if it keeps one.</summary>
    private ArchivedDocument? ArchivedEdo(EdoDocumentItem item)
    {
        // Matching is by service, document id and the client's archive scope; when disconnected
        // the scope is null, so only records with a null scope can match.
        var scope = _orgClient?.ArchiveScope;
        // The archive is loaded afresh on every call, so each selection sees the current records.
        return DocumentArchive.Load(out _).FirstOrDefault(document =>
            document.Service == TrueApiClient.ServiceEdo && document.Id == item.Id && document.Scope == scope);
    }

    /// <summary>
    /// The document's bytes as the archive keeps them, else as the EDO operator gives them (then
    /// kept in the archive); null, with the reason shown, when there are none.
    /// </summary>
    private async Task<byte[]?> EdoContentAsync(EdoDocumentItem item)
    {
        var archived = ArchivedEdo(item);
        // Submitted bytes take precedence over downloaded ones when a record holds both.
        var base64 = archived?.SubmittedBase64 ?? archived?.DownloadedBase64;
        try
        {
            // The operator is asked only when the archive has no bytes and a client is connected.
            if (string.IsNullOrEmpty(base64) && _orgClient is { } client)
                base64 = await client.DownloadEdoDocumentAsync(item);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), EdoCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        if (!string.IsNullOrEmpty(base64))
            return Convert.FromBase64String(base64);
        // Reached when nothing is archived and there is no connection, or when the download
        // returned nothing.
        MessageBox.Show(this, "Содержимого документа нет в архиве программы: сначала подключитесь к кабинету организации.", EdoCaption);
        return null;
    }

    /// <summary>
    /// For example, Number "15" gives "№ 15"; a blank number falls back to the id.
    /// </summary>
    private static string EdoTitle(EdoDocumentItem item) => string.IsNullOrWhiteSpace(item.Number) ? item.Id : "№ " + item.Number;

    /// <summary>The file's name: its ИдФайл with ".xml", else the document's id.</summary>
    private static string EdoFileName(EdoDocumentItem item, byte[] content)
    {
        try
        {
            // Registering the code-page provider lets XDocument read files that declare a Windows
            // code page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var stream = new MemoryStream(content, writable: false);
            // The string cast yields null when the attribute is absent; an ИдФайл of "ABC" gives
            // "ABC.xml".
            if ((string?)XDocument.Load(stream).Root?.Attribute("ИдФайл") is { Length: > 0 } id)
                return id + ".xml";
        }
        catch (System.Xml.XmlException) { }
        // Reached both for content that is not XML and for a missing or empty ИдФайл.
        return item.Id + ".xml";
    }

    /// <summary>The document as text to print: the XML laid out, else its bytes read in their declared encoding.</summary>
    private static string EdoText(byte[] content)
    {
        // This registration must come before GetEncoding(1251) and before the XML parse below.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            using var stream = new MemoryStream(content, writable: false);
            // XDocument.ToString indents the elements and leaves out the XML declaration.
            return XDocument.Load(stream).ToString();
        }
        catch (System.Xml.XmlException)
        {
            // Only the first bytes are checked for a declared encoding; a 120-byte content is read
            // whole, since Math.Min gives 120.
            var head = Encoding.ASCII.GetString(content, 0, Math.Min(content.Length, 300));
            // Content declaring windows-1251 is decoded with code page 1251; anything else is read
            // as UTF-8.
            return head.Contains("windows-1251", StringComparison.OrdinalIgnoreCase)
                ? Encoding.GetEncoding(1251).GetString(content)
                : Encoding.UTF8.GetString(content);
        }
    }
}

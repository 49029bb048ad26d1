/*
 * Previews, signs and sends a document built from the wizard's code rows, then follows the created
 * document until it reaches a final outcome. Preview and send both reload catalog, shelf-life and
 * set data before BuildDocument. Send then signs the bytes with the certificate from _thumbprint,
 * creates the document through _client and stores CreatedDocumentId. CheckDocumentAndCodesAsync
 * runs through _documentCheck: it reads the processing receipt, then refreshes each row's code
 * status through RefreshSubmittedCodeStatusesAsync and ApplySubmittedCodeStatus. The flags
 * _submitted, _sendInProgress, _resumeDocumentCheck and _preparedKey are shared by these methods
 * and decide whether the form can be edited and sent again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ChestnyZnakCli
{
public partial class DocumentWizardWindow : Window
{
    /// <summary>
    /// Once a document has been submitted, this button only rechecks it. Detach drops any running
    /// check, and the new check runs with waitForCompletion false, so it does not block on long
    /// polling and never closes the window.
    /// </summary>
    async void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_submitted && !string.IsNullOrWhiteSpace(CreatedDocumentId))
            {
                _documentCheck.Detach();
                await CheckDocumentAndCodesAsync(false);
                return;
            }
            if (Selected.Code == j.daltedor.plm())
            {
                OpenRemarking();
                return;
            }
            HighlightRequiredFields();
            // Catalog data is reloaded when NeedsCatalogRefresh asks for it, when it was never
            // loaded (_catalogCheckedAt is 0), or when it is at least 60000 ms (one minute) old by
            // Environment.TickCount64. It is also reloaded when permit messages are pending, or,
            // for one PermitKind, when any row's GTIN has neither a card entry nor a permit load
            // time.
            if (NeedsCatalogRefresh() || _catalogCheckedAt == 0
                || Environment.TickCount64 - _catalogCheckedAt >= 60000
                || _permitRegistryMessages.Count > 0
                || (PermitKind == j.daltedor.slt()
                    && ReadCodeRows().Any(row => !_cardSgr.ContainsKey(row.Gtin) && !_permitLoadedAt.ContainsKey(row.Gtin))))
                await LoadCatalogDataAsync();
            await LoadShelfLifeAsync();
            await LoadSetStructureAsync();
            // BuildDocument's bytes are parsed and written again with indentation and relaxed
            // escaping, so non-ASCII text appears unescaped in the preview. Only this formatted
            // copy is shown, and nothing is sent.
            using var document = JsonDocument.Parse(BuildDocument());
            string readableJson = JsonSerializer.Serialize(
                document.RootElement,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            var preview = new GeneratedDocumentPreviewWindow(Selected.Name, readableJson);
            preview.Owner = DialogOwner;
            preview.ShowDialog();
        }
        catch (Exception ex)
        {
            // Any failure from the loads, the build or the remarking hand-off ends here as a
            // dialog. The handler is async void, so nothing is rethrown.
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), j.daltedor.aahd(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _submitted || _sendInProgress) return;
        if (Selected.Code == j.daltedor.plm())
        {
            OpenRemarking();
            return;
        }
        // Блокировка сразу же: синхронная проверка подписи ниже возвращает управление в окно до первого await,
        // и кнопка успевала несколько раз вызвать отправку одного и того же документа.
        _sendInProgress = true;
        bool sending = false;
        var sendTimer = Stopwatch.StartNew();
        try
        {
            HighlightRequiredFields();
            // For this one operation, the EAEU codes are prepared before the catalog check so that
            // the check sees them.
            if (Selected.Code == j.daltedor.qcf()) await PrepareEaeuCodesAsync(null);
            if (NeedsCatalogRefresh())
            {
                    await LoadCatalogDataAsync();
                    await LoadSetStructureAsync();
                // _preparedKey records the input state the catalog data was loaded for. The
                // foreign-group check below fires only while that state is still current.
                _preparedKey = PrepareKey();
            }
            EnsureCardsReady();
            // Example: if 3 codes belong to another product group and the key still matches,
            // sending stops with a message that carries the count 3 and the group name from
            // ProductGroups.ToRu.
            if (_foreignGroupCodes > 0 && _preparedKey == PrepareKey())
                throw new InvalidOperationException(j.daltedor.aahe() + _foreignGroupCodes.ToString(j.daltedor.pom()) + j.daltedor.aahf() + j.daltedor.aafy()
                    + ProductGroups.ToRu(_productGroup) + j.daltedor.aahg());
            await LoadShelfLifeAsync();
            // The bytes are built once, and this same array is both signed and uploaded, so the
            // signature covers exactly what is sent.
            byte[] document = BuildDocument();
            if (Selected.Code == j.daltedor.pyo() && _setParts != null && _productGroup == j.daltedor.rec()) await VerifyRadioSetAsync();
            string permitNotice = PermitConfirmationNotice();
            // Taken before the confirmation dialog, so the time the user spends deciding is not
            // counted. The timer is restarted only after the dialog.
            long prepareMs = sendTimer.ElapsedMilliseconds; // сборка/проверки до криптографии
            // No is the default button, and any answer other than Yes returns. The finally block
            // still clears _sendInProgress and the busy state.
            if (MessageBox.Show(DialogOwner, permitNotice + j.daltedor.aahh() + Selected.Name + j.daltedor.aahi(),
                j.daltedor.aadm(), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            SetBusy(true, j.daltedor.aahj());
            string operation = Selected.Code;
            // The whole wizard stays disabled during signing and upload, so rows cannot change
            // between signing and sending. The finally block enables it again.
            WizardRoot.IsEnabled = false;
            sendTimer.Restart();
            string signature = await Signing.SignBytesAsync(_thumbprint, document, true);
            long signMs = sendTimer.ElapsedMilliseconds;
            // Окно могло быть закрыто, пока шла подпись.
            if (!StatusText.IsLoaded)
            {
                StatusText.Text = j.daltedor.aahk();
                return;
            }
            StatusText.Text = j.daltedor.aahl();
            // Set just before the create request, so the catch block can tell failures of the
            // request itself from failures during preparation or signing.
            sending = true;
            sendTimer.Restart();
            var result = await _client.CreateDocumentAsync(_productGroup, operation, j.daltedor.sde(), document, signature);
            // The ID and _submitted are set only after the service returns a result. A failed
            // request therefore leaves the form sendable.
            CreatedDocumentId = result.DocumentId;
            _submitted = true;
            // Logs the three phases separately: preparation, signing and the create request, in
            // milliseconds.
            AppErrorLog.WriteMessage(j.daltedor.aahm(), operation + j.daltedor.aahn() + prepareMs + j.daltedor.aaho() + signMs + j.daltedor.aahp() + sendTimer.ElapsedMilliseconds + j.daltedor.aahq());
            SetCodesChanged?.Invoke();
            OperationCombo.IsEnabled = false;
            CodesGrid.IsReadOnly = true;
            SendButton.IsEnabled = false;
            PreviewButton.Content = j.daltedor.tgo();
            StatusText.Text = j.daltedor.aahr() + result.DocumentId + j.daltedor.aahs();
            // Отправленный документ проверяется и после закрытия вкладки, до окончательного результата.
            _resumeDocumentCheck = true;
        }
        catch (Exception ex)
        {
            // A failure during the create request, other than DocumentRejectedBeforeCreation, gets
            // its own title and an extra status line appended to the message. _submitted can
            // already be true here if an exception is thrown after the ID was stored.
            bool addressedRejection = sending && !_submitted && ex is not DocumentRejectedBeforeCreation;
            string title = addressedRejection ? j.daltedor.aahu() : _submitted ? j.daltedor.aaht() : j.daltedor.aadq();
            string message = AppErrorLog.ForUser(ex);
            if (addressedRejection)
            {
                StatusText.Text = j.daltedor.aahv();
                message += j.daltedor.rox() + StatusText.Text;
            }
            // Если окно уже закрыто, показывать такой диалог бессмысленно.
            if (StatusText.IsLoaded) MessageBox.Show(DialogOwner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every exit, including the early returns after a declined dialog or a closed
            // window.
            _sendInProgress = false;
            WizardRoot.IsEnabled = true;
            SetBusy(false, null);
        }

        // Ожидание начинается только после освобождения кнопки и диалогов.
        if (_submitted)
            await CheckDocumentAndCodesAsync(true);
    }

    /// <summary>
    /// _documentCheck.RunAsync supplies the cancellation token, and Detach elsewhere cancels a
    /// running check. acceptedIsFinal is false for introduction operations and for two further
    /// operation codes; otherwise the status j.daltedor.pxu() is treated as a final, non-failing
    /// result.
    /// </summary>
    Task CheckDocumentAndCodesAsync(bool waitForCompletion) => _documentCheck.RunAsync(async token =>
    {
        string id = CreatedDocumentId;
        if (id == null) return;
        bool acceptedIsFinal = !IsIntroductionOperation(Selected.Code)
            && Selected.Code != j.daltedor.qav() && Selected.Code != j.daltedor.qbf();
        DocumentProcessingResult receipt = null;
        try
        {
            // The wait predicate is evaluated inside ReadAsync, so closing the window stops long
            // waiting. For introduction operations, the reader also gets a function that returns
            // the current distinct identification codes of the rows.
            receipt = await SubmittedDocumentCheck.ReadAsync(
                _client, id, _productGroup,
                () => waitForCompletion && StatusText.IsLoaded,
                text => StatusText.Text = text,
                token,
                acceptedIsFinal,
                IsIntroductionOperation(Selected.Code)
                    ? () => ReadCodeRows().Select(r => DocumentIdentificationCode(r.Code)).Distinct(StringComparer.Ordinal).ToList()
                    : null);
            token.ThrowIfCancellationRequested();
            string status = receipt.Status;
            string error = receipt.Error;
            string readableStatus = ApiDictionaries.FormatDocumentStatus(status);
            // A receipt counts as failing only if it is not successful, its status is not
            // j.daltedor.pxi(), and it is not j.daltedor.pxu() while acceptedIsFinal is true.
            // Without Failed, the text ReadAsync last wrote is kept and the form stays locked.
            if (!receipt.Success && status != j.daltedor.pxi() && (!acceptedIsFinal || status != j.daltedor.pxu()))
            {
                string statusText = receipt.Failed
                    ? j.daltedor.xwj() + id + j.daltedor.pqk() + readableStatus + j.daltedor.psv()
                      + DocumentProcessingResult.Explain(error)
                    : StatusText.Text;
                if (receipt.Failed)
                {
                    // Every row gets the service's error text, or a fixed prefix followed by the
                    // readable status when the error text is blank.
                    foreach (var failedRow in ReadCodeRows())
                        failedRow.Result = string.IsNullOrWhiteSpace(error) ? j.daltedor.zdt() + readableStatus : error;
                    _resumeDocumentCheck = false;
                    _submitted = false;
                    // Resets the preparation key the same way StartNewDocument does, so the form
                    // returns to an editable, unsent state.
                    _preparedKey = j.daltedor.ple();
                    // Проверки разрешений относятся к прежней попытке и после отказа выполняются заново.
                    _permitLoadedAt.Clear();
                    CodesGrid.IsReadOnly = false;
                    OperationCombo.IsEnabled = true;
                    PreviewButton.Content = j.daltedor.spp();
                    UpdateSendState();
                    statusText += j.daltedor.acxv();
                }
                CodesGrid.Items.Refresh();
                ProcessingStatusText.Show(StatusText, status, statusText);
                return;
            }
            var rows = ReadCodeRows();
            ProcessingStatusText.Show(StatusText, j.daltedor.seg(), j.daltedor.xwj() + id + j.daltedor.pqk() + readableStatus + j.daltedor.acxw());
            int introduced = 0;
            var remainingRows = rows;
            // Only introduction operations checked with waiting get up to 10 rounds, 2 seconds
            // apart; all other checks make one pass. Example: with 5 rows and 3 introduced in
            // round one, round two queries only the 2 remaining rows, and the loop stops once
            // introduced reaches 5.
            int codeAttempts = waitForCompletion && IsIntroductionOperation(Selected.Code) ? 10 : 1;
            for (int attempt = 1; attempt <= codeAttempts; attempt++)
            {
                introduced += await RefreshSubmittedCodeStatusesAsync(remainingRows, token);
                token.ThrowIfCancellationRequested();
                if (!IsIntroductionOperation(Selected.Code) || introduced == rows.Count || attempt == codeAttempts) break;
                ProcessingStatusText.Show(StatusText, j.daltedor.seg(), j.daltedor.acxx() + introduced + j.daltedor.sfj() + rows.Count + j.daltedor.rjo());
                remainingRows = remainingRows.Where(r => r.ApiStatus != j.daltedor.pkz()).ToList();
                await Task.Delay(2000, token);
            }
            CodesGrid.Items.Refresh();
            string warehouseTail = !IsIntroductionOperation(Selected.Code)
                ? j.daltedor.acxy() + rows.Count + j.daltedor.pmj()
                : j.daltedor.acxz() + introduced + j.daltedor.sfj() + rows.Count + j.daltedor.pmj();
            string introduceStatus = $"{j.daltedor.acya()}{CreatedDocumentId}{j.daltedor.psv()}{warehouseTail}";
            ProcessingStatusText.Show(StatusText, j.daltedor.seg(), introduceStatus);
            _resumeDocumentCheck = false;
            // Closes only when the check was started with waiting and the window is still visible.
            // A recheck from the preview button leaves the window open.
            if (waitForCompletion && IsVisible) Close();
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // Последняя проверка не должна молча оборваться: пользователь должен видеть, что неизвестно
            // о документе и какое действие обязательно сделать по DOCUMENT_ID.
            AppErrorLog.Write(ex, j.daltedor.acyb() + id);
            ProcessingStatusText.Show(StatusText, receipt?.Status, receipt?.Success == true || receipt?.Status == j.daltedor.pxi() || receipt?.Status == j.daltedor.pxu()
                ? j.daltedor.xwj() + id + j.daltedor.pqk() + ApiDictionaries.FormatDocumentStatus(receipt.Status) + j.daltedor.acyd()
                : j.daltedor.abkv() + id + j.daltedor.acyc());
        }
    });

    // Сброс в исходное: документ можно подготовить и отправить заново.
    void StartNewDocument()
    {
        // Detach comes first, so a running check cannot write into the form after it has been
        // reset.
        _documentCheck.Detach();
        _resumeDocumentCheck = false;
        _submitted = false;
        CreatedDocumentId = null;
        _preparedKey = j.daltedor.ple();
        CodesGrid.IsReadOnly = false;
        OperationCombo.IsEnabled = true;
        PreviewButton.Content = j.daltedor.spp();
        UpdateSendState();
        StatusText.Text = j.daltedor.spq();
    }

    /// <summary>
    /// Queries each distinct identification code once, without card enrichment, and returns how
    /// many rows became introduced in this call. Rows that share a code are each counted.
    /// </summary>
    private async Task<int> RefreshSubmittedCodeStatusesAsync(IList<WizardCodeRow> rows, CancellationToken token)
    {
        var requestedCodes = rows
            .Select(row => DocumentIdentificationCode(row.Code))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var batch = await _client.GetCisInfoBatchAsync(requestedCodes, _productGroup, null, token, skipCardEnrichment: true);
        token.ThrowIfCancellationRequested();
        // Entries without CisInfo are dropped. Entries are keyed by RequestedCis, falling back to
        // Cis, in normalized form, and the first entry wins when a key repeats. Rows with no match
        // receive a null entry.
        var entryByCode = batch
            .Where(entry => entry.CisInfo != null)
            .GroupBy(entry => DocumentIdentificationCode(entry.CisInfo.RequestedCis ?? entry.CisInfo.Cis ?? j.daltedor.ple()), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        int introduced = 0;
        foreach (var row in rows)
        {
            var code = DocumentIdentificationCode(row.Code);
            entryByCode.TryGetValue(code, out var entry);
            if (ApplySubmittedCodeStatus(row, entry))
                introduced++;
        }
        UpdateCodesEmptyState();
        return introduced;
    }

    /// <summary>
    /// Returns true only when the code's status equals j.daltedor.pkz() (case-insensitive).
    /// HasError can be true only when entry is non-null, so the error-message branch never reads a
    /// null entry.
    /// </summary>
    private static bool ApplySubmittedCodeStatus(WizardCodeRow row, CisInfoEntry entry)
    {
        row.HasError = !string.IsNullOrWhiteSpace(entry?.ErrorMessage);
        row.ApiStatus = entry?.CisInfo?.Status ?? j.daltedor.ple();
        if (entry?.CisInfo == null)
        {
            row.Status = j.daltedor.spr();
            row.Result = row.HasError ? entry.ErrorMessage : j.daltedor.sps();
            return false;
        }
        bool introduced = string.Equals(entry.CisInfo.Status, j.daltedor.pkz(), StringComparison.OrdinalIgnoreCase);
        // После успешного перевода в Introduced ошибка отдельной карточки не должна перекрывать итог кода.
        if (introduced) row.HasError = false;
        // A blank GTIN from the service keeps the row's existing GTIN.
        row.Gtin = string.IsNullOrWhiteSpace(entry.CisInfo.Gtin) ? row.Gtin : entry.CisInfo.Gtin;
        row.Status = introduced ? j.daltedor.spu() : CisStatuses.ToRu(entry.CisInfo.Status ?? j.daltedor.spt());
        row.Result = row.HasError ? entry.ErrorMessage : j.daltedor.sfr();
        return introduced;
    }

    /// <summary>
    /// Hands the current codes and product group to MainWindow's remarking workspace, and throws if
    /// the main window is not a MainWindow. The wizard closes itself only when it is not embedded.
    /// </summary>
    private void OpenRemarking()
    {
        var main = Application.Current.MainWindow as MainWindow;
        if (main == null) throw new InvalidOperationException(j.daltedor.spv());
        main.OpenRemarkingWorkspace(ReadCodes(), _productGroup);
        StatusText.Text = j.daltedor.spw();
        if (!_embedded) Close();
    }
}
}

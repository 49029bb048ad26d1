/*
 * Loads a marketplace source file, shows its rows, checks their marking codes and prepares a
 * document for signing and sending. PlatformCombo index 0 reads an XLSX report into _wb, index 1
 * reads an XML document into _xml, and index 2 shows a separate WbFbsPage instead. Continue
 * fetches code data through _fetchWbCodes and shows a review dialog. The report path then passes a
 * draft to EdoDocumentWizardWindow, while the XML path stores a send closure in _sendPreparedXml
 * for SendXml_Click to run. After every await, IsCurrent and ReferenceEquals checks stop the work
 * if the profile or the loaded document has changed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ChestnyZnakCli;

/// <summary>
/// Импортирует отчёт о приёмке WB или XML ФБО, проверяет коды маркировки в Честном знаке
/// и подготавливает универсальный передаточный документ к подписанию и отправке.
/// </summary>
public partial class MarketplaceDocumentsPage : UserControl
{
    /// <summary>
    /// Called on every use, so it always returns the profile selected now; IsCurrent compares that
    /// result with a connection captured earlier.
    /// </summary>
    readonly Func<MarketplaceConnection?> _connection;
    /// <summary>
    /// At most one of _wb and _xml is non-null: every path that sets one also clears the other.
    /// </summary>
    WbAcceptanceReport? _wb;
    MarketplaceUpd? _xml;
    /// <summary>
    /// Gates UpdateActions and the click handlers so that no second check or send starts while one
    /// is awaiting.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Deferred sign-and-send step, set only after an XML document passes review;
    /// ResetPresentation, a send failure, a successful send and each new XML preparation clear it.
    /// </summary>
    Func<Task>? _sendPreparedXml;
    /// <summary>
    /// Holds a token source only while a code check runs; both CancelCheck_Click and the Unloaded
    /// handler cancel through it.
    /// </summary>
    CancellationTokenSource? _wbCheckCancellation;
    /// <summary>
    /// When non-null, its result decides acceptance in PrepareWbDraftAsync and no review window is
    /// shown.
    /// </summary>
    Func<WbAcceptanceCheck, bool>? _confirmWbReview;
    /// <summary>
    /// Batch code lookup used by both the report and XML paths, scoped to the connection's Group
    /// and reporting progress as a count of processed codes.
    /// </summary>
    Func<MarketplaceConnection, List<string>, IProgress<int>, CancellationToken, Task<List<CisInfoEntry>>> _fetchWbCodes =
        (connection, codes, progress, token) => connection.Client.GetCisInfoBatchAsync(codes, connection.Group, progress, token, null, true);

    public MarketplaceDocumentsPage(Func<MarketplaceConnection?> connection)
    {
        _connection = connection;
        InitializeComponent();
        // Column widths depend on the grid's actual width, so they are recomputed on each resize.
        ItemsGrid.SizeChanged += (_, _) => FitReviewColumns();
        // Leaving the page aborts any running code check, so later status updates are not written
        // to a hidden page.
        Unloaded += (_, _) => _wbCheckCancellation?.Cancel();
        var fbsPage = new WbFbsPage(connection);
        // While the FBS page is busy the platform cannot be switched away from it.
        fbsPage.BusyChanged += busy => PlatformCombo.IsEnabled = !busy;
        FbsHost.Content = fbsPage;
    }

    void PlatformChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still running, before the named
        // controls are assigned; the null check skips that early call.
        if (LoadButton is null) return;
        _wb = null;
        _xml = null;
        ResetPresentation();
        // Index 2 is the FBS page, index 0 the XLSX report, and any other index the XML document.
        bool fbs = PlatformCombo.SelectedIndex == 2;
        FbsHost.Visibility = fbs ? Visibility.Visible : Visibility.Collapsed;
        ResultsArea.Visibility = BottomActions.Visibility = fbs ? Visibility.Collapsed : Visibility.Visible;
        LoadButton.Visibility = fbs ? Visibility.Collapsed : Visibility.Visible;
        bool wb = PlatformCombo.SelectedIndex == 0;
        LoadButton.Content = wb ? "Выбрать заявку WB…" : "Выбрать XML ФБО…";
        SourceHint.Text = wb ? "Экспорт из ЛК → Операции → Возвраты → Поставки, ФБС → Заявки и возвраты → Отчёты" : "Данные за период в многоколоночном ОЗОН реализуются после проведения";
        // Overrides the XML hint set just above, because index 2 also takes the non-report branch.
        if (fbs) SourceHint.Text = "WB ФБС не выгружается отчётом: в ОЗОН действие Выгрузить заказы FBS для заказов в статусе Доставляется";
        StepsText.Visibility = FileText.Visibility = fbs ? Visibility.Collapsed : Visibility.Visible;
        ContinueButton.Content = wb ? "Подготовить УПД" : "Подготовить документы";
        StepsText.Text = "Выбрать отчёт или ФБО и открыть проверку";
        FileText.Text = StatusText.Text = "";
        SummaryCard.Visibility = ExcludeMissing.Visibility = ItemsGrid.Visibility = ViewXmlButton.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        ExcludeMissing.IsChecked = false;
        UpdateActions();
    }

    async void Load_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = PlatformCombo.SelectedIndex == 0
            ? "Обогащённый XLSX WB|*.xlsx;*.xlsm"
            : "XML ФБО Ozon|*.xml;*.cdfrfb;*.cdfrfbo" };
        // Cancelling the dialog leaves the currently loaded document untouched.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        ResetPresentation();
        // Both sources are cleared before parsing, so a parse failure leaves nothing loaded and
        // Continue stays disabled.
        SetBusy(true); _wb = null; _xml = null;
        ItemsGrid.ItemsSource = null; ExcludeMissing.IsChecked = false; ContinueButton.IsEnabled = false;
        SummaryCard.Visibility = ExcludeMissing.Visibility = ItemsGrid.Visibility = ViewXmlButton.Visibility = Visibility.Collapsed;
        FileText.Text = Path.GetFileName(dialog.FileName);
        StatusText.Text = "Разбираем файл…";
        try
        {
            if (PlatformCombo.SelectedIndex == 0)
            {
                // Parsing runs on the thread pool; after the await, ShowReport runs back on the UI
                // thread and may touch controls.
                var report = await Task.Run(() => WbAcceptanceReport.Read(dialog.FileName));
                ShowReport(report);
            }
            else
            {
                var xml = await Task.Run(() => MarketplaceUpd.Read(dialog.FileName));
                ShowXml(xml);
            }
        }
        catch (Exception ex)
        {
            // On failure only the message and the empty state are shown, because _wb and _xml are
            // already null.
            StatusText.Text = "Ошибка: " + ex.Message;
            EmptyState.Visibility = Visibility.Visible;
        }
        finally { SetBusy(false); }
    }

    /// <summary>Display an already validated, read-only WB platform acceptance report.</summary>
    public void ShowReport(WbAcceptanceReport report)
    {
        // The sender substitution applies only to XML documents, so its button is hidden for
        // reports.
        SenderRoutingButton.Visibility = Visibility.Collapsed;
        ResetPresentation();
        _wb = report;
        _xml = null;
        ItemsGrid.ItemsSource = report.Items;
        SummaryText.Text = $"№{report.Number} от {report.Date:dd.MM.yyyy} · {report.Total:N0} р. · кодов: {report.CodeCount:N0}";
        PartiesText.Text = $"Продавец ИНН {report.SellerInn} · покупатель ИНН {report.BuyerInn}";
        // Rows with a non-empty Problem count as issues: two such rows with quantities 3 and 5
        // give "Есть 2 строк … 8 шт.".
        var issues = report.Items.Where(x => x.Problem.Length > 0).ToList();
        IssuesText.Text = issues.Count == 0 ? "" : $"Есть {issues.Count} строк к сверке: {issues.Sum(x => x.Quantity):N0} шт. будет исключено только после проверки";
        // Rows to reconcile must be confirmed as excluded before the report can go on.
        ExcludeMissing.Visibility = issues.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        StepsText.Text = "Проверить позиции и передать в ЧЗ";
        StatusText.Text = "Проверьте список и состояние Честного знака";
        ShowTable();
        UpdateActions();
    }

    /// <summary>Display a structurally validated XML FBO document together with its source data.</summary>
    public void ShowXml(MarketplaceUpd xml)
    {
        ResetPresentation();
        _xml = xml; _wb = null;
        StepsText.Text = "Проверить реализацию и XML ФБО";
        ItemsGrid.ItemsSource = xml.Items;
        SummaryText.Text = $"№{xml.Number} от {xml.Date} · строк {xml.Items.Count:N0}";
        PartiesText.Text = $"Продавец ИНН {xml.SellerInn} · покупатель ИНН {xml.BuyerInn} · отправитель {xml.SenderId} · получатель {xml.RecipientId}";
        IssuesText.Text = "";
        ViewXmlButton.Visibility = Visibility.Visible;
        ContinueButton.Content = "Проверить и подготовить";
        StatusText.Text = "Сверьте документ с сохранённым профилем";
        ShowTable();
        ShowXmlDocument(xml.OriginalBytes, "Реализация ФБО из XML ФБО. Проверьте реквизиты и автора документа перед подписанием.");
        // The parties and the Diadoc substitution stay in view above the source document.
        SummaryCard.Visibility = SenderRoutingButton.Visibility = Visibility.Visible;
        UpdateActions();
    }

    void ShowTable()
    {
        EmptyState.Visibility = Visibility.Collapsed;
        SummaryCard.Visibility = ItemsGrid.Visibility = TableTools.Visibility = Visibility.Visible;
        // Row filtering is enabled only for reports; for XML the filter stays at whatever
        // ResetPresentation set.
        RowFilter.IsEnabled = _wb is not null;
        ApplyRowFilter();
    }
    void ConfirmChanged(object sender, RoutedEventArgs e) => UpdateActions();

    void UpdateActions()
    {
        if (ContinueButton is null) return;
        SendXmlButton.IsEnabled = !_busy && _sendPreparedXml is not null;
        // && binds tighter than ||, so a loaded XML alone enables Continue. A report needs at
        // least one ready item, and also a checked ExcludeMissing when that box is visible: a
        // report with issues stays disabled until the box is ticked.
        ContinueButton.IsEnabled = !_busy && (_xml is not null || _wb?.ReadyItems.Any() == true
            && (ExcludeMissing.Visibility != Visibility.Visible || ExcludeMissing.IsChecked == true));
    }

    void SetBusy(bool busy)
    {
        _busy = busy;
        // File selection, the exclusion box and sender routing are locked together, so the loaded
        // document cannot change during an await.
        FileControls.IsEnabled = ExcludeMissing.IsEnabled = SenderRoutingButton.IsEnabled = !busy;
        UpdateActions();
    }

    /// <summary>
    /// Previews the XML with the seller's EDO identifier in place of its sender; the prepared bytes
    /// are shown in a window and not kept.
    /// </summary>
    async void SenderRouting_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _xml is null) return;
        var source = _xml;
        var connection = _connection();
        if (connection is null) { StatusText.Text = "Подключитесь к Диадоку, чтобы найти поставщика"; return; }
        try
        {
            SetBusy(true);
            // Checked before any network call: the XML seller must be the organisation of the
            // current profile.
            if (source.SellerInn != connection.Inn)
                throw new InvalidOperationException("XML выставлен не от имени выбранной организации");
            var seller = await connection.Client.GetEdoSubscriberAsync(connection.Inn);
            // The profile or the loaded XML may have changed during the await; continuing would
            // mix data from two states.
            if (!IsCurrent(connection) || !ReferenceEquals(source, _xml))
                throw new InvalidOperationException("состояние окна изменилось, повторите проверку");
            // An empty INN in the answer is accepted; only a different, non-empty INN is rejected.
            if (!string.IsNullOrWhiteSpace(seller.Inn) && seller.Inn != connection.Inn)
                throw new InvalidOperationException("полученный идентификатор принадлежит другому ИНН");
            var prepared = source.PrepareSenderRouting(connection.Inn, seller.Id ?? "");
            PartiesText.Text = $"Продавец ИНН {source.SellerInn} · покупатель ИНН {source.BuyerInn} · отправитель {source.SenderId} → {seller.Id} · получатель {source.RecipientId}";
            StatusText.Text = "Проверьте изменённую реализацию и отправку";
            // The prepared bytes are parsed again so that the preview shows the routed document as
            // it would be sent.
            var routed = MarketplaceUpd.Parse(prepared.Bytes);
            new GeneratedDocumentPreviewWindow("УПД «Реализация ФБО» после подстановки Диадока", routed.Document.ToString()) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex) { StatusText.Text = "Не удалось использовать Диадок: " + ex.Message; }
        finally { SetBusy(false); }
    }

    void ViewXml_Click(object sender, RoutedEventArgs e)
    {
        if (_xml is not null)
            new CompactUpdPreviewWindow(_xml.OriginalBytes, false, "XML ФБО Ozon") { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    async void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var connection = _connection();
        if (connection is null) { StatusText.Text = "Сначала подключите профиль к Диадоку"; return; }
        try
        {
            if (_wb is not null)
            {
                var source = _wb;
                // The INN mismatch throws before SetBusy, and the catch block reports it; the
                // finally block still calls SetBusy(false).
                if (connection.Inn != source.SellerInn)
                    throw new InvalidOperationException("выбранная организация не совпадает с продавцом в отчёте");
                SetBusy(true);
                using var cancellation = new CancellationTokenSource();
                // Published so the Cancel button and the Unloaded handler can abort the check; the
                // finally block below clears it before the token source is disposed.
                _wbCheckCancellation = cancellation;
                CancelCheckButton.Visibility = Visibility.Visible;
                WbAcceptanceReport? draft;
                try { draft = await PrepareWbDraftAsync(source, connection, cancellation.Token); }
                finally { _wbCheckCancellation = null; CancelCheckButton.Visibility = Visibility.Collapsed; }
                // A null draft means the review was declined or not allowed; PrepareWbDraftAsync
                // has already written the status.
                if (draft is null) return;
                var wizard = new EdoDocumentWizardWindow(connection.Client, connection.Thumbprint, connection.Inn, connection.Group, connection.Delegated, connection.Certificate);
                // The wizard receives a check it can call later to detect a changed profile.
                wizard.ApplyMarketplaceReport(draft, () => IsCurrent(connection));
                // Both outcomes remove the wizard and bring the review panel back; only Completed
                // switches the page into the sent state.
                wizard.Cancelled += () => { WizardHost.Content = null; WizardHost.Visibility = Visibility.Collapsed; ReviewPanel.Visibility = Visibility.Visible; };
                wizard.Completed += id => { WizardHost.Content = null; WizardHost.Visibility = Visibility.Collapsed; ReviewPanel.Visibility = Visibility.Visible; ShowSent(id, connection); };
                WizardHost.Content = wizard; WizardHost.Visibility = Visibility.Visible; ReviewPanel.Visibility = Visibility.Collapsed;
                return;
            }
            if (_xml is null) return;
            // Drops any closure from an earlier preparation, so a stale prepared document cannot
            // be sent after a failed re-check.
            _sendPreparedXml = null;
            SetBusy(true);
            var sourceXml = _xml;
            StatusText.Text = "Проверяем закрывающие документы ФБО…";
            var seller = await connection.Client.GetEdoSubscriberAsync(connection.Inn);
            if (!string.IsNullOrWhiteSpace(seller.Inn) && seller.Inn != connection.Inn)
                throw new InvalidOperationException("полученный идентификатор принадлежит другому ИНН");
            if (!IsCurrent(connection) || !ReferenceEquals(sourceXml, _xml))
                throw new InvalidOperationException("состояние окна изменилось, повторите проверку");
            var signer = Signing.ReadSignerProfile(connection.Certificate);
            sourceXml.PrepareSenderRouting(connection.Inn, seller.Id ?? "");
            using var xmlCancellation = new CancellationTokenSource();
            _wbCheckCancellation = xmlCancellation;
            CancelCheckButton.Visibility = Visibility.Visible;
            List<CisInfoEntry> entries;
            try
            {
                // Progress reports can still arrive after the check ends; they change the status
                // only while the page is busy.
                var progress = new Progress<int>(done => { if (_busy) StatusText.Text = $"Проверяем коды ФБО в Честном знаке… {done:N0} из {sourceXml.Items.Count:N0}"; });
                entries = await _fetchWbCodes(connection, [.. sourceXml.Items.Select(x => x.Code)], progress, xmlCancellation.Token);
                // Also stops when the fetch returned normally after cancellation was requested.
                xmlCancellation.Token.ThrowIfCancellationRequested();
            }
            finally { _wbCheckCancellation = null; CancelCheckButton.Visibility = Visibility.Collapsed; }
            if (!IsCurrent(connection) || !ReferenceEquals(sourceXml, _xml))
                throw new InvalidOperationException("состояние окна изменилось, повторите проверку");
            // Wraps the XML parties and rows in a report object so the same evaluation logic as
            // the report path applies.
            var review = WbAcceptanceCheck.Evaluate(new WbAcceptanceReport { SellerInn = sourceXml.SellerInn, BuyerInn = sourceXml.BuyerInn, Items = sourceXml.Items }, entries);
            // The grid now shows each row with its review reason in place of the original Problem
            // text.
            ItemsGrid.ItemsSource = review.Rows.Select(x => x.Item with { Problem = x.Reason }).ToList();
            if (new WbAcceptanceReviewWindow(review, true) { Owner = Window.GetWindow(this) }.ShowDialog() != true)
            {
                StatusText.Text = "Проверка не подтверждена. Документ не создан.";
                return;
            }
            // A dialog that returns true is still not enough; the review itself must allow a
            // draft.
            if (!review.CanCreateDraft) throw new InvalidOperationException("Отправка доступна только после подтверждения маркировок и брендов.");
            // Codes marked Exclude are passed to PrepareForSending, which receives them as the
            // list of excluded codes.
            var excluded = review.Rows.Where(x => x.Decision == WbCodeDecision.Exclude).Select(x => x.Code).ToList();
            var prepared = sourceXml.PrepareForSending(connection.Inn, seller.Id ?? "", signer, connection.Delegated, excluded);
            if (!IsCurrent(connection)) throw new InvalidOperationException("состояние окна изменилось, повторите проверку");
            // Compares the identifier read from the loaded XML with the one returned by the EDO
            // service, for the confirmation text.
            var routing = _xml.SenderId == seller.Id
                ? "идентификатор Диадока совпал с XML ФБО"
                : $"вместо ФБО {_xml.SenderId} подставлен идентификатор Диадока {seller.Id}";
            ShowXmlDocument(prepared.Bytes, $"Реализация ФБО для отправки. Исключено позиций: {excluded.Count}. Сверьте все налоговые реквизиты и подписанта перед подписанием.");
            StatusText.Text = $"Проверка: готово {review.ReadyCount:N0}, исключено {excluded.Count:N0}.";
            // Captures sourceXml, connection, prepared, review, excluded and signer; it runs later
            // from SendXml_Click, which repeats the state checks before signing.
            _sendPreparedXml = async () =>
            {
                if (!ReferenceEquals(sourceXml, _xml) || !IsCurrent(connection))
                    throw new InvalidOperationException("состояние окна изменилось, повторите проверку");
                string question = $"Реализация ФБО №{_xml.Number} от {_xml.Date}\n" +
                    $"Продавец ИНН {_xml.SellerInn} · покупатель ИНН {_xml.BuyerInn}\n" +
                    $"Кодов к отправке: {review.ReadyCount}, исключено: {excluded.Count}, {routing}\n" +
                    $"Подписант: {signer.Surname} {signer.Name} {signer.Patronymic} " +
                    $"({(connection.Delegated ? "по доверенности" : "руководитель организации")})\n\n" +
                    "Подписать ЭП и отправить закрывающие документы ФБО?";
                // The default button is No, so pressing Enter does not sign.
                var result = MessageBox.Show(Window.GetWindow(this), question, "Подписать ЭП и отправить", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (result != MessageBoxResult.Yes) return;
                if (!IsCurrent(connection)) throw new InvalidOperationException("состояние окна изменилось, повторите проверку");
                // Detached signature over exactly the bytes that are uploaded below.
                string ownerSignature = Signing.SignBytes(connection.Thumbprint, prepared.Bytes, detached: true);
                string submissionKey = _xml.SubmissionKey;
                string fingerprint = prepared.FileName;
                // The submission is reserved before upload and completed with the server id
                // afterwards; the callback asks the user when the guard reports an earlier
                // submission.
                string submissionId = MarketplaceSubmissionGuard.Reserve(submissionKey, fingerprint, null,
                    previous => MarketplaceRepeatConfirmation.Ask(this, previous));
                StatusText.Text = "Отправляем закрывающие документы ФБО…";
                var id = await connection.Client.UploadEdoXmlAsync("ON_NSCHFDOPPRMARK", prepared.Bytes,
                    fingerprint, ownerSignature, null, null,
                    false);
                MarketplaceSubmissionGuard.Complete(submissionId, id);
                _sendPreparedXml = null;
                ShowSent(id, connection);
            };
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Проверка кодов отменена";
        }
        catch (Exception ex)
        {
            // The message depends on which source is loaded; _wb is checked because it is non-null
            // only on the report path.
            StatusText.Text = _wb is null
                ? ex.Message + ". Проверьте обязательные поля XML ФБО."
                : "Не отправлено: " + ex.Message + ". На экране остаётся проверка; исправьте файл или подтвердите свою сверку и нажмите подготовку ещё раз.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Switches to a compact layout around the document view; ResetPresentation restores padding,
    /// margins and the hidden parts.
    /// </summary>
    void ShowXmlDocument(byte[] bytes, string notice)
    {
        XmlDocumentHost.Content = new CompactUpdDocumentView(bytes, false, notice);
        XmlDocumentHost.Visibility = Visibility.Visible;
        ResultsArea.Visibility = SummaryCard.Visibility = ViewXmlButton.Visibility = Visibility.Collapsed;
        SourceHint.Visibility = StepsText.Visibility = PageHeading.Visibility = FileText.Visibility = Visibility.Collapsed;
        FileCard.Padding = new(8); FileCard.Margin = new(0,0,0,6);
        SendXmlButton.Visibility = Visibility.Visible;
    }
    async void SendXml_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _sendPreparedXml is null) return;
        // A local copy of the closure is taken before the await; on failure the field is cleared,
        // so the document must be prepared again.
        var send = _sendPreparedXml;
        SetBusy(true);
        try { await send(); }
        catch (Exception ex) { _sendPreparedXml = null; StatusText.Text = ex.Message + ". Проверка не подвергалась; исправьте файл и отключите подтверждение сверки."; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Only codes of ReadyItems are checked. Returns null when the review is declined or does not
    /// allow a draft, otherwise the draft built by the review.
    /// </summary>
    async Task<WbAcceptanceReport?> PrepareWbDraftAsync(WbAcceptanceReport source, MarketplaceConnection connection, CancellationToken token)
    {
        var codes = source.ReadyItems.Select(x => x.Code).ToList();
        StatusText.Text = $"Проверяем {codes.Count:N0} ранее пройденных кодов в Честном знаке…";
        var progress = new Progress<int>(done =>
        {
            // Suppresses late progress updates once the check has ended or been cancelled.
            if (_busy && _wbCheckCancellation is not null && !token.IsCancellationRequested)
                StatusText.Text = $"Проверяем коды в Честном знаке… {done:N0} из {codes.Count:N0}";
        });
        void EnsureCurrentWb()
        {
            if (!ReferenceEquals(source, _wb) || !IsCurrent(connection))
                throw new InvalidOperationException("состояние окна изменилось, повторите проверку");
        }
        var entries = await _fetchWbCodes(connection, codes, progress, token);
        token.ThrowIfCancellationRequested();
        // Checked after the fetch and again after the dialog, since both may take long enough for
        // the user to switch profile or file.
        EnsureCurrentWb();
        var review = WbAcceptanceCheck.Evaluate(source, entries);
        // Stored so ApplyRowFilter can filter by review decisions instead of by Problem text.
        _review = review;
        ItemsGrid.ItemsSource = review.Rows.Select(x => x.Item with { Problem = x.Reason }).ToList();
        ApplyRowFilter();
        StatusText.Text = review.Summary;
        bool accepted = _confirmWbReview?.Invoke(review)
            ?? new WbAcceptanceReviewWindow(review, false) { Owner = Window.GetWindow(this) }.ShowDialog() == true;
        token.ThrowIfCancellationRequested();
        EnsureCurrentWb();
        if (!accepted || !review.CanCreateDraft)
        {
            StatusText.Text = review.Summary + ". Документ не создан.";
            return null;
        }
        return review.CreateDraft();
    }

    void CancelCheck_Click(object sender, RoutedEventArgs e) => _wbCheckCancellation?.Cancel();

    /// <summary>
    /// Matches when the Client is the same instance and Inn, Thumbprint, Group and Delegated are
    /// equal; the certificate object is not compared.
    /// </summary>
    bool IsCurrent(MarketplaceConnection expected)
    {
        var current = _connection();
        return current is not null && ReferenceEquals(current.Client, expected.Client)
            && current.Inn == expected.Inn && current.Thumbprint == expected.Thumbprint
            && current.Group == expected.Group && current.Delegated == expected.Delegated;
    }

    /// <summary>
    /// Throws when any code has a blocking reason. Each result is indexed under both its requested
    /// and its returned code, ordinally, with the first entry kept on duplicates. A code with no
    /// entry is passed as null to ShipmentBlockReason. With three reasons "A", "A", "B", the count
    /// is 3 and the message lists "A, B", capped at eight distinct reasons.
    /// </summary>
    public static async Task CheckCodesAsync(MarketplaceConnection connection, IReadOnlyList<string> codes)
    {
        var entries = await connection.Client.GetCisInfoBatchAsync([.. codes], connection.Group, null, default, null, true);
        var byCode = new Dictionary<string, CisInfoEntry>(StringComparer.Ordinal);
        foreach (var entry in entries)
            foreach (string? candidate in new[] { entry.CisInfo?.RequestedCis, entry.CisInfo?.Cis })
                if (!string.IsNullOrWhiteSpace(candidate)) byCode.TryAdd(candidate, entry);
        var missing = codes.Select(code => EdoDocumentWizardWindow.ShipmentBlockReason(byCode.GetValueOrDefault(code), connection.Inn))
            .Where(reason => reason is not null).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException($"Документ не создан: {missing.Count} код(ов) не пройдены в Честном знаке ({string.Join(", ", missing.Distinct().Take(8))}). Повторите проверку выводных кодов в Sintra и добавьте коды без замены http→https.");
    }

}

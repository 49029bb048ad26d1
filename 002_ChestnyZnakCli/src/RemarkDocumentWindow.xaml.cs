/*
 * Builds, checks and submits a remarking document to the Chestny Znak marking system, pairing
 * codes being withdrawn (old) with codes being applied (new). The operator supplies codes from
 * files, drag and drop, the clipboard, typing or the code pool. Every change goes to _oldCodes and
 * _newCodes, and UpdateRows then rebuilds the grid rows by GTIN and clears the validated flag, so
 * each change forces a fresh check. ValidateCodesAsync looks up all codes in one batch and writes
 * remarks onto the rows, and only a check with no remarks enables sending. SendButton_Click may
 * pull TNVED codes and permits from the national catalog, then builds the JSON with BuildDocument,
 * signs it with the certificate of the thumbprint and creates the document.
 * CheckDocumentAndCodesAsync then follows the document's processing and reads back the status of
 * each new code, while _busy blocks overlapping actions.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ChestnyZnakCli;

/// <summary>Окно создания документа перемаркировки: выводимые и новые коды маркировки.</summary>
public partial class RemarkDocumentWindow : Window
{
    /// <summary>
    /// Remarking reasons for the reason list, keyed by the two-digit code that BuildDocument sends
    /// as documentType. The constructor offers only the entries that
    /// RemarkRequirements.AllowsReason accepts for the window's product group, and
    /// ValidateCodesAsync checks the chosen one again. Code 09 also requires old codes, and codes
    /// 10 to 14 change which old-code status ValidateCodesAsync accepts.
    /// </summary>
    private static readonly List<RemarkReason> Reasons =
    [
        new RemarkReason("08", "Для товаров всех групп, кроме 31 «Сырье и (или) упаковка» и «16 Биологически активные добавки» — Выполнено нанесение КМ на товарные упаковки / на ветеринарную сопроводительную документацию (ВСД), кроме товаров, выращенных до легализации"),
        new RemarkReason("09", "Для товаров групп «Биологические препараты невидовой принадлежности», «Рыба и морепродукты», «Мясо», «Биологические препараты видовой принадлежности», «Продукция птицеводства» и (или) товаров, выращенных до легализации — Выполнено нанесение КМ на вторичную и (или) третичную упаковку"),
        new RemarkReason("10", "Для товаров групп «Рыба и морепродукты», «Мясо», «Продукция птицеводства» — Выполнено нанесение КМ на крупногабаритные единицы упаковки"),
        new RemarkReason("11", "Для товаров групп «Рыба и морепродукты», «Обувь», «Мясо», «Эквайринг», «Пиво и сидр», «Молочная продукция», «Табак и табачная продукция», «Предметно-количественный учет ЕГАИС для лекарственных препаратов», «Упакованная вода», «Природная вода», «Фототовары и товары бытовой химии», «Шубы, одежды и изделия из натурального меха», «Светотехническая продукция» и «Кресла-коляски», «Антисептики», «Средства взлома», «Специи», а также для товаров групп «Велосипеды, велосипедные рамы и вилки», «Крупная бытовая техника», «Покрышки и шины для с/х и тракторной техники», «Легкая промышленность», «Упакованные лекарственные препараты для медицинского применения» — Выполнено нанесение КМ на потребительскую упаковку"),
        new RemarkReason("12", "Для товаров, всех групп — Выполнено нанесение КМ на остальные единицы упаковки"),
        new RemarkReason("13", "Для товаров «Табак и табачная продукция», «Упакованная вода», «Жидкие и гелеобразные табачные изделия», «Антисептики», «Средства взлома», «Кресла-коляски» — Выполнено нанесение КМ на листовые полимерные этикетки"),
        new RemarkReason("14", "Для товаров «Велосипеды, велосипедные рамы и вилки», «Упакованные лекарственные препараты для медицинского применения» — Выполнено нанесение КМ на упаковку партионного набора")
    ];

    private readonly TrueApiClient _client;
    private readonly string _thumbprint;
    private readonly string _productGroup;
    private readonly string _participantInn;
    private readonly NationalCatalogClient? _catalogClient;
    /// <summary>
    /// True only after ValidateCodesAsync finds no remark on any row. UpdateRows and a reason
    /// change set it back to false, and UpdateActionState enables sending only while it holds, so
    /// codes changed after a check cannot be sent without checking them again.
    /// </summary>
    private bool _validated;
    /// <summary>
    /// Set by SetBusy around network work. Most handlers return early while it is set, and
    /// ImportCodes refuses with a status message, so the lists cannot change under a running check,
    /// catalog load or submission.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once a document is created, and cleared when its code statuses have been read or the
    /// submission is reset. While it is set, the Loaded handler of the status text restarts the
    /// result check.
    /// </summary>
    private bool _resumeDocumentCheck;
    /// <summary>
    /// Source for the catalog load in progress, or null when none runs. LoadCatalogDataAsync uses
    /// it as a single-run guard, and both the cancel button and closing the window cancel through
    /// it.
    /// </summary>
    private CancellationTokenSource? _catalogLoadCts;
    /// <summary>
    /// Reason code of the last check that passed. ReasonCombo_SelectionChanged compares the new
    /// choice against it to show the warning that another reason needs another check.
    /// </summary>
    private string? _lastValidatedReasonCode;
    /// <summary>
    /// Lets UpdateRows collapse the product details expander just once, on the first import into
    /// empty lists. BeginNextDocument and clearing the lists reset it.
    /// </summary>
    private bool _productDetailsAutoCollapsed;
    /// <summary>
    /// Keeps the offer to drop other participants' old codes from appearing again inside the check
    /// that ValidateCodesAsync reruns after dropping them.
    /// </summary>
    private bool _offeredRemovalOfForeignOldCodes;
    /// <summary>
    /// Permit documents from the catalog, filled per GTIN by LoadPermitDocumentsAsync and read for
    /// each row's GTIN by PermitData. _chosenPermits holds the documents the user picked through
    /// PermitDocumentChoice.
    /// </summary>
    private Dictionary<string, List<NationalCatalogPermitDocument>> _permitDocuments = [];
    /// <summary>
    /// Grid rows derived from _oldCodes and _newCodes. UpdateRows rebuilds them from scratch, so
    /// edits go to the two lists and not to the rows.
    /// </summary>
    private readonly ObservableCollection<RemarkCodeRow> _codes = [];
    private readonly Dictionary<string, NationalCatalogPermitDocument> _chosenPermits = [];
    /// <summary>
    /// Rows of the old-code grid, rebuilt by RebuildOldRows from the paired rows followed by
    /// _unmatchedOld.
    /// </summary>
    private readonly ObservableCollection<RemarkOldRow> _oldRows = [];
    /// <summary>
    /// This list and _newCodes hold the codes as entered, in entry order and without duplicates.
    /// Imports, removals and clearing work on these lists and then call UpdateRows.
    /// </summary>
    private readonly List<string> _oldCodes = [];
    /// <summary>
    /// Old codes that UpdateRows could not place on any row because there were too few new codes,
    /// kept in entry order.
    /// </summary>
    private List<string> _unmatchedOld = [];
    private readonly List<string> _newCodes = [];
    /// <summary>
    /// Runs and detaches the result check that follows a submission. The status text's Unloaded
    /// handler detaches it, and CheckResultButton_Click detaches it before running it again.
    /// </summary>
    private readonly SubmittedDocumentCheck _documentCheck = new();
    /// <summary>
    /// Stage text and latest wait message of a catalog load. The one-second timer in
    /// LoadCatalogDataAsync joins them with the elapsed time in the status line.
    /// </summary>
    private string _catalogStage = "";
    private string _catalogWaitReason = "";
    /// <summary>
    /// Snapshot of the new codes taken when the document was created. The result check reads
    /// statuses for these codes rather than for the current lists, which may have changed since.
    /// </summary>
    private List<string> _submittedNewCodes = [];

    public RemarkDocumentWindow(TrueApiClient client, string thumbprint, string productGroup, string participantInn, NationalCatalogClient? catalogClient = null, IEnumerable<string>? initialNewCodes = null)
    {
        InitializeComponent();

        _client = client;
        _thumbprint = thumbprint;
        _productGroup = productGroup;
        _participantInn = participantInn;
        _catalogClient = catalogClient;
        // Initial new codes lose only blanks and ordinal duplicates here. Unlike in ImportCodes,
        // they are not trimmed, stripped of AI parentheses or length-checked.
        _newCodes.AddRange((initialNewCodes ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal));

        // Detaching on unload stops the result check from writing to a status text that is off
        // screen. The Loaded handler below restarts it while the document still waits for its
        // result.
        StatusText.Unloaded += (_, _) => _documentCheck.Detach();
        StatusText.Loaded += async (_, _) =>
        {
            if (_resumeDocumentCheck && CreatedDocumentId != null)
                await CheckDocumentAndCodesAsync(waitForCompletion: true);
        };

        CodesGrid.ItemsSource = _codes;
        OldCodesGrid.ItemsSource = _oldRows;
        // Only reasons allowed for this product group are offered, and the first of them is
        // preselected.
        ReasonCombo.ItemsSource = Reasons.Where(reason => RemarkRequirements.AllowsReason(productGroup, reason.Code)).ToList();
        ReasonCombo.SelectedIndex = 0;
        CertificateTypeCombo.ItemsSource = new List<CertificateType>
        {
            new("POINT_REMARK_PERMIT", "Разрешение Минпромторга"),
            new("POINT_REMARK_DOCUMENT", "Иной документ"),
            new("DECLARATION", "Декларация о соответствии"),
            new("CERTIFICATE", "Сертификат соответствия")
        };
        CertificateTypeCombo.SelectedIndex = 0;
        // Called directly to set the initial TNVED hint and the visibility of the certificate,
        // primary document and attribute fields. Change events raised while the window is still
        // being built return early, before these elements exist.
        CatalogFlags_Changed(this, new RoutedEventArgs());
        RemarkDatePicker.SelectedDate = DateTime.Today;

        ParticipantInnText.Text = participantInn;
        ProductGroupText.Text = ProductGroups.ToRu(productGroup);
        FurTransitionHint.Visibility = productGroup == ProductGroups.Fur ? Visibility.Visible : Visibility.Collapsed;
        UpdateRows();
        UpdateProductDetailsState();
        // Closing the window cancels a running catalog load. LoadCatalogDataAsync then restores
        // the catalog client's progress sink in its finally block.
        Closed += (_, _) => _catalogLoadCts?.Cancel();
    }

    public string? CreatedDocumentId { get; private set; }
    public string ProductGroupCode => _productGroup;
    /// <summary>
    /// Dialog owner: the owner window, else the application's main window, else this window, in
    /// that order.
    /// </summary>
    private Window DialogOwner => Owner ?? Application.Current.MainWindow ?? this;

    /// <summary>
    /// Hands the window's content to a caller that hosts it elsewhere. The close button is hidden
    /// and the window is left without content. Unloading and loading the status text during the
    /// move detaches and then resumes the result check through the constructor's handlers.
    /// </summary>
    public UIElement? DetachContentForWorkspace()
    {
        CloseButton.Visibility = Visibility.Collapsed;
        var content = Content as UIElement;
        Content = null;
        return content;
    }

    /// <summary>
    /// Appends codes from outside to the new-code list without replacing it. A busy window refuses
    /// them with a status message.
    /// </summary>
    public void AddNewCodes(IEnumerable<string> codes) => ImportCodes(codes, false, false);

    /// <summary>
    /// Normalises codes and adds them to one of the two lists. Each entry is trimmed of spaces,
    /// tabs and carriage returns, so text split on newlines from Windows line endings works, and
    /// then has AI parentheses stripped. An entry must be 1 to 250 characters long, and duplicates
    /// are removed. With replace, the list is emptied first; otherwise only codes not yet in it are
    /// appended, in input order. Returns false when busy or when nothing usable remains, and
    /// callers then skip labels and validation.
    /// </summary>
    private bool ImportCodes(IEnumerable<string> codes, bool oldCodes, bool replace)
    {
        if (_busy)
        {
            StatusText.Text = "Дождитесь завершения действия с кодами";
            return false;
        }

        var normalized = codes.Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => CodeTextNormalizer.StripAiParentheses(x.Trim(' ', '\t', '\r')))
            .Where(x => x.Length is > 0 and <= 250)
            .Distinct(StringComparer.Ordinal).ToList();
        if (normalized.Count == 0) return false;

        // На экране остаётся документ, уже принятый системой; новый код не присоединяется к его описи.
        if (!string.IsNullOrWhiteSpace(CreatedDocumentId)) BeginNextDocument();

        // Example: destination [A, B] and input [B, C, C] without replace. Normalisation leaves
        // [B, C], existing.Add rejects B, and the list becomes [A, B, C].
        var destination = oldCodes ? _oldCodes : _newCodes;
        if (replace) destination.Clear();
        var existing = destination.ToHashSet(StringComparer.Ordinal);
        destination.AddRange(normalized.Where(existing.Add));
        UpdateRows();
        return true;
    }

    /// <summary>
    /// Starts a fresh document after one was submitted. The result check stops, the submission
    /// state is reset, and both lists, inputs, file labels, catalog permits and permit choices are
    /// cleared. It does not call UpdateRows; ImportCodes does that after adding the codes.
    /// </summary>
    private void BeginNextDocument()
    {
        _documentCheck.Detach();
        ResetSubmission();
        _oldCodes.Clear();
        _newCodes.Clear();
        _unmatchedOld.Clear();
        OldCodesInputTextBox.Clear();
        NewCodesInputTextBox.Clear();
        OldFileNameText.Text = NewFileNameText.Text = "";
        OldFileNameText.ToolTip = NewFileNameText.ToolTip = null;
        _permitDocuments.Clear();
        _chosenPermits.Clear();
        CatalogDocumentsStatusText.Text = "";
        _productDetailsAutoCollapsed = false;
        StatusText.Text = "Код добавлен в перечень очередного документа";
    }

    /// <summary>
    /// Forgets the submitted document so the lists can be checked and sent again. Used when a new
    /// document begins and when the registry rejects the submitted one.
    /// </summary>
    private void ResetSubmission()
    {
        _resumeDocumentCheck = false;
        CreatedDocumentId = null;
        _submittedNewCodes.Clear();
        _validated = false;
        _lastValidatedReasonCode = null;
        _offeredRemovalOfForeignOldCodes = false;
        ReasonRecheckWarning.Visibility = Visibility.Collapsed;
        CheckResultButton.Visibility = Visibility.Collapsed;
        CheckResultButton.IsEnabled = false;
        UpdateActionState();
    }

    private async void LoadOldCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var codes = LoadCodesFromFile("Выводимые упакованные товары");
        if (codes == null) return;
        // The label set by LoadCodesFromFile is saved and restored around ImportCodes. After a
        // submitted document, importing runs BeginNextDocument, which blanks the labels.
        var sourceText = OldFileNameText.Text;
        var source = OldFileNameText.ToolTip;
        // Replace mode: a file supplies the whole old-code list.
        if (!ImportCodes(codes, true, true)) return;
        OldFileNameText.Text = sourceText;
        OldFileNameText.ToolTip = source;
        await ValidateAfterLoadingAsync();
    }

    private async void LoadNewCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var codes = LoadCodesFromFile("Вводимые товары");
        if (codes == null) return;
        // Same label save and restore as for the old codes.
        var sourceText = NewFileNameText.Text;
        var source = NewFileNameText.ToolTip;
        if (!ImportCodes(codes, false, true)) return;
        NewFileNameText.Text = sourceText;
        NewFileNameText.ToolTip = source;
        await ValidateAfterLoadingAsync();
    }

    private async void PoolOldCodesButton_Click(object sender, RoutedEventArgs e) =>
        await AddFromPoolAsync(_oldCodes, OldFileNameText);

    private async void PoolNewCodesButton_Click(object sender, RoutedEventArgs e) =>
        await AddFromPoolAsync(_newCodes, NewFileNameText);

    /// <summary>
    /// Appends codes picked from the code pool for this product group. Which list is passed decides
    /// whether they count as old codes. Unlike files, pool picks do not replace the list.
    /// </summary>
    private async Task AddFromPoolAsync(List<string> target, TextBlock label)
    {
        if (_busy) return;
        var codes = PoolCodePicker.Pick(DialogOwner, _productGroup);
        if (codes is null) return;
        if (!ImportCodes(codes, target == _oldCodes, false)) return;
        label.Text = "Загружено из пула КМ";
        label.ToolTip = null;
        await ValidateAfterLoadingAsync();
    }

    /// <summary>
    /// Shows a multi-select file dialog and reads all codes from the chosen files, merged without
    /// duplicates. A read error is shown to the user and null is returned, so the caller imports
    /// nothing.
    /// </summary>
    private List<string>? LoadCodesFromFile(string kind)
    {
        var dialog = new OpenFileDialog
        {
            Title = $"Выберите файл со списком кодов маркировки вида «{kind}»",
            Filter = "Файлы Excel, EDI/XML, JSON или XLSX (*.xlsx;*.json;*.xml;*.rezult;*.prot)|*.xlsx;*.json;*.xml;*.rezult;*.prot|Все файлы (*.*)|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(DialogOwner) != true) return null;
        // The label is set before reading, so it names the files even when reading fails. The kind
        // text chooses the label: only the old-code title maps to the old label.
        SetFileLabel(kind == "Выводимые упакованные товары" ? OldFileNameText : NewFileNameText, dialog.FileNames);
        try { return ReadCodesFromFiles(dialog.FileNames); }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Файл с кодами", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    private static List<string> ReadCodesFromFiles(IEnumerable<string> paths) =>
        paths.SelectMany(path => ExcelHelper.ReadMarkingCodesPreservingContent(path))
            .Distinct(StringComparer.Ordinal).ToList();

    private static void SetFileLabel(TextBlock label, IEnumerable<string> paths)
    {
        var all = paths.ToArray();
        label.Text = "Файлы: " + string.Join(", ", all.Select(System.IO.Path.GetFileName));
        label.ToolTip = string.Join(Environment.NewLine, all);
    }

    /// <summary>
    /// Accepts only file drops, as a copy.
    /// </summary>
    private void CodesDropZone_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OldCodesDropZone_Drop(object sender, DragEventArgs e) =>
        await LoadDroppedCodesAsync(e, oldCodes: true);

    private async void NewCodesDropZone_Drop(object sender, DragEventArgs e) =>
        await LoadDroppedCodesAsync(e, oldCodes: false);

    // Перетаскивание попадает в выбранную панель и заменяет её список.
    private async Task LoadDroppedCodesAsync(DragEventArgs e, bool oldCodes)
    {
        if (_busy) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        // Only .xlsx, .json and .xml files are taken from a drop, compared case-insensitively, and
        // any other dropped files are skipped. A drop with none of these shows a warning.
        var supported = paths.Where(path => new[] { ".xlsx", ".json", ".xml" }.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)).ToArray();
        if (supported.Length == 0)
        {
            MessageBox.Show(DialogOwner, "Перетащите файл со списком кодов маркировки: Excel (.xlsx), EDI/XML (.xml, .rezult, .prot) или JSON (.json)",
                "Неподдерживаемый файл", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Unlike the file button, this path sets the label only after the import succeeded. A read
        // error leaves the list and label unchanged.
        try
        {
            var codes = ReadCodesFromFiles(supported);
            if (!ImportCodes(codes, oldCodes, true)) return;
            SetFileLabel(oldCodes ? OldFileNameText : NewFileNameText, supported);
            await ValidateAfterLoadingAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Файл с кодами", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Puts clipboard text into the old-code input box and reuses the add handler, so pasted codes
    /// are appended rather than replacing the list. Exceptions from clipboard access end up in the
    /// status line.
    /// </summary>
    private void PasteOldCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            if (!Clipboard.ContainsText())
            {
                MessageBox.Show(DialogOwner, "В буфере обмена нет текста со списком кодов маркировки",
                    "Вставка из буфера", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            OldCodesInputTextBox.Text = ClipboardCodes.GetText();
            OldFileNameText.Text = "из буфера обмена";
            AddOldCodesButton_Click(sender, e);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось вставить из буфера: " + ex.Message;
        }
    }

    /// <summary>
    /// Same as the old-code paste, for the new-code panel.
    /// </summary>
    private void PasteNewCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            if (!Clipboard.ContainsText())
            {
                MessageBox.Show(DialogOwner, "В буфере обмена нет текста со списком кодов маркировки",
                    "Вставка из буфера", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            NewCodesInputTextBox.Text = ClipboardCodes.GetText();
            NewFileNameText.Text = "из буфера обмена";
            AddNewCodesButton_Click(sender, e);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось вставить из буфера: " + ex.Message;
        }
    }

    private void OldCodes_PreviewKeyDown(object sender, KeyEventArgs e) => PasteInPanel(sender, e, oldCodes: true);

    private void NewCodes_PreviewKeyDown(object sender, KeyEventArgs e) => PasteInPanel(sender, e, oldCodes: false);

    // Остальные сочетания передаются родительской панели для штатной работы с буфером.
    private void PasteInPanel(object sender, KeyEventArgs e, bool oldCodes)
    {
        // Only the gesture that ClipboardCodes.IsListPaste recognises is intercepted. Marking it
        // handled stops the text box from pasting the same text itself.
        if (!ClipboardCodes.IsListPaste(e)) return;
        e.Handled = true;
        if (oldCodes)
            PasteOldCodesButton_Click(sender, e);
        else
            PasteNewCodesButton_Click(sender, e);
    }

    /// <summary>
    /// Each line of the input box is one code. The lines are appended to the old list and the box
    /// is emptied. The label reads clipboard even for typed text.
    /// </summary>
    private async void AddOldCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ImportCodes(OldCodesInputTextBox.Text.Split('\n'), true, false)) return;
        OldCodesInputTextBox.Clear();
        OldFileNameText.Text = "из буфера обмена";
        await ValidateAfterLoadingAsync();
    }

    private async void AddNewCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ImportCodes(NewCodesInputTextBox.Text.Split('\n'), false, false)) return;
        NewCodesInputTextBox.Clear();
        NewFileNameText.Text = "из буфера обмена";
        await ValidateAfterLoadingAsync();
    }

    /// <summary>
    /// Adds whatever is still typed in both input boxes before a check or a status view, so text
    /// not yet added is not left out. UpdateRows runs even when neither box had codes, which
    /// rebuilds the rows and drops a previous validation.
    /// </summary>
    private void ImportPendingCodes()
    {
        var old = OldCodesInputTextBox.Text.Split('\n');
        var @new = NewCodesInputTextBox.Text.Split('\n');
        ImportCodes(old, true, false);
        ImportCodes(@new, false, false);
        OldCodesInputTextBox.Clear();
        NewCodesInputTextBox.Clear();
        UpdateRows();
    }

    /// <summary>
    /// Rebuilds the grid rows from the two lists. Each new code takes the first unused old code
    /// with the same GTIN key, in entry order. Leftover old codes then fill rows still lacking an
    /// old code, in order, and those rows are marked PairedByOrder. Any old codes still left are
    /// unmatched. The method also clears _validated, recolours the counters, switches drop zones
    /// and grids, and collapses the product details on the first import.
    /// </summary>
    private void UpdateRows()
    {
        _validated = false;
        _codes.Clear();
        // GtinOf keys a code by the 14 digits after a leading 01 when the code is at least 18
        // characters and those 14 characters are ASCII digits. Any other code keys as flat: plus
        // the whole code, which cannot equal a 14-digit key.
        var oldQueues = _oldCodes.GroupBy(GtinOf, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new Queue<string>(g), StringComparer.Ordinal);
        var number = 0;
        foreach (var newCode in _newCodes)
        {
            // Example: old [A (GTIN X), B (GTIN Y)] and new [N1 (X), N2 (Z)]. N1 takes A, and N2
            // finds no old code for Z, so its row starts empty. The loop below then gives it B
            // with PairedByOrder. With new [N1] only, B stays unmatched.
            var old = oldQueues.TryGetValue(GtinOf(newCode), out var q) && q.Count > 0 ? q.Dequeue() : "";
            _codes.Add(new RemarkCodeRow(old, newCode) { Number = ++number });
        }
        // Оставшиеся выводимые не нашли КМ с таким GTIN — добираются по порядку, и строка помечается.
        var remaining = new HashSet<string>(oldQueues.Values.SelectMany(q => q), StringComparer.Ordinal);
        // Filtering _oldCodes instead of reading the queues keeps the leftovers in entry order
        // across GTIN groups.
        var leftover = new Queue<string>(_oldCodes.Where(remaining.Contains));
        // A row's codes are fixed at construction, so pairing by order replaces the row and
        // carries its number over.
        for (var i = 0; i < _codes.Count && leftover.Count > 0; i++)
            if (_codes[i].PreviousCode.Length == 0)
                _codes[i] = new RemarkCodeRow(leftover.Dequeue(), _codes[i].NewCode) { Number = _codes[i].Number, PairedByOrder = true };
        // Выводимый, которому не нашлось товара, заметен в колонке, а не молча отбрасывается.
        var unmatchedSet = new HashSet<string>(leftover, StringComparer.Ordinal);
        // Kept in entry order. RebuildOldRows lists these codes after the paired ones.
        _unmatchedOld = _oldCodes.Where(unmatchedSet.Contains).ToList();
        RebuildOldRows();
        OldCodesHeaderText.Text = $"Выводимые КМ: {_oldCodes.Count}";
        NewCodesHeaderText.Text = $"Полученные в ЧЗ: {_newCodes.Count}";
        // Differing counts turn both counters to the danger colour. Equal counts, including both
        // lists empty, use the warning colour with a hint about order.
        var mismatch = _oldCodes.Count != _newCodes.Count && (_oldCodes.Count > 0 || _newCodes.Count > 0);
        var mismatchBrush = (Brush)FindResource(mismatch ? "DangerBorderBrush" : "WarningBorderBrush");
        OldCodesHeaderText.Foreground = mismatchBrush;
        NewCodesHeaderText.Foreground = mismatchBrush;
        OldCodesHeaderText.ToolTip = NewCodesHeaderText.ToolTip =
            mismatch ? "Количества КМ не совпадают: сопоставите полученные коды с выведенными на листе отгрузки слева"
                     : "Очередность определяет соответствие: не переписывайте реальные GTIN для совпадения цифр.";
        // Пустая панель прячет таблицу и показывает зону перетаскивания.
        OldCodesDropZone.Visibility = _oldCodes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NewCodesDropZone.Visibility = _newCodes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OldCodesGrid.Visibility = _oldCodes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        CodesGrid.Visibility = _newCodes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateActionState();
        UpdateProductDetailsState();
        if (!_productDetailsAutoCollapsed && _oldCodes.Count + _newCodes.Count > 0)
        {
            ProductDetailsExpander.IsExpanded = false;
            _productDetailsAutoCollapsed = true;
        }

        // Deferred to Loaded priority so the grids have taken the new rows first. Setting each
        // auto column to its minimum width and then back to Auto makes it measure again, so it can
        // also shrink for shorter codes. Both grids then scroll to their first row.
        Dispatcher.BeginInvoke(() =>
        {
            CodesGrid.Columns[1].Width = new DataGridLength(CodesGrid.Columns[1].MinWidth);
            CodesGrid.Columns[1].Width = DataGridLength.Auto;
            OldCodesGrid.Columns[1].Width = new DataGridLength(OldCodesGrid.Columns[1].MinWidth);
            OldCodesGrid.Columns[1].Width = DataGridLength.Auto;
            CodesGrid.Items.Refresh();
            OldCodesGrid.Items.Refresh();
            if (_codes.Count > 0) CodesGrid.ScrollIntoView(_codes[0]);
            if (_oldRows.Count > 0) OldCodesGrid.ScrollIntoView(_oldRows[0]);
        }, DispatcherPriority.Loaded);
    }

    // Выводимые КМ живут в собственной строке, а не под группой нового кода.
    private void RebuildOldRows()
    {
        // Numbers run over paired rows first and then over unmatched codes. Unmatched codes get a
        // status and a remark only when new codes exist; with an empty new list they are simply
        // listed.
        _oldRows.Clear();
        var number = 0;
        foreach (var row in _codes.Where(r => r.PreviousCode.Length > 0))
            _oldRows.Add(new RemarkOldRow
            {
                Number = ++number,
                PreviousCode = row.PreviousCode,
                OldStatus = row.OldStatus,
                Validation = row.OldValidation
            });
        foreach (var unmatched in _unmatchedOld)
            _oldRows.Add(new RemarkOldRow
            {
                Number = ++number,
                PreviousCode = unmatched,
                OldStatus = _newCodes.Count > 0 ? "нет товара с таким GTIN" : "",
                Validation = _newCodes.Count > 0
                    ? "Не сопоставлен: нет вводимого товара с таким GTIN — список слева отличается от ожидаемого"
                    : ""
            });
    }

    // Ключ сопоставления по GTIN (01); код без GTIN сопоставляется только сам с собой.
    private static string GtinOf(string code) =>
        code.Length >= 18 && code.StartsWith("01", StringComparison.Ordinal) && code.AsSpan(2, 14).ToString().All(char.IsAsciiDigit)
            ? code.Substring(2, 14)
            : "flat:" + code;
    /// <summary>
    /// Runs the check right after codes arrive, and only when there are new codes. A failure leaves
    /// the loaded codes in place and reports that the preliminary check was not done.
    /// </summary>
    private async Task ValidateAfterLoadingAsync()
    {
        if (_newCodes.Count == 0) return;
        try { await ValidateCodesAsync(); }
        catch (Exception ex)
        {
            StatusText.Text = "Коды загружены, но предварительная проверка не выполнена";
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Коды маркировки", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Clears everything through BeginNextDocument and then rebuilds empty rows. The auto-collapse
    /// flag is reset after UpdateRows, so the next import collapses the details again, and the
    /// details are collapsed now.
    /// </summary>
    private void ClearCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        BeginNextDocument();
        _oldCodes.Clear();
        _newCodes.Clear();
        OldCodesInputTextBox.Clear();
        NewCodesInputTextBox.Clear();
        UpdateRows();
        _productDetailsAutoCollapsed = false;
        ProductDetailsExpander.IsExpanded = false;
    }

    private void RemoveSelectedCodesButton_Click(object sender, RoutedEventArgs e) => RemoveSelectedCodes();

    // Клавиатурное удаление: Delete убирает выбранные коды так же, как кнопка.
    private void CodesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        RemoveSelectedCodes();
        e.Handled = true;
    }

    /// <summary>
    /// Removes both codes of each selected row from their lists. UpdateRows then pairs the
    /// remaining codes again, so other rows can get different partners. Removal is refused once a
    /// document has been submitted.
    /// </summary>
    private void RemoveSelectedCodes()
    {
        if (_busy) return;
        if (!string.IsNullOrWhiteSpace(CreatedDocumentId))
        {
            StatusText.Text = "Документ уже заявлен в ЧЗ: новый код добавляется в список очередного документа";
            return;
        }
        var selectedRows = CodesGrid.SelectedItems.Cast<RemarkCodeRow>().ToList();
        foreach (var row in selectedRows)
        {
            if (row.NewCode.Length > 0) _newCodes.Remove(row.NewCode);
            if (row.PreviousCode.Length > 0) _oldCodes.Remove(row.PreviousCode);
        }
        if (selectedRows.Count > 0) UpdateRows();
    }

    /// <summary>
    /// Any reason change drops the validation, because the old-code rules depend on the reason. The
    /// warning shows when a check had passed under a different reason. The null check covers a call
    /// made before the warning element exists.
    /// </summary>
    private void ReasonCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _validated = false;
        var reasonCode = (ReasonCombo.SelectedItem as RemarkReason)?.Code;
        var changedAfterCheck = _lastValidatedReasonCode != null && reasonCode != _lastValidatedReasonCode;
        if (ReasonRecheckWarning != null) ReasonRecheckWarning.Visibility = changedAfterCheck ? Visibility.Visible : Visibility.Collapsed;
        UpdateActionState();
        UpdateProductDetailsState();
    }

    /// <summary>
    /// Pending typed codes are added before checking. A failure is reported in both the status line
    /// and a message box.
    /// </summary>
    private async void ValidateCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        ImportPendingCodes();
        try { await ValidateCodesAsync(); }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось выполнить предварительную проверку";
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Коды маркировки", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Просмотр статусов кодов до отправки.
    private void ShowCodeStatusesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        ImportPendingCodes();
        // Collects the old and new code of each row, old code first, and opens the status window
        // modally. Nothing is submitted from here.
        var codes = _codes.SelectMany(row => string.IsNullOrWhiteSpace(row.PreviousCode) ? [row.NewCode] : new[] { row.PreviousCode, row.NewCode })
            .Where(code => !string.IsNullOrWhiteSpace(code)).ToList();
        if (codes.Count == 0)
        {
            MessageBox.Show(DialogOwner, "Сначала укажите коды маркировки.", "Коды маркировки");
            return;
        }
        new CodeStatusWindow(_client, _productGroup, codes) { Owner = DialogOwner }.ShowDialog();
    }

    /// <summary>
    /// Checks every row against the registry. Preconditions throw with a message for the user:
    /// there must be new codes and an allowed reason, and reason 09 also needs old codes. All codes
    /// are fetched in one batch, then each row gets its new-code status, GTIN, TNVED and remarks,
    /// and its old-code status and remarks. The check passes only when no row has any remark.
    /// Afterwards, rows whose only remark is another participant's old code can be dropped on
    /// request, followed by a fresh check.
    /// </summary>
    private async Task ValidateCodesAsync()
    {
        if (_newCodes.Count == 0) throw new InvalidOperationException("Укажите вводимые товары: по одному коду на строку или загрузите файл Excel со списком");
        if (ReasonCombo.SelectedItem is not RemarkReason reason)
            throw new InvalidOperationException("Выберите причину выбытия из списка доступных причин");
        if (!RemarkRequirements.AllowsReason(_productGroup, reason.Code))
            throw new InvalidOperationException("Выбранную причину нельзя применить к этой группе товаров");
        if (reason.Code == "09" && _oldCodes.All(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("Для переупаковки требуется указать выводимые упакованные товары");

        SetBusy(true, "Проверяю коды маркировки...");
        // Holds each row's position in _codes and the owner INN. UpdateRows numbers rows as
        // 1-based positions, hence Number - 1 below.
        var mismatches = new List<(int Index, string Inn)>();
        try
        {
            // Выводимый и новый код проверяются по каждому реальному экземпляру.
            var uniqueCodes = _codes.SelectMany(x => string.IsNullOrWhiteSpace(x.PreviousCode) ? [x.NewCode] : new[] { x.PreviousCode, x.NewCode }).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            // One batch call covers all distinct old and new codes. Responses are then keyed by
            // the identification part of the requested code, or of the returned code when none was
            // echoed, and the first response wins a shared key. Rows look up with the same UinKey,
            // so a code finds its entry whatever follows its identification part.
            var responses = await _client.GetCisInfoBatchAsync(uniqueCodes, _productGroup);
            // Ответ может содержать тысячи КМ, поэтому словарь строится один раз.
            var byCode = responses.Where(e => e.CisInfo != null)
                .GroupBy(e => UinKey(e.CisInfo!.RequestedCis ?? e.CisInfo.Cis ?? ""))
                .ToDictionary(g => g.Key, g => g.First().CisInfo!, StringComparer.Ordinal);
            var checkedLines = 0;
            mismatches = [];

            foreach (var row in _codes)
            {
                var errors = new List<string>();
                CisInfoDetail? newDetail = null;
                var newParsed = MarkingCodeStructure.Parse(row.NewCode);
                // A code that neither parses as a marking code nor is a bare identification is
                // rejected before lookup. A valid code missing from the response gets its GTIN
                // parsed locally and the not-found remark from RemarkRequirements.
                if (row.NewCode.Length == 0) errors.Add("нет нового кода");
                else if (!newParsed.IsValid && !IsBareIdentification(row.NewCode)) errors.Add("вводимый код не является кодом маркировки");
                else if (!byCode.TryGetValue(UinKey(row.NewCode), out newDetail))
                {
                    row.Gtin = newParsed.Gtin;
                    row.NewStatus = "не найден в шлюзе";
                    errors.Add(RemarkRequirements.NewCodeProblem(null));
                }
                else
                {
                    // Registry values take precedence; the locally parsed GTIN is used only when
                    // the registry returned none.
                    row.Gtin = string.IsNullOrWhiteSpace(newDetail.Gtin) ? newParsed.Gtin : newDetail.Gtin;
                    row.NewStatus = string.IsNullOrWhiteSpace(newDetail.Status) ? "неизвестен" : CisStatuses.ToRu(newDetail.Status);
                    var newTnved = ExtractTnved10(newDetail.TnVedEaes) ?? ExtractTnved10(newDetail.TnVedEaesGroup);
                    if (newTnved != null) row.Tnved = newTnved;
                    // A code registered in another product group is flagged. A response without
                    // any group raises no remark.
                    if (!string.Equals(newDetail.ProductGroup, _productGroup, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(newDetail.ProductGroup))
                        errors.Add("код из группы " + ProductGroups.ToRu(newDetail.ProductGroup));
                    var newProblem = RemarkRequirements.NewCodeProblem(newDetail);
                    if (newProblem != null) errors.Add(newProblem);
                }

                // Whether the row needs an old code depends on the group, the reason and the new
                // code's package type. An unfound new code passes null as its package type.
                var requiresOldCode = RemarkRequirements.RequiresOldCode(
                    _productGroup, reason.Code, newDetail?.PackageType ?? newDetail?.GeneralPackageType);
                if (row.PreviousCode.Length == 0 && requiresOldCode)
                    errors.Add("для вашей причины утилизации/уничтожения нужен КМ из выводимых для номенклатуры");

                var oldErrors = new List<string>();
                if (row.PreviousCode.Length > 0)
                {
                    if (!byCode.TryGetValue(UinKey(row.PreviousCode), out var oldDetail))
                    {
                        oldErrors.Add("выводимый код не найден в шлюзе");
                        row.OldStatus = "не найден";
                    }
                    else
                    {
                        row.OldStatus = string.IsNullOrWhiteSpace(oldDetail.Status) ? "неизвестен" : CisStatuses.ToRu(oldDetail.Status);
                        // ТНВЭД выводимого кода используется, если у нового кода его нет.
                        if (string.IsNullOrWhiteSpace(row.Tnved))
                        {
                            var oldTnved = ExtractTnved10(oldDetail.TnVedEaes) ?? ExtractTnved10(oldDetail.TnVedEaesGroup);
                            if (oldTnved != null) row.Tnved = oldTnved;
                        }
                        // For reasons 10 to 14, the old code must be in circulation. For any other
                        // reason, it may be either in circulation or retired. Either remark shows
                        // the status translated.
                        if (reason.Code is "10" or "11" or "12" or "13" or "14" && oldDetail.Status != RawStatuses.InCirculation)
                            oldErrors.Add("выводимый код не равен выведенному из оборота: " + CisStatuses.ToRu(oldDetail.Status ?? ""));
                        else if (oldDetail.Status != RawStatuses.Retired && oldDetail.Status != RawStatuses.InCirculation)
                            oldErrors.Add("выводимый код не выведен из оборота: " + CisStatuses.ToRu(oldDetail.Status ?? "статус неизвестен"));
                        // The owner is compared through InputValidation.InnsEqual, and an empty
                        // owner raises no remark.
                        if (!string.IsNullOrWhiteSpace(oldDetail.OwnerInn) && !InputValidation.InnsEqual(oldDetail.OwnerInn, _participantInn))
                            oldErrors.Add("выводимый код принадлежит участнику " + oldDetail.OwnerInn);
                        // A change of GTIN is a remark only when the old code has a parent in its
                        // data. A differing package type is a remark whenever both sides report
                        // one. Both count as row errors, not as old-code remarks.
                        if (newDetail != null && !string.IsNullOrWhiteSpace(oldDetail.Gtin)
                            && !string.Equals(oldDetail.Gtin, newDetail.Gtin, StringComparison.Ordinal)
                            && !string.IsNullOrWhiteSpace(oldDetail.Parent))
                            errors.Add($"состав меняется: выводимый набор {oldDetail.Gtin}, новая транспортная упаковка {newDetail.Gtin}");
                        var oldPackageType = oldDetail.PackageType ?? oldDetail.GeneralPackageType ?? "";
                        var newPackageType = newDetail?.PackageType ?? newDetail?.GeneralPackageType ?? "";
                        if (oldPackageType.Length > 0 && newPackageType.Length > 0 && oldPackageType != newPackageType)
                            errors.Add("разные единицы упаковки");
                    }
                }
                row.OldValidation = row.PreviousCode.Length == 0 ? "" : oldErrors.Count == 0 ? "проверено" : string.Join("; ", oldErrors);

                // Единственное замечание по выводимому коду — чужой владелец: такой код можно предложить убрать.
                var foreignOldCode = oldErrors.Count > 0
                    && oldErrors.All(m => m.StartsWith("выводимый код принадлежит участнику", StringComparison.Ordinal))
                    && !requiresOldCode;
                // A foreign old code counts only when every old-code remark is the owner remark
                // and the row does not require an old code. Such rows still count as checked lines
                // below, so the check fails until they are removed.
                if (foreignOldCode && byCode.TryGetValue(UinKey(row.PreviousCode), out var foreignDetail))
                    mismatches.Add((row.Number - 1, foreignDetail.OwnerInn));

                // Remark priority: new-code errors first, then a foreign old code, then other
                // old-code remarks, else the row is marked checked.
                row.Validation = errors.Count > 0 ? string.Join("; ", errors)
                    : foreignOldCode ? "выводимый код другого участника"
                    : oldErrors.Count > 0 ? "есть замечания по выводимому коду"
                    : "проверено";
                if (errors.Count > 0 || oldErrors.Count > 0) checkedLines++;
            }
            CodesGrid.Items.Refresh();
            RebuildOldRows();
            // Passes only when no row has a remark. The reason is remembered so that a later
            // change can warn.
            _validated = checkedLines == 0;
            if (_validated)
            {
                _lastValidatedReasonCode = reason.Code;
                ReasonRecheckWarning.Visibility = Visibility.Collapsed;
            }
            StatusText.Text = _validated ? $"Предварительная проверка выполнена: строк {_codes.Count}"
                : $"Проверка выявила недостатки: строк {checkedLines}. Исправьте коды до создания документа.";
            // Counts rows that still lack an old code, reported only when some old codes were
            // given.
            var unmatched = _codes.Count(row => row.PreviousCode.Length == 0 && row.NewCode.Length > 0);
            if (_oldCodes.Count > 0 && unmatched > 0) StatusText.Text += $" (товарных строк без выводимого кода: {unmatched})";
        }
        finally
        {
            SetBusy(false);
            UpdateActionState();
            UpdateProductDetailsState();
        }

        // Runs after the busy state is cleared. It names up to three distinct owners, and on yes
        // it removes those rows' old codes, re-pairs the rows and reruns the check. The flag stays
        // set during the rerun so it does not ask again, and is cleared afterwards so a later
        // check can ask anew. On no, the rows keep their remarks and sending stays blocked.
        if (mismatches.Count > 0 && !_offeredRemovalOfForeignOldCodes)
        {
            var owners = string.Join(", ", mismatches.Select(r => r.Inn).Distinct(StringComparer.Ordinal).Take(3));
            _offeredRemovalOfForeignOldCodes = true;
            try
            {
                if (MessageBox.Show(DialogOwner,
                        $"Среди выводимых кодов есть {mismatches.Count} КМ других участников: {owners}.{Environment.NewLine}{Environment.NewLine}" +
                        "Seller в документе является один. Удалить чужие выводимые коды и повторить проверку?",
                        "Выбраны чужие выводимые КМ", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                    return;
                // Indexes come from this same pass, are range-checked, and are mapped to codes
                // before UpdateRows changes the rows.
                var indexes = mismatches.Where(r => r.Index >= 0 && r.Index < _codes.Count)
                    .Select(r => _codes[r.Index].PreviousCode).Where(c => c.Length > 0).ToHashSet(StringComparer.Ordinal);
                _oldCodes.RemoveAll(indexes.Contains);
                UpdateRows();
                await ValidateCodesAsync();
            }
            finally { _offeredRemovalOfForeignOldCodes = false; }
        }
    }

    /// <summary>
    /// Sends one document: returns if busy or if a document already exists. It checks again if
    /// needed and loads catalog data when catalog TNVED or permits are chosen. ValidateForm then
    /// throws the collected problems. After confirmation, the JSON is built, signed with the
    /// certificate of the thumbprint and uploaded. The new codes at that moment are kept for the
    /// result check.
    /// </summary>
    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !string.IsNullOrWhiteSpace(CreatedDocumentId)) return;
        try
        {
            if (!_validated) await ValidateCodesAsync();
            await LoadCatalogDataAsync(showResult: false);
            ValidateForm();
            // Пары, построенные распределением по порядку, показываются до отправки.
            var paired = _codes.Where(r => r.PairedByOrder).ToList();
            // Lists at most five order-paired rows as old GTIN key to new GTIN key, plus a count
            // of the rest. The confirmation defaults to No.
            var orderWarning = paired.Count == 0 ? "" :
                $"Вводимых КМ без выводимого кода с таким же GTIN: {paired.Count}; порядок строк может не совпасть с товаром. " +
                "Сопоставьте коды по листу отгрузки до загрузки файла; для переупаковки такая пара недопустима: " +
                string.Join(", ", paired.Take(5).Select(r =>
                    $"№{r.Number}: {GtinOf(r.PreviousCode)}→{GtinOf(r.NewCode)}")) +
                (paired.Count > 5 ? $", и ещё {paired.Count - 5}" : "") + ".\n\n";

            if (MessageBox.Show(DialogOwner, $"Будет создан документ в Честном знаке. Строк: {_codes.Count}.\n\n{orderWarning}", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            var data = BuildDocument();
            var submittedCodes = _newCodes.Distinct(StringComparer.Ordinal).ToList();
            SetBusy(true, "Подписываю и отправляю документ...");
            var signature = Signing.SignBytes(_thumbprint, data, true);
            StatusText.Text = "Загружаю документ в Честный знак...";
            var created = await _client.CreateDocumentAsync(_productGroup, "DATA_AGREGATION", "DATA_AGREGATION", data, signature);
            // From here the lists are locked: removal is refused and the next import begins a new
            // document. _resumeDocumentCheck lets the Loaded handler rerun the result check.
            CreatedDocumentId = created.DocumentId;
            _submittedNewCodes = submittedCodes;
            CheckResultButton.Visibility = Visibility.Visible;
            SendButton.IsEnabled = false;
            StatusText.Text = "Документ создан: " + created.DocumentId;
            _resumeDocumentCheck = true;
        }
        catch (OperationCanceledException) { StatusText.Text = "Отправка отменена"; }
        catch (Exception ex) { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Ошибка отправки документа", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { SetBusy(false); }
        // Runs after the busy state is cleared so the result check can report, and is skipped when
        // creation failed.
        if (CreatedDocumentId != null) await CheckDocumentAndCodesAsync(waitForCompletion: true);
    }

    /// <summary>
    /// Collects each row's new-code and old-code remarks as numbered lines, skipping empty and
    /// checked ones. ValidateForm uses it when the last check did not pass.
    /// </summary>
    private string BuildValidationErrorMessage()
    {
        var lines = new List<string>();
        foreach (var row in _codes)
        {
            var newProblem = string.IsNullOrWhiteSpace(row.Validation) || row.Validation == "проверено" ? "" : row.Validation;
            var oldProblem = string.IsNullOrWhiteSpace(row.OldValidation) || row.OldValidation == "проверено" ? "" : row.OldValidation;
            if (newProblem.Length > 0) lines.Add($"№{row.Number}: {newProblem}");
            if (oldProblem.Length > 0) lines.Add($"№{row.Number}, выводимый: {oldProblem}");
        }
        return RemarkValidationMessages.Build(lines);
    }

    /// <summary>
    /// Builds the UTF-8 JSON body with the participant INN as recipient, the remark date, the
    /// reason code as documentType and one line per row. Each line carries the new code as cisOut
    /// and, if present, the old code as cisIn, both passed through DocumentUin, which throws on a
    /// malformed code and so stops the send.
    /// </summary>
    private byte[] BuildDocument()
    {
        var codes = _codes.Select(row =>
        {
            var line = new Dictionary<string, object?> { ["cisOut"] = DocumentUin(row.NewCode) };
            if (row.PreviousCode.Length > 0) line["cisIn"] = DocumentUin(row.PreviousCode);
            // ТНВЭД из каталога берётся построчно, иначе у всех строк одно ручное значение.
            var commonTnved = IsTnved10(TnvedTextBox.Text.Trim()) ? TnvedTextBox.Text.Trim() : "";
            // Per row, TNVED comes from the catalog value when that option is on and the row has
            // 10 digits. Otherwise the manual value is used if it has exactly 10 digits, and
            // otherwise nothing is sent. The value goes under productionOrderId.
            var tnved = TnvedFromCatalogCheck.IsChecked == true && IsTnved10(row.Tnved) ? row.Tnved : commonTnved;
            Add(line, "productionOrderId", tnved);
            // Country, colour and size are sent only for the Lp group.
            if (_productGroup == ProductGroups.Lp)
            {
                Add(line, "sourceCountry", CountryTextBox.Text);
                Add(line, "colorLightApparatus", ColorTextBox.Text);
                Add(line, "sizeLightApparatus", SizeTextBox.Text);
            }
            // The primary document is included whenever its type is filled, even with its panel
            // hidden. ProductDetailsProblems then requires its date, and the date read below
            // depends on that.
            if (!string.IsNullOrWhiteSpace(PrimaryTypeTextBox.Text))
            {
                Add(line, "documentType", PrimaryTypeTextBox.Text);
                Add(line, "documentTypeCustom", PrimaryCustomNameTextBox.Text);
                Add(line, "number", PrimaryNumberTextBox.Text);
                line["documentDate"] = PrimaryDatePicker.SelectedDate!.Value.ToString("yyyy-MM-dd");
            }
            // Declarations and certificates send one entry with the entered number and date. The
            // permit type sends the documents chosen for the row's GTIN and is omitted when there
            // are none. The other document type sends nothing.
            var certificate = CertificateTypeCombo.SelectedItem as CertificateType;
            if (certificate != null && certificate.Code is not ("POINT_REMARK_PERMIT" or "POINT_REMARK_DOCUMENT" or ""))
            {
                line["pointRemarkDocuments"] = new[]
                {
                    new Dictionary<string, object?>
                    {
                        ["type"] = certificate.Code,
                        ["number"] = CertificateNumberTextBox.Text.Trim(),
                        ["date"] = CertificateDatePicker.SelectedDate!.Value.ToString("yyyy-MM-dd")
                    }
                };
            }
            else if (certificate?.Code == "POINT_REMARK_PERMIT")
            {
                var permits = PermitData(row.Gtin);
                if (permits.Length != 0) line["pointRemarkDocuments"] = permits;
            }
            return line;
        }).ToList();
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["recipientParticipantId"] = _participantInn,
            ["remarkDate"] = RemarkDatePicker.SelectedDate!.Value.ToString("yyyy-MM-dd"),
            ["documentType"] = ((RemarkReason)ReasonCombo.SelectedItem!).Code,
            ["lineCnt"] = codes
        });
    }

    /// <summary>
    /// Stores the trimmed value only when it is non-empty, so a blank field is left out rather than
    /// sent empty.
    /// </summary>
    private static void Add(Dictionary<string, object?> target, string key, string value)
    {
        value = value.Trim();
        if (value.Length > 0) target[key] = value;
    }

    /// <summary>
    /// Lookup key: the first part returned by MarkingCodeStructure.Split, with trailing 0x1D group
    /// separators removed. Null becomes empty.
    /// </summary>
    private static string UinKey(string value) => MarkingCodeStructure.Split(value ?? "").Item1.TrimEnd('\x1d');

    // Идентификатор кода для документа; сообщение об ошибке рассчитано на пользователя.
    private static string DocumentUin(string value)
    {
        // An empty identification part throws before the 01 rule below is checked.
        var uin = MarkingCodeStructure.Split(value).Item1.TrimEnd('\x1d');
        if (uin.Length == 0) throw new InvalidOperationException("Код маркировки пуст или неполный");
        // A code that starts with 01 must carry AI 21 (the serial number) right after the 14-digit
        // GTIN, at positions 16 and 17, and a serial after it, as the wizard's
        // DocumentIdentificationCode requires. For example, a code of 01 plus 14 digits plus "21"
        // cut off at 18 characters is rejected.
        if (uin.StartsWith("01", StringComparison.Ordinal) && (uin.Length < 19 || uin[16..18] != "21"))
            throw new InvalidOperationException(
                "Код маркировки записан неверно: после (01) нужны 14 цифр GTIN и (21) серийный номер; проверьте скан, он мог обрезаться или распознаться неверно");
        return uin;
    }

    // Bare UIN или идентификация (AI 01 + 14 цифр): формат крипто-блока к такому коду
    // неприменим, поэтому он из проверки формата исключается.
    private static bool IsBareIdentification(string code) =>
        Regex.IsMatch(code, @"^(?:\]d2|)01\d{14}");

    // ТНВЭД — ровно 10 цифр.
    private static bool IsTnved10(string? value) => value?.Length == 10 && value.All(char.IsDigit);

    /// <summary>
    /// Maps the permit documents that PermitDocumentChoice.ForSending selects for a GTIN, given the
    /// user's choices, to entries with type, trimmed number and normalised date.
    /// </summary>
    private object[] PermitData(string gtin) =>
        PermitDocumentChoice.ForSending(_permitDocuments, gtin, _chosenPermits)
            .Select(x => (object)new Dictionary<string, object?>
            {
                ["type"] = x.TrueApiType,
                ["number"] = x.Number.Trim(),
                ["date"] = x.NormalizedDate
            }).ToArray();

    /// <summary>
    /// Loads permit documents for each distinct non-empty row GTIN into _permitDocuments through
    /// the catalog loader. It is skipped without a catalog client and for the Birds, Poultry and
    /// Fish groups. Progress sets the stage text to done and total counts and clears the wait
    /// message.
    /// </summary>
    private async Task LoadPermitDocumentsAsync(CancellationToken cancellationToken)
    {
        if (_catalogClient == null || _productGroup is ProductGroups.Birds or ProductGroups.Poultry or ProductGroups.Fish) return;
        await CatalogPermitLoader.LoadAsync(_codes.Select(x => x.Gtin).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToList(), _permitDocuments,
            (gtin, token) => _catalogClient.GetPermissionDocumentsByGtinAsync(gtin, _participantInn, token),
            (done, total) => { _catalogStage = $"Обновляю документы из справочников ({done}/{total})"; _catalogWaitReason = ""; StatusText.Text = _catalogStage; }, cancellationToken);
    }

    /// <summary>
    /// Only requests cancellation. LoadCatalogDataAsync notices it through its token and cleans up
    /// in its finally block.
    /// </summary>
    private void CancelCatalogButton_Click(object sender, RoutedEventArgs e)
    {
        _catalogLoadCts?.Cancel();
        CancelCatalogButton.IsEnabled = false;
        _catalogStage = "Отмена загрузки справочников";
        _catalogWaitReason = "";
        StatusText.Text = _catalogStage;
    }

    /// <summary>
    /// Refreshes the TNVED hint and the visibility of the certificate details, the primary document
    /// panel and the goods attributes. The certificate number and date show only for a declaration
    /// or a certificate. Country, colour and size show for the Lp, PhotoGoods, SeasonalGoods and
    /// Fur groups.
    /// </summary>
    private void CatalogFlags_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while the named elements are not yet created.
        if (TnvedTextBox == null || CertificateNumberTextBox == null || PrimaryDocumentPanel == null) return;
        TnvedTextBox.ToolTip = TnvedFromCatalogCheck.IsChecked == true
            ? "Каждая строка получит ТНВЭД из НСИ; ручное значение ниже является только запасным и не объединяет разные ТНВЭД"
            : "Одно ручное значение будет передано для всех выбранных строк";
        var certificateType = CertificateTypeCombo.SelectedItem as CertificateType;
        var showCertificateDetails = certificateType != null && certificateType.Code is not ("POINT_REMARK_PERMIT" or "POINT_REMARK_DOCUMENT" or "");
        CertificateNumberLabel.Visibility = CertificateNumberTextBox.Visibility =
            CertificateDateLabel.Visibility = CertificateDatePicker.Visibility =
                showCertificateDetails ? Visibility.Visible : Visibility.Collapsed;
        PrimaryDocumentPanel.Visibility = PrimaryDocumentCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var showLpAttributes = _productGroup is ProductGroups.Lp or ProductGroups.PhotoGoods or ProductGroups.SeasonalGoods or ProductGroups.Fur;
        CountryLabel.Visibility = CountryTextBox.Visibility =
            ColorLabel.Visibility = ColorTextBox.Visibility =
                SizeLabel.Visibility = SizeTextBox.Visibility = showLpAttributes ? Visibility.Visible : Visibility.Collapsed;
        UpdateProductDetailsState();
    }

    // Введённые данные карточки видны в свёрнутом заголовке, чтобы оператор не ошибался в скрытых полях.
    private void ProductDetails_Changed(object sender, RoutedEventArgs e) => UpdateProductDetailsState();

    private void UpdateProductDetailsState()
    {
        // Change events can fire while the XAML is still loading: the expander's last element
        // being there means every field is.
        if (CatalogDocumentsStatusText == null) return;
        // The summary holds the TNVED source or value, the document type with its number and date
        // where shown, and the primary document number. When anything is missing, the list of
        // missing items replaces the summary and the badge uses the warning border.
        var parts = new List<string>();
        var tnved = TnvedTextBox.Text.Trim();
        // Example: with the catalog option on and 3 rows, 2 of them with a 10-digit TNVED, the
        // summary reports 2 of 3.
        parts.Add(TnvedFromCatalogCheck.IsChecked == true ? $"ТНВЭД из каталога: {_codes.Count(row => IsTnved10(row.Tnved))} из {_codes.Count}"
            : tnved.Length > 0 ? "ТНВЭД " + tnved : "ТНВЭД не указан");
        if (CertificateTypeCombo.SelectedItem is CertificateType certificate)
        {
            var number = CertificateNumberTextBox.Text.Trim();
            parts.Add(certificate.DisplayName + (!CertificateDetailsShown(certificate) ? ""
                : (number.Length > 0 ? " № " + number : "") + (CertificateDatePicker.SelectedDate is { } date ? $" от {date:dd.MM.yyyy}" : "")));
        }
        if (PrimaryDocumentCheck.IsChecked == true)
            parts.Add("первичный документ" + (PrimaryNumberTextBox.Text.Trim() is { Length: > 0 } primary ? " № " + primary : ""));
        var problems = ProductDetailsProblems();
        ProductDetailsStateText.Text = problems.Count > 0 ? "Заполните: " + string.Join(", ", problems) : string.Join("; ", parts);
        ProductDetailsStateBadge.BorderBrush = (Brush)FindResource(problems.Count > 0 ? "WarningBorderBrush" : "BorderBrush");
    }

    // What the document would lack from the product details: a manual TNVED that is not 10
    // digits (BuildDocument would drop it), the number and date of a declaration or certificate,
    // the type, number and date of the primary document. A primary document type typed in is sent
    // even with its panel hidden, so it needs its date too.
    private List<string> ProductDetailsProblems()
    {
        var problems = new List<string>();
        var tnved = TnvedTextBox.Text.Trim();
        // An empty manual TNVED is no problem; only a filled value that is not 10 digits is.
        if (tnved.Length > 0 && !IsTnved10(tnved)) problems.Add("ТНВЭД из 10 цифр");
        if (CertificateTypeCombo.SelectedItem is CertificateType certificate && CertificateDetailsShown(certificate))
        {
            if (string.IsNullOrWhiteSpace(CertificateNumberTextBox.Text)) problems.Add("номер документа");
            if (CertificateDatePicker.SelectedDate == null) problems.Add("дату документа");
        }
        if (PrimaryDocumentCheck.IsChecked == true || !string.IsNullOrWhiteSpace(PrimaryTypeTextBox.Text))
        {
            if (string.IsNullOrWhiteSpace(PrimaryTypeTextBox.Text)) problems.Add("тип первичного документа");
            if (string.IsNullOrWhiteSpace(PrimaryNumberTextBox.Text)) problems.Add("номер первичного документа");
            if (PrimaryDatePicker.SelectedDate == null) problems.Add("дату первичного документа");
        }
        return problems;
    }

    // A declaration or a certificate carries its number and date (CatalogFlags_Changed shows
    // those fields, BuildDocument sends them).
    private static bool CertificateDetailsShown(CertificateType certificate) =>
        certificate.Code is not ("POINT_REMARK_PERMIT" or "POINT_REMARK_DOCUMENT" or "");

    // Stops sending with the reason for the user: codes with remarks from the check, no remarking
    // date, or product details the document lacks.
    private void ValidateForm()
    {
        // Order matters: a failed check reports row remarks before the date and the product
        // details.
        if (!_validated) throw new InvalidOperationException(BuildValidationErrorMessage());
        if (RemarkDatePicker.SelectedDate == null) throw new InvalidOperationException("Укажите дату перемаркировки");
        var problems = ProductDetailsProblems();
        if (problems.Count > 0) throw new InvalidOperationException("Заполните сведения о товаре: " + string.Join(", ", problems));
    }

    /// <summary>
    /// Explicit catalog load. showResult makes the load run even without the TNVED or permit
    /// options, fetch permits, clear earlier permit choices and end with a summary box.
    /// </summary>
    private async void LoadCatalogDocumentsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try { await LoadCatalogDataAsync(showResult: true); }
        catch (OperationCanceledException) { StatusText.Text = "Обновление отменено"; }
        catch (Exception ex) { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Белорусский национальный каталог", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Detaches any running check first, then waits for the result again.
    /// </summary>
    private async void CheckResultButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _documentCheck.Detach();
        try { await CheckDocumentAndCodesAsync(waitForCompletion: true); }
        catch (Exception ex) { MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Проверка результата", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Follows the submitted document through SubmittedDocumentCheck, which supplies the
    /// cancellation token. The document id and submitted codes are copied first, so later changes
    /// do not affect this run. A rejected document resets the submission and marks every row. A
    /// document whose result is not final ends the run with _resumeDocumentCheck still set. A
    /// processed document, or one answered with invalid arguments, has each new code's status and
    /// owner written to its row, with a count per status.
    /// </summary>
    private Task CheckDocumentAndCodesAsync(bool waitForCompletion) => _documentCheck.RunAsync(async token =>
    {
        var documentId = CreatedDocumentId;
        if (documentId == null) return;
        var submittedCodes = _submittedNewCodes.ToList();
        DocumentProcessingResult? receipt = null;
        try
        {
            // Waiting continues only while requested and while the status text is on screen.
            // Messages go to the status text, and the codes are passed as distinct identification
            // keys.
            receipt = await SubmittedDocumentCheck.ReadAsync(_client, documentId, _productGroup, () => waitForCompletion && StatusText.IsLoaded,
                text => StatusText.Text = text, token, false, () => submittedCodes.Select(UinKey).Distinct(StringComparer.Ordinal).ToList());
            token.ThrowIfCancellationRequested();
            var statusText = ApiDictionaries.FormatDocumentStatus(receipt.Status);
            if (receipt.Failed)
            {
                // Коды регистр не зафиксировал: очистка освобождает их для проверки в другом документе.
                ResetSubmission();
                foreach (var row in _codes) row.Validation = "документ отклонён шлюзом: коды не проводились";
                CodesGrid.Items.Refresh();
                ProcessingStatusText.Show(StatusText, receipt.Status, $"Документ {documentId}: {statusText}. {DocumentProcessingResult.Explain(receipt.Error)}. " +
                    "Коды выведены из буфера; после исправления сформируйте документ заново.");
                return;
            }
            // Not failed, not successful and not invalid arguments: the result is not final yet,
            // so nothing more is read now.
            if (!receipt.Success && receipt.Status != DocumentProcessingResult.InvalidArguments) return;
            ProcessingStatusText.Show(StatusText, receipt.Status, $"Документ {documentId}: {statusText}. Получаю фактический статус каждого кода маркировки...");
            var responses = await _client.GetCisInfoBatchAsync(submittedCodes, _productGroup, null, token);
            token.ThrowIfCancellationRequested();
            var byCode = responses.Where(x => x.CisInfo != null)
                .GroupBy(x => UinKey(x.CisInfo!.RequestedCis ?? x.CisInfo.Cis ?? ""))
                .ToDictionary(x => x.Key, x => x.First().CisInfo!, StringComparer.Ordinal);
            var success = 0;
            // Counts rows per translated status, ignoring case, for the summary. Example: 3 rows,
            // 2 found in circulation and 1 missing, gives success 2 and one summary entry of 2.
            var summary = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var row in _codes)
            {
                if (byCode.TryGetValue(UinKey(row.NewCode), out var cisInfo))
                {
                    success++;
                    var status = CisStatuses.ToRu(cisInfo.Status ?? "неизвестен");
                    row.Validation = string.IsNullOrWhiteSpace(cisInfo.OwnerInn) ? status : $"{status}; владелец {cisInfo.OwnerInn}";
                    summary[status] = summary.GetValueOrDefault(status) + 1;
                }
                else row.Validation = "Код не найден в статусной выборке";
            }
            CodesGrid.Items.Refresh();
            RebuildOldRows();
            var statusSummary = summary.Count == 0 ? "переданные коды не найдены" :
                string.Join(", ", summary.Select(x => $"{x.Key}: {x.Value}"));
            _resumeDocumentCheck = false;
            ProcessingStatusText.Show(StatusText, receipt.Status, $"Документ {documentId}: {statusText}. Получен статус кодов: {success} из {submittedCodes.Count}. {statusSummary}");
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // Only errors outside cancellation are logged and reported. The message tells a lost
            // code-status reply after a final answer apart from a processing result that was never
            // confirmed.
            AppErrorLog.Write(ex, "Документ " + documentId);
            // Отказ получения сообщения не является решением регистра: терминальные ответы определены выше.
            var statusError = receipt?.Success == true || receipt?.Status == DocumentProcessingResult.InvalidArguments
                ? "ответ статуса кодов не получен"
                : "проверку на сервере не подтвердили — откройте «Журнал документов» и нажмите обновление";
            ProcessingStatusText.Show(StatusText, receipt?.Status, $"Документ создан: {documentId}. {statusError}. Проверку из журнала можно выполнить позже.");
        }
    });

    // Повторный запуск во время загрузки справочников считается ошибкой, а не молчаливым дублированием.
    private async Task LoadCatalogDataAsync(bool showResult)
    {
        // Runs only when catalog TNVED or permits are needed or a result was asked for; otherwise
        // it returns at once, which lets SendButton_Click call it every time.
        var needTnved = TnvedFromCatalogCheck.IsChecked == true;
        var needPermits = CertificateTypeCombo.SelectedItem is CertificateType { Code: "POINT_REMARK_PERMIT" };
        if (!needTnved && !needPermits && !showResult) return;
        if (_catalogLoadCts != null)
            throw new InvalidOperationException("Загрузка справочников уже выполняется: дождитесь её завершения");
        if (_catalogClient == null)
            throw new InvalidOperationException("Белорусский национальный каталог отсутствует в конфигурации MarkAssist; заполните адрес и токен администратора в «Настройках»");
        // Rows still without a GTIN get one from parsing the new code when that yields 14 digits.
        // Only 14-character GTINs are queried.
        foreach (var row in _codes)
            if (string.IsNullOrWhiteSpace(row.Gtin))
            {
                var parsed = MarkingCodeStructure.Parse(row.NewCode);
                if (parsed is { Gtin.Length: 14 }) row.Gtin = parsed.Gtin;
            }
        var gtins = _codes.Select(x => x.Gtin).Where(x => x.Length == 14).Distinct().ToList();
        if (gtins.Count == 0) throw new InvalidOperationException("В кодах маркировки отсутствует GTIN (01)");
        using var loadCts = new CancellationTokenSource();
        _catalogLoadCts = loadCts;
        var token = loadCts.Token;
        var elapsed = Stopwatch.StartNew();
        _catalogStage = $"Загружаю карточки товаров ({gtins.Count})";
        _catalogWaitReason = "";
        // The client's request-status sink is swapped for one that feeds this load's wait message,
        // and is restored in finally. Messages are ignored once another load has taken over or
        // this one was cancelled.
        var previousProgress = _catalogClient.RequestStatusProgress;
        var requestProgress = new Progress<string>(message =>
        {
            if (ReferenceEquals(_catalogLoadCts, loadCts) && !token.IsCancellationRequested) _catalogWaitReason = message;
        });
        _catalogClient.RequestStatusProgress = requestProgress;
        // Ticks every second on the UI thread, combining the stage, the elapsed time as mm:ss and
        // the latest wait message.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => StatusText.Text = $"{_catalogStage}; {elapsed.Elapsed:mm\\:ss}. {_catalogWaitReason}";
        timer.Start();
        CancelCatalogButton.Visibility = Visibility.Visible;
        CancelCatalogButton.IsEnabled = true;
        SetBusy(true, _catalogStage);
        try
        {
            var loadingCards = true;
            var progress = new Progress<int>(count =>
            {
                if (loadingCards && ReferenceEquals(_catalogLoadCts, loadCts)) _catalogStage = $"Ищу товары в НСИ ({count}/{gtins.Count})";
            });
            // Cards are fetched only when TNVED is needed or a result was asked for. Card GTINs
            // are padded to 14 digits before comparing, so a 13-digit card GTIN matches the row
            // GTIN that has one leading zero.
            var cards = (needTnved || showResult) ? await _catalogClient.GetProductInfoAsync(gtins, progress, token, true) : [];
            // Карточки, не найденные первым запросом, запрашиваются повторно.
            var foundGtins = cards.Where(card => !string.IsNullOrWhiteSpace(card.Gtin))
                .Select(card => card.Gtin!.PadLeft(14, '0')).ToHashSet(StringComparer.Ordinal);
            var missingGtins = gtins.Where(gtin => !foundGtins.Contains(gtin)).ToList();
            // GTINs missing after the first pass are requested again, without progress and with
            // the last argument false. The stage text stops following card progress after that.
            if ((needTnved || showResult) && missingGtins.Count > 0)
                cards.AddRange(await _catalogClient.GetProductInfoAsync(missingGtins, null, token, false));
            loadingCards = false;
            token.ThrowIfCancellationRequested();
            var byGtin = cards.Where(x => !string.IsNullOrWhiteSpace(x.Gtin))
                .GroupBy(x => x.Gtin!.PadLeft(14, '0'), StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            foreach (var row in _codes)
            {
                // Rows keep an earlier TNVED when their card yields none.
                if (!byGtin.TryGetValue(row.Gtin, out var card)) continue;
                var tnved = FindTnved10(card);
                if (tnved != null) row.Tnved = tnved;
            }
            if (needPermits || showResult) await LoadPermitDocumentsAsync(token);
            token.ThrowIfCancellationRequested();
            timer.Stop();
            // An explicit load clears earlier permit choices, so the user chooses again from fresh
            // data.
            if (showResult) _chosenPermits.Clear();
            // With permits as the document type, every GTIN needs a resolved permit. If the choice
            // dialog is not completed, the load throws, which also stops the send.
            if (CertificateTypeCombo.SelectedItem is CertificateType { Code: "POINT_REMARK_PERMIT" } && !PermitDocumentChoice.Resolve(DialogOwner, _permitDocuments, gtins,
                    gtin => byGtin.TryGetValue(gtin, out var product) ? product.GoodName ?? "" : "", _chosenPermits))
                throw new InvalidOperationException("Выберите разрешения по всем товарным позициям");
            var permits = _permitDocuments.Values.Sum(x => x.Count);
            var ready = _codes.Count(x => IsTnved10(x.Tnved));
            CatalogDocumentsStatusText.Text = $"ТНВЭД найден у {ready} из {_codes.Count} товаров; документов о происхождении в каталоге: {permits}";
            StatusText.Text = $"Проверка завершена за {elapsed.Elapsed:mm\\:ss} (документов из каталога: {permits})";
            CodesGrid.Items.Refresh();
            RebuildOldRows();
            if (showResult) MessageBox.Show(DialogOwner, $"ТНВЭД найден у {ready}/{_codes.Count} товаров.\nДокументов из каталога: {permits}.",
                "Белорусский национальный каталог", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) { StatusText.Text = "Обновление прервано: завершающие запросы отменены"; throw; }
        catch (Exception ex) { StatusText.Text = "Не удалось обновить данные каталога: " + ex.Message; throw; }
        finally
        {
            // Runs on success, failure and cancellation. _catalogLoadCts is cleared before the
            // using declaration disposes the source at the end of the method.
            timer.Stop();
            // Если прогресс уже заменён следующей загрузкой, его не трогаем.
            if (ReferenceEquals(_catalogClient.RequestStatusProgress, requestProgress)) _catalogClient.RequestStatusProgress = previousProgress;
            _catalogLoadCts = null;
            CancelCatalogButton.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }
    }

    // Сначала готовое поле ТНВЭД, затем разбор строки и атрибутов карточки.
    private static string? FindTnved10(ProductCardInfo card)
    {
        // A ready-made 10-digit field on the card wins over any parsing.
        if (card.Tnved10 != null) return card.Tnved10;
        var value = ExtractTnved10(card.Tnved);
        if (value != null) return value;
        // Attributes are matched by a name containing either spelling, ignoring case. The first
        // matching attribute with a 10-digit value wins.
        foreach (var attribute in card.GoodAttrs ?? [])
            if (attribute.AttrName?.Contains("ТН ВЭД", StringComparison.CurrentCultureIgnoreCase) == true ||
                attribute.AttrName?.Contains("ТНВЭ", StringComparison.CurrentCultureIgnoreCase) == true)
            {
                var nested = ExtractTnved10(attribute.AttrValue);
                if (nested != null) return nested;
            }
        return null;
    }

    // Убираем только нецифровые разделители; иначе ищем первую группу из 10 цифр.
    private static string? ExtractTnved10(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var digits = new string(value.Where(char.IsDigit).ToArray());
        // Example: "6403 99 930 0" has exactly 10 digits and yields 6403999300. "6403999300,
        // 6404110000" has 20 digits, so the first run of 10 consecutive digits is taken. A run of
        // 11 digits yields its first 10.
        if (digits.Length == 10) return digits;
        foreach (Match match in Regex.Matches(value, @"\d{10}"))
        {
            var candidate = new string(match.Value.Where(char.IsDigit).ToArray());
            if (candidate.Length == 10) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Updates the flag and the button states. A status text is written only when given, so
    /// SetBusy(false) keeps the last message.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        UpdateActionState();
        if (LoadCatalogDocumentsButton != null) LoadCatalogDocumentsButton.IsEnabled = !busy;
        if (status != null) StatusText.Text = status;
    }

    /// <summary>
    /// Sending needs no busy work, a passed check, at least one row and no submitted document. The
    /// tooltip explains the first unmet condition in that order. The method returns early while the
    /// send button is not yet created.
    /// </summary>
    private void UpdateActionState()
    {
        if (SendButton == null) return;
        if (CheckResultButton != null) CheckResultButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(CreatedDocumentId);
        var canSend = !_busy && _validated && _codes.Count > 0 && string.IsNullOrWhiteSpace(CreatedDocumentId);
        SendButton.IsEnabled = canSend;
        SendButton.ToolTip = canSend ? "Создаст документ в Честном знаке после подтверждения"
            : _busy ? "Дождитесь окончания текущей операции"
            : !string.IsNullOrWhiteSpace(CreatedDocumentId) ? "Этот документ уже заявлен в ЧЗ"
            : _codes.Count == 0 ? "Укажите хотя бы один вводимый код"
            : "Сначала проверьте коды: Основной, Белорусский национальный каталог или Кодирование";
    }

    /// <summary>
    /// Display form of a code: its identification part when one can be split off, else the whole
    /// code.
    /// </summary>
    private static string IdentificationForDisplay(string code)
    {
        var uin = MarkingCodeStructure.Split(code).Item1.TrimEnd('\x1d');
        return uin.Length > 0 ? uin : code;
    }

    /// <summary>
    /// Reason shown in the list; Code goes into the document as documentType.
    /// </summary>
    private sealed record RemarkReason(string Code, string DisplayName);
    /// <summary>
    /// Document type choice; Code decides which number, date or permit fields are shown and sent.
    /// </summary>
    private sealed record CertificateType(string Code, string DisplayName);

    /// <summary>
    /// Row of the old-code grid: a plain copy of values that is rebuilt rather than updated.
    /// </summary>
    private sealed class RemarkOldRow
    {
        public int Number { get; set; }
        public string PreviousCodeDisplay => IdentificationForDisplay(PreviousCode);
        public string PreviousCode { get; set; } = "";
        public string OldStatus { get; set; } = "";
        public string Validation { get; set; } = "";
    }

    /// <summary>
    /// One document line pairing an old and a new code. The codes are fixed at construction, so
    /// re-pairing builds new rows. The check and the catalog load fill in status, GTIN, TNVED and
    /// remarks. PairedByOrder marks pairs made by order rather than by GTIN.
    /// </summary>
    private sealed class RemarkCodeRow(string previousCode, string newCode)
    {
        public string PreviousCode { get; } = previousCode;
        public bool PairedByOrder { get; init; }
        public string NewCode { get; } = newCode;
        public string NewCodeDisplay => IdentificationForDisplay(NewCode);
        public string Gtin { get; set; } = "";
        public string Tnved { get; set; } = "";
        public string Validation { get; set; } = "ожидает проверки";
        public string OldValidation { get; set; } = "";
        public int Number { get; set; }
        public string OldStatus { get; set; } = "";
        /// <summary>
        /// Placeholder shown while the row has no old code.
        /// </summary>
        public string PreviousCodeDisplay => PreviousCode.Length > 0 ? PreviousCode : "ожидает выводимый код";
        public string NewStatus { get; set; } = "";
    }
}

/*
 * Builds the JSON payload for the document the wizard submits, and keeps the code rows that
 * payload is drawn from. BuildDocument reads rows through ReadCodeRows, checks them against the
 * selected operation, picks a payload shape per operation code, applies a few operation-specific
 * checks and serializes the result to UTF-8 bytes under a size cap. ReadCodeRows commits pending
 * grid edits before reading, so every reader sees what the user typed. AddCodes, fed by the scan
 * handler, appends deduplicated rows to _codeRows and raises SetCodesChanged. VerifyRadioSetAsync
 * checks a set pack and its components against one batch lookup.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

using J = j.daltedor;

public partial class DocumentWizardWindow : Window
{
    /// <summary>
    /// Raised at the end of every AddCodes call, including calls that add no rows.
    /// </summary>
    internal event Action? SetCodesChanged;
    /// <summary>
    /// Every failed check throws InvalidOperationException, so the caller gets either complete
    /// bytes or an exception, never a partial payload.
    /// </summary>
    private byte[] BuildDocument()
    {
        ValidateSetWorkspace?.Invoke();
        // radioSet holds only when set parts exist, the product group is J.rec() and the operation
        // is J.pyo(); any other pending set is checked on the next line instead.
        bool radioSet = _setParts is not null && _productGroup == J.rec() && Selected.Code == J.pyo();
        // With a non-radio set pending, one row that has an error or a status other than J.spu()
        // blocks the whole document.
        if (_setParts is not null && !radioSet && ReadCodeRows().Any(r => IsRowError(r) || r.Status != J.spu())) throw new InvalidOperationException(J.spx());
        if (!InputValidation.TryNormalizeInn(_participantInn, out var sender)) throw new InvalidOperationException(J.spy());
        // ReadCodeRows commits grid edits and deduplicates on each call, so rows here match the
        // rows checked above.
        var rows = ReadCodeRows(); var codes = rows.Select(row => row.Code).ToList();
        var counterparty = CounterpartyTextBox.Text.Trim(); var docNumber = DocumentNumberTextBox.Text.Trim(); var extra1 = Extra1TextBox.Text.Trim(); var extra2 = Extra2TextBox.Text.Trim(); var extra3 = Extra3TextBox.Text.Trim(); var reason = (ReasonCombo.SelectedValue?.ToString()) ?? J.ple();
        // Only J.qbi() and J.pzq() may leave the operation date empty (falling back to J.ple());
        // every other operation throws J.spz() when no date is picked.
        var operationDate = Selected.Code == J.qbi() || Selected.Code == J.pzq() ? OperationDatePicker.SelectedDate?.ToString(J.rjh()) ?? J.ple() : OperationDatePicker.SelectedDate?.ToString(J.rjh()) ?? throw new InvalidOperationException(J.spz());
        // For other operations the document date defaults to the operation date; the
        // null-forgiving access is backed by the previous line having already thrown when that
        // date is missing.
        var docDate = Selected.Code == J.qbi() || Selected.Code == J.pzq() ? DocumentDatePicker.SelectedDate?.ToString(J.rjh()) ?? J.ple() : (DocumentDatePicker.SelectedDate ?? OperationDatePicker.SelectedDate!.Value).ToString(J.rjh());
        // Only J.qaz() and J.qar() may be built with no codes, and their payloads below use
        // docNumber alone.
        if (!(Selected.Code == J.qaz() || Selected.Code == J.qar()) && codes.Count == 0) throw new InvalidOperationException(J.sqa());
        if (IsIntroductionOperation(Selected.Code))
        {
            if (OffersSetWorkflow && rows.Any(row => row.IsSetCode))
                throw new InvalidOperationException(J.sqb());
            // For J.qab() the expected emission type is J.puh() when the group is J.rdb() or
            // J.rel(), otherwise J.ptx(); package type must be J.pwb() or J.pwf().
            if (Selected.Code == J.qab() && rows.Any(r => IsRowError(r) || r.ApiEmissionType != (_productGroup == J.rdb() || _productGroup == J.rel() ? J.puh() : J.ptx()) || !(r.ApiPackageType == J.pwb() || r.ApiPackageType == J.pwf())))
                throw new InvalidOperationException(J.sqc());
            if (_productGroup == J.rdx() && Selected.Code == J.qag() && rows.Any(r => r.ApiEmissionType != J.puj() || r.ApiPackageType != J.pwb() || IsRowError(r)))
                throw new InvalidOperationException(J.sqd());
            // Status is compared ignoring case; with 3 such rows the message is J.sqe() + "3" +
            // J.sqf().
            var withdrawn = rows.Count(row => string.Equals(row.ApiStatus, J.pkz(), StringComparison.OrdinalIgnoreCase)); if (withdrawn > 0) throw new InvalidOperationException($"{J.sqe()}{withdrawn}{J.sqf()}");
        }
        if (radioSet)
        {
            // All rows must share one ApiStatus and have no parent. With status J.pky() each
            // emission type must equal SetEmission; with J.pkz() SetEmission must be J.ptx(), or
            // both must be J.puc(); any other status fails. VerifyRadioSetAsync applies the same
            // rule against pack.EmissionType.
            if (rows.Select(r => r.ApiStatus).Distinct().Count() != 1 || rows.Any(r => IsRowError(r) || !(r.ApiPackageType == J.pwb() || r.ApiPackageType == J.pwf()) || r.ApiParent.Length > 0 || (r.ApiStatus == J.pky()
                ? string.IsNullOrEmpty(SetEmission) || r.ApiEmissionType != SetEmission
                : r.ApiStatus == J.pkz()
                    ? !(SetEmission == J.ptx() || (SetEmission == J.puc() && r.ApiEmissionType == J.puc()))
                    : true)))
                throw new InvalidOperationException(J.sqg());
        }
        var operation = Selected.Code;
        // Each arm yields an anonymous object or a Dictionary for the serializer; an unknown
        // operation code throws J.ssb().
        object doc = operation switch
        {
            _ when operation == J.pyo() => radioSet
                ? (object)new { participantId = sender, aggregationUnits = new[] { new { unitSerialNumber = DocumentIdentificationCode(extra1), aggregationUnitType = J.sqh(), aggregationType = J.pnp(), sntins = codes.Select(c => DocumentIdentificationCode(c)).ToArray() } } }
                : new Dictionary<string, object>
                {
                    [J.srl()] = sender,
                    [J.srm()] = new[] { new Dictionary<string, object> { [J.srn()] = DocumentIdentificationCode(Required(extra1, J.sro())), [J.srp()] = J.pnp(), [J.srq()] = codes.Select(c => DocumentIdentificationCode(c)).ToList() } }
                },
            _ when operation == J.pzk() => new Dictionary<string, object>
            {
                [J.sqi()] = sender, [J.sqj()] = Required(counterparty, J.sby()), [J.sqk()] = sender, [J.sql()] = operationDate,
                [J.sqm()] = string.IsNullOrWhiteSpace(reason) ? J.som() : reason,
                [J.sqn()] = IntroductionProducts(rows, J.sfd(), extra2)
            },
            _ when operation == J.pzq() => BuildFtsIntroduce(sender, rows, docNumber, operationDate, counterparty, reason, extra1, extra3, CountryCombo.Text.Trim()),
            _ when operation == J.pue() => new Dictionary<string, object>
            {
                [J.qhc()] = sender, [J.sqo()] = Required(counterparty, J.sqp()),
                [J.sqq()] = Required(extra1, J.sqr()), [J.sqs()] = Required(extra2, J.sqt()),
                [J.squ()] = operationDate, [J.snp()] = Required(docNumber, J.sqv()),
                [J.snq()] = docDate, [J.qhj()] = CrossborderProducts(rows)
            },
            _ when operation == J.qcf() => BuildEaeuDocument(rows),
            _ when operation == J.qag() => new Dictionary<string, object>
            {
                [J.qhc()] = sender,
                [J.qhj()] = codes.Select(c => WithPermitData(Optional(new Dictionary<string, object> { [J.syu()] = DocumentIdentificationCode(c) }, [J.aafi(), CountryCodeOrEmpty(CountryCombo.Text), J.suf(), docNumber, J.sug(), string.IsNullOrWhiteSpace(docNumber) ? J.ple() : docDate]), PermitData(c))).ToList()
            },
            _ when operation == J.pzy() => BuildContractCommissioning(sender, counterparty, reason, operationDate, rows, extra2),
            _ when operation == J.qab() => BuildIndividualCommissioning(sender, rows, operationDate, extra1),
            _ when operation == J.qbf() => BuildReturnDocument(sender, codes, reason),
            _ when operation == J.qav() => Optional(new Dictionary<string, object>
            {
                [J.sqw()] = sender, [J.sqx()] = Required(reason, J.sqy()), [J.sqz()] = operationDate, [J.sra()] = J.sna(), [J.srb()] = Required(docNumber, J.src()), [J.srd()] = docDate, [J.sqn()] = codes.Select(c => new Dictionary<string, object> { [J.saj()] = DocumentIdentificationCode(c) }).ToList()
            }, [J.sre(), counterparty, J.srf(), extra1, J.srg(), extra2, J.srh(), reason == J.sna() ? Required(extra3, J.sri()) : J.ple()]),
            _ when operation == J.qao() => BuildAcceptGoods(sender, rows, counterparty, docNumber, docDate, operationDate, extra1, extra2, extra3, Extra4TextBox.Text.Trim()),
            _ when operation == J.qaz() => new Dictionary<string, object> { [J.sqw()] = sender, [J.srj()] = Required(docNumber, J.srk()) },
            _ when operation == J.pzd() => new Dictionary<string, object>
            {
                [J.srl()] = sender,
                [J.srm()] = new[] { new Dictionary<string, object> { [J.srn()] = DocumentIdentificationCode(Required(extra1, J.srr())), [J.srq()] = codes.Select(c => DocumentIdentificationCode(c)).ToList() } }
            },
            _ when operation == J.pyr() => new Dictionary<string, object>
            {
                [J.sqi()] = sender,
                [J.qhj()] = codes.Select(c => new Dictionary<string, object> { [J.aafh()] = DocumentIdentificationCode(c) }).ToList()
            },
            _ when operation == J.pzg() => new Dictionary<string, object>
            {
                [J.srl()] = sender, [J.srs()] = Required(reason, J.srt()), [J.srq()] = codes.Select(c => MarkingCodeStructure.ForTrueApi(c, _productGroup)).ToList(),
                [J.sru()] = J.sna(), [J.srv()] = docDate, [J.srw()] = Required(docNumber, J.src()), [J.srx()] = Required(extra1, J.sry())
            },
            _ when operation == J.qar() => new Dictionary<string, object>
            {
                [J.sqi()] = sender, [J.srz()] = Required(docNumber, J.ssa())
            },
            _ when operation == J.qbi() => BuildInformationChange(sender, codes, operationDate, CorrectionExpirationFor, reason, CorrectionPermitKind, docNumber, DocumentDatePicker.SelectedDate, extra1, extra2, extra3, Extra4TextBox.Text.Trim()),
            _ => throw new InvalidOperationException(J.ssb())
        };
        // These checks run after the payload is built, so errors raised inside the switch arm for
        // J.pzg() surface first.
        if (Selected.Code == J.pzg())
        {
            // docDate was produced with the same format J.rjh(), so parsing it back is exact.
            var date = DateTime.ParseExact(docDate, J.rjh(), CultureInfo.InvariantCulture);
            // Allowed window is five years back to thirty days ahead of today; a date six years
            // ago, or docNumber or extra1 longer than 255 characters, fails.
            if (docNumber.Length > 255 || extra1.Length > 255 || date < DateTime.Today.AddYears(-5) || date > DateTime.Today.AddDays(30)) throw new InvalidOperationException(J.ssc());
        }
        // The cast holds because the J.pue() arm always builds a Dictionary; extra3 must match
        // J.ssd() before it is added under J.ssf().
        if (Selected.Code == J.pue() && _productGroup == J.sjc())
        {
            if (!Regex.IsMatch(extra3, J.ssd())) throw new InvalidOperationException(J.sse());
            ((Dictionary<string, object>)doc)[J.ssf()] = extra3;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(doc);
        // Serialized output above 20,000,000 bytes is rejected.
        if (bytes.Length > 20_000_000)
            throw new InvalidOperationException(J.ssg());
        return bytes;
    }
    private async Task VerifyRadioSetAsync()
    {
        var parent = DocumentIdentificationCode(SetFullCode);
        var ids = SetComponentIds.ToList();
        // One batch lookup covers every component plus the parent; entries with no info or with an
        // error message are dropped, and the rest are keyed by RequestedCis, falling back to Cis.
        var facts = (await _client.GetCisInfoBatchAsync(ids.Append(parent).ToList(), _productGroup, null, default, null, true)).Where(e => e.CisInfo is not null && string.IsNullOrEmpty(e.ErrorMessage)).ToDictionary(e => e.CisInfo!.RequestedCis ?? e.CisInfo.Cis ?? J.ple(), e => e.CisInfo!, StringComparer.Ordinal);
        // A missing parent or any missing component stops verification with J.aahw().
        if (!facts.TryGetValue(parent, out var pack) || !ids.All(facts.ContainsKey)) throw new InvalidOperationException(J.aahw());
        SetCatalogValidation.ValidateCode(pack, parent, _productGroup);
        // The pack must have status J.pky(), the participant as owner, no parent and no children.
        if (pack.Status != J.pky() || !InputValidation.InnsEqual(pack.OwnerInn, _participantInn) || !string.IsNullOrEmpty(pack.Parent) || pack.Child is { Count: > 0 }) throw new InvalidOperationException(J.aahx());
        var items = ids.Select(k => facts[k]).ToList();
        // Package type uses GeneralPackageType, falling back to PackageType; StatusEx must be
        // empty or one of three allowed values, and the emission rule matches the one in
        // BuildDocument.
        if (items.Select(c => c.Status).Distinct().Count() != 1 || items.Any(c => c.ProductGroup != _productGroup || !((c.GeneralPackageType ?? c.PackageType) == J.pwb() || (c.GeneralPackageType ?? c.PackageType) == J.pwf()) || !string.IsNullOrEmpty(c.Parent) || !(string.IsNullOrEmpty(c.StatusEx) || c.StatusEx == J.pul() || c.StatusEx == J.qif() || c.StatusEx == J.pvf()) || !InputValidation.InnsEqual(c.OwnerInn, _participantInn) || (c.Status == J.pky()
            ? string.IsNullOrEmpty(pack.EmissionType) || c.EmissionType != pack.EmissionType
            : c.Status == J.pkz()
                ? !(pack.EmissionType == J.ptx() || (pack.EmissionType == J.puc() && c.EmissionType == J.puc()))
                : true))) throw new InvalidOperationException(J.aahy());
    }
    /// <summary>
    /// Cell is committed before row in each grid so the edited cell value reaches the bound item
    /// before the row edit ends.
    /// </summary>
    private void CommitCodeEdits()
    {
        _eaeuGoodsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        _eaeuGoodsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        CodesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        CodesGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private List<WizardCodeRow> ReadCodeRows()
    {
        CommitCodeEdits();
        // Keeps rows whose code is non-blank and has a digit; duplicates by trimmed code (ordinal,
        // case-sensitive) keep the first row in grid order. Returned rows keep their untrimmed
        // Code.
        return _codeRows
            .Where(row => !string.IsNullOrWhiteSpace(row.Code) && row.Code.Any(char.IsDigit))
            .GroupBy(row => row.Code.Trim(), StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
    }
    private List<string> ReadCodes()
    {
        return ReadCodeRows().Select(row => row.Code.Trim()).ToList();
    }
    private void ExportScan_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter acts, and never while busy or after submission.
        if (e.Key != Key.Enter || _busy || _submitted) return;
        e.Handled = true;
        var code = EaeuAcceptance.Id(ExportScan.Text);
        // A bare 18-digit ASCII code gets the J.rwp() prefix before it is added.
        if (code.Length == 18 && code.All(char.IsAsciiDigit)) code = J.rwp() + code;
        if (code.Length == 0) return;
        var before = _codeRows.Count;
        AddCodes(new[] { code });
        // Comparing the row count before and after tells whether the scanned code was new or a
        // duplicate.
        StatusText.Text = before < _codeRows.Count ? J.ssi() + code : J.ssh();
        // Selecting the text lets the next scan overwrite it.
        ExportScan.SelectAll();
    }
    private void AddCodes(IEnumerable<string> codes)
    {
        var source = codes.ToList();
        // Any character in the Unicode Cyrillic block (U+0400 to U+04FF) rejects the whole batch
        // before anything is added.
        if (source.Any(code => code.Any(c => c >= 0x400 && c <= 0x4FF))) throw new InvalidOperationException(J.ssj());
        // After submission the set starts empty, so codes still shown in the grid do not count as
        // duplicates; the grid is cleared below before new rows go in.
        var existing = _submitted ? new HashSet<string>(StringComparer.Ordinal) : _codeRows.Where(row => !string.IsNullOrWhiteSpace(row.Code)).Select(row => row.Code.Trim()).ToHashSet(StringComparer.Ordinal);
        var newRows = new List<WizardCodeRow>();
        foreach (var raw in source)
        {
            // Only spaces, tabs, CR and LF are trimmed before parentheses are stripped.
            var code = CodeTextNormalizer.StripAiParentheses(raw.Trim(' ', '\t', '\r', '\n'));
            // Blank lines and lines starting with '#' are skipped.
            if (code.Length == 0 || code.StartsWith('#')) continue;
            // HashSet.Add returns false for repeats, so this drops duplicates both against the
            // grid and within the batch.
            if (code.Any(char.IsDigit) && existing.Add(code)) newRows.Add(new WizardCodeRow { Code = code, Gtin = ExtractGtin(code) });
        }
        if (newRows.Count > 0)
        {
            // Clearing happens only when something new arrived, so a batch that adds nothing
            // leaves the submitted grid intact.
            if (_submitted) ClearCodesButton_Click(this, new RoutedEventArgs());
            _codeRows.AddRange(newRows);
        }
        SetCodesChanged?.Invoke();
    }
    private static string ExtractGtin(string code)
    {
        // Any exception from the label helper yields J.ple(), so one bad code cannot stop a batch.
        try { return LabelPrintWindow.ExtractGtin(code); } catch { return J.ple(); }
    }
    private static string ResolveTnved(WizardCodeRow row, string fallback)
    {
        // The row's own TNVED wins when IsTnved10 accepts it or the fallback is blank; an invalid
        // row value with a non-blank fallback returns the fallback.
        return IsTnved10(row.Tnved) || string.IsNullOrWhiteSpace(fallback) ? row.Tnved : fallback;
    }
}

/*
 * Builds the request bodies for three document kinds as nested string-keyed dictionaries:
 * information change, introduction of imported goods under a customs declaration, and acceptance
 * of goods. It also holds checks that stop a send by throwing InvalidOperationException with a
 * user-facing message. The builders read form state (ReadCodeRows, PermitKind, Selected, the
 * document number box and date picker) and the per-GTIN caches _cardSgr, _permitDocuments,
 * _chosenPermits and _cardProblems. PermitData supplies the permit lists for the introduction and
 * acceptance payloads. RequiredTnved10, DocumentIdentificationCode and FtsEmissionProblem
 * normalise or reject single values along the way.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    /// <summary>
    /// Optional fields shared by all codes go into one base dictionary, where an empty string means
    /// the field is not changed. The codes are then grouped by expirationFor, and each group
    /// becomes one emission built from a copy of the base. Example: codes A and B map to X and code
    /// C maps to "", giving two emissions: A,B with ExpirationDate X, and C without it.
    /// </summary>
    private Dictionary<string, object> BuildInformationChange(string inn,
        List<string> codes, string productionDate, Func<string, string> expirationFor,
        string emissionType, string permitType, string permitNumber, DateTime? permitDate,
        string vsd, string tnved, string weight, string partNumber)
    {
        var payload = new Dictionary<string, object>();
        if (productionDate.Length > 0)
            payload["ProductionDate"] = productionDate;
        if (vsd.Length > 0) payload["VsdID"] = vsd;
        if (tnved.Length > 0)
        {
            // A TNVED change is refused when any selected row fails CanChangeTnved. Only the first
            // failing row's hint goes into the message, together with the failing and total
            // counts.
            var rows = ReadCodeRows()
                .Where(row => codes.Contains(row.Code, StringComparer.Ordinal) &&
                              !CanChangeTnved(row, out _))
                .ToList();
            if (rows.Count > 0)
            {
                CanChangeTnved(rows[0], out var blockHint);
                throw new InvalidOperationException(
                    $"В документе формирования КИ с разными кодами ТНВЭД: {rows.Count} из {codes.Count} строк. {blockHint} " +
                    "Для разных ТНВЭД нужен отдельный СИ для каждого кода. НК подтверждает переход остатка (27.4).");
            }
            payload["TNVEDCode"] = RequiredTnved10(tnved);
        }

        if (weight.Length > 0)
        {
            // The bounds are inclusive, so "1" and "999999" pass, while "0", "-", "1.5" and
            // "1000000" throw.
            if (!int.TryParse(weight, out var grams) || grams < 1 || grams > 999999)
                throw new InvalidOperationException(
                    "Масса товара — допустимое целое от 1 до 999999 грамм. " +
                    "Значение «-» по допустимому перечню применяется в ЕАЭС; ГИС МТ принимает 1..999999.");
            payload["ProductWeight"] = grams;
        }
        if (partNumber.Length > 0)
            payload["ProductPartNumber"] = partNumber;
        if (emissionType.Length > 0)
            payload["EmissionType"] = int.Parse(emissionType);

        // When Build returns null, neither ChangeType nor PermitDocument is added.
        var correction = CorrectionPermitDocument.Build(permitType, permitNumber, permitDate);
        if (correction != null)
        {
            payload["ChangeType"] = 0;
            payload["PermitDocument"] = new object[] { correction };
        }

        var emissions = new List<object>();
        foreach (var group in codes.GroupBy(expirationFor))
        {
            // The copy lets each group get its own code list and expiration without altering the
            // shared base.
            var item = new Dictionary<string, object>(payload);
            item["IdentificationCodes"] = group.Select(DocumentIdentificationCode).ToList();
            if (group.Key.Length > 0)
                item["ExpirationDate"] = group.Key;
            // A count of one means only IdentificationCodes is present: the base is empty and this
            // group has no expiration. The check runs per group, so a group that has an expiration
            // still passes with an empty base.
            if (item.Count == 1)
                throw new InvalidOperationException("Укажите хотя бы одно существенное изменение.");
            emissions.Add(item);
        }
        return new Dictionary<string, object> { ["Inn"] = inn, ["Emissions"] = emissions };
    }

    /// <summary>
    /// Returns null when the row's emission type allows customs introduction, otherwise the reason
    /// text. Trimming and upper-casing make whitespace and letter case from the API irrelevant. An
    /// empty type passes only for aggregation or box packaging. Any type other than production
    /// yields a rule message with the dictionary title, plus a fix hint for the reintroduced type
    /// only.
    /// </summary>
    private static string FtsEmissionProblem(WizardCodeRow row)
    {
        var type = row.ApiEmissionType.Trim().ToUpperInvariant();
        if (type == Strings.CodeEmissionProduction) return null;
        if (type.Length == 0)
        {
            var packaging = row.ApiPackageType;
            return packaging == Strings.PackagingAggregation || packaging == Strings.PackagingBox
                ? null
                : Strings.FtsEmissionUnknown;
        }
        var title = ApiDictionaries.Format(ApiDictionaries.EmissionTypes, type);
        var fix = type == Strings.CodeEmissionReintroduced
            ? Strings.FtsEmissionFixReturning
            : "";
        return Strings.FtsEmissionRuleStart + title + Strings.FtsEmissionRuleRequires + fix;
    }

    private Dictionary<string, object> BuildFtsIntroduce(string inn, List<WizardCodeRow> rows, string gtdNumber,
        string productionDate, string kpp, string docKind, string docNumber, string vsd, string countryText)
    {
        foreach (var row in rows)
        {
            // Every row is checked before anything is built, so one bad row stops the whole
            // document.
            var problem = FtsEmissionProblem(row);
            if (problem != null)
                throw new InvalidOperationException(Strings.FtsEmissionStop1 + row.CodeDisplay + Strings.FtsEmissionStop2 + problem);
        }

        var gtd = RequiredGtd(gtdNumber);
        // The issue date is read from the second slash-separated segment of the declaration number
        // as yyMMdd and later written as yyyy-MM-dd.
        if (!DateTime.TryParseExact(gtd.Split('/')[1], "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedGtd))
            throw new InvalidOperationException(Strings.FtsGtdStop);

        if (_productGroup == Strings.GroupFootwear && productionDate.Length == 0)
            throw new InvalidOperationException(Strings.FtsFootwearDateStop);
        // Empty country text means no country and no per-package TNVED. Non-empty text that Oksm
        // cannot resolve throws with that text in the message.
        var country = countryText.Length == 0
            ? null
            : Oksm.ToCode(countryText)
              ?? throw new InvalidOperationException(Strings.OksmResolveStop1 + countryText + Strings.OksmResolveStop2);

        object[] manualDocs = null;
        // Manual permit data is built once and shared by all packages. An empty kind, PermitFromCard and
        // RuleOnly skip it, and the document number and date are required otherwise.
        if (docKind is not ("" or Strings.PermitFromCard or Strings.RuleOnly))
            manualDocs = new object[] { new Dictionary<string, object>
            {
                ["ait_type"] = docKind,
                ["num"] = Required(docNumber, Strings.DocNumberLabel),
                ["date"] = (DocumentDatePicker.SelectedDate ?? throw new InvalidOperationException(Strings.DocDateExcInitStop)).ToString("yyyy-MM-dd"),
            } };

        var info = new Dictionary<string, object>
        {
            ["inn"] = inn,
            ["giss35Num"] = gtd,
            ["giss35IssueDate"] = parsedGtd.ToString("yyyy-MM-dd"),
        };
        // The department is sent only for fish and labelIssueDate only for footwear; other groups
        // drop these inputs silently.
        if (_productGroup == Strings.GroupFish && kpp.Length > 0) info["department"] = kpp;
        if (productionDate.Length > 0 && _productGroup == Strings.GroupFootwear) info["labelIssueDate"] = productionDate;
        info["packages"] = rows.Select(row =>
        {
            var data = FtsProduct(row);
            if (vsd.Length > 0) data["vsdId"] = vsd;
            if (country is not null)
            {
                data["countryOfOriginCode"] = country;
                // TNVED is added only together with a country. A null or empty ResolveTnved result
                // skips it, and a non-empty one must reduce to 10 digits.
                var tnved10 = ResolveTnved(row, "");
                if (tnved10 is { Length: > 0 }) data["TNVEDCode"] = RequiredTnved10(tnved10);
            }
            // Manual documents take precedence, and RuleOnly yields none. Otherwise the card
            // permits from PermitData are copied with their "type" key renamed to "ait_type".
            var permitDocuments = manualDocs ?? (docKind == Strings.RuleOnly
                ? Array.Empty<object>()
                : PermitData(row.Code).Select(item =>
                {
                    var d = (Dictionary<string, object>)item;
                    return (object)new Dictionary<string, object>
                    {
                        ["ait_type"] = d["type"],
                        ["num"] = d["num"],
                        ["date"] = d["date"],
                    };
                }).ToArray());
            // This product group never receives permitDocument, even when permits were found.
            if (permitDocuments.Length > 0 && _productGroup != Strings.GroupUhtOlivePet)
                data["permitDocument"] = permitDocuments;
            return data;
        }).ToList();
        return info;
    }

    /// <summary>
    /// The transfer text must parse as a date and is sent as yyyy-MM-dd. docDate and acceptDate are
    /// passed through exactly as given. Every other identifying field must be non-empty via
    /// Required.
    /// </summary>
    private Dictionary<string, object> BuildAcceptGoods(string inn, List<WizardCodeRow> rows,
        string senderId, string docNumber, string docDate, string acceptDate, string releaseOrder,
        string exporterId, string exporterName, string transferText)
    {
        // Russian is tried first and the invariant culture second, so both "2024-03-05" and
        // "05.03.2024" style input parse.
        if (!DateTime.TryParse(transferText, new CultureInfo("ru-RU"), DateTimeStyles.None, out var customsClearance) &&
            !DateTime.TryParse(transferText, CultureInfo.InvariantCulture, DateTimeStyles.None, out customsClearance))
            throw new InvalidOperationException(Strings.AcceptTransferDateStop);
        return new Dictionary<string, object>
        {
            ["releaseOrder"] = Required(releaseOrder, Strings.AcceptReleaseOrderTitle),
            ["foreignTradeParticipant"] = Required(senderId, Strings.AcceptSenderTitle),
            ["destInn"] = inn,
            ["exporterId"] = Required(exporterId, Strings.AcceptExporterIdTitle),
            ["exporterName"] = Required(exporterName, Strings.AcceptExporterNameTitle),
            ["cliNum"] = Required(docNumber, Strings.AcceptDocNumberTitle),
            ["cliDate"] = docDate,
            ["customsClearanceDate"] = customsClearance.ToString("yyyy-MM-dd"),
            ["acceptDate"] = acceptDate,
            ["isCommerceFIAS"] = Strings.AcceptCommerceFiasValue,
            ["warehouseInGiss"] = Strings.PackagingAggregation,
            ["packages"] = rows.Select(row =>
            {
                // Each package carries its TNVED and PermitData result, and is marked as having
                // parent information.
                var data = Product("GcpType", row.Code, ResolveTnved(row, ""), PermitData(row.Code));
                data["isParentInfoAvailable"] = true;
                return data;
            }).ToList(),
        };
    }

    /// <summary>
    /// Keeps only the GTIN part returned by MarkingCodeStructure.Split, with trailing group
    /// separators (0x1D) removed. A code with the CodePrefixOld prefix must also be at least 19
    /// characters long, have ASCII digits at indexes 2 to 15, and contain the serial separator at
    /// indexes 16 and 17.
    /// </summary>
    private static string DocumentIdentificationCode(string value)
    {
        var gtin = MarkingCodeStructure.Split(value.Trim()).Gtin.TrimEnd('\x1d');
        if (gtin.Length == 0)
            throw new InvalidOperationException(Strings.DocCodesWithoutGtinStop);
        if (gtin.StartsWith(Strings.CodePrefixOld, StringComparison.Ordinal))
        {
            if (gtin.Length < 19 || gtin[2..16].Any(c => !char.IsAsciiDigit(c)) ||
                gtin.Substring(16, 2) != Strings.CodeGtinSerialSeparator)
                throw new InvalidOperationException(Strings.DocCodesMalformedStop);
        }
        return gtin;
    }

    /// <summary>ГИС МТ принимает ТНВЭД в объявительном формате — все 10 цифр.</summary>
    private static string RequiredTnved10(string value)
    {
        // Non-digits are removed before the length check, so "0402 10 190 0" becomes "0402101900"
        // and passes, while a 6-digit heading throws.
        value = new string(value.Where(char.IsAsciiDigit).ToArray());
        if (value.Length != 10)
            throw new InvalidOperationException(Strings.TnvedFtsLengthStop);
        return value;
    }

    private static Dictionary<string, object> WithPermitData(
        Dictionary<string, object> product, object[] permitData)
    {
        // An empty array leaves the product without a permitData key.
        if (permitData.Length > 0) product["permitData"] = permitData;
        return product;
    }

    private string PermitConfirmationNotice()
    {
        // The notice applies only to PermitFromCard with box, aggregation or operator packaging. Every other
        // case returns an empty string.
        if (PermitKind != Strings.PermitFromCard || Selected.Code is not (
                Strings.PackagingBox or Strings.PackagingAggregation or Strings.PackagingOperator))
            return "";

        // Counts GTINs that have no card SGR entry and have a loaded permit list, but none of
        // whose permits is eligible. GTINs absent from _permitDocuments are not counted. The
        // message shows the count and at most three GTINs.
        var missing = ReadCodeRows()
            .Select(r => r.Gtin).Distinct()
            .Where(g => !_cardSgr.ContainsKey(g)
                && _permitDocuments.TryGetValue(g, out var groupDocuments)
                && !groupDocuments.Any(PermitDocumentChoice.IsEligible))
            .ToList();
        return missing.Count == 0
            ? ""
            : $"Карточка НК не вернула пригодную связку ТО РПТ по {missing.Count} группам ({string.Join(", ", missing.Take(3))}...). " +
              "Без неё отправка отвергнута 16.07, подтверждено разбором asp_log:1462379.";
    }

    private object[] PermitData(string code)
    {
        // The cases are checked in order: RuleOnly sends nothing, boxes under PermitFromCard send
        // nothing, and any other manual kind sends one entry built from the number box and date
        // picker. Only PermitFromCard for other packaging consults the card caches.
        var documentKind = PermitKind;
        if (documentKind == Strings.RuleOnly) return Array.Empty<object>();
        // Boxes under PermitFromCard carry no permit data at all.
        if (documentKind == Strings.PermitFromCard && Selected.Code == Strings.PackagingBox) return Array.Empty<object>();
        if (documentKind != Strings.PermitFromCard)
        {
            var number = Required(DocumentNumberTextBox.Text.Trim(), Strings.DocNumberLabel);
            var date = DocumentDatePicker.SelectedDate ?? throw new InvalidOperationException(Strings.DocDateExcInitStop);
            return new object[] { new Dictionary<string, object>
            {
                ["type"] = PermitKind, ["num"] = number,
                ["date"] = date.ToString("yyyy-MM-dd"),
            } };
        }
        string gtin;
        // A code whose GTIN cannot be extracted gets no permit data rather than an error.
        try { gtin = LabelPrintWindow.ExtractGtin(code); } catch { return Array.Empty<object>(); }
        // A GTIN that has a card SGR entry sends no separate permit data.
        if (_cardSgr.ContainsKey(gtin)) return Array.Empty<object>();
        // Picks from the documents loaded for this GTIN, taking the user's choices in
        // _chosenPermits into account, and trims the number.
        return PermitDocumentChoice.ForSending(_permitDocuments, gtin, _chosenPermits)
            .Select(x => (object)new Dictionary<string, object>
            {
                ["type"] = x.TrueApiType, ["num"] = x.Number.Trim(),
                ["date"] = x.NormalizedDate,
            })
            .ToArray();
    }

    /// <summary>
    /// Matching is case-insensitive through lower-casing. Null and empty both give the null-status
    /// text, readyfortrade and draft both map to published, and an unknown status is returned in
    /// lower case.
    /// </summary>
    static string CardStatusRu(string status) => (status ?? "").ToLowerInvariant() switch
    {
        "readyfortrade" or "draft" => Strings.CardPublished,
        "modifyinprogress" => Strings.CardModifyInProgress,
        "registered" => Strings.CardRegistered,
        "accepted" => Strings.CardAccepted,
        "rejected" => Strings.CardRejected,
        "" => Strings.CardNullStatus,
        var value => value,
    };

    private void EnsureCardsReady()
    {
        // Lists at most ten problem codes and appends how many remain. Example: 13 problems show
        // 10 lines and the suffix with 3.
        if (_cardProblems.Count == 0) return;
        var lines = _cardProblems.Take(10).Select(p => Strings.CodesPrefix + p.Key + Strings.CardProblemStatusSeparator + p.Value);
        throw new InvalidOperationException(Strings.CodesCardsNotPublishedStart +
            string.Join(Strings.CodeListWrap, lines) +
            (_cardProblems.Count > 10 ? Strings.CodesMoreSuffix + (_cardProblems.Count - 10) : "") +
            Strings.CodesCardsNotPublishedEnd);
    }
}

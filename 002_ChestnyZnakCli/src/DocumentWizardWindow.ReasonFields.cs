/*
 * Drives the fields of a document wizard that depend on the chosen operation and reason. It
 * supplies the reason list for each operation, with return reasons filtered by product group, and
 * shows or collapses label and field pairs as the selection changes. It then assembles the return
 * document from those same controls. UpdateReturnFields and BuildReturnDocument both call
 * ReturnDocumentRules.RequiresPrimaryDocument with the same reason and paid flag, so the fields
 * shown match the fields demanded. The correction layout moves shared controls into new grid
 * cells, and RestorePlacement puts them back at the positions it recorded the first time it ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow
{
    /// <summary>
    /// Builds a one-line permit description for a GTIN in priority order. Card SGR entries return
    /// at once. Otherwise it uses the chosen documents or, when none were chosen, every known
    /// document with placeholders for a missing number or date, and then appends any registry
    /// message. With nothing gathered, a GTIN that has a (possibly empty) document list gives
    /// "допустимый НК-СГР не найден", and an unknown GTIN gives "нужно подобрать из ФАССТ НК".
    /// </summary>
    private string DescribeAutoPermit(string gtin)
    {
        // Distinct runs after formatting, so two card entries with the same number produce a
        // single "СГР N".
        if (_cardSgr.TryGetValue(gtin, out List<NationalCatalogPermitDocument>? sgr))
            return "SGR: " + string.Join("; ",
                sgr.Select(d => "СГР " + d.Number).Distinct());
        var parts = new List<string>();
        if (_permitDocuments.TryGetValue(gtin, out List<NationalCatalogPermitDocument>? docs))
        {
            // ForSending gets the whole map plus the saved choices; an empty result falls through
            // to listing every document for the GTIN.
            List<NationalCatalogPermitDocument> chosenDocs = PermitDocumentChoice.ForSending(
                _permitDocuments, gtin, _chosenPermits);
            if (chosenDocs.Count > 0)
                parts.AddRange(chosenDocs.Select(PermitDocumentChoice.Describe));
            else
                parts.AddRange(docs.Select(d =>
                    "СГР/документ " + (d.Number ?? "номер не заполнен") +
                    " от " + (d.NormalizedDate ?? "дата не заполнена")));
        }
        // The registry message is appended even when documents were found, so both can appear
        // joined by "; ".
        if (_permitRegistryMessages.TryGetValue(gtin, out string? registryMessage))
            parts.Add("Разрешительный документ: " + registryMessage);
        if (parts.Count > 0)
            return string.Join("; ", parts);
        return _permitDocuments.ContainsKey(gtin)
            ? "допустимый НК-СГР не найден"
            : "нужно подобрать из ФАССТ НК";
    }

    /// <summary>
    /// Reason changes are acted on only while the return operation is selected; other operations
    /// handle their own fields.
    /// </summary>
    private void ReturnFields_Changed(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (OperationCombo.SelectedItem is OperationItem { Code: "product.return" })
            UpdateReturnFields();
    }

    /// <summary>
    /// Adds reasons in a fixed order and then removes some. For "tires" only no_demand_intentional
    /// and non_compliant remain. For "perfumery", quality_mismatch is added and later removed,
    /// leaving damaged_unit, no_demand_intentional, non_compliant, violation_requirements and
    /// ingredient_composition_changed.
    /// </summary>
    private static List<ApiOptionItem> ReturnReasons(string group)
    {
        var reasons = new List<ApiOptionItem>();
        if (group is not "potato chips" and not "dog and cat food" and not "tires" and not "tv apparatus")
            reasons.Add(new("quality_mismatch", "Несоответствие качества"));
        if (group is not "potato chips" and not "dog and cat food" and not "tires" and not "tv apparatus")
            reasons.Add(new("damaged_unit", "Товар повреждён"));
        reasons.Add(new("no_demand_intentional",
            "Товар изначально не принимался (сетевой ритейлер)"));
        reasons.Add(new("non_compliant",
            "Товар признан несоответствующим ТР ЕАЭС"));
        if (group is not "beer" and not "non-alcoholic beer" and not "tires" and not "bicycles")
            reasons.Add(new("violation_requirements",
                "Нарушены предъявляемые требования"));
        if (group is "milk" or "milk products" or "image registration devices" or "racing bicycle"
            or "cosmetics" or "canned food" or "medical devices" or "perfumery" or "seafood"
            or "electronics" or "non-alcoholic beer" or "radio-electronic devices" or "vegetable oil"
            or "groceries" or "water")
            reasons.Add(new("ingredient_composition_changed", "Изменился состав ингредиентов"));
        // Removal happens after the list is built, so the remaining items keep their relative
        // order.
        if (group is "beer" or "perfumery" or "seafood" or "non-alcoholic beer" or "canned food"
            or "radio-electronic devices" or "vegetable oil" or "milk products" or "water")
            reasons.RemoveAll(x => x.Code == "quality_mismatch");

        return reasons;
    }

    /// <summary>
    /// Hint shown under the operation help; an unknown or empty reason yields an empty string, so
    /// the help text ends with a blank line.
    /// </summary>
    private static string ReturnReasonHint(string reason) => reason switch
    {
        "damaged_unit"                  => "Первичный документ и дата нужны только в самостоятельной операции.",
        "no_demand_intentional"         => "Контрагент остаётся ИНН организации из настроек, а входящий документ — продавцом. В составе возврата указание первичного документа недоступно.",
        "quality_mismatch"              => "Выбор подтверждаемого документа и даты в составе операции недоступен.",
        "ingredient_composition_changed" => "Первичный документ и дата нужны только в самостоятельной операции.",
        "non_compliant"                 => "При НДС требуется вид документа и номер; дата формируется как сегодня.",
        "violation_requirements"        => "Код 45 вводится строкой цифр длиной 25; при этом первичный документ не указывается.",
        _                              => "",
    };

    /// <summary>
    /// Recomputes which return fields are visible from the selected reason and the paid flag, and
    /// keeps the document-type list consistent with the reason.
    /// </summary>
    private void UpdateReturnFields()
    {
        var reason = ReasonCombo.SelectedValue?.ToString() ?? "";
        bool damaged = reason == "damaged_unit";
        bool nonCompliant = reason == "non_compliant";
        bool violation = reason == "violation_requirements";
        SetFieldVisibility(Extra1Label, ReturnPaidCombo, damaged);
        // Index 0 counts as "paid" on the next lines, so the combo is given that default when it
        // first appears with nothing selected.
        if (damaged && ReturnPaidCombo.SelectedIndex < 0) ReturnPaidCombo.SelectedIndex = 0;
        SetFieldVisibility(Extra2Label, Extra2TextBox, violation);
        // Paid is read even when the combo is hidden, and is passed for every reason to the
        // primary-document rule.
        bool paid = ReturnPaidCombo.SelectedIndex == 0;
        bool primaryDocumentNeeded = ReturnDocumentRules.RequiresPrimaryDocument(reason, paid);
        // For non_compliant only type 357 is allowed; other reasons offer 351, 352 and 357.
        List<ApiOptionItem> valid = nonCompliant
            ? [new("357", "357 — Иной товаросопроводительный документ")]
            : [new("351", "351 — Счёт-фактура"), new("352", "352 — Транспортная накладная"),
               new("357", "357 — Иной товаросопроводительный документ")];
        var previous = ReturnDocTypeCombo.SelectedValue?.ToString();
        // The two lists have 1 and 3 items, so comparing counts is enough to tell which one is
        // bound. The source is swapped only on a change, which keeps the user's selection
        // otherwise.
        if (ReturnDocTypeCombo.ItemsSource is not List<ApiOptionItem> current
            || current.Count != valid.Count)
        {
            ReturnDocTypeCombo.ItemsSource = valid;
            // Keeps the previous type if it is still offered. For example, "351" becomes "357"
            // when switching to non_compliant.
            ReturnDocTypeCombo.SelectedValue = valid.Any(x => x.Code == previous) ? previous : valid[0].Code;
        }

        SetFieldVisibility(Extra4Label, ReturnDocTypeCombo, primaryDocumentNeeded);
        SetFieldVisibility(DocumentNumberLabel, DocumentNumberTextBox, primaryDocumentNeeded);
        SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, primaryDocumentNeeded);
        // The free-text document name is needed only for type 357, "Иной товаросопроводительный
        // документ".
        SetFieldVisibility(Extra3Label, Extra3TextBox, primaryDocumentNeeded
            && (ReturnDocTypeCombo.SelectedValue?.ToString() == "357"));
        if (OperationCombo.SelectedItem is OperationItem operation)
            HelpText.Text = operation.Name + "\nГруппа товара: " + ProductGroups.ToRu(_productGroup) + "\n" + ReturnReasonHint(reason);
    }

    /// <summary>
    /// Builds the return payload as a key/value tree and throws InvalidOperationException on the
    /// first invalid input. Optional keys are added only for the reasons that need them.
    /// </summary>
    private Dictionary<string, object?> BuildReturnDocument(string inn, List<string> codes, string reason)
    {
        var document = new Dictionary<string, object?>
        {
            ["inn"] = inn,
            ["reason"] = Required(reason, "Причина возврата"),
        };
        bool damaged = reason == "damaged_unit";
        bool paid = ReturnPaidCombo.SelectedIndex == 0;
        // This flag is sent only for damaged_unit, the one reason whose combo is shown.
        if (damaged) document["returnPaidToSellerOnWithdrawal"] = paid;
        if (reason == "violation_requirements")
        {
            // Non-digits are stripped first, so separators such as spaces or dashes in the pasted
            // code are accepted.
            string decision = new(Extra2TextBox.Text.Where(char.IsDigit).ToArray());
            // Needs exactly 25 digits, and the 13th digit (index 12) must be 1, 2 or 3.
            if (decision.Length != 25 || decision[12] is not ('1' or '2' or '3'))
                throw new InvalidOperationException("Код правила 45 должен содержать 25 цифр с признаком добровольности 1, 2 или 3 в 13-й позиции");
            document["causeIdentifier"] = decision;
        }

        // Same rule and inputs as UpdateReturnFields, so the fields checked here are the ones that
        // were visible.
        if (ReturnDocumentRules.RequiresPrimaryDocument(reason, paid))
        {
            string type = ReturnDocTypeCombo.SelectedValue?.ToString() ?? "";
            string number = Required(DocumentNumberTextBox.Text.Trim(), "№ первичного документа");
            if (DocumentDatePicker.SelectedDate is not { } date)
                throw new InvalidOperationException("Укажите дату документа.");
            // The date must fall between today minus five years and today. A date exactly five
            // years back passes because the lower check is strict.
            if (date.Date > DateTime.Today)
                throw new InvalidOperationException("Дата документа не может быть позже сегодняшней. Операция создаётся сегодня, а основание возврата должно быть раньше.");
            if (date.Date < DateTime.Today.AddYears(-5))
                throw new InvalidOperationException("Дата документа не может быть старше 5 лет.");
            document["primaryDocumentType"] = Required(type, "Вид первичного документа");
            document["primaryDocumentNumber"] = number;
            // The date is sent in ISO yyyy-MM-dd form, without time.
            document["primaryDocumentDate"] = date.ToString("yyyy-MM-dd");
            if (type == "357") document["primaryDocumentOther"] = Required(Extra3TextBox.Text.Trim(), "Наименование документа");
        }

        // Each code becomes an object with a single "sgtin" key; an empty code list yields an
        // empty array.
        document["sgtins"] = codes.Select(c => new Dictionary<string, object?> { ["sgtin"] = DocumentIdentificationCode(c) }).ToList();
        return document;
    }

    /// <summary>
    /// The first call records each shared control's row, column, span and margin. Every call,
    /// including the first, reapplies the recorded values, undoing the moves made for the
    /// correction layout.
    /// </summary>
    private void RestorePlacement()
    {
        _defaultPlacement ??= new FrameworkElement[] {
            CounterpartyLabel, CounterpartyTextBox, OperationDateLabel, OperationDatePicker, ReasonLabel, ReasonCombo,
            DocumentNumberLabel, DocumentNumberTextBox, DocumentDateLabel, DocumentDatePicker,
            Extra1Label, Extra1TextBox, Extra2Label, Extra2TextBox, Extra3Label, Extra3TextBox, Extra4Label, Extra4TextBox,
        }.ToDictionary(element => element, element => (Grid.GetRow(element), Grid.GetColumn(element), Grid.GetColumnSpan(element), element.Margin));
        foreach ((FrameworkElement element, (int row, int column, int span, Thickness margin)) in _defaultPlacement)
        { Place(element, row, column, span); element.Margin = margin; }
    }

    /// <summary>
    /// The span defaults to 1, so a call without it also undoes any wider span left from another
    /// layout.
    /// </summary>
    private static void Place(UIElement element, int row, int column, int span = 1)
    { Grid.SetRow(element, row); Grid.SetColumn(element, column); Grid.SetColumnSpan(element, span); }

    private void UpdateFtsDocumentFields()
    {
        var reason = ReasonCombo.SelectedValue?.ToString();
        // A null selection hides the optional fields, as do the two reasons that carry no
        // optional document.
        bool optionalDocument = reason is not null
            && reason is not "consignment_permission" and not "cargo_release";
        SetFieldVisibility(Extra1Label, Extra1TextBox, optionalDocument);
        SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, optionalDocument);
    }

    /// <summary>
    /// For withdrawal_production the counterparty must be entered, and the field is cleared if it
    /// still holds the participant's own INN. Every other reason hides the field and fills it with
    /// that INN.
    /// </summary>
    private void UpdateProductionCounterpartyVisibility()
    {
        bool explicitCounterparty = string.Equals(ReasonCombo.SelectedValue?.ToString(),
            "withdrawal_production", StringComparison.Ordinal);
        SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox, explicitCounterparty);
        if (explicitCounterparty)
        {
            if (CounterpartyTextBox.Text.Trim() == _participantInn) CounterpartyTextBox.Clear();
        }
        else CounterpartyTextBox.Text = _participantInn;
    }

    /// <summary>
    /// Relabels the counterparty for the selected role and clears it when it equals the
    /// participant's INN, so a fresh value has to be entered.
    /// </summary>
    private void UpdateContractRoleFields()
    {
        bool soldByExecutor = string.Equals(ReasonCombo.SelectedValue?.ToString(),
            "sold_executor", StringComparison.Ordinal);
        CounterpartyLabel.Text = soldByExecutor ? "ИНН комитента:" : "ИНН заказчика:";
        CounterpartyTextBox.ToolTip = soldByExecutor
            ? "Укажите ИНН комитента; если он совпадает с вашим ИНН, второй контрагент будет равен тому же ИНН."
            : "Укажите ИНН заказчика; если он совпадает с вашим ИНН, второй контрагент будет равен тому же ИНН.";
        if (InputValidation.InnsEqual(CounterpartyTextBox.Text, _participantInn))
            CounterpartyTextBox.Clear();
    }

    /// <summary>
    /// Collapsed, not Hidden, so WPF gives the pair no layout space and the grid closes the gap.
    /// </summary>
    private static void SetFieldVisibility(
        UIElement label,
        UIElement field,
        bool visible)
    {
        Visibility visibility = visible
            ? Visibility.Visible
            : Visibility.Collapsed;
        label.Visibility = visibility;
        field.Visibility = visibility;
    }
    /// <summary>
    /// Decides from the product group which correction sections, fields and grid columns appear.
    /// The "No" group sets are negated, so an unlisted group shows TNVED, permit and emission
    /// items. The product section appears if any of VSD, TNVED, weight or radio applies.
    /// </summary>
    private void ApplyCorrectionFields()
    {
        var group = _productGroup;
        bool vsd = CorrectionVsdGroups.Contains(group);
        bool expiration = CorrectionExpirationGroups.Contains(group);
        bool weight = CorrectionWeightGroups.Contains(group);
        bool tnved = !CorrectionNoTnvedGroups.Contains(group);
        bool permit = !CorrectionNoPermitGroups.Contains(group);
        bool emission = !CorrectionNoEmissionGroups.Contains(group);
        bool radio = group == "radio-electronic devices";
        CorrectionProductionSection.Visibility = Visibility.Visible;
        CorrectionPermitSection.Visibility = permit ? Visibility.Visible : Visibility.Collapsed;
        CorrectionProductSection.Visibility =
            vsd || tnved || weight || radio
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Moves the shared controls into fixed cells for the correction form; RestorePlacement
        // brings them back for other operations.
        Place(OperationDateLabel, 2, 0);       Place(OperationDatePicker, 2, 1);
        Place(ReasonLabel, 2, 2);              Place(ReasonCombo, 2, 3);
        Place(PermitKindLabel, 4, 0);          Place(PermitKindCombo, 4, 1);
        Place(DocumentNumberLabel, 4, 2);      Place(DocumentNumberTextBox, 4, 3);
        Place(DocumentDateLabel, 5, 2);        Place(DocumentDatePicker, 5, 3);
        Place(ShelfLifePanel, 7, 0, 4);
        Place(Extra1Label, 9, 0);              Place(Extra1TextBox, 9, 1);
        Place(Extra2Label, 9, 2);              Place(Extra2TextBox, 9, 3);
        Place(Extra3Label, 10, 0);             Place(Extra3TextBox, 10, 1);
        Place(Extra4Label, 10, 2);             Place(Extra4TextBox, 10, 3);
        SetFieldVisibility(ReasonLabel, ReasonCombo, emission);
        // Rebuilds the permit-kind list and resets it to "not specified", which also hides and
        // clears number and date.
        ShowCorrectionPermitFields(permit);
        ShelfLifePanel.Visibility = expiration
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Shelf-life inputs are reset on every call so values from another group are not carried
        // over.
        ShelfFromCatalogCheck.IsChecked = false; ShelfQtyTextBox.Text = ""; ShelfComputedText.Text = "";
        SetFieldVisibility(Extra1Label, Extra1TextBox, vsd);
        SetFieldVisibility(Extra2Label, Extra2TextBox, tnved);
        SetFieldVisibility(Extra3Label, Extra3TextBox, weight);
        SetFieldVisibility(Extra4Label, Extra4TextBox, radio);
        Extra3TextBox.Text = ""; DocumentNumberTextBox.Text = "";
        // The column flags repeat the field flags, so the grid shows a column exactly when its
        // input is offered.
        ColCurProduction.Visibility = Visibility.Visible;
        ColCurExpiration.Visibility = expiration ? Visibility.Visible : Visibility.Collapsed;
        ColCurVsd.Visibility = vsd ? Visibility.Visible : Visibility.Collapsed;
        ColCurTnved.Visibility = tnved ? Visibility.Visible : Visibility.Collapsed;
        ColCurWeight.Visibility = weight ? Visibility.Visible : Visibility.Collapsed;
        ColCurEmission.Visibility = emission ? Visibility.Visible : Visibility.Collapsed;
        ColCurPermit.Visibility = permit ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Empty when nothing is selected or when the leading "not specified" item is chosen.
    /// </summary>
    private string CorrectionPermitKind => PermitKindCombo.SelectedValue?.ToString() ?? "";

    private void ShowCorrectionPermitFields(bool available)
    {
        // The list begins with an empty-code item, so index 0 means no permit for the row; the
        // remaining items come from CorrectionPermitDocument.Types.
        PermitKindCombo.ItemsSource = new ApiOptionItem[] {
            new("", "Не указывать по выбранной строке")
        }.Concat(CorrectionPermitDocument.Types.Select(item => new ApiOptionItem(
            item.Code.ToString(), item.Name))).ToList();
        PermitKindCombo.SelectedIndex = 0;
        SetFieldVisibility(PermitKindLabel, PermitKindCombo, available);
        UpdateCorrectionPermitFields();
    }

    private void UpdateCorrectionPermitFields()
    {
        // Number and date appear only when the kind combo is visible and a real kind is chosen.
        // Otherwise they are hidden and emptied so no earlier entry remains.
        bool visible = PermitKindCombo.Visibility == Visibility.Visible
            && CorrectionPermitKind.Length > 0;
        SetFieldVisibility(DocumentNumberLabel, DocumentNumberTextBox, visible);
        SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, visible);
        // The section follows the combo's visibility, matching what ApplyCorrectionFields set from
        // the same permit flag.
        CorrectionPermitSection.Visibility = PermitKindCombo.Visibility;
        if (!visible)
        {
            DocumentNumberTextBox.Text = "";
            DocumentDatePicker.SelectedDate = null;
        }
    }

    /// <summary>
    /// Returns the reason list for an operation code; an unknown code gives an empty list. Removal
    /// orders start with an empty-code prompt item, return reasons depend on the group, and
    /// delivery refusal offers only quantity_mismatch for the six listed groups.
    /// </summary>
    private static List<ApiOptionItem> ReasonsFor(string code, string group)
    {
        return code switch
        {
            "FillTransportationData.params" => [
                new("consignment_permission", "Разрешение на отгрузку"),
                new("cargo_transit", "Транзит груза"),
                new("container_fill", "Наполнение контейнера"),
                new("container_emptying", "Опорожнение контейнера"),
                new("cargo_release", "Выпуск груза"),
            ],
            "RemoveNoncodedProductionOrder.params" => [
                new("", "Выберите причину"),
                new("ordered_delay", "По заказу"),
                new("quantity_mismatch", "Количественное расхождение"),
            ],
            "product.return" => ReturnReasons(group),
            "seller.choose" =>
            [
                new("second_order", "Определение GTIN 2-го порядка"),
                new("subsidiary_sale", "Реализация подведомственным организациям и обратно"),
                new("fuel_enterprise_to_agent", "Реализация топливным предприятием агенту без НДС"),
                new("branch_exchange", "Обмен ОС, используемыми в деятельности филиала"),
                new("dispositor_exec_feed", "Реализация диспозитором и кормовое обеспечение"),
                new("357", "Иной документ"),
            ],
            "permit.restriction" =>
            [
                new("preliminary", "Отменяет Restriction в разрешениях на эмиссию и агрегацию"),
                new("withdrawal_production", "Вывод при производстве"),
            ],
            "signs.replace" =>
            [
                new("usage_by_seller", "Использование продавцом"),
                new("sold_executor", "Реализация исполнителем"),
            ],
            "delivery.refusal" => group is "bicycles" or "racing bicycle" or "photo equipment"
                    or "furs" or "toys" or "construction materials"
                ? [
                    new("quantity_mismatch", "Количественное расхождение"),
                ]
                : [
                    new("quantity_mismatch", "Количественное расхождение"),
                    new("quality_mismatch", "Несоответствие качества"),
                    new("liquidation", "Ликвидация организации"),
                ],
            _ => [],
        };
    }

    /// <summary>
    /// Clicks are ignored while a load is running, and cancelling the dialog leaves the state
    /// unchanged. Several files may be chosen and are loaded together.
    /// </summary>
    private async void LoadCodesButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_busy)
            return;
        var dialog = new OpenFileDialog
        {
            Filter = "Коды и файлы|*.csv;*.txt;*.zip|Все файлы|*.*",
            Multiselect = true,
            Title = "Выберите коды, их сведения или файл",
        };
        if (dialog.ShowDialog(DialogOwner) is not true)
            return;
        await LoadCodeFilesAsync(dialog.FileNames);
    }

    /// <summary>
    /// Only file drops show the copy cursor; marking the event handled stops further processing of
    /// the drag-over.
    /// </summary>
    private void CodesFile_DragOver(
        object sender,
        DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }
}

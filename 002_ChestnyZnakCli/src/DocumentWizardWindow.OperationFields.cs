/*
 * Sets up the document wizard's input form for whichever operation is picked in OperationCombo. On
 * each selection the handler first resets every label, field, column and combo to one common
 * state. A switch on the operation code then relabels, hides, moves or fills only the controls
 * that operation uses. EaeuReceipt is the exception: it replaces the window content with its own
 * page and returns early. The reason and permit-kind change handlers re-run the current
 * operation's update helpers. The permit helpers share the PermitKind property and the
 * _permitFieldsHooked flag, and RefreshPermitColumn writes a permit description into each row of
 * _codeRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    /// <summary>
    /// Rebuilds the whole form on every operation change: the common reset comes first and the
    /// operation's case last, so each case only states how it differs from the common layout.
    /// Clearing _preparedKey, the highlight reset and the empty-state update at the end run for
    /// every operation except EaeuReceipt.
    /// </summary>
    private void OperationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When the selection is cleared or is not an OperationItem, the form keeps its previous
        // layout untouched.
        if (OperationCombo.SelectedItem is not OperationItem op) return;
        // у каждой операции свой состав полей — при смене прежний выбор и раскладка сбрасываются
        _chosenPermits.Clear();
        // Runs before the switch, whose DocEdoIn and LkReturn cases and ShowPermitKindField move
        // controls with Place.
        RestorePlacement();
        HelpSummaryText.Text = $"{op.Name} · {ProductGroups.ToRu(_productGroup)}";
        HelpText.Text = op.Help;
        CounterpartyLabel.Text = "Поставщик / получатель (или «СП»)";
        OperationDateLabel.Text = "Дата действия (необязательно)";
        DocumentNumberLabel.Text = "Документ (номер/код)";
        Extra1Label.Text = "Поля документа (необязательно)";
        Extra2Label.Text = "Поля документа (необязательно)";
        Extra3Label.Text = "Поля документа (необязательно)";
        // Puts the Extra3 length limit back, because the LkOut case lowers it to 13.
        Extra3TextBox.MaxLength = 1024;
        // The three beer cost columns appear only when Selected.Code is LkLoad and the product
        // group is Beer; for every other pair they are collapsed.
        var showBeerCosts = Selected.Code == Api.LkLoad && _productGroup == ProductGroups.Beer;
        ColBeerCost.Visibility = ColBeerTax.Visibility = ColBeerExcise.Visibility = showBeerCosts
            ? Visibility.Visible : Visibility.Collapsed;

        // Common visibility: the counterparty, the two dates, the document number and
        // Extra1–Extra3 are shown, while Extra4, the country, EAEU, return, permit and correction
        // controls are collapsed.
        SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox, true);
        SetFieldVisibility(OperationDateLabel, OperationDatePicker, true);
        SetFieldVisibility(DocumentNumberLabel, DocumentNumberTextBox, true);
        SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, true);
        ShelfLifePanel.Visibility = Visibility.Collapsed;
        CorrectionPermitSection.Visibility = CorrectionProductSection.Visibility
            = CorrectionProductionSection.Visibility = Visibility.Collapsed;
        CountryCombo.Visibility = Visibility.Collapsed;
        EaeuCountryCombo.Visibility = Visibility.Collapsed;
        EaeuPricesButton.Visibility = Visibility.Collapsed;
        ExportScanPanel.Visibility = Visibility.Collapsed;
        foreach (var c in new[] { ColEaeuProduction, ColEaeuExpiration, ColEaeuVariable,
            ColEaeuWeight, ColEaeuCost, ColEaeuTax })
            c.Visibility = Visibility.Collapsed;
        ReturnDocTypeCombo.Visibility = ReturnPaidCombo.Visibility = Visibility.Collapsed;
        PermitKindLabel.Visibility = PermitKindCombo.Visibility = Visibility.Collapsed;
        ColPermit.Visibility = Visibility.Collapsed;
        ColTnved.Visibility = Visibility.Visible;
        SetFieldVisibility(Extra1Label, Extra1TextBox, true);
        SetFieldVisibility(Extra2Label, Extra2TextBox, true);
        SetFieldVisibility(Extra3Label, Extra3TextBox, true);
        SetFieldVisibility(Extra4Label, Extra4TextBox, false);
        // Extra1, Extra2 and Extra4 are emptied here; Extra3 keeps its text, and only the LkOut
        // and LkReturn cases clear it.
        Extra4TextBox.Text = "";
        Extra1TextBox.Text = "";
        Extra2TextBox.Text = "";
        // The operation date defaults to today and is locked. Cases that let the user choose it
        // set IsEnabled back to true, and DocEdoIn and DocWithdraw also clear it to null.
        OperationDatePicker.SelectedDate = DateTime.Today;
        OperationDatePicker.IsEnabled = false;
        OperationDatePicker.ToolTip = "На сервере операцию помечают текущей датой";

        // The reason list depends on both the operation and the product group. When it has entries
        // the first is preselected; an empty list gives index -1 and collapses both the label and
        // the combo.
        var reasons = ReasonsFor(op.Code, _productGroup);
        ReasonCombo.ItemsSource = reasons;
        // Changing the selection here can raise ReasonCombo_SelectionChanged before the switch
        // below has run, so each of the four operations that handler serves calls its helper again
        // inside its own case.
        ReasonCombo.SelectedIndex = reasons.Count > 0 ? 0 : -1;
        ReasonLabel.Visibility = ReasonCombo.Visibility = reasons.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // For DocEdoOut and LkCorrections the codes grid is disabled and the hint switches to
        // Api.RbCodeHint; every other operation gets an enabled grid and Api.CodeHint.
        var waresFree = op.Code == Api.DocEdoOut || op.Code == Api.LkCorrections;
        CodesGrid.IsEnabled = !waresFree;
        CodeHintText.Text = waresFree ? Api.RbCodeHint : Api.CodeHint;

        // All current-code columns start collapsed; within this method only the DocEdoIn case
        // turns one of them (ColCurEmission) back on.
        foreach (var c in new[] { ColCurProduction, ColCurExpiration, ColCurVsd, ColCurTnved,
            ColCurWeight, ColCurEmission, ColCurPermit })
            c.Visibility = Visibility.Collapsed;

        // Resets the load button's caption and tooltip, which the LkSetsAggregation case replaces.
        LoadCodesFileButton.Content = "Загрузить коды";
        LoadCodesFileButton.ToolTip = null;

        switch (op.Code)
        {
            // Write-off: enables the operation date, hides Extra1–Extra3 and adds the permit-kind
            // picker, which moves the document number and date into a later row.
            case Api.LkWriteOff:
                CounterpartyLabel.Text = "Руководитель Документа";
                OperationDateLabel.Text = "Дата совершения операции";
                OperationDatePicker.IsEnabled = true;
                ReasonLabel.Text = "Причина";

                // Called here and again on every reason change, so the counterparty field follows
                // the chosen reason.
                UpdateProductionCounterpartyVisibility();
                SetFieldVisibility(Extra1Label, Extra1TextBox, false);

                ShowPermitKindField();
                SetFieldVisibility(Extra2Label, Extra2TextBox, false);
                SetFieldVisibility(Extra3Label, Extra3TextBox, false);

                HelpText.Text += " Коды Data-Matrix задаются отчётом на бой; коды справочника без отчёта подразделения снаружи (в пересчёте).";
                break;

            // Rearranges the grid for this operation. hasLot shows the Extra3 operation-code field
            // only for groups in CorrectionVsdGroups or for Wheels. hasTime shows the operation
            // date only for Nicotine. The counterparty field is shown only for Beer.
            case Api.DocEdoIn:
                ColCurEmission.Visibility = Visibility.Visible;
                var hasLot = CorrectionVsdGroups.Contains(_productGroup) || _productGroup == ProductGroups.Wheels;
                var hasTime = _productGroup == ProductGroups.Nicotine;
                // Each label and its field are placed side by side, so the form reads in pairs
                // across the grid.
                Place(DocumentNumberLabel, 1, 0, 1);
                Place(DocumentNumberTextBox, 1, 1, 1);
                DocumentNumberLabel.Text = "КИЗ реализуемой услуги (последний)";
                DocumentNumberTextBox.ToolTip = "Штрихкоды PDF412 в строке — пачками по 500";

                Place(OperationDateLabel, 1, 2, 1);
                Place(OperationDatePicker, 1, 3, 1);
                OperationDateLabel.Text = "Дата совершения операции";
                OperationDatePicker.IsEnabled = true;
                // Cleared rather than left at today, so the date counts only if the user picks it.
                OperationDatePicker.SelectedDate = null;
                SetFieldVisibility(OperationDateLabel, OperationDatePicker,
                    hasTime);

                Place(ReasonLabel, 2, 0, 1);
                Place(ReasonCombo, 2, 1, 1);
                ReasonLabel.Text = "Основание";
                ReasonLabel.Margin = new Thickness(0, 6, 8, 0);

                Place(Extra1Label, 3, 0, 1);
                Place(Extra1TextBox, 3, 1, 1);
                Extra1Label.Text = "Номер разрешительного документа (необязательно)";
                Place(DocumentDateLabel, 3, 2, 1);
                Place(DocumentDatePicker, 3, 3, 1);
                DocumentDateLabel.Text = "Дата разрешительного документа (необязательно)";
                DocumentDatePicker.SelectedDate = null;
                Place(Extra3Label, 4, 0, 1);
                Place(Extra3TextBox, 4, 1, 1);
                Extra3Label.Text = "Код операции (двузначный, по классификатору Таблицы 2)";
                SetFieldVisibility(Extra3Label, Extra3TextBox, hasLot);
                // Extra2's label stays visible as the caption while its textbox is collapsed;
                // CountryCombo stands in for it for the country input.
                Place(Extra2Label, 2, 2, 1);
                Extra2TextBox.Visibility = Visibility.Collapsed;
                Extra2Label.Visibility = Visibility.Visible;
                // The OKSM list is assigned only the first time; later selections reuse it, and
                // only the typed text is cleared.
                if (CountryCombo.ItemsSource == null) CountryCombo.ItemsSource = Oksm.All;
                CountryCombo.Text = "";
                CountryCombo.Visibility = Visibility.Visible;
                Extra2Label.Text = "Страна ввоза (по ОКСМ)";
                Extra2TextBox.ToolTip = "Код страны ввоза по классификатору ОКСМ (алфавит 2954)";
                CounterpartyLabel.Text = "ИНН/ОТВЕТ";
                SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox,
                    _productGroup == ProductGroups.Beer);
                // Re-run on every reason change through ReasonCombo_SelectionChanged as well.
                UpdateFtsDocumentFields();
                HelpText.Text += " Признак прочих: (маркаж, корректировка, реализация, непрерывная линия и списание — по автомату, по одному КИЗ) на сервис, если сумма не равна сумме, общей (например, КРОМЕ 4ш2)";
                break;

            case Api.EaeuReceipt:
                // Replaces the entire window content with EaeuReceiptPage and returns, skipping
                // the _preparedKey reset, highlight reset and empty-state update at the end of the
                // method.
                Content = new EaeuReceiptPage(_client, _thumbprint, _productGroup, _participantInn, _catalogClient);
                return;

            case Api.LkLoad:
                CounterpartyLabel.Text = "Поставщик";
                Extra1Label.Text = "Номер документа оборота";
                Extra2Label.Text = "Дата документа оборота";
                // For groups other than Beer, Extra3 keeps the common caption set at the top of
                // the method.
                if (_productGroup == ProductGroups.Beer)
                    Extra3Label.Text = "Дата розлива";
                break;

            case Api.LkOut:
                // Export hides the TNVED column, picks the destination country from
                // EaeuCountryCombo and shows the EAEU price button.
                ColTnved.Visibility = Visibility.Collapsed;
                CounterpartyLabel.Text = "Получатель (ИНН или «СП»)";
                Extra1Label.Text = "Номер документа отправки";
                Extra2Label.Text = "Дата отправки (необязательно)";
                Extra2TextBox.Visibility = Visibility.Collapsed;
                // Unlike CountryCombo, this list is rebuilt on every selection, because it is
                // filtered to the OKSM entries whose code is in EaeuExport.Countries for the
                // current group.
                EaeuCountryCombo.ItemsSource = Oksm.All
                    .Where(c => EaeuExport.Countries(_productGroup).Contains(c.Code)).ToList();
                EaeuCountryCombo.SelectedIndex = -1;
                EaeuCountryCombo.Visibility = Visibility.Visible;
                Extra3Label.Text = "Код страны назначения (по ОКСМ)";
                // The 13-character limit lasts only until the next operation change, whose common
                // reset puts 1024 back.
                Extra3TextBox.MaxLength = 13;
                Extra3TextBox.Clear();
                DocumentNumberLabel.Text = "Номер товарной накладной (или прочих документов — через «;»)";
                DocumentDateLabel.Text = "Дата товарной накладной (необязательно)";
                OperationDateLabel.Text = "Дата вывоза (необязательно)";
                OperationDatePicker.IsEnabled = true;
                OperationDatePicker.ToolTip = "На сервере операцию помечают текущей датой";
                EaeuPricesButton.Visibility = Visibility.Visible;
                UpdateEaeuFields();
                // Set after UpdateEaeuFields, so these two columns end up visible whatever that
                // call leaves them as.
                ColEaeuCost.Visibility = ColEaeuTax.Visibility = Visibility.Visible;
                // Replaces the help text instead of appending to it, so op.Help is not shown for
                // this operation.
                HelpText.Text = "За каждую отправку на сервис отдельно код операции 21: реестра сообщение на импортера по базе тов. накл. (возможные выгодныи 13), " +
                    "«Цена» и «Сумма таможенного сбора» — объекты где-то в реестре. Документы ТС, страны назначения (по доставке) и отличия цел." +
                    "Госвар (По загруз. кодире хоз-органов) используется без ГТД — по документам 05 на всякий случай. В дороге за рубеж выбрать один подход: минимальные или маркетинг.";
                break;

            case Api.LkImport:
                Extra2Label.Text = "Код страны отправки (по ОКСМ)";
                DocumentNumberLabel.Text = "Номер таможенной декларации (высоко за него страна и дата)";
                Extra2TextBox.Visibility = Visibility.Collapsed;
                // Assigns the OKSM list only when none is set yet; the country itself is entered
                // in CountryCombo while Extra2's textbox stays hidden.
                CountryCombo.ItemsSource ??= Oksm.All;
                CountryCombo.Text = "";
                CountryCombo.Visibility = Visibility.Visible;
                break;

            case Api.SellFss:
                ReasonLabel.Text = "Основание";
                OperationDateLabel.Text = "Дата совершения операции";
                OperationDatePicker.IsEnabled = true;
                Extra2Label.Text = "Статус на продажу";
                // Sale hides the document number and date along with Extra1 and Extra3;
                // UpdateContractRoleFields runs here and again on each reason change.
                SetFieldVisibility(DocumentNumberLabel, DocumentNumberTextBox, false);
                SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, false);
                SetFieldVisibility(Extra1Label, Extra1TextBox, false);
                SetFieldVisibility(Extra3Label, Extra3TextBox, false);
                UpdateContractRoleFields();
                break;

            case Api.LkRemainsMarking:
                // Leaves only the operation date (still locked to today) and Extra1 among the text
                // and date fields.
                SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox, false);
                OperationDateLabel.Text = "Дата операции";
                Extra1Label.Text = "Поле документа";
                SetFieldVisibility(DocumentNumberLabel, DocumentNumberTextBox, false);
                SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, false);
                SetFieldVisibility(Extra2Label, Extra2TextBox, false);
                SetFieldVisibility(Extra3Label, Extra3TextBox, false);
                break;

            case Api.LkReturn:
                // Return hides the counterparty and operation date and lays the remaining fields
                // out as four rows, with the reason combo spanning a wider cell.
                SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox, false);
                SetFieldVisibility(OperationDateLabel, OperationDatePicker, false);
                Place(ReasonLabel, 1, 0, 1);
                Place(ReasonCombo, 1, 1, 3);
                ReasonLabel.Margin = new Thickness(0, 6, 8, 0);
                ReasonLabel.Text = "Причина возврата";
                Place(Extra1Label, 2, 0, 1);
                Extra1Label.Text = "Вид возврата";
                // Extra1 and Extra4 keep their labels but lose their textboxes; what fills those
                // cells depends on UpdateReturnFields.
                Extra1TextBox.Visibility = Visibility.Collapsed;
                // The two return-kind options are created only the first time; later selections
                // keep the same array.
                ReturnPaidCombo.ItemsSource ??= new[] { "Возмездный", "Безвозмездный" };
                Place(Extra2Label, 2, 2, 1);
                Place(Extra2TextBox, 2, 3, 1);
                Extra2Label.Margin = new Thickness(8, 6, 8, 0);
                Extra2Label.Text = "Номер документа возврата";
                Extra2TextBox.ToolTip = "Номер документа, по которому товар возвращается в оборот";
                Place(Extra4Label, 3, 0, 1);
                Extra4Label.Text = "Вид документа возврата";
                Extra4TextBox.Visibility = Visibility.Collapsed;
                Place(Extra3Label, 3, 2, 1);
                Place(Extra3TextBox, 3, 3, 1);
                Extra3Label.Margin = new Thickness(8, 6, 8, 0);
                Extra3Label.Text = "Дата документа возврата";
                Place(DocumentNumberLabel, 4, 0, 1);
                Place(DocumentNumberTextBox, 4, 1, 1);
                DocumentNumberLabel.Text = "Номер разрешительного документа (необязательно)";
                Place(DocumentDateLabel, 4, 2, 1);
                Place(DocumentDatePicker, 4, 3, 1);
                DocumentDateLabel.Text = "Дата разрешительного документа (необязательно)";
                DocumentDatePicker.SelectedDate = null;
                // Clears the document number and Extra3 text so values entered under an earlier
                // operation do not land in the return document fields.
                DocumentNumberTextBox.Text = "";
                Extra3TextBox.Text = "";
                // Called last, after every field is placed, and again whenever the return reason
                // changes.
                UpdateReturnFields();
                break;

            case Api.LkReceipt:
                ReasonLabel.Text = "Основание";
                Extra1Label.Text = "Номер документа";
                Extra2Label.Text = "Дата документа";
                Extra3Label.Text = "Поле документа";
                break;

            // Only the caption changes here; the disabled codes grid and alternative hint for this
            // operation were set before the switch.
            case Api.DocEdoOut:
                DocumentNumberLabel.Text = "Номер документа отгрузки";
                break;

            case Api.LkCorrections:
                DocumentNumberLabel.Text = "Номер корректировочного документа";
                break;

            case Api.LkAggregation:
                // Aggregation keeps Extra1 for the package code; the counterparty, both dates, the
                // document number and Extra2/Extra3 are hidden.
                Extra1Label.Text = "Код упаковки";
                SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox, false);
                SetFieldVisibility(OperationDateLabel, OperationDatePicker, false);
                SetFieldVisibility(DocumentNumberLabel, DocumentNumberTextBox, false);
                SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, false);
                SetFieldVisibility(Extra2Label, Extra2TextBox, false);
                SetFieldVisibility(Extra3Label, Extra3TextBox, false);
                break;

            case Api.LkSetsAggregation:
                Extra1Label.Text = "Код набора";
                // The load button is relabelled to load the set's contents; the common reset
                // restores it on the next operation change.
                LoadCodesFileButton.Content = "Загрузить состав";
                LoadCodesFileButton.ToolTip = "Загрузить коды состава набора из файла";
                SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox, false);
                SetFieldVisibility(OperationDateLabel, OperationDatePicker, false);
                SetFieldVisibility(DocumentNumberLabel, DocumentNumberTextBox, false);
                SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, false);
                SetFieldVisibility(Extra2Label, Extra2TextBox, false);
                SetFieldVisibility(Extra3Label, Extra3TextBox, false);
                break;

            case Api.Utilisation:
                ReasonLabel.Text = "Причина";
                DocumentNumberLabel.Text = "Номер документа";
                Extra1Label.Text = "Поле документа";
                SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox, false);
                SetFieldVisibility(OperationDateLabel, OperationDatePicker, false);
                SetFieldVisibility(Extra2Label, Extra2TextBox, false);
                SetFieldVisibility(Extra3Label, Extra3TextBox, false);
                break;

            // Withdrawal enables and clears the operation date, shows Extra4 for the declarant's
            // KPP and hides the counterparty. Permit-kind changes for this operation go to
            // UpdateCorrectionPermitFields rather than UpdatePermitKindFields.
            case Api.DocWithdraw:
                OperationDateLabel.Text = "Дата совершения операции";
                OperationDatePicker.IsEnabled = true;
                OperationDatePicker.SelectedDate = null;
                ReasonLabel.Text = "Причина выбытия";
                PermitKindLabel.Text = "Основание";
                DocumentNumberLabel.Text = "Номер документа выбытия";
                DocumentNumberTextBox.ToolTip = "Укажите контрагенту «Образец-Сервис»";
                DocumentDateLabel.Text = "Дата выбытия";
                DocumentDatePicker.SelectedDate = null;
                Extra1Label.Text = "Код операции (двузначный, по классификатору Таблицы 2)";
                Extra2Label.Text = "Номер шаблона акта об утилизации (на 2 цифры как в имени xlsx)";
                Extra3Label.Text = "ИНН декларанта";
                Extra2TextBox.ToolTip = "Обязательно при выбытии после перемещения/заявки на ввоз; необязательно при производстве в рамках декларации";
                SetFieldVisibility(Extra4Label, Extra4TextBox, true);
                Extra4Label.Text = "КПП декларанта (если есть)";
                SetFieldVisibility(CounterpartyLabel, CounterpartyTextBox, false);
                ApplyCorrectionFields();
                HelpText.Text += " По коду продукции здесь классификация согласно иному операторов из той группы.";
                break;
        }
        // Cleared on each operation change handled here; EaeuReceipt returns before reaching this
        // line.
        _preparedKey = "";
        ResetRequiredFieldHighlights(); // подсветка обязательных общих полей от прошлой операции
        UpdateCodesEmptyState();
    }

    /// <summary>
    /// Sends a reason change to the helper for the current operation. Each check tests a different
    /// code, so at most one helper runs; other operations ignore reason changes.
    /// </summary>
    private void ReasonCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OperationCombo.SelectedItem is OperationItem op && op.Code == Api.DocEdoIn)
            UpdateFtsDocumentFields();
        if (OperationCombo.SelectedItem is OperationItem op2 && op2.Code == Api.LkWriteOff)
            UpdateProductionCounterpartyVisibility();
        if (OperationCombo.SelectedItem is OperationItem op3 && op3.Code == Api.SellFss)
            UpdateContractRoleFields();
        if (OperationCombo.SelectedItem is OperationItem op4 && op4.Code == Api.LkReturn)
            UpdateReturnFields();
    }

    /// <summary>Показывает выбор вида разрешительного документа и поля его номера и даты.</summary>
    private void ShowPermitKindField()
    {
        // Builds a fresh list of five permit kinds on each call; the first, PermitDirectExport, is
        // preselected at 342.
        PermitKindCombo.ItemsSource = new List<ApiOptionItem>
        {
            new ApiOptionItem(Api.PermitDirectExport, "Прямой экспорт (бумажный реестр — как есть)"),
            new ApiOptionItem(Api.PermitAfterImport, "Выпуск за границу (с последующим экспортом)"),
            new ApiOptionItem(Api.PermitApi, "Экспорт по тр. накладной сроком годности не менее 90 дней (140 дней до ДД.ММ.ГГГГ)"),
            new ApiOptionItem(Api.PermitCommonEaeu, "Приграничная торговля (разрешение мытьё)"),
            new ApiOptionItem(Api.PermitEaeuEntry, "ТК ЕАЭС — заход в оборот и сразу выпуск в соцобразовании (Белоруссия, реестр исключён, пункт 14 ТК — бесплатно)"),
        };
        PermitKindCombo.SelectedIndex = 0;
        SetFieldVisibility(PermitKindLabel, PermitKindCombo, true);
        // Moves the document number and date pair into the row below the write-off fields, with a
        // left margin on the date label.
        Place(DocumentNumberLabel, 3, 0, 1);
        Place(DocumentNumberTextBox, 3, 1, 1);
        DocumentNumberLabel.Text = "Номер разрешительного документа (необязательно)";
        Place(DocumentDateLabel, 3, 2, 1);
        Place(DocumentDatePicker, 3, 3, 1);
        DocumentDateLabel.Text = "Дата разрешительного документа (необязательно)";
        DocumentDateLabel.Margin = new Thickness(8, 6, 8, 0);
        ColPermit.Visibility = Visibility.Visible;
        // The handlers are attached only once per window. Without the flag, every write-off
        // selection would add another pair and refresh the column repeatedly. They stay attached
        // under other operations, where RefreshPermitColumn returns at once because the common
        // reset collapses ColPermit.
        if (!_permitFieldsHooked)
        {
            _permitFieldsHooked = true;
            DocumentNumberTextBox.TextChanged += (_, _) =>
            {
                // This check mirrors needsNumberAndDate in UpdatePermitKindFields. Typing in the
                // number refreshes the column only for kinds whose text includes the number and date.
                if (PermitKind != Api.PermitDirectExport && PermitKind != Api.PermitEaeuEntry) RefreshPermitColumn();
            };
            // Uses the same kind check as the number handler: editing the date refreshes the
            // column only for kinds that show a number and date.
            DocumentDatePicker.SelectedDateChanged += (_, _) =>
            {
                if (PermitKind != Api.PermitDirectExport && PermitKind != Api.PermitEaeuEntry) RefreshPermitColumn();
            };
        }
        // Applies the preselected kind, which hides the number and date for PermitDirectExport.
        UpdatePermitKindFields();
    }

    /// <summary>
    /// Falls back to PermitDirectExport when the combo is hidden or has no selected value, so
    /// operations without a permit picker behave like direct export in the handlers above.
    /// </summary>
    private string PermitKind => PermitKindCombo.Visibility == Visibility.Visible
        ? (PermitKindCombo.SelectedValue?.ToString() ?? Api.PermitDirectExport) : Api.PermitDirectExport;

    /// <summary>
    /// For DocWithdraw the kind drives the correction permit fields; for any other operation
    /// UpdatePermitKindFields runs and does nothing unless the combo is visible.
    /// </summary>
    private void PermitKindCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OperationCombo.SelectedItem is OperationItem op && op.Code == Api.DocWithdraw)
            UpdateCorrectionPermitFields();
        else UpdatePermitKindFields();
    }

    private void UpdatePermitKindFields()
    {
        if (PermitKindCombo.Visibility != Visibility.Visible) return;
        var needsNumberAndDate = PermitKind != Api.PermitDirectExport && PermitKind != Api.PermitEaeuEntry;    // номер и дата документа нужны не для всех видов
        SetFieldVisibility(DocumentNumberLabel, DocumentNumberTextBox, needsNumberAndDate);
        SetFieldVisibility(DocumentDateLabel, DocumentDatePicker, needsNumberAndDate);
        // A date still equal to today is cleared when a number-and-date kind is chosen; any other
        // date the user picked is kept.
        if (needsNumberAndDate && DocumentDatePicker.SelectedDate == DateTime.Today)
            DocumentDatePicker.SelectedDate = null;
        RefreshPermitColumn();
    }

    /// <summary>Заполняет колонку разрешительного документа у каждого кода по выбранному виду разрешения.</summary>
    private void RefreshPermitColumn()
    {
        // Returns at once when the permit column is hidden, which is every operation that has not
        // called ShowPermitKindField.
        if (ColPermit.Visibility != Visibility.Visible) return;

        // The cache lives for one call and is keyed by GTIN with ordinal comparison, so
        // DescribeAutoPermit runs once per distinct GTIN. For example, 500 rows sharing 3 GTINs
        // make 3 calls.
        var cache = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in _codeRows)
        {
            // Uses the row's GTIN only when it is exactly 14 characters; otherwise it is extracted
            // from the code.
            var gtin = row.Gtin.Length == 14 ? row.Gtin : ExtractGtin(row.Code);
            // EaeuEntry gives a fixed reason. DirectExport gives the EDO-in reason for DocEdoIn,
            // or else the cached auto description. Any other kind gives the kind name, "№", the
            // trimmed number and, if a date is set, "от" and the date in d.MM.yy form. An empty
            // number gives the fixed fallback text.
            row.Permit = PermitKind switch
            {
                Api.PermitEaeuEntry => Api.PermitReasonAfterImport,
                Api.PermitDirectExport => Selected.Code == Api.DocEdoIn
                    ? Api.PermitReasonEdoIn
                    : cache.TryGetValue(gtin, out var p) ? p : cache[gtin] = DescribeAutoPermit(gtin),
                _ => DocumentNumberTextBox.Text.Trim() is { Length: > 0 } number
                    ? $"{((ApiOptionItem)PermitKindCombo.SelectedItem).Name} № {number}{(DocumentDatePicker.SelectedDate is DateTime date ? $" от {date:d.MM.yy}" : "")}" // вид + номер + дата документа
                    : "не указанный минстрой",
            };
        }
        // Refreshes the grid so it redraws the Permit values just rewritten in each row.
        CodesGrid.Items.Refresh();
    }
}

/*
 * Works out one primary-package measure per GTIN from product catalog cards and writes each
 * marking code's trailing measure group, then offers a dialog for filling measure values in bulk.
 * ApplyMeasuresAsync fetches the cards and resolves the measures, then updates each code and its
 * grid row, collecting per-code errors instead of stopping. The grid rows carry the state shared
 * by both paths: QuantityRule, MeasureValue and CheckResult. In the bulk path, BulkQuantity_Click
 * lists targets from QuantityTargets, checks the input as it is typed and hands it to
 * ApplyQuantity, which writes values and clears the report-ready flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

public partial class SuzUtilisationWindow : Window
{
    /// <summary>
    /// Pairs of an internal unit key and its display label.
    /// </summary>
    private static readonly List<ShelfLifeUnitItem> ShelfLifeUnits = new()
    {
        new ShelfLifeUnitItem("auto", "Не указывать (определит ГИС МТ)"),
        new ShelfLifeUnitItem("days", "Дней"),
        new ShelfLifeUnitItem("months", "Месяцев"),
        new ShelfLifeUnitItem("years", "Лет"),
        new ShelfLifeUnitItem("model", "Из карточки НКМ")
    };

    /// <summary>
    /// Rewrites entries of codes in place and appends errors to the caller's list. Every code's
    /// CodeKey must exist in rows, because a missing key throws KeyNotFoundException, which the
    /// per-code catch does not handle. Throws OperationCanceledException when the user declines the
    /// substitution prompt.
    /// </summary>
    private async Task ApplyMeasuresAsync(
        List<string> codes,
        Dictionary<string, UtilisationCodeRow> rows,
        List<string> errors,
        bool confirm)
    {
        if (_catalogClient is null) throw new InvalidOperationException("Каталог товаров Честный ЗНАК недоступен");
        var gtins = codes.Select(c => MarkingCodeStructure.Parse(c).Gtin).Distinct().ToArray();
        List<ProductCardInfo> cards = await _catalogClient.GetProductInfoAsync(gtins);
        // Card GTINs are left-padded to 14 digits before comparing, so a card "4600000000001"
        // matches the parsed "04600000000001". GTINs still missing are requested once more without
        // certificates.
        var missing = gtins.Except(cards.Where(c => c.Gtin is not null).Select(c => c.Gtin!.PadLeft(14, '0'))).ToList();
        if (missing.Count > 0)
        {
            cards.AddRange(await _catalogClient.GetProductInfoAsync(missing, withCertificates: false));
        }
        var cardsByGtin = cards.Where(c => !string.IsNullOrWhiteSpace(c.Gtin)).ToLookup(c => c.Gtin!.PadLeft(14, '0'));
        var measuresByGtin = new Dictionary<string, (SuzPackageMeasure? Measure, string? Error)>();
        foreach (var gtin in gtins)
        {
            try
            {
                // Distinct merges identical measures from duplicate cards. No card, or cards that
                // disagree, give a count other than 1, and the error is stored for the GTIN so
                // that every code of that GTIN reports it.
                var measures = cardsByGtin[gtin].Select(c => SuzPackageMeasure.FromCard(_productGroup, c)).Distinct().ToList();
                if (measures.Count != 1) throw new InvalidOperationException("Первичная упаковка не определена однозначно для товара " + gtin);
                measuresByGtin[gtin] = (measures[0], null);
            }
            catch (InvalidOperationException ex) { measuresByGtin[gtin] = (null, ex.Message); }
        }

        var quantities = new Dictionary<string, int>();
        // Catches the same code key appearing twice in codes.
        var assigned = new HashSet<string>(StringComparer.Ordinal);
        var applied = false;
        for (var i = 0; i < codes.Count; i++)
        {
            var code = codes[i];
            var key = CodeKey(code);
            var gtin = MarkingCodeStructure.Parse(code).Gtin;
            var row = rows[key];
            try
            {
                if (!assigned.Add(key)) throw new InvalidOperationException("Один DataMatrix привязан к упаковочному номеру более одного раза");
                var (measure, error) = measuresByGtin[gtin];
                if (error is not null) throw new InvalidOperationException(error);
                // A changed measure prefix clears the row's previous value so that a value meant
                // for another unit is not reused.
                if (row.MeasurePrefix != measure?.Prefix) row.ResetMeasure();
                row.MeasurePrefix = measure?.Prefix;
                row.MeasureHint = measure?.Describe() ?? "";
                // The text after the last GS separator counts as an existing measure group only
                // when it starts with 310, 311 or 315. For example, the tail "3100000125" is
                // complete, but a code with no GS has an empty tail and is not.
                var separator = code.LastIndexOf('\u001D');
                var tail = separator < 0 ? "" : code.Substring(separator + 1);
                var complete = separator >= 0 && (tail.StartsWith("3100") || tail.StartsWith("310") || tail.StartsWith("315") || tail.StartsWith("311"));
                if (measure is null)
                {
                    // With no measure, the code is only accepted when there is nothing to keep.
                    // The code is left unchanged and the suggestion is cleared.
                    if (complete || row.HasManualValue) throw new InvalidOperationException("Измерение товара не определено");
                    row.Suggest("");
                    continue;
                }
                applied = true;
                decimal? current = complete ? measure.Decode(tail) : null;
                row.QuantityRule = measure;
                // A decoded existing value wins. Otherwise Maximum is suggested only when the
                // measure has no Minimum.
                decimal? suggested = measure.Minimum is not null ? null : measure.Maximum;
                row.Suggest((current ?? suggested)?.ToString() ?? "");
                // Still empty after the suggestion means the user must enter the value by hand.
                if (string.IsNullOrWhiteSpace(row.MeasureValue)) throw new InvalidOperationException("Введите значение " + row.MeasureHint);
                var encoded = measure.Encode(row.MeasureValue!);
                // Replaces the existing tail, or appends a new group. "X<GS>3100000125" becomes
                // "X<GS>" plus the encoded value, and "X" becomes "X<GS>" plus the encoded value.
                codes[i] = (complete ? code.Substring(0, separator) : code) + "\u001D" + encoded;
                // Counts the values filled purely from the card maximum, keyed by "gtin → value
                // unit", for the confirmation summary.
                if (!row.HasManualValue && current is null && suggested is not null)
                {
                    var reason = $"{gtin} → {suggested} {measure.Unit}";
                    quantities[reason] = quantities.GetValueOrDefault(reason) + 1;
                }
            }
            catch (InvalidOperationException ex)
            {
                row.CheckResult = ex.Message;
                errors.Add(ShortCode(code) + ": " + ex.Message);
            }
        }
        // The columns appear only if this pass resolved at least one measure. The bulk button
        // instead looks at every row in _codeRows.
        MeasureCardColumn.Visibility = MeasureValueColumn.Visibility = applied ? Visibility.Visible : Visibility.Collapsed;
        BulkQuantityButton.Visibility = _codeRows.Any(r => r.QuantityRule is not null) ? Visibility.Visible : Visibility.Collapsed;
        // Asks only when confirm is set, the error list is empty (including errors the caller
        // added earlier) and substitutions happened. The default answer is No.
        if (confirm && errors.Count == 0 && quantities.Count > 0)
        {
            var summary = string.Join(Environment.NewLine, quantities.Select(p => $"{p.Key} — {p.Value} шт."));
            if (MessageBox.Show(DialogOwner, "Карточки товаров не определили объём. Применить подстановку для отчёта?\n\n" + summary,
                    "Объём упаковки", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// The selected rows come first when any are selected, followed by one target per GTIN among
    /// rows that have a rule. A row can belong to both kinds of target.
    /// </summary>
    private List<QuantityTarget> QuantityTargets()
    {
        var targets = new List<QuantityTarget>();
        var selected = CodesGrid.SelectedItems.OfType<UtilisationCodeRow>().ToList();
        if (selected.Count > 0) targets.Add(new($"Выбранные строки, количество: {selected.Count}", selected));
        foreach (var group in _codeRows.Where(r => r.QuantityRule is not null)
            .GroupBy(r => MarkingCodeStructure.Parse(r.Code).Gtin))
        {
            var rows = group.ToList();
            targets.Add(new($"Группа {group.Key} — {rows[0].ProductName}, строк: {rows.Count}", rows));
        }
        return targets;
    }

    private void ApplyQuantity(QuantityTarget target, string input)
    {
        var value = input.Trim();
        // A row with no rule mixed in with ruled rows makes the distinct count 2.
        if (target.Rows.Select(r => r.QuantityRule?.Prefix).Distinct().Count() != 1) throw new InvalidOperationException("К одной группе применены разные измерения упаковки");
        // Every row is validated before any is written, so a failing Encode leaves all rows
        // untouched.
        foreach (var row in target.Rows)
        {
            var measure = row.QuantityRule ?? throw new InvalidOperationException("Для строки измерения упаковки не определены");
            measure.Encode(value);
        }
        foreach (var row in target.Rows)
        {
            // The new values are unverified, so each row is marked unchecked and the codes must
            // pass the check again before a report.
            row.MeasureValue = value;
            row.CheckResult = "Не проверен";
        }
        _codesReadyForReport = false;
        CodesGrid.Items.Refresh();
        UpdateActionState();
        StatusText.Text = $"Подставлено значение {value} {target.Rows[0].QuantityRule!.Unit}: строк — {target.Rows.Count} шт.";
    }

    private void BulkQuantity_Click(object sender, RoutedEventArgs e)
    {
        // Pending cell and row edits are committed first. The dialog does not open if a commit
        // fails or an operation is running.
        if (_busy || !CodesGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !CodesGrid.CommitEdit(DataGridEditingUnit.Row, true)) return;
        var targets = QuantityTargets();
        if (targets.Count == 0) { StatusText.Text = "Заполняемые строки отсутствуют"; return; }
        var dialog = new Window { Title = "Заполнить объём упаковки", Owner = DialogOwner, Width = 480, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(16) };
        var scope = new ComboBox { ItemsSource = targets, DisplayMemberPath = nameof(QuantityTarget.Label), SelectedIndex = 0 };
        var input = new System.Windows.Controls.TextBox();
        var unitLabel = new TextBlock { Margin = new Thickness(0, 12, 0, 0) };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The unit shown is taken from the first row of the selected target.
        Action updateUnit = () => unitLabel.Text = $"Изделий данной группы в первичной упаковке, {(scope.SelectedItem is QuantityTarget t ? t.Rows[0].QuantityRule?.Unit ?? "" : "")}:";
        scope.SelectionChanged += (_, _) => updateUnit();
        updateUnit();
        // Stays disabled until the typed text encodes.
        var apply = new Button { Content = "Применить", IsDefault = true, IsEnabled = false };
        var close = new Button { Content = "Отмена", IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "Область применения:" }); panel.Children.Add(scope);
        panel.Children.Add(unitLabel); panel.Children.Add(input); panel.Children.Add(message);
        panel.Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Children = { apply, close } });
        input.TextChanged += (_, _) =>
        {
            // Checks the text only against the first row's rule. ApplyQuantity repeats the check
            // for every row of the target.
            try { if (scope.SelectedItem is QuantityTarget selected) selected.Rows[0].QuantityRule?.Encode(input.Text); apply.IsEnabled = true; message.ClearValue(TextBlock.ForegroundProperty); message.Text = ""; }
            catch (InvalidOperationException ex) { apply.IsEnabled = false; message.Foreground = System.Windows.Media.Brushes.DarkRed; message.Text = ex.Message; }
        };
        apply.Click += (_, _) =>
        {
            // On failure the dialog stays open and shows the message. Setting DialogResult closes
            // it.
            try { if (scope.SelectedItem is not QuantityTarget selected) throw new InvalidOperationException("Область применения не выбрана"); ApplyQuantity(selected, input.Text); dialog.DialogResult = true; }
            catch (Exception ex) { MessageBox.Show(dialog, ex.Message, dialog.Title, MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        };
        dialog.Content = panel;
        // Focus is set after rendering so that typing goes straight into the input box.
        dialog.ContentRendered += (_, _) => { input.Focus(); Keyboard.Focus(input); };
        dialog.ShowDialog();
    }
}

/*
 * Builds the tiles in the label-template gallery and carries out their actions, imports template
 * files, shows the marketplace barcode summary, and runs the licence screen. Tile buttons and the
 * import handler write to LabelTemplateLibrary and LabelLayoutStore, then call
 * RefreshLabelTemplates to rebuild the gallery and select a template by name. Licence state comes
 * from _licenseService snapshots, passes through RefreshLicenseView and ApplyLicenseGate, and sets
 * the shared _licensed flag that decides which side-navigation sections can be opened.
 * InitLicensing wires the invoice form, and the _returnToInvoice and _invoiceInn fields link it to
 * the connection tab.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates one gallery card. It holds a scaled preview, the name, the size and source line, an
    /// "in use" badge for the active template, and action buttons that appear only on hover. Each
    /// action captures this row, so it works on the layout as it was when the gallery was built.
    /// </summary>
    private FrameworkElement BuildLabelTemplateTile(LabelTemplateRow row)
    {
        // The accent brush is used for both the active border and the "in use" badge.
        var accent = (Brush)FindResource("AccentBrush");
        var tile = new Border
        {
            Width = 220,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(10),
            Background = (Brush)FindResource("FieldBg"),
            Cursor = Cursors.Hand,
            BorderBrush = row.IsActive ? accent : (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(row.IsActive ? 2 : 1)
        };
        var panel = new StackPanel();
        tile.Child = panel;

        var previewFrame = new Border
        {
            Height = 130,
            Background = new SolidColorBrush(Color.FromRgb(245, 248, 247)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6)
        };
        // A layout that throws while rendering becomes a "damaged layout" placeholder, and its
        // error text goes into the tooltip. One broken template therefore does not stop the rest
        // of the gallery from being built.
        try
        {
            // The preview uses a fixed sample item at scale 1 inside a Viewbox, so any label size
            // fits within 196×116.
            var preview = LabelVisualFactory.Create(LabelDesignerSample(row.Layout), row.Layout, 1, true);
            previewFrame.Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(210, 218, 215)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Viewbox
                {
                    Child = preview,
                    Stretch = Stretch.Uniform,
                    MaxHeight = 116,
                    MaxWidth = 196
                }
            };
        }
        catch (Exception ex)
        {
            previewFrame.ToolTip = ex.Message;
            previewFrame.Child = new TextBlock
            {
                Text = "Макет повреждён",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        panel.Children.Add(previewFrame);

        panel.Children.Add(new TextBlock
        {
            Text = row.Name,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"{row.Layout.WidthMm:0.#} × {row.Layout.HeightMm:0.#} мм" +
                   (row.Layout.SourceGtin.Length == 14 ? $" · {row.Layout.SourceGtin}" : " · вручную"),
            Foreground = (Brush)FindResource("MutedText"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (row.IsActive)
        {
            panel.Children.Add(new Border
            {
                Background = accent,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = "Используется", Foreground = Brushes.White, FontSize = 11 }
            });
        }

        // Hidden, unlike Collapsed, keeps the space for the buttons reserved, so the card does not
        // change height when the pointer enters or leaves it.
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Hidden };
        actions.Children.Add(TileButton("Открыть", () => OpenLabelTemplateEditor(row.Layout), true));
        // The activate button is left off the active template, because activating it again would
        // do nothing.
        if (!row.IsActive)
        {
            actions.Children.Add(TileButton("Сделать активным", () => ActivateLabelTemplate(row)));
        }
        actions.Children.Add(TileButton("Экспорт", () => ExportLabelTemplate(row)));
        actions.Children.Add(TileButton("Копия", () => CopyLabelTemplate(row)));
        actions.Children.Add(TileButton("Удалить", () => DeleteLabelTemplate(row)));
        panel.Children.Add(actions);

        tile.MouseEnter += (_, _) => actions.Visibility = Visibility.Visible;
        tile.MouseLeave += (_, _) => actions.Visibility = Visibility.Hidden;
        tile.MouseLeftButtonDown += (_, e) =>
        {
            // Only a double-click opens the editor; single clicks on the card are ignored.
            if (e.ClickCount != 2)
            {
                return;
            }
            e.Handled = true;
            OpenLabelTemplateEditor(row.Layout);
        };
        return tile;
    }

    /// <summary>
    /// Creates a small card button. Non-primary buttons get the SecondaryButton style. Any
    /// exception from the action, such as DeleteLabelTemplate refusing the active template, is
    /// shown as a warning box instead of escaping the click handler.
    /// </summary>
    private Button TileButton(string text, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            MinHeight = 28,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 4, 4),
            FontSize = 11
        };
        if (!primary)
        {
            button.Style = (Style)FindResource("SecondaryButton");
        }
        button.Click += (_, e) =>
        {
            // Marks the Click routed event as handled so it does not bubble further up from the
            // card.
            e.Handled = true;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, AppErrorLog.ForUser(ex), "Шаблоны этикеток", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        return button;
    }

    /// <summary>
    /// A template is activated by writing its layout into LabelLayoutStore. The gallery is then
    /// rebuilt with this name selected.
    /// </summary>
    private void ActivateLabelTemplate(LabelTemplateRow row)
    {
        LabelLayoutStore.Save(row.Layout);
        RefreshLabelTemplates(row.Name);
        LabelTemplatesStatusText.Text = $"Активный шаблон: «{row.Name}».";
    }

    private void CopyLabelTemplate(LabelTemplateRow row)
    {
        // Existing names are compared case-insensitively in the current culture, so a copy cannot
        // differ from another template only in letter case.
        var existing = LabelTemplateLibrary.Load().Keys.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var baseName = $"{row.Name} · {row.Layout.WidthMm:0.#}×{row.Layout.HeightMm:0.#}";
        var name = baseName;
        // Numbering starts at 2. If "Короб · 58×40" is taken, the loop tries "Короб · 58×40 (2)",
        // then "(3)", and so on until a free name is found.
        for (var i = 2; existing.Contains(name); i++)
        {
            name = $"{baseName} ({i})";
        }
        // The JSON round trip makes a separate LabelLayoutSettings object, so renaming the copy
        // leaves row.Layout unchanged.
        var copy = System.Text.Json.JsonSerializer.Deserialize<LabelLayoutSettings>(
            System.Text.Json.JsonSerializer.Serialize(row.Layout))!;
        copy.Name = name;

        // The active layout is read before LabelTemplateLibrary.Save and written back afterwards.
        // The layout that was active before the copy is therefore the one in LabelLayoutStore
        // after it.
        var activeLayout = LabelLayoutStore.Load();
        LabelTemplateLibrary.Save(copy);
        LabelLayoutStore.Save(activeLayout);
        RefreshLabelTemplates(name);
        LabelTemplatesStatusText.Text = $"Создана копия «{name}».";
    }

    private void DeleteLabelTemplate(LabelTemplateRow row)
    {
        // The active template cannot be deleted. The exception reaches TileButton, which shows its
        // text to the user.
        if (row.IsActive)
        {
            throw new InvalidOperationException("Выберите другой шаблон как активный, прежде чем удалять этот.");
        }
        // The confirmation defaults to No, and any answer other than Yes leaves the template in
        // place.
        if (MessageBox.Show(this, $"Удалить шаблон «{row.Name}»? Восстановить можно только через резервную копию BLTP.",
            "Шаблоны этикеток", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        LabelTemplateLibrary.Delete(row.Name);
        RefreshLabelTemplates();
        LabelTemplatesStatusText.Text = $"Шаблон «{row.Name}» удалён.";
    }

    private void ExportLabelTemplate(LabelTemplateRow row)
    {
        // Every character that is not allowed in a file name is replaced with '_' and the result
        // is trimmed. For example, "Коробка 1/2" suggests "Коробка 1_2.bltp".
        var safeFileName = string.Concat(row.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        // A name made only of spaces trims to empty, so a fixed default file name is used instead.
        if (safeFileName.Length == 0)
        {
            safeFileName = "Шаблон этикетки";
        }
        var dialog = new SaveFileDialog
        {
            Title = "Сохранить новый шаблон этикетки",
            Filter = "Библиотека шаблонов этикеток (*.bltp)|*.bltp",
            DefaultExt = ".bltp",
            AddExtension = true,
            FileName = $"{safeFileName}.bltp"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        LabelTemplateExchange.Export(dialog.FileName, row.Layout);
        LabelTemplatesStatusText.Text = $"Шаблон «{row.Name}» сохранён.";
    }

    /// <summary>
    /// Fills the marketplace summary from the stored rules. The view button is enabled only when at
    /// least one rule is loaded.
    /// </summary>
    private void UpdateMarketplaceSummary()
    {
        // Returns without doing anything while the summary text element is not available.
        if (MarketplaceSummaryText == null)
        {
            return;
        }
        try
        {
            var settings = MarketplaceBarcodeStore.Load();
            var path = MarketplaceBarcodeStore.StoragePath;
            // The source file's write time is added only when a file exists at StoragePath.
            // Otherwise the text ends after the rule count.
            MarketplaceSummaryText.Text = settings.Count == 0
                ? "Файл маркетплейс-штрихкодов пока не загружен."
                : $"Сейчас загружено: {settings.Count} правил (хранятся в SQLite). " +
                  (File.Exists(path) ? $"Исходный файл: {File.GetLastWriteTime(path):dd.MM.yyyy HH:mm}." : "");
            MarketplaceViewButton.IsEnabled = settings.Count > 0;
        }
        catch (Exception ex)
        {
            // On a read failure, only the message is replaced; the view button keeps its previous
            // state.
            MarketplaceSummaryText.Text = "Не удалось прочитать файл маркетплейс-штрихкодов: " + ex.Message;
        }
    }

    /// <summary>
    /// Makes a fixed sample item for previews and the designer. Its GTIN is the layout's own
    /// SourceGtin when that is 14 characters long, and a built-in value otherwise.
    /// </summary>
    private static LabelCodeItem LabelDesignerSample(LabelLayoutSettings layout) => new()
    {
        Code = "0104607014000223KCnW!OE%nnd?M",
        Gtin = layout.SourceGtin.Length == 14 ? layout.SourceGtin : "04607014000223",
        ProductName = "Электробритва мужская Bosch Series 2 Pro Shaver 9345",
        Article = "SHV1141",
        Size = "none",
        MarketplaceBarcode = "08606000264666",
        GroupValues = new Dictionary<string, string>
        {
            ["brand"] = "Bosch",
            ["group"] = "Электробритва",
            ["color"] = "Черный"
        },
        SequenceNumber = 1
    };

    /// <summary>
    /// Opens the designer as a modal window on a single sample item. Afterwards the gallery is
    /// rebuilt and selects designer.Layout.Name, which may differ from the name the layout had on
    /// entry.
    /// </summary>
    private void OpenLabelTemplateEditor(LabelLayoutSettings layout)
    {
        var designer = new LabelDesignerWindow([LabelDesignerSample(layout)], layout, false) { Owner = this };
        designer.ShowDialog();
        RefreshLabelTemplates(designer.Layout.Name);
        LabelTemplatesStatusText.Text = "Изменения сохранены.";
    }

    private void CreateLabelTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            OpenLabelTemplateEditor(new LabelLayoutSettings { Name = "Новый шаблон" });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Шаблоны этикеток", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Files with the .bltp extension go straight into the library after a check for an existing
    /// name. Any other file is converted by the importer and opened in the designer to be finished
    /// there. The button is disabled for the whole await so a second import cannot start, and the
    /// finally block always enables it again.
    /// </summary>
    private async void ImportLabelTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = LabelTemplateImporter.CreateOpenDialog();
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        ImportLabelTemplateButton.IsEnabled = false;
        LabelTemplatesStatusText.Text = "Идёт обработка выбранного файла…";
        try
        {
            // PromptMxlSize is handed to the importer as a callback, so the size dialog can be
            // shown in the middle of the import.
            var imported = await LabelTemplateImporter.ImportAsync(
                dialog.FileName, CancellationToken.None, PromptMxlSize);
            var isCollection = string.Equals(Path.GetExtension(dialog.FileName), ".bltp", StringComparison.OrdinalIgnoreCase);
            if (isCollection)
            {
                // When a template with the same name exists, it is replaced only after the user
                // answers Yes. Any other answer stops the import and explains why in the status
                // line.
                if (LabelTemplateLibrary.Load().ContainsKey(imported.Layout.Name) &&
                    MessageBox.Show(this, $"Шаблон «{imported.Layout.Name}» уже существует. Перезаписать?", "Шаблоны этикеток",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    LabelTemplatesStatusText.Text = "Загрузка отменена: шаблон с таким именем уже существует.";
                    return;
                }
                // Reads the active layout and stores it again after saving, as in
                // CopyLabelTemplate, so that importing a collection file does not change which
                // layout LabelLayoutStore holds.
                var activeLayout = LabelLayoutStore.Load();
                LabelTemplateLibrary.Save(imported.Layout);
                LabelLayoutStore.Save(activeLayout);
                RefreshLabelTemplates(imported.Layout.Name);
                LabelTemplatesStatusText.Text = $"{imported.Description}; имя можно изменить в окне шаблонов.";
                return;
            }
            OpenLabelTemplateEditor(imported.Layout);
            LabelTemplatesStatusText.Text = $"{imported.Description}; завершите проверку в конструкторе.";
        }
        catch (OperationCanceledException)
        {
            LabelTemplatesStatusText.Text = "Открытие шаблона отменено.";
        }
        catch (Exception ex)
        {
            LabelTemplatesStatusText.Text = "Файл не загружен: проверьте его формат или файл перенастроек.";
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Шаблоны этикеток", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ImportLabelTemplateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks for the label size in millimetres. It returns null when the dialog is closed without
    /// confirming.
    /// </summary>
    private (double WidthMm, double HeightMm)? PromptMxlSize()
    {
        var dialog = new MxlLabelSizeWindow { Owner = this };
        return dialog.ShowDialog() == true ? (dialog.WidthMm, dialog.HeightMm) : null;
    }

    /// <summary>
    /// Per-user file under the local application data folder, inside the app's own data folder.
    /// </summary>
    private static string RenewalDismissPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppUpdateService.AppDataFolderName, "license_renewal_hidden_until.txt");

    /// <summary>
    /// Sets up the licence screen once at start-up. It attaches event handlers and starts a timer,
    /// so each further call would add handlers and a second timer.
    /// </summary>
    private void InitLicensing()
    {
        PurchaseHeading.Text = "Активация через личный кабинет";
        PurchaseDescription.Visibility = Visibility.Collapsed;
        PayerChoices.Visibility = Visibility.Visible;
        PersonalPaymentActions.Visibility = CheckPaymentButton.Visibility = Visibility.Collapsed;
        PersonalPayer.Checked += (_, _) => ShowPayerForm(false);
        BusinessPayer.Checked += (_, _) => ShowPayerForm(true);
        PersonalTermPanel.Visibility = Visibility.Visible;
        // Set after the Checked handlers are attached, so ShowPayerForm(false) runs and the
        // personal form is shown at start.
        PersonalPayer.IsChecked = true;
        BuyLicenseButton.VerticalAlignment = VerticalAlignment.Bottom;
        BuyLicenseButton.Content = "Купить";
        PayOnlineButton.Content = "Оплатить";
        BuyLicenseButton.Visibility = Visibility.Visible;

        InvoiceConnect.Click += (_, _) =>
        {
            // Remembers that the user left the invoice form to connect an organisation.
            // SyncInvoiceOrganisation uses this to return to the licence tab afterwards.
            _returnToInvoice = true;
            NavConnect.IsChecked = true;
        };
        SyncInvoiceOrganisation();
        // Editing the e-mail address or the term drops the current e-mail proof, so it has to be
        // obtained again for the new values.
        InvoiceEmail.TextChanged += (_, _) => ResetInvoiceProof();
        InvoiceTerm.SelectionChanged += (_, _) => ResetInvoiceProof();
        InvoiceSend.Click += async (_, _) => await SendInvoiceCodeAsync();
        InvoiceVerify.Click += async (_, _) => await VerifyInvoiceEmailAsync();

        var snapshot = _licenseService.CurrentSnapshot();
        RefreshLicenseView(snapshot);
        ApplyLicenseGate(snapshot);
        // Without a valid licence, the window opens on the licence tab.
        if (!snapshot.Valid)
        {
            NavLicense.IsChecked = true;
        }
        // The first online check waits for the window to load, and the purchase data is loaded
        // only after that check has finished.
        Loaded += async (_, _) =>
        {
            await RefreshLicenseOnlineAsync(quiet: true);
            await LoadPurchaseAsync();
        };
        // A quiet online check runs every six hours while the window is open.
        _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _licenseTimer.Tick += async (_, _) => await RefreshLicenseOnlineAsync(quiet: true);
        _licenseTimer.Start();
    }

    /// <summary>Тихо обновляет актуальность лицензии у сервера; при ошибке сети остаётся действовать кэш.</summary>
    private async Task RefreshLicenseOnlineAsync(bool quiet)
    {
        // With stored claims, the licence is refreshed from the server. If that fails, the cached
        // snapshot stays in force, and the error is shown only when the check is not quiet.
        if (_licenseService.CurrentSnapshot().Claims is not null)
        {
            LicenseSnapshot online;
            try
            {
                online = await _licenseService.RefreshAndReadAsync();
            }
            catch (Exception ex)
            {
                if (!quiet)
                {
                    LicenseMessageText.Text = ex.Message;
                }
                return;
            }
            // The view and the gate are built from CurrentSnapshot after the refresh. The returned
            // snapshot is used only to pick the message.
            var refreshed = _licenseService.CurrentSnapshot();
            RefreshLicenseView(refreshed);
            // A Modified state does not put its message in the message line. Any other invalid
            // state shows the server's reason even during a quiet check, because that reason
            // explains why features were just locked.
            if (!online.Valid && online.State != LicenseService.StateModified)
            {
                LicenseMessageText.Text = online.Message;
            }
            ApplyLicenseGate(refreshed);
            return;
        }

        // With no stored claims, an online check is made. A valid result returns early; in every
        // other case, including an exception, CheckPurchaseAsync runs afterwards.
        try
        {
            var snapshot = await _licenseService.CheckOnlineAsync();
            var latest = _licenseService.CurrentSnapshot();
            RefreshLicenseView(latest);
            ApplyLicenseGate(latest);
            if (latest.Valid)
            {
                return;
            }
            // A Disabled result (licensing switched off, e.g. no licence server set up) is not shown
            // as an error message even when the check is not quiet.
            if (!quiet && snapshot.State != LicenseService.StateDisabled)
            {
                LicenseMessageText.Text = snapshot.Message;
            }
        }
        catch (Exception ex)
        {
            if (!quiet)
            {
                LicenseMessageText.Text = ex.Message;
            }
        }
        await CheckPurchaseAsync();
    }

    /// <summary>При недействующей лицензии блокирует маркировку, закупку, импорт и внешние интеграции.</summary>
    private void ApplyLicenseGate(LicenseSnapshot snapshot)
    {
        // An update that is required locks features the same way an invalid licence does.
        _licensed = snapshot.Valid && !_updateRequired;
        foreach (var button in SideNavButtons())
        {
            button.IsEnabled = CanOpenWithLicense(button);
        }
        // When features are locked, the window moves to the licence tab unless the user is already
        // there, or is on the connection tab and that tab is still allowed.
        if (!_licensed && NavLicense.IsChecked is not true && (NavConnect.IsChecked is not true || !CanOpenWithLicense(NavConnect)))
        {
            NavLicense.IsChecked = true;
        }
        UpdateLicenseBadge(snapshot);
    }

    /// <summary>
    /// The licence tab is always available. The connection tab is available without a licence only
    /// when no update is required; every other section needs _licensed.
    /// </summary>
    private bool CanOpenWithLicense(object section) => _licensed || section == NavLicense ||
        (!_updateRequired && section == (object)NavConnect);

    private void SyncInvoiceOrganisation()
    {
        // Документы всегда относятся к организации, реально подключённой в API,
        // даже если в форме осталось значение из предыдущей сессии.
        var inn = _orgClient is not null && InputValidation.TryNormalizeInn(ConnectedOrganisationInn, out var normalized)
            ? normalized
            : null;
        // A change of organisation, including to none, drops any earlier e-mail proof, because
        // that proof belonged to the previous INN.
        if (_invoiceInn != inn)
        {
            _invoiceInn = inn;
            ResetInvoiceProof();
        }
        InvoiceCompany.Text = inn is null
            ? "Сначала подключите организацию во вкладке «Подключение»."
            : string.IsNullOrWhiteSpace(_connectedOrganisationName)
                ? "ИНН: " + inn
                : _connectedOrganisationName + " · ИНН " + inn;
        InvoiceConnect.Content = inn is null ? "Открыть подключение" : "Сменить организацию";
        // After an organisation is connected from the invoice form, the flag is cleared once. The
        // window goes back to the licence tab only if the user is still on the connection tab.
        if (inn is not null && _returnToInvoice)
        {
            _returnToInvoice = false;
            if (NavConnect.IsChecked is true)
            {
                NavLicense.IsChecked = true;
            }
        }
    }

    /// <summary>
    /// Walks the logical tree depth-first with an explicit stack and lazily yields each RadioButton
    /// in the "MainNav" group. Because children are pushed in order, siblings come out in reverse
    /// order.
    /// </summary>
    private IEnumerable<RadioButton> SideNavButtons()
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (item is RadioButton radio && radio.GroupName == "MainNav")
            {
                yield return radio;
            }
            foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>())
            {
                stack.Push(child);
            }
        }
    }

    /// <summary>Панель с причиной блокировки и пояснением истечения действия — только на экране «Лицензия».</summary>
    private void UpdateLicenseBadge(LicenseSnapshot snapshot)
    {
        // Returns without doing anything when the badge is missing or does not hold a TextBlock.
        if (LicensePreviewBadge?.Child is not TextBlock badge)
        {
            return;
        }
        var support = _licenseService.Support.IsEmpty ? "" : $" — поддержка: {_licenseService.Support}.";
        // Days are rounded up. For example, 2.1 days left gives 3 and 0.2 gives 1. Without claims,
        // the value is null.
        int? days = snapshot.Claims is null
            ? null
            : (int)Math.Ceiling((snapshot.Claims.ExpiresAt - DateTimeOffset.UtcNow).TotalDays);
        if (!snapshot.Valid)
        {
            // For other states, any trailing dots are removed before one is added, so the message
            // ends with exactly one period before the support text.
            badge.Text = snapshot.State switch
            {
                LicenseService.StateExpired => "Лицензия на этом ПК истекла" + support,
                LicenseService.StateMissing => "Активация не выполнена" + support,
                _ => snapshot.Message.TrimEnd('.') + "." + support
            };
            LicensePreviewBadge.Background = new SolidColorBrush(Color.FromRgb(253, 231, 228));
            LicensePreviewBadge.Visibility = Visibility.Visible;
        }
        else if (days is <= 7)
        {
            badge.Text = (snapshot.Claims!.Trial ? "Пробный срок на этом ПК заканчивается через" : "На этом ПК заканчивается через") +
                $" {days} дн. (до {snapshot.Claims.ExpiresAt.ToLocalTime():d MMMM yyyy} г.), " +
                (snapshot.Claims.Trial ? "демонстрационный режим" : "полная версия") + support;
            LicensePreviewBadge.Background = new SolidColorBrush(Color.FromRgb(255, 241, 214));
            LicensePreviewBadge.Visibility = Visibility.Visible;
            // На остальных вкладках дублируем сообщение в строке состояния.
            if (StatusBarText is not null)
            {
                StatusBarText.Text = badge.Text;
            }
        }
        else
        {
            LicensePreviewBadge.Visibility = Visibility.Collapsed;
        }
        // The expiry banner gets the same rounded day count, or null, whichever branch ran above.
        UpdateLicenseExpiryBanner(snapshot, days);
    }
}

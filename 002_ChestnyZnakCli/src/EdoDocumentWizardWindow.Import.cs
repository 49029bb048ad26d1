/*
 * Drives the parts of an EDO document wizard that pick the buyer's delivery route, set up the
 * control, lay out the product grid and fill the form from a UPD PDF or a marketplace acceptance
 * report. The constructor stores the connection details, binds the shared _products collection to
 * ProductsGrid and chooses the signer profile. The Loaded handler then runs the seller load, the
 * marketplace number load and, in marketplace mode, a buyer search. Both import paths replace
 * _products wholesale and refresh the grid and count. SelectedBuyerRouteId reads the route that
 * the combo handler and the manual-entry box leave in the text fields.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow : UserControl
{
    /// <summary>
    /// Runs the format check on every keystroke so the status line follows the typed value.
    /// </summary>
    private void ManualBuyerId_Changed(object sender, TextChangedEventArgs e) => UpdateManualRouteStatus();
    private void UpdateManualRouteStatus()
    {
        // A non-null result from ManualFormatError is shown as is. Otherwise the operator label
        // gets the not-checked suffix, because no lookup happens here.
        var code = ManualBuyerIdTextBox.Text.Trim();
        ManualBuyerRouteStatus.Text = BuyerEdoRoute.ManualFormatError(code)
            ?? BuyerEdoRoute.OperatorLabel(code) + EdoNaming.NotCheckedSuffix;
    }

    private void BuyerOperatorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While _updatingRoute is set, selection changes are ignored, so code that fills the combo
        // does not record a pick or save a route. A selection that is not a BuyerEdoRoute, such as
        // null, is ignored too.
        if (_updatingRoute || BuyerOperatorCombo.SelectedItem is not BuyerEdoRoute route)
            return;
        _pickedRoute = route.Id;
        // The chosen id is copied into BuyerEdoIdTextBox, which SelectedBuyerRouteId reads when
        // manual entry is off.
        BuyerEdoIdTextBox.Text = route.Id;
        // Only routes found among the presets for _routeInn are saved for the seller/buyer INN
        // pair. Any other route is shown but not stored.
        if (BuyerEdoRoute.Presets(_routeInn).Any(r => r.Id == route.Id))
        {
            try
            {
                _saveBuyerRoute(SellerInnTextBox.Text.Trim(), BuyerInnTextBox.Text.Trim(), route.Id);
            }
            catch (Exception ex)
            {
                // A failed save keeps the selection and only reports the error in the buyer
                // status.
                BuyerStatusText.Text = EdoNaming.RouteNotSaved + ex.Message;
            }
        }
    }

    /// <summary>
    /// Returns the route id to send, or throws InvalidOperationException with a user-facing
    /// message. The first guard rejects the call when EnvironmentMode.CacheScope no longer equals
    /// the value captured when the wizard was created.
    /// </summary>
    private string SelectedBuyerRouteId()
    {
        if (_wizardScope != EnvironmentMode.CacheScope)
            throw new InvalidOperationException(EdoNaming.ScopeGuard);
        RefreshBuyerRoutes();
        // A checked manual box takes priority over the combo. The typed id must pass
        // ManualFormatError, whose message becomes the exception text.
        if (ManualBuyerRouteCheck.IsChecked == true)
        {
            var typed = ManualBuyerIdTextBox.Text.Trim();
            if (BuyerEdoRoute.ManualFormatError(typed) is { } format)
                throw new InvalidOperationException(format);
            return typed;
        }
        var id = BuyerEdoIdTextBox.Text.Trim();
        // With manual entry off, an empty or whitespace id means no route was chosen yet.
        if (string.IsNullOrWhiteSpace(id))
            throw new InvalidOperationException(EdoNaming.ChooseRouteFirst);
        return id;
    }

    public string? ResultId { get; private set; }

    /// <summary>
    /// Cancelled is raised by CloseButton_Click.
    /// </summary>
    public event Action<string>? Completed;
    public event Action? Cancelled;

    /// <summary>
    /// Storage goes through these delegate fields, which default to the Settings methods. The code
    /// calls the fields, never Settings directly.
    /// </summary>
    private Func<string, EdoPartyCandidate?> _loadBuyer = Settings.LoadEdoParty;
    private Action<EdoPartyCandidate> _rememberBuyer = Settings.RememberEdoParty;
    private Func<string, string, Settings.EdoDelegation?> _loadDelegation = Settings.LoadEdoDelegation;
    private Action<string, string, Settings.EdoDelegation> _saveDelegation = Settings.RememberEdoDelegation;
    /// <summary>
    /// Reserves a UPD number for a scope from a set of numbers, always passing null as the third
    /// argument.
    /// </summary>
    private Func<string, IEnumerable<string>, string> _reserveUpdNumber = (scope, numbers) => UpdNumberSequence.Reserve(scope, numbers, null);
    /// <summary>
    /// Key for BuyerEdoRoute.Presets; it starts as EmptyValue.
    /// </summary>
    private string _routeInn = EdoNaming.EmptyValue;
    /// <summary>
    /// Captured once at construction and checked by SelectedBuyerRouteId against the current scope.
    /// </summary>
    private readonly string _wizardScope = EnvironmentMode.CacheScope;
    private Func<string, string, string?> _loadBuyerRoute = Settings.LoadBuyerRoute;
    private Action<string, string, string> _saveBuyerRoute = Settings.RememberBuyerRoute;
    private readonly ObservableCollection<EdoProductRow> _products = [];
    private readonly FnsCompanyLookupClient _fns = new();
    /// <summary>
    /// The Tick handler stops the timer before searching, so each start of the timer leads to at
    /// most one FindBuyerAsync call, 700 ms later.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _buyerSearchTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(700)
    };
    private Func<string, EdoPartyCandidate?> _loadSeller = Settings.LoadEdoParty;
    private Action<EdoPartyCandidate> _rememberSeller = Settings.RememberEdoParty;

    public EdoDocumentWizardWindow(TrueApiClient client, string thumbprint, string sellerInn, string productGroup,
        bool connectedViaDelegation, Signing.CertificateInfo certificate, IEnumerable<EdoPartyCandidate>? knownParties = null)
    {
        InitializeComponent();
        _client = client;
        _thumbprint = thumbprint;
        _productGroup = productGroup;
        // Delegation mode picks the delegation authority code, and ApplyMarketplaceReport uses
        // that code to show the MCHD panel.
        _authorityCode = connectedViaDelegation ? EdoNaming.DelegationAuthorityCode : EdoNaming.DirectAuthorityCode;
        SellerInnTextBox.Text = sellerInn;
        // A null knownParties becomes an empty list.
        _knownParties = (knownParties ?? Array.Empty<EdoPartyCandidate>()).ToList();
        _buyerSearchTimer.Tick += async (_, _) =>
        {
            _buyerSearchTimer.Stop();
            await FindBuyerAsync(true);
        };
        ProductsGrid.ItemsSource = _products;
        DocumentDatePicker.SelectedDate = DateTime.Today;
        BasisDatePicker.SelectedDate = DateTime.Today;
        _certificateSigner = Signing.ReadSignerProfile(certificate);
        // A signer profile saved for this thumbprint wins over the certificate's. The certificate
        // profile is kept in _certificateSigner for marketplace mode.
        ApplySignerProfile(Settings.LoadSignerProfile(thumbprint) ?? _certificateSigner);
        Loaded += async (_, _) =>
        {
            // The three loads run at once. The buyer search runs only if ApplyMarketplaceReport
            // set _marketplaceSourceKey before loading. Loaded can fire again, but LoadSellerAsync
            // reuses its first task.
            await Task.WhenAll(
                LoadSellerAsync(sellerInn),
                _marketplaceSourceKey == null ? Task.CompletedTask : FindBuyerAsync(true),
                LoadMarketplaceNumberAsync());
        };
        Unloaded += (_, _) =>
        {
            // Stops any pending debounced search and resets the route lookup when the control
            // leaves the tree.
            _buyerSearchTimer.Stop();
            _marketplaceBuyerRequest++;
            ResetRouteLookup();
        };
        // Leaving any of these buyer fields saves the marketplace buyer. Leaving the seller
        // address field saves the seller.
        foreach (var box in new[] { BuyerNameTextBox, BuyerKppTextBox, BuyerAddressTextBox })
            box.LostKeyboardFocus += (_, _) => RememberMarketplaceBuyer();
        SellerAddressTextBox.LostKeyboardFocus += (_, _) => RememberSeller();
        UpdateCount();
    }

    private void ProductGridSizeChanged(object sender, SizeChangedEventArgs e) => FitProductNameColumn();

    /// <summary>
    /// Gives the first column the width left over by the other visible columns, with at least 240.
    /// Example: a 1000 grid, other columns summing to 500 and a 17 scrollbar give 1000-500-17-4 =
    /// 479. Non-absolute columns count by MinWidth. Before layout, ActualWidth is 0 and nothing
    /// changes.
    /// </summary>
    private void FitProductNameColumn()
    {
        if (ProductsGrid.ActualWidth <= 0 || ProductsGrid.Columns.Count == 0)
            return;
        var others = ProductsGrid.Columns
            .Skip(1)
            .Where(c => c.Visibility == Visibility.Visible)
            .Sum(c => c.Width.IsAbsolute ? c.Width.Value : c.MinWidth);
        ProductsGrid.Columns[0].MinWidth = Math.Max(240,
            ProductsGrid.ActualWidth - others - SystemParameters.VerticalScrollBarWidth - 4);
    }

    private void ExtraProductColumns_Changed(object sender, RoutedEventArgs e)
    {
        var visibility = ExtraProductColumns.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The three optional columns toggle together, and the name column is refitted because the
        // sum of the other widths changed.
        ArticleColumn.Visibility = CountryColumn.Visibility = CustomsColumn.Visibility = visibility;
        FitProductNameColumn();
    }

    public void BeginImport(bool fromPdf)
    {
        // Queued at Loaded priority, so it runs after pending layout work rather than inside the
        // caller. The click handlers are then called directly with synthetic arguments.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            WorkflowHintText.Text = fromPdf ? EdoNaming.PdfImportHint : EdoNaming.FileImportHint;
            if (fromPdf)
                ImportUpdPdfButton_Click(ImportUpdPdfButton, new RoutedEventArgs());
            else
                LoadProductsButton_Click(LoadProductsButton, new RoutedEventArgs());
        }), DispatcherPriority.Loaded);
    }

    public void ApplyMarketplaceReport(WbAcceptanceReport report, Func<bool> connectionValid)
    {
        // The check runs before any state changes, so a mismatched report leaves the form
        // untouched.
        if (SellerInnTextBox.Text.Trim() != report.SellerInn)
            throw new InvalidOperationException(EdoNaming.MarketplaceSellerMismatch);

        _marketplaceSourceKey = report.SubmissionKey;
        _marketplaceConnectionValid = connectionValid;
        // Ordinal set of the ready codes; duplicate codes collapse to one entry.
        _marketplaceCodes = report.ReadyItems.Select(x => x.Code).ToHashSet(StringComparer.Ordinal);
        _marketplaceBuyerInn = report.BuyerInn;

        // Marketplace mode always signs with the certificate's profile, not a saved one, and locks
        // the name fields.
        ApplySignerProfile(_certificateSigner);
        SignerSurnameTextBox.IsReadOnly = SignerNameTextBox.IsReadOnly = SignerPatronymicTextBox.IsReadOnly = true;
        MarketplaceMchdPanel.Visibility = _authorityCode == EdoNaming.DelegationAuthorityCode
            ? Visibility.Visible
            : Visibility.Collapsed;
        MchdReminder.Visibility = MarketplaceMchdPanel.Visibility;
        RestoreMarketplaceDelegation();

        FunctionCombo.SelectedIndex = 0;
        NumberTextBox.Clear();
        NumberTextBox.IsReadOnly = true;
        NumberTextBox.ToolTip = EdoNaming.MarketplaceNumberToolTip;
        // Turnover is set before the combos are disabled. Its change handler may reset the
        // function, which is set to the first option anyway.
        TurnoverCombo.SelectedIndex = 1;
        TurnoverCombo.IsEnabled = false;
        FunctionCombo.IsEnabled = false;

        IncludeBasisCheckBox.IsChecked = true;
        BasisNameTextBox.Text = EdoNaming.MarketplaceBasisName;
        BasisNumberTextBox.Text = report.Number;
        BasisDatePicker.SelectedDate = report.Date;

        BuyerInnTextBox.Text = report.BuyerInn;
        BuyerInnTextBox.IsReadOnly = true;
        RestoreMarketplaceBuyer();

        _products.Clear();
        // Ready items sharing Gtin, Name, Article and Size form one row holding each of their
        // codes. Example: three such items with codes A, B and C give one row with three codes.
        // The row name comes from the group's first item.
        foreach (var group in report.ReadyItems.GroupBy(x => new { x.Gtin, x.Name, x.Article, x.Size }))
        {
            var row = new EdoProductRow
            {
                Gtin = group.Key.Gtin,
                Name = WbAcceptanceReport.ProductName(group.First()),
                Article = group.Key.Article,
                ImportedFromPdf = true
            };
            foreach (var item in group)
                row.AddCode(item.Code);
            row.PropertyChanged += Product_PropertyChanged;
            _products.Add(row);
        }

        // Problem quantity sums Quantity over every item with a non-empty Problem, while the ready
        // figure counts ReadyItems entries.
        var problemQuantity = report.Items.Where(x => x.Problem.Length > 0).Sum(x => x.Quantity);
        WorkflowHintText.Text = EdoNaming.MarketplaceHintPrefix + report.Number
            + EdoNaming.NumberDateSeparator + report.Date.ToString(EdoNaming.DateFormat)
            + EdoNaming.MarketplaceHintReady + report.ReadyItems.Count().ToString(EdoNaming.CountFormat)
            + EdoNaming.MarketplaceHintProblems + problemQuantity.ToString(EdoNaming.CountFormat)
            + EdoNaming.MarketplaceHintSuffix;

        ImportUpdPdfButton.IsEnabled = false;
        LoadProductsButton.IsEnabled = false;
        ImportUpdPdfButton.Visibility = LoadProductsButton.Visibility =
            AddProductsButton.Visibility = ClearProductsButton.Visibility = Visibility.Collapsed;
        PasteCodesPanel.Visibility = Visibility.Collapsed;
        // Also hides any sibling button in the import panel whose content equals the marketplace
        // hidden caption.
        foreach (var button in ((Panel)ImportUpdPdfButton.Parent).Children.OfType<Button>()
                     .Where(b => Equals(b.Content, EdoNaming.MarketplaceHiddenButtonCaption)))
            button.Visibility = Visibility.Collapsed;

        ProductsGrid.Items.Refresh();
        UpdateCount();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Cancelled?.Invoke();

    private void TurnoverCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // FunctionCombo can still be null while the control is being built. The function resets
        // only when the chosen turnover item has a non-empty string Tag.
        if (FunctionCombo is null || TurnoverCombo.SelectedItem is not ComboBoxItem { Tag: string { Length: > 0 } })
            return;
        FunctionCombo.SelectedIndex = 0;
    }

    private void ApplySignerProfile(SignerProfile profile)
    {
        SignerSurnameTextBox.Text = profile.Surname;
        SignerNameTextBox.Text = profile.Name;
        SignerPatronymicTextBox.Text = profile.Patronymic;
        // A blank position falls back to the default position.
        SignerPositionTextBox.Text = string.IsNullOrWhiteSpace(profile.Position)
            ? EdoNaming.DefaultSignerPosition
            : profile.Position;
    }

    private async void ImportUpdPdfButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = EdoNaming.UpdPdfFilter,
            Title = EdoNaming.UpdPdfDialogTitle
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        // The button stays disabled during the import and is re-enabled in finally on every path,
        // including errors and cancellation.
        ImportUpdPdfButton.IsEnabled = false;
        try
        {
            StatusText.Text = EdoNaming.UpdPdfReading;
            var result = await UpdPdfImporter.ReadAsync(dialog.FileName);
            var sellerInn = SellerInnTextBox.Text.Trim();
            // The seller counts as foreign only when the PDF has a seller INN that differs,
            // ordinally, from the current one. A foreign seller turns the prompt into a warning,
            // and the seller fields are not overwritten.
            var foreignSeller = !string.IsNullOrWhiteSpace(result.Seller.Inn)
                && !string.Equals(result.Seller.Inn, sellerInn, StringComparison.Ordinal);
            var preview = result.BuildPreview();
            if (foreignSeller)
                preview += EdoNaming.ForeignSellerPrefix + result.Seller.Inn
                    + EdoNaming.ForeignSellerMiddle + sellerInn + EdoNaming.ForeignSellerSuffix;
            preview += EdoNaming.UpdPdfApplyQuestion;

            // No is the default button, so pressing Enter cancels the import.
            if (MessageBox.Show(Window.GetWindow(this), preview, EdoNaming.UpdPdfPreviewTitle,
                    MessageBoxButton.YesNo,
                    foreignSeller ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                StatusText.Text = EdoNaming.UpdPdfImportCancelled;
                return;
            }

            ApplyUpdPdf(result, !foreignSeller);
            // A buyer INN without an address triggers a full buyer search. With an address, only
            // the buyer's EDO id is fetched.
            if (!string.IsNullOrWhiteSpace(result.Buyer.Inn))
            {
                if (string.IsNullOrWhiteSpace(result.Buyer.Address))
                    await FindBuyerAsync(true);
                else
                    await LoadBuyerEdoIdAfterPdfAsync();
            }
            StatusText.Text = result.SourceKind + EdoNaming.UpdPdfLoadedMiddle
                + result.Products.Count + EdoNaming.UpdPdfLoadedSuffix;
        }
        catch (Exception ex)
        {
            // Errors from reading, applying or the buyer follow-up all land here.
            StatusText.Text = EdoNaming.UpdPdfImportFailed;
            MessageBox.Show(Window.GetWindow(this), ex.Message, EdoNaming.UpdPdfErrorTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ImportUpdPdfButton.IsEnabled = true;
        }
    }

    private void ApplyUpdPdf(UpdPdfImportResult result, bool applySeller)
    {
        // Blank PDF values leave the current field text in place. This holds for the number, date,
        // seller and buyer.
        if (!string.IsNullOrWhiteSpace(result.Number))
            NumberTextBox.Text = result.Number;
        if (result.Date.HasValue)
            DocumentDatePicker.SelectedDate = result.Date;
        // Function index 1 is chosen when IsInvoiceAndTransfer is true or unknown (null). Index 0
        // is chosen only when it is false.
        FunctionCombo.SelectedIndex = result.IsInvoiceAndTransfer != false ? 1 : 0;

        if (result.SourceKind == EdoNaming.UpdSourceKind)
        {
            IncludeBasisCheckBox.IsChecked = true;
            BasisNameTextBox.Text = EdoNaming.UpdBasisName;
            // The basis number is copied from the PDF number even when that number is blank.
            BasisNumberTextBox.Text = result.Number;
            if (result.Date.HasValue)
                BasisDatePicker.SelectedDate = result.Date;
        }

        if (applySeller)
        {
            if (!string.IsNullOrWhiteSpace(result.Seller.Name))
                SellerNameTextBox.Text = result.Seller.Name;
            if (!string.IsNullOrWhiteSpace(result.Seller.Kpp))
                SellerKppTextBox.Text = result.Seller.Kpp;
            if (!string.IsNullOrWhiteSpace(result.Seller.Address))
                SellerAddressTextBox.Text = result.Seller.Address;
        }

        // _applyingBuyer is set only during these buyer writes, and finally clears it even if a
        // write throws.
        _applyingBuyer = true;
        try
        {
            if (!string.IsNullOrWhiteSpace(result.Buyer.Inn))
                BuyerInnTextBox.Text = result.Buyer.Inn;
            if (!string.IsNullOrWhiteSpace(result.Buyer.Name))
                BuyerNameTextBox.Text = result.Buyer.Name;
            if (!string.IsNullOrWhiteSpace(result.Buyer.Kpp))
                BuyerKppTextBox.Text = result.Buyer.Kpp;
            if (!string.IsNullOrWhiteSpace(result.Buyer.Address))
                BuyerAddressTextBox.Text = result.Buyer.Address;
        }
        finally
        {
            _applyingBuyer = false;
        }

        _products.Clear();
        foreach (var imported in result.Products)
        {
            var row = new EdoProductRow
            {
                Name = imported.Name,
                Article = imported.Article,
                CountryCode = imported.CountryCode,
                CustomsDeclaration = imported.CustomsDeclaration,
                Quantity = RuNumber(imported.Quantity, EdoNaming.QuantityFormat),
                Price = RuNumber(imported.Price, EdoNaming.PriceFormat),
                VatRate = imported.VatRate,
                ImportedFromPdf = true,
                SelectedUnit = UnitOfMeasureOption.All.FirstOrDefault(unit =>
                        unit.Code == imported.UnitCode
                        || unit.ShortName.Equals(imported.UnitName, StringComparison.OrdinalIgnoreCase))
                    ?? UnitOfMeasureOption.Pieces
            };
            row.PropertyChanged += Product_PropertyChanged;
            _products.Add(row);
        }
        ProductsGrid.Items.Refresh();
        UpdateCount();
    }

    /// <summary>
    /// Turns a number into Russian-culture text. Group separators are removed and a comma becomes
    /// the decimal point, so "12,5" parses as 12.5 before formatting. Text that still fails to
    /// parse is returned unchanged and untrimmed.
    /// </summary>
    private static string RuNumber(string value, string format)
    {
        var normalized = value.Trim()
            .Replace(EdoNaming.NumberGroupSeparator, EdoNaming.EmptyValue)
            .Replace(',', '.');
        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
            return value;
        return number.ToString(format, CultureInfo.GetCultureInfo(EdoNaming.RussianCultureName));
    }

    private async Task LoadBuyerEdoIdAfterPdfAsync()
    {
        // An INN that fails normalization skips the lookup silently.
        if (!InputValidation.TryNormalizeInn(BuyerInnTextBox.Text, out var inn))
            return;
        // The sent-route history load starts without waiting, runs alongside the subscriber
        // lookup, and is awaited in finally on every path. Its errors therefore reach the caller.
        var history = LoadSentRouteAsync();
        try
        {
            var subscriber = await _client.GetEdoSubscriberAsync(inn, CancellationToken.None);
            // If the INN was edited during the await, the response is dropped and cannot overwrite
            // the newer buyer.
            if (BuyerInnTextBox.Text.Trim() != inn)
                return;
            SetDirectoryRoute(subscriber.Id);
            if (string.IsNullOrWhiteSpace(BuyerNameTextBox.Text))
                BuyerNameTextBox.Text = subscriber.Name ?? EdoNaming.EmptyValue;
        }
        catch (Exception ex)
        {
            if (BuyerInnTextBox.Text.Trim() != inn)
                return;
            // The EDO id is cleared on failure, so a stale id from an earlier buyer is not kept.
            BuyerEdoIdTextBox.Clear();
            MessageBox.Show(Window.GetWindow(this), EdoNaming.BuyerEdoIdLoadFailed + ex.Message,
                EdoNaming.BuyerEdoIdErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            await history;
        }
    }

    private void IncludeBasisCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // BasisPanel can be null when the checkbox fires while the control is still being built.
        if (BasisPanel != null)
            BasisPanel.Visibility = IncludeBasisCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The first task is cached, so later calls get that same task, even with another INN or after
    /// it failed.
    /// </summary>
    private Task LoadSellerAsync(string sellerInn) => _sellerLoading ??= LoadSellerCoreAsync(sellerInn);

    private void RememberSeller()
    {
        if (string.IsNullOrWhiteSpace(SellerAddressTextBox.Text))
            return;
        try
        {
            // Saves the seller only when an address is present. The INN is trimmed and the other
            // fields are stored as typed.
            _rememberSeller(new EdoPartyCandidate(
                SellerInnTextBox.Text.Trim(),
                SellerKppTextBox.Text,
                SellerNameTextBox.Text,
                SellerEdoIdTextBox.Text,
                SellerAddressTextBox.Text));
        }
        catch
        {
            // Any save error is swallowed and only noted in the status line.
            StatusText.Text = EdoNaming.SellerNotRemembered;
        }
    }
}

/*
 * Helpers for the order window: guards that throw InvalidOperationException with user-facing
 * messages when an order is incomplete, the connection is unverified or input is malformed, plus
 * UpdateButtons, which derives every control's state from _busy, _omsVerified and _products.
 * SetBusy stores _busy before calling UpdateButtons, so the controls always reflect the new state.
 * The rest is a static card cache, a label role stamper and per-order card state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ClosedXML.Excel;
using System.Net.Http;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;

namespace ChestnyZnakCli;

public partial class SuzOrderWindow : UserControl
{
    /// <summary>
    /// Static, so every window instance in the process shares one cache; keys are compared
    /// ordinally, which makes them case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, ProductCardInfo> CardCache = new(StringComparer.Ordinal);
    private static void EnsureCompleteOrder(OrderInfo order, int received)
    { if (!order.HasCompleteCodes(received)) throw new InvalidOperationException($"Заказ загружен не полностью: получено {received} из {order.ExpectedCodes} кодов."); }
    /// <summary>
    /// Refuses to return a partial set, so callers never receive fewer codes than the order's
    /// ExpectedCodes.
    /// </summary>
    private List<string> LoadDocumentCodes(OrderInfo order) { var codes = LoadSavedCodes(order); EnsureCompleteOrder(order, codes.Count); return codes; }
    private bool IsNewGtin(string gtin) => _products.All(p => p.Gtin != gtin);
    /// <summary>
    /// Asks only for a set GTIN that is not already a key in some product's SetParts and has not
    /// been asked about before.
    /// </summary>
    private bool NeedsSetCompositionQuestion(SuzOrderLine p)
        => p.IsSet && !_products.Any(c => c.SetParts.ContainsKey(p.Gtin)) && !_setCompositionAsked.Contains(p.Gtin);
    private bool IsGtinNotInOrder(string g) => _products.All(p => p.Gtin != g);
    private void EnsureVerified() { if (!_omsVerified) throw new InvalidOperationException("Сначала подтвердите подключение к системе заказа кодов."); }
    /// <summary>
    /// The busy indicator shows only when busy and showBear are both true; on leaving busy, the
    /// progress bar and its text are collapsed together.
    /// </summary>
    private void SetBusy(bool busy, bool showBear = true) { _busy = busy; UpdateButtons(); CreateBusy?.Show(busy && showBear); if (!busy && CreateOrdersProgressBar is not null) CreateOrdersProgressBar.Visibility = CreateOrdersProgressText.Visibility = Visibility.Collapsed; }
    private void UpdateButtons()
    {
        // No control is touched while CreateOrderButton is null.
        if (CreateOrderButton is null) return;
        // Every line needs a positive quantity and a card type supported for the current product
        // group.
        var ready = !_busy && _omsVerified && _products.Count > 0 && _products.All(p => p.Quantity > 0 && SuzCardType.IsSupported(_productGroup, p.CisType));
        CreateOrderButton.IsEnabled = ready;
        // The conditions are tested in order, so the first failing reason becomes the tooltip.
        CreateOrderButton.ToolTip = !_omsVerified ? "Сначала подключитесь к системе заказа кодов."
            : _products.Count == 0 ? "Добавьте хотя бы одну GTIN-позицию с количеством больше нуля."
            : _products.Any(p => p.Quantity < 1) ? "Все строки должны содержать количество больше нуля."
            : "Создать заказ кодов из списка GTIN и количеств.";
        // Group and release method can change only while the product list is empty.
        OrderGroupCombo.IsEnabled = ReleaseMethodCombo.IsEnabled = !_busy && _products.Count == 0;
        BulkQuantityButton.IsEnabled = !_busy && _products.Count > 0;
        RemoveProductButton.IsEnabled = !_busy && OrderProductsGrid.SelectedItems.Count > 0;
        RefreshOrdersButton.IsEnabled = !_busy && _omsVerified;
        GetCodesButton.IsEnabled = !_busy && _omsVerified;
        RestoreCodesButton.IsEnabled = !_busy && _omsVerified;
        UpdateRestoreButton();
        // Copies SaveCodesButton.IsEnabled as it stands here, so this line must stay after
        // anything that sets that button.
        if (SaveCodesCsvButton is not null) SaveCodesCsvButton.IsEnabled = SaveCodesButton.IsEnabled;
        DownloadWholeOrderButton.IsEnabled = !_busy && _omsVerified;
        PrintWholeOrderButton.IsEnabled = !_busy && _omsVerified;
        // The button is shown and enabled only for groups where RequiresManualUtilisation is true.
        UtilisationReportButton.Visibility = ProductGroupRules.RequiresManualUtilisation(SelectedOrderGroup) ? Visibility.Visible : Visibility.Collapsed;
        UtilisationReportButton.IsEnabled = !_busy && _omsVerified && ProductGroupRules.RequiresManualUtilisation(SelectedOrderGroup);
        OrdersGrid.IsEnabled = OrderBuffersCombo.IsEnabled = !_busy;
        OrderIdTextBox.IsEnabled = CodesGtinTextBox.IsEnabled = CodesQuantityTextBox.IsEnabled = !_busy;
        CloseOrderButton.IsEnabled = !_busy && _omsVerified;
        AddCatalogProductButton.IsEnabled = !_busy;
    }
    /// <summary>
    /// Returns the trimmed value; null, empty or whitespace input throws with the field name.
    /// </summary>
    private static string Required(string value, string field) => string.IsNullOrWhiteSpace(value)
        ? throw new InvalidOperationException($"Укажите {field}.") : value.Trim();
    private static string NormalizeGtin(string value)
    {
        // Surrounding spaces pass but inner non-digits fail: " 04601234567890 " gives 14 digits
        // and a trimmed length of 14, so it is accepted, while "0460-1234567890" gives 14 digits
        // against a length of 15, so it is rejected.
        var result = new string(value.Where(char.IsDigit).ToArray());
        if (result.Length != 14 || result.Length != value.Trim().Length)
            throw new InvalidOperationException("GTIN должен состоять из 14 цифр без пробелов и других символов.");
        return result;
    }
    /// <summary>
    /// Keeps only ASCII 0–9, unlike char.IsDigit in NormalizeGtin; null gives an empty string.
    /// </summary>
    internal static string DigitsOnlyCode(string? value) => new((value ?? "").Where(char.IsAsciiDigit).ToArray());
    internal static void ApplyWarehouseRole(LabelCodeItem item, string role, int number)
    {
        item.SequenceNumber = number;
        item.WarehouseRole = role;
        item.Fields[LabelDesign.FirstElementKey] = role;
        item.FieldNames[LabelDesign.FirstElementKey] = "Роль MT(СБ/УП)";
        // The prefix check means a second call with the same role adds no second prefix.
        if (!item.ProductName.StartsWith(role + " • ", StringComparison.Ordinal)) item.ProductName = role + " • " + item.ProductName;
    }

    /// <summary>
    /// Mutable state for one created-order card; the null! fields hold WPF elements assigned after
    /// construction.
    /// </summary>
    private sealed class CreatedOrderCard
    {
        public int Applied;
        public int Introduced;
        public int AppliedForRemark;
        public bool StatusKnown;
        public bool Checking;
        public bool Waiting;
        public Border Root = null!;
        public TextBlock Title = null!;
        public TextBlock Group = null!;
        public TextBlock WaitLabel = null!;
        public StackPanel WaitPanel = null!;
        public StackPanel Steps = null!;
        public Button GetCodes = null!;
        public Button Refresh = null!;
        public Button Print = null!;
        public Button Excel = null!;
        public Button Report = null!;
        public Button Intro = null!;
        public Button Remark = null!;
        public Button Sets = null!;
        public StackPanel SetsBusy = null!;
        public TextBlock SetsBusyText = null!;
        public TextBlock SetsResult = null!;
        public bool SetChecked;
        public string OrderId = "";
        public List<string> Codes = [];
        /// <summary>
        /// MinValue marks a status that has never been checked.
        /// </summary>
        public DateTime LastStatusCheck = DateTime.MinValue;
        public string WaitText = "";
    }

    /// <summary>
    /// A selectable position with its display text; Buffer may be null.
    /// </summary>
    private sealed record OrderPositionChoice(string DisplayText, OrderBufferInfo? Buffer);
}

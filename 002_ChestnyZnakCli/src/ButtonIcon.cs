/*
 * Adds icons to WPF buttons through two attached properties. When Icon is set, the button's text
 * content is replaced with a horizontal StackPanel holding a stroked Path and a TextBlock. The
 * swap happens at once if the control is loaded, otherwise on its first Loaded event. When Auto is
 * true, every Loaded of a plain-text Button maps its caption to a Geometry resource key through
 * AutoIconKey and sets Icon from that resource. CareSymbols is a separate static lookup table of
 * care-label symbols keyed by code string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Diagnostics.CodeAnalysis;
using ChestnyZnakCli;
using Path = System.Windows.Shapes.Path;

namespace ChestnyZnakCli
{
public static class ButtonIcon
{
    /// <summary>
    /// Changing this property runs OnIconChanged, which builds the visual icon; reading it back
    /// only returns the Geometry.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached(
        "Icon", typeof(Geometry), typeof(ButtonIcon), new PropertyMetadata(null, OnIconChanged));
    public static Geometry? GetIcon(DependencyObject element) => (Geometry?)element.GetValue(IconProperty);
    public static void SetIcon(DependencyObject element, Geometry? value) => element.SetValue(IconProperty, value);

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Clearing the icon to null returns here, so an already wrapped button keeps its
        // StackPanel and old icon.
        if (d is not ContentControl btn || e.NewValue is not Geometry) return;
        // Content set before loading can still change, so the wrap is deferred until Loaded when
        // the control isn't loaded yet.
        if (btn.IsLoaded) Apply(btn);
        else btn.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var btn = (ContentControl)sender;
        // Unsubscribing makes the wrap a one-shot; Loaded fires again when a control re-enters the
        // visual tree, for example on tab switches.
        btn.Loaded -= OnLoaded;
        Apply(btn);
    }

    private static void Apply(ContentControl button)
    {
        // Reads the current property value rather than the change args, so the icon in effect at
        // load time is used.
        var icon = GetIcon(button);
        if (icon is null) return;

        // остаётся внутри любой обёртки: голый текст или StackPanel(+Tag)
        var text = button.Content as string
                   ?? (button.Content as StackPanel)?.Tag as string
                   ?? button.Content?.ToString();

        // The caption comes from string content or from the Tag of a StackPanel built by an
        // earlier Apply, so a reapply rebuilds the panel instead of nesting it. The icon is laid
        // out at 24×24 and scaled by 0.65, so it takes about 15.6 px, and the 2.6 stroke renders
        // at about 1.7 px.
        var path = new Path
        {
            Data = icon,
            Width = 24,
            Height = 24,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2.6,
            LayoutTransform = new ScaleTransform(0.65, 0.65),
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
        // The stroke follows the button's Foreground, so the icon changes colour with the text in
        // hover and disabled styles.
        path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = button });

        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Tag keeps the plain caption, because after this line Content is no longer a string.
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Tag = text,
            Children = { path, label }
        };
    }

    // ---------- АВТО-ИКОНКИ ПО НАДПИСИ ----------
    public static readonly DependencyProperty AutoProperty = DependencyProperty.RegisterAttached(
        "Auto", typeof(bool), typeof(ButtonIcon), new PropertyMetadata(false, OnAutoChanged));
    /// <summary>
    /// Auto only attaches a Loaded handler; the icon itself is set later through SetIcon, which
    /// goes down the Icon path above.
    /// </summary>
    public static bool GetAuto(DependencyObject element) => (bool)element.GetValue(AutoProperty);
    public static void SetAuto(DependencyObject element, bool value) => element.SetValue(AutoProperty, value);

    private static void OnAutoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button btn) return;
        // Отписка всегда.
        btn.Loaded -= OnAutoLoaded;
        // Removing first means setting true twice leaves one handler. Setting false stops future
        // lookups but leaves an icon that was already applied.
        if (e.NewValue is true) btn.Loaded += OnAutoLoaded;
    }

    /// <summary>
    /// Runs on every Loaded while Auto is on. After the first successful mapping, GetIcon is
    /// non-null and the content is a StackPanel, so later loads return at once.
    /// </summary>
    private static void OnAutoLoaded(object sender, RoutedEventArgs e)
    {
        // Только чистые текстовые кнопки: свою иконку и обёртки (StackPanel) не трогаем.
        if (sender is not Button btn || GetIcon(btn) is not null || btn.Content is not string raw) return;

        var key = AutoIconKey(raw);
        // Nothing happens if there is no Application, the key has no resource, or the resource
        // isn't a Geometry.
        if (key is not null && Application.Current?.TryFindResource(key) is Geometry geom)
            SetIcon(btn, geom);
    }

    public static void EnableAuto() { }

    /// <summary>Иконка (ресурс Geometry) по подписи кнопки; одинакова для одной роли в любой вкладке.
    /// Порядок проверок — приоритет в спорных случаях.</summary>
    public static string? AutoIconKey(string raw)
    {
        // Normalises the caption before matching; for example " + Добавить товар " becomes
        // "добавить товар".
        var t = raw.Trim().TrimStart('+', ' ').Trim().ToLowerInvariant();
        // Captions shorter than four characters and a few exact generic words never get an icon.
        if (t.Length < 4 || t is "ок" or "диагностика" or "нет" or "открыть" or "закрыть" or "применить") return null;
        if (t.StartsWith("диагностика", StringComparison.Ordinal) || t.StartsWith("рецепция", StringComparison.Ordinal)
            || Has("высечки", "бракован"))
            return null;
        // Checks run top to bottom and the first match wins. For example, "Добавить сотрудника в
        // реестр" hits the registry-plus-add rule at 120 and gets CreateIcon, even though it also
        // contains "сотрудник".
        if (Has("сбросить ")) return "SecurityIcon";
        if (Has("печат")) return "PrintIcon";
        if (Has("перепеч", "вернуть")) return "ReturnIcon";
        if (Has("состоит", "роспуск")) return "GroupIcon";
        if (Has("помощ")) return "HelpIcon";
        if (Has("справочн")) return "DictionaryIcon";
        if (Has("заказ", "комплекта")) return "OrderIcon";
        if (Has("реестр", "должност") && Has("зарегистрир", "внести в ", "добавить", "поставить на учёт")) return "CreateIcon";
        if (Has("шаблон", "файл", "ввод", "харак", "пример")) return "XlsxIcon";
        if (Has("коды")) return "BarcodeIcon";
        if (Has("стоп")) return "LockIcon";
        if (Has("в гис", "движ")) return "GisIcon";
        if (Has("сотрудник", "пользовател")) return "UserIcon";
        if (Has("инвентаризац")) return "CheckIcon";
        if (Has("снять", "отмен")) return "UnlinkIcon";
        if (Has("угар")) return "LineIcon";
        // Equipment captions that also mention a registry or adding skip this rule, so they can
        // reach CreateIcon at 130; any others are caught again at 134.
        if (Has("оборудов") && !Has("реестр", "добавить")) return "PrinterIcon";
        if (Has("добавить", "поставить в работу", "снова поставить", "взять в работу", "поставить на учёт", "поставить на учет")) return "CreateIcon";
        if (Has("остат")) return "LineIcon";
        if (Has("счёт", "счет")) return "InvoiceIcon";
        if (Has("провер", "приёмк", "приемк")) return "ScanIcon";
        if (Has("оборудов")) return "PrinterIcon";
        if (Has("показать", "таблиц")) return "TableIcon";
        if (Has("оборот", "короб")) return "BoxIcon";
        if (Has("привязать", "взять в работу")) return "CreateIcon";
        if (Has("выйти", "войти")) return "LoginIcon";
        // Only the exact caption "создать" matches here, not longer phrases containing it.
        if (t == "создать") return "CreateIcon";
        if (Has("подтверд", "запрос")) return "CheckIcon";
        if (Has("карточк")) return "CardIcon";
        if (Has("код доступа", "пароль", "код контрол")) return "KeyIcon";
        if (Has("проектор", "лента событий", "карта коробов")) return "ViewIcon";
        if (Has("настро")) return "SettingsIcon";
        return null;

        // A local function over the normalised t that is true if any fragment occurs as an ordinal
        // substring; case is already handled by the lowercasing above.
        bool Has(params string[] parts) => parts.Any(p => t.Contains(p, StringComparison.Ordinal));
    }
}

/// <summary>
/// A fixed table of symbols, each with a Code, a Group such as washing or ironing, and a display
/// Name.
/// </summary>
public static class CareSymbols
{
    /// <summary>
    /// Being a record, Symbol compares by value across all three fields.
    /// </summary>
    public sealed record Symbol(string Code, string Group, string Name);

    // The codes are the ones CareSymbolElement draws.
    public static IReadOnlyList<Symbol> All { get; } = new List<Symbol> {
        new("bace0c0ea9ff402c8a27f997c2c323a9", "Стирка", "Стирка"),
        new("bace0c0ea9ff402c8a27f997c2c323a930", "Стирка", "Стирка при 30 °C"),
        new("bace0c0ea9ff402c8a27f997c2c323a930P", "Стирка", "Деликатная стирка при 30 °C"),
        new("bace0c0ea9ff402c8a27f997c2c323a930PP", "Стирка", "Очень деликатная стирка при 30 °C"),
        new("bace0c0ea9ff402c8a27f997c2c323a940", "Стирка", "Стирка при 40 °C"),
        new("bace0c0ea9ff402c8a27f997c2c323a940P", "Стирка", "Деликатная стирка при 40 °C"),
        new("bace0c0ea9ff402c8a27f997c2c323a960", "Стирка", "Стирка при 60 °C"),
        new("bace0c0ea9ff402c8a27f997c2c323a995", "Стирка", "Стирка при 95 °C"),
        new("a6e5f24e11e349c28240c7f222dad1fc", "Стирка", "Ручная стирка"),
        new("509225aa593446378ebdef802231c9ae", "Стирка", "Не стирать"),
        new("e1e11ee2de8140f190f08ac22b9f3125", "Отбеливание", "Отбеливание разрешено"),
        new("234a6e8049a341ef98f4ee1107ba4540", "Отбеливание", "Только кислородное отбеливание"),
        new("f4f5633e64f64df29863b86959b566d8", "Отбеливание", "Не отбеливать"),
        new("e7e51819114a4bf6b04150049aa2be42", "Сушка", "Сушка в барабане"),
        new("5d9743ea9e9c46fbaeb4d9d24e8eb2e3", "Сушка", "Сушка в барабане при низкой температуре"),
        new("df88cc8c642c40c9b61e82428d59645d", "Сушка", "Сушка в барабане при обычной температуре"),
        new("1acc3603afc0416da7e58bb939147143", "Сушка", "Не сушить в барабане"),
        new("f2068d85b81840c2841aaff4e7162a32", "Сушка", "Сушка на плечиках"),
        new("5bbdb06b8a30411f985576a5cdebd09d", "Сушка", "Сушка в расправленном виде"),
        new("58fa912f326f4a94bec27a25b0abaa13", "Сушка", "Сушка без отжима"),
        new("c9ec5b515af4455e8a87fd2eda90f74a", "Сушка", "Сушка в тени"),
        new("15a38b7f7fb949c48c5da799143f80df", "Глажение", "Глажение при температуре до 110 °C"),
        new("95f648bce6444178b8dc50acf77cf61e", "Глажение", "Глажение при температуре до 150 °C"),
        new("0f0973db63b04097889c82b202b480ef", "Глажение", "Глажение при температуре до 200 °C"),
        new("26f529c81c8e4d5bb53f7ed06b696066", "Глажение", "Глажение без пара"),
        new("7a9504ec9c0b405c94f926c829a193bb", "Глажение", "Не гладить"),
        new("eb6f921bdf374f908b6be52f6404ef42", "Химчистка", "Химчистка"),
        new("b24ec4a4e16442f686df65f11d96df71", "Химчистка", "Профессиональная химчистка (P)"),
        new("1e3b23dc333b499097ec252f9bbca08d", "Химчистка", "Профессиональная химчистка (F)"),
        new("de618e3bb6864823ab61cd56d7166dee", "Химчистка", "Профессиональная аквачистка"),
        new("b9a42f17931c43309a19e0b08867734a", "Химчистка", "Не подвергать химчистке"),
        new("c0552581038f454f9ad442846fb2d3a3", "Химчистка", "Не подвергать аквачистке"),
    };

    /// <summary>
    /// Does a linear scan with exact, case-sensitive string equality and returns null when no code
    /// matches.
    /// </summary>
    public static Symbol? Find(string code) => All.FirstOrDefault(s => s.Code == code);
}
}

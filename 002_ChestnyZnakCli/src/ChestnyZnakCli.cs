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
    public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached(
        "Icon", typeof(Geometry), typeof(ButtonIcon), new PropertyMetadata(null, OnIconChanged));
    public static Geometry? GetIcon(DependencyObject element) => (Geometry?)element.GetValue(IconProperty);
    public static void SetIcon(DependencyObject element, Geometry? value) => element.SetValue(IconProperty, value);

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only ContentControls get an icon, and only when a Geometry is set. Setting the icon back
        // to null leaves the content already built by Apply in place.
        if (d is not ContentControl btn || e.NewValue is not Geometry) return;
        // Apply replaces Content, so it waits until the control is loaded. This lets the caption
        // set in markup be in place first.
        if (btn.IsLoaded) Apply(btn);
        else btn.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var btn = (ContentControl)sender;
        // Unsubscribing first makes one icon set apply once. Loaded fires again whenever the
        // control re-enters the visual tree.
        btn.Loaded -= OnLoaded;
        Apply(btn);
    }

    private static void Apply(ContentControl button)
    {
        var icon = GetIcon(button);
        if (icon is null) return;

        // остаётся внутри любой обёртки: голый текст или StackPanel(+Tag)
        var text = button.Content as string
                   ?? (button.Content as StackPanel)?.Tag as string
                   ?? button.Content?.ToString();

        // The 24-pixel box scaled by 0.65 takes about 15.6 pixels in layout.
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
        // The stroke follows the button's Foreground, so the icon changes colour with the caption
        // in disabled or hover states.
        path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = button });

        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The caption is kept in Tag so a later Apply on this StackPanel gets the plain text back
        // instead of nesting wrappers.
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
    public static bool GetAuto(DependencyObject element) => (bool)element.GetValue(AutoProperty);
    public static void SetAuto(DependencyObject element, bool value) => element.SetValue(AutoProperty, value);

    private static void OnAutoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button btn) return;
        // Отписка всегда.
        btn.Loaded -= OnAutoLoaded;
        // Removing the handler before adding it keeps at most one subscription, even if Auto is
        // set true twice.
        if (e.NewValue is true) btn.Loaded += OnAutoLoaded;
    }

    private static void OnAutoLoaded(object sender, RoutedEventArgs e)
    {
        // Только чистые текстовые кнопки: свою иконку и обёртки (StackPanel) не трогаем.
        if (sender is not Button btn || GetIcon(btn) is not null || btn.Content is not string raw) return;

        var key = AutoIconKey(raw);
        // Application.Current can be null, and the key may name no resource or a non-Geometry one.
        // In those cases the button stays text-only.
        if (key is not null && Application.Current?.TryFindResource(key) is Geometry geom)
            SetIcon(btn, geom);
    }

    public static void EnableAuto() { }

    /// <summary>Иконка (ресурс Geometry) по подписи кнопки; одинакова для одной роли в любой вкладке.
    /// Порядок проверок — приоритет в спорных случаях.</summary>
    public static string? AutoIconKey(string raw)
    {
        // A caption such as " + Добавить " becomes "добавить" before matching.
        var t = raw.Trim().TrimStart('+', ' ').Trim().ToLowerInvariant();
        // Captions shorter than four characters never get an auto icon.
        if (t.Length < 4 || t is "ок" or "диагностика" or "нет" or "открыть" or "закрыть" or "применить") return null;
        if (t.StartsWith("диагностика", StringComparison.Ordinal) || t.StartsWith("рецепция", StringComparison.Ordinal)
            || Has("высечки", "бракован"))
            return null;
        // The trailing space means "сбросить" only matches when another word follows it.
        if (Has("сбросить ")) return "SecurityIcon";
        // Checks run top to bottom and the first hit wins. Any caption containing "печат" gets
        // PrintIcon before later rules are tried.
        if (Has("печат")) return "PrintIcon";
        if (Has("перепеч", "вернуть")) return "ReturnIcon";
        if (Has("состоит", "роспуск")) return "GroupIcon";
        if (Has("помощ")) return "HelpIcon";
        if (Has("справочн")) return "DictionaryIcon";
        if (Has("заказ", "комплекта")) return "OrderIcon";
        // Both conditions must hold: a registry or position word, plus an adding verb.
        if (Has("реестр", "должност") && Has("зарегистрир", "внести в ", "добавить", "поставить на учёт")) return "CreateIcon";
        if (Has("шаблон", "файл", "ввод", "харак", "пример")) return "XlsxIcon";
        if (Has("коды")) return "BarcodeIcon";
        if (Has("стоп")) return "LockIcon";
        if (Has("в гис", "движ")) return "GisIcon";
        if (Has("сотрудник", "пользовател")) return "UserIcon";
        if (Has("инвентаризац")) return "CheckIcon";
        if (Has("снять", "отмен")) return "UnlinkIcon";
        if (Has("угар")) return "LineIcon";
        // Equipment captions without "реестр" or "добавить" get PrinterIcon here. The rest fall
        // through to the CreateIcon rule below.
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
        if (t == "создать") return "CreateIcon";
        if (Has("подтверд", "запрос")) return "CheckIcon";
        if (Has("карточк")) return "CardIcon";
        if (Has("код доступа", "пароль", "код контрол")) return "KeyIcon";
        if (Has("проектор", "лента событий", "карта коробов")) return "ViewIcon";
        if (Has("настро")) return "SettingsIcon";
        return null;

        // The match is an ordinal substring test on lowercased text. That is why "ё" and "е"
        // spellings are listed separately.
        bool Has(params string[] parts) => parts.Any(p => t.Contains(p, StringComparison.Ordinal));
    }
}

public static class CareSymbols
{
    /// <summary>
    /// Code is a string, so "050" and "50" are different codes.
    /// </summary>
    public sealed record Symbol(string Code, string Group, string Name);

    public static IReadOnlyList<Symbol> All { get; } = new List<Symbol> {
        new("155", "Окраска", "Окраска основы"),
        new("156", "Окраска", "Окраска отделки верха"),
        new("157", "Окраска", "Окраска стелек"),
        new("159", "Окраска", "Окраска текстильных деталей основы"),
        new("160", "Окраска", "Окраска натуральных деталей основы"),
        new("161", "Окраска", "Окраска искусственных деталей основы"),
        new("162", "Окраска", "Окраска шнурков"),
        new("163", "Окраска", "Окраска деталей низа"),
        new("164", "Окраска", "Окраска отделки низа"),
        new("165", "Окраска", "Окраска основы из овчины"),
        new("166", "Окраска", "Окраска внутренней поверхности"),
        new("167", "Окраска", "Окраска основной детали (see167)"),
        new("168", "Окраска", "Окраска съемных деталей (see168)"),
        new("175", "Окраска", "Окраска деталей основы"),
        new("50", "Очистка", "Чистка основы"),
        new("51", "Очистка", "Чистка отделки верха (see51)"),
        new("52", "Очистка", "Чистка отверстий"),
        new("80", "Ремонт", "Ремонт затылка"),
        new("83", "Ремонт", "Ремонт носка (see83)"),
        new("84", "Ремонт", "Ремонт стелек"),
        new("85", "Ремонт", "Ремонт шнурков"),
        new("86", "Ремонт", "Ремонт затяжки"),
        new("87", "Ремонт", "Ремонт отверстий"),
        new("88", "Ремонт", "Ремонт отделки низа"),
        new("89", "Ремонт", "Ремонт подноска"),
        new("110", "Обработка", "Пропитка основы"),
        new("111", "Обработка", "Пропитка отделки верха"),
        new("112", "Обработка", "Пропитка отверстий"),
        new("113", "Обработка", "Пропитка текстильных деталей основы"),
        new("114", "Обработка", "Пропитка натуральных деталей основы"),
        new("210", "Заклейка", "Гидроизоляция текстильной основы"),
        new("211", "Заклейка", "Гидроизоляция шва заготовки верха"),
        new("212", "Заклейка", "Гидроизоляция шва в носочной части"),
        new("213", "Заклейка", "Гидроизоляция шва в пяточной части"),
        new("214", "Заклейка", "Гидроизоляция шва стельки"),
        new("215", "Заклейка", "Заклейка текстильных изделий"),
    };

    /// <summary>
    /// This is a linear scan with exact ordinal equality and no trimming. It returns null when no
    /// code matches, and the first entry if a code repeats.
    /// </summary>
    public static Symbol? Find(string code) => All.FirstOrDefault(s => s.Code == code);
}
}

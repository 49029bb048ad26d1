/*
 * A TextBlock that shows a caption with an optional round status badge in front of it. Caption and
 * ReceiptStatus share the Refresh callback, so changing either one rebuilds the whole content
 * through Show. Append is a separate helper that works on any TextBlock. It adds a badge and a
 * text fragment without clearing, so several status pieces can go on one line. Badge turns a
 * status string into a success mark, a failure mark or nothing. Its shape and colours come from
 * resource keys that are looked up at runtime.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ChestnyZnakCli;

/// <summary>
/// Текст состояния обработки с цветным значком статуса перед надписью.
/// При смене подписи или статуса надпись собирается заново.
/// </summary>
public sealed class ProcessingStatusText : TextBlock
{
    /// <summary>
    /// The default is an empty string, and every change runs Refresh, so the displayed text follows
    /// the caption.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(ProcessingStatusText),
            new PropertyMetadata(string.Empty, Refresh));

    /// <summary>
    /// Any change to the status also runs Refresh, so the badge is rebuilt or removed along with
    /// the text.
    /// </summary>
    public static readonly DependencyProperty ReceiptStatusProperty =
        DependencyProperty.Register(nameof(ReceiptStatus), typeof(string), typeof(ProcessingStatusText),
            new PropertyMetadata(string.Empty, Refresh));

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public string ReceiptStatus
    {
        get => (string)GetValue(ReceiptStatusProperty);
        set => SetValue(ReceiptStatusProperty, value);
    }

    private static void Refresh(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        ProcessingStatusText view = (ProcessingStatusText)target;
        // Caption can still hold null if it is set to null explicitly, so it becomes an empty
        // string; a null status is passed through because Badge returns no badge for it.
        Show(view, view.ReceiptStatus, view.Caption ?? string.Empty);
    }

    /// <summary>Полная перерисовка: очистка, значок перед текстом.</summary>
    internal static void Show(System.Windows.Controls.TextBlock view, string status, string message)
    {
        // Clearing first removes any badge from an earlier call, so repeated refreshes do not
        // stack badges.
        view.Inlines.Clear();
        view.Text = message;
        var badge = Badge(status);
        if (badge is null)
        {
            return;
        }

        // The badge goes before the existing text; if there is no inline to insert before, it is
        // simply added.
        Inline? first = view.Inlines.FirstInline;
        if (first is not null)
        {
            view.Inlines.InsertBefore(first, badge);
        }
        else
        {
            view.Inlines.Add(badge);
        }
    }

    /// <summary>Дописывает значок (если есть) и фрагмент без очистки текста.</summary>
    internal static void Append(System.Windows.Controls.TextBlock view, string status, string message)
    {
        // Nothing is cleared here, so each call adds its badge and then its text to the end of
        // what is already shown.
        var badge = Badge(status);
        if (badge is not null)
        {
            view.Inlines.Add(badge);
        }

        view.Inlines.Add(new Run(message));
    }

    /// <summary>True - успешный статус (галочка); false - неуспешный (крест); null - статус не из списка, без значка.</summary>
    private static InlineUIContainer? Badge(string? status)
    {
        // The status is upper-cased with invariant rules, so "ok_status_1" also gives true; a null
        // status gives null through ?. and so no badge.
        bool? ok = status?.ToUpperInvariant() switch
        {
            "OK_STATUS_1" or "OK_STATUS_2" or "OK_STATUS_3" => true,
            "BAD_STATUS_1" or "BAD_STATUS_2" or "BAD_STATUS_3" or "BAD_STATUS_4" or "BAD_STATUS_5" or "BAD_STATUS_6" => false,
            _ => null
        };
        if (!ok.HasValue)
        {
            return null;
        }

        // Uniform stretch scales the geometry to fit the 10x10 box whatever its own coordinates
        // are.
        Path mark = new()
        {
            Width = 10,
            Height = 10,
            Stretch = System.Windows.Media.Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round
        };
        // Resource references update when the resources change, for example when the theme is
        // switched.
        mark.SetResourceReference(Path.DataProperty, ok.Value ? "StatusCheckData" : "StatusCrossData");
        mark.SetResourceReference(Shape.StrokeProperty, ok.Value ? "StatusOkForeground" : "StatusBadForeground");

        // A radius of 9 on a 17x17 border makes it a circle, and the right margin of 5 separates
        // it from the text.
        Border dot = new()
        {
            Width = 17,
            Height = 17,
            CornerRadius = new CornerRadius(9),
            Margin = new Thickness(0, 0, 5, 0),
            Child = mark
        };
        dot.SetResourceReference(Border.BackgroundProperty, ok.Value ? "StatusOkBackground" : "StatusBadBackground");
        // Centre baseline alignment centres the badge vertically against the text line.
        return new InlineUIContainer(dot) { BaselineAlignment = System.Windows.BaselineAlignment.Center };
    }
}

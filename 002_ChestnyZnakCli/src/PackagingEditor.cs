using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

/// <summary>
/// The frame of the wizard's packaging pages, built in code: a scrolling column (Panel) for the
/// page's own controls, a box for the codes, rows of action buttons and the result text. An
/// action's error is shown in the result, and while one action runs the others are ignored.
/// </summary>
public abstract class PackagingEditor : UserControl
{
    protected const string ProcessCheck = "Проверить";
    protected const string ProcessSend = "Подписать и отправить";
    protected const string ProcessPrintAdd = "Печать номера";
    protected const string ProcessExport = "Выгрузка в Excel";
    protected const string ProcessNumberLabel = "Номер агрегата";
    protected const string ProcessNoAssigned = "Номер агрегата не подтверждён. Проверьте текущий документ";

    protected StackPanel Panel { get; } = new() { Margin = new(18) };

    protected readonly TextBox Codes = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        MinHeight = 160,
        MaxHeight = 320,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    protected readonly TextBox Result = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        BorderThickness = new(0),
        Background = System.Windows.Media.Brushes.Transparent,
        Margin = new(0, 8, 0, 0),
    };

    bool _busy;

    protected PackagingEditor()
    {
        SetResourceReference(BackgroundProperty, "BgPage");
        Codes.SetResourceReference(FontFamilyProperty, "MonoFont");
        Content = new ScrollViewer { Content = Panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>The window the page is shown in, for dialogs; the main window while it is not shown.</summary>
    protected Window OwnerWindow => Window.GetWindow(this) ?? Application.Current.MainWindow;

    /// <summary>Adds a caption line to the page.</summary>
    protected TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text, Margin = new(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Panel.Children.Add(label);
        return label;
    }

    /// <summary>Adds the codes box under its caption.</summary>
    protected void AddCodeEditor()
    {
        Label("Коды маркировки, по одному в строке");
        Panel.Children.Add(Codes);
    }

    /// <summary>Adds a row for action buttons.</summary>
    protected Panel Toolbar()
    {
        var toolbar = new WrapPanel { Margin = new(0, 10, 0, 0) };
        Panel.Children.Add(toolbar);
        return toolbar;
    }

    /// <summary>
    /// Adds a button that runs the action. A failure's message replaces the result text; a click
    /// while another action of the page runs does nothing.
    /// </summary>
    protected Button ActionButton(Panel panel, string text, Func<Task> onClick)
    {
        var button = new Button { Content = text, Margin = new(0, 0, 8, 8), Padding = new(12, 4, 12, 4) };
        button.SetResourceReference(StyleProperty, "SecondaryButton");
        button.Click += async (_, _) =>
        {
            if (_busy) return;
            _busy = true;
            try
            {
                await onClick();
            }
            catch (Exception exception)
            {
                AppErrorLog.Write(exception, text);
                Result.Text = AppErrorLog.ForUser(exception);
            }
            finally
            {
                _busy = false;
            }
        };
        panel.Children.Add(button);
        return button;
    }

    /// <summary>The codes box's lines, trimmed, without the empty ones.</summary>
    protected List<string> Lines() =>
        Codes.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

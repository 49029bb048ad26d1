/*
 * Adds a help popup to WPF buttons, opened by right-click or F1. Enable registers class-wide
 * handlers so every Button's Loaded event and every Window's right-button-up preview run Attach.
 * Attach adds a bold heading and a wrapped help-text item to the button's context menu, at most
 * once per button. HelpTextRepository finds the text in a dictionary loaded lazily from a JSON
 * file beside the executable. The inherited IsEnabled attached property lets a container turn help
 * off for the buttons inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

public static class ContextHelp
{
    /// <summary>
    /// Explicit lookup key into the help dictionary, tried before any name- or label-based key.
    /// </summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(ContextHelp));

    /// <summary>
    /// Defaults to true and inherits down the element tree, so setting false on a window or panel
    /// disables help for descendant buttons unless a child sets it back.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ContextHelp), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Private marker set once a button's menu has been extended, so repeated Loaded events or
    /// right-clicks do not add the help items again.
    /// </summary>
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached("Attached", typeof(bool), typeof(ContextHelp), new PropertyMetadata(false));

    public static void SetKey(DependencyObject element, string? value) => element.SetValue(KeyProperty, value);
    public static string? GetKey(DependencyObject element) => element.GetValue(KeyProperty) as string;
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    /// <summary>
    /// Passing true for handledEventsToo makes both handlers run even when another handler already
    /// marked the event handled.
    /// </summary>
    public static void Enable()
    {
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(ButtonLoaded), true);
        EventManager.RegisterClassHandler(typeof(System.Windows.Window), UIElement.PreviewMouseRightButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler(WindowRightClick), true);
    }

    /// <summary>
    /// Walks up from the element under the cursor to the nearest Button and opens its help menu
    /// below it; otherwise the event is left untouched.
    /// </summary>
    private static void WindowRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var window = sender as System.Windows.Window;
        if (window is null) return;

        var point = e.GetPosition(window);
        // HitTest returns null when nothing is under the point, which skips the loop and the menu.
        DependencyObject? hit = VisualTreeHelper.HitTest(window, point)?.VisualHit;
        while (hit is not null && hit is not System.Windows.Controls.Button)
        {
            hit = VisualTreeHelper.GetParent(hit);
        }

        if (hit is System.Windows.Controls.Button button && Attach(button))
        {
            // Attach only returns true after it has assigned ContextMenu, on this call or an
            // earlier one.
            var menu = button.ContextMenu!;
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Attaching on load means the menu and the F1 handler exist before the first right-click.
    /// </summary>
    private static void ButtonLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button)
        {
            Attach(button);
        }
    }

    /// <summary>
    /// Returns true when the button carries the help menu, false when help is disabled or the
    /// button is excluded.
    /// </summary>
    private static bool Attach(System.Windows.Controls.Button button)
    {
        if (!GetIsEnabled(button))
        {
            return false;
        }

        // Excludes buttons whose name starts with the value from j.daltedor.rze(), and unnamed
        // buttons that live inside a control template.
        if (button.Name.StartsWith(j.daltedor.rze(), System.StringComparison.Ordinal) ||
            (button.TemplatedParent is not null && string.IsNullOrEmpty(button.Name)))
        {
            return false;
        }

        if ((bool)button.GetValue(AttachedProperty))
        {
            return true;
        }

        button.SetValue(AttachedProperty, true);

        var help = HelpTextRepository.Resolve(button);
        // An existing menu is kept and extended, with a separator only when it already has items;
        // a menu with two items ends with five.
        var menu = button.ContextMenu ?? new System.Windows.Controls.ContextMenu();
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new System.Windows.Controls.Separator());
        }

        menu.Items.Add(new System.Windows.Controls.MenuItem { Header = j.daltedor.rzf(), FontWeight = FontWeights.SemiBold });
        // MaxWidth 360 with wrapping keeps long help text from stretching the menu across the
        // screen.
        menu.Items.Add(new System.Windows.Controls.MenuItem
        {
            Header = new System.Windows.Controls.TextBlock { Text = help, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 360 }
        });
        button.ContextMenu = menu;
        // Lets the menu open on disabled buttons too.
        System.Windows.Controls.ContextMenuService.SetShowOnDisabled(button, true);
        // PreviewKeyDown reaches the button only when focus is on or inside it, so F1 opens the
        // help of the focused button.
        System.Windows.Input.KeyEventHandler keyHandler = (_, args) =>
        {
            if (args.Key != System.Windows.Input.Key.F1)
            {
                return;
            }

            menu.PlacementTarget = button;
            menu.IsOpen = true;
            args.Handled = true;
        };

        button.PreviewKeyDown += keyHandler;
        return true;
    }
}

internal static class HelpTextRepository
{
    /// <summary>
    /// Lazy defers reading the file to the first Resolve and keeps the dictionary for the rest of
    /// the process.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Texts = new(Load);

    /// <summary>
    /// Lookup order is explicit key, "WindowType.Name", Name, "Label.&lt;label&gt;", string
    /// tooltip, then a type template. A Button named SaveButton in MainWindow with content "Save"
    /// tries "MainWindow.SaveButton", "SaveButton", "Label.Save", its tooltip, then "Button" with
    /// {name} set to Save.
    /// </summary>
    public static string Resolve(System.Windows.Controls.Control control)
    {
        var texts = Texts.Value;
        var key = ContextHelp.GetKey(control);
        // A key that is absent from the dictionary falls through to the later lookups instead of
        // failing.
        if (!string.IsNullOrWhiteSpace(key) && texts.TryGetValue(key, out var selected))
        {
            return selected;
        }

        // Controls outside any window use the value from j.daltedor.ple() as the view prefix.
        var viewName = Window.GetWindow(control)?.GetType().Name ?? j.daltedor.ple();
        if (!string.IsNullOrWhiteSpace(control.Name))
        {
            if (texts.TryGetValue($"{viewName}.{control.Name}", out var withView))
            {
                return withView;
            }

            if (texts.TryGetValue(control.Name, out var byName))
            {
                return byName;
            }
        }

        var label = GetLabel(control);
        if (label.Length > 0 && texts.TryGetValue("Label." + label, out var byLabel))
        {
            return byLabel;
        }

        if (control.ToolTip is string toolTip && !string.IsNullOrWhiteSpace(toolTip))
        {
            return toolTip;
        }

        // CheckBox, RadioButton and DataGridColumnHeader derive from ButtonBase, so their arms
        // must precede the ButtonBase arm or they would get the "Button" text.
        var fallbackKey = control switch
        {
            System.Windows.Controls.Primitives.DataGridColumnHeader => "DataGridColumnHeader",
            System.Windows.Controls.CheckBox => "CheckBox",
            System.Windows.Controls.RadioButton => "RadioButton",
            System.Windows.Controls.Primitives.ButtonBase => "Button",
            System.Windows.Controls.ComboBox => "ComboBox",
            System.Windows.Controls.DatePicker => "DatePicker",
            System.Windows.Controls.Expander => "Expander",
            System.Windows.Controls.Slider => "Slider",
            _ => "Field",
        };

        // A missing template yields an empty string; otherwise {name} becomes the label, or
        // "Элемент" when there is no label.
        return texts.GetValueOrDefault(fallbackKey, "").Replace("{name}", label.Length > 0 ? label : "Элемент", StringComparison.Ordinal);
    }

    /// <summary>
    /// HeaderedContentControl derives from ContentControl, so string Content wins over Header when
    /// both are set.
    /// </summary>
    private static string GetLabel(System.Windows.Controls.Control control) => control switch
    {
        System.Windows.Controls.ContentControl { Content: string text } => text.Trim(),
        System.Windows.Controls.ContentControl { Content: System.Windows.Controls.StackPanel { Tag: string label } } => label.Trim(),
        System.Windows.Controls.HeaderedContentControl { Header: string header } => header.Trim(),
        _ => j.daltedor.ple()
    };

    /// <summary>
    /// Keys read from the file match case-sensitively, since PropertyNameCaseInsensitive does not
    /// affect dictionary keys; only the fallback dictionaries ignore case. A JSON null yields an
    /// empty dictionary, and any read or parse failure yields only the Button and Field templates.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, j.daltedor.rzw());
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            }) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Button"] = "Подтвердите выбранное действие.",
                ["Field"] = "Проверьте значение и подтвердите выбранное действие.",
            };
        }
    }
}

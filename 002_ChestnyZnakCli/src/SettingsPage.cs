/*
 * Builds one card per navigation section from the main window that has configurable items: a box
 * to rename the section, and per item a visibility checkbox, a rename box and up/down buttons.
 * Every edit goes through Change, which loads the stored layout, applies the edit, saves it and
 * has the main window reapply its menu. Reordering and reset also rebuild the page so positions
 * and arrow states are recomputed. The stored layout is read here only for the checkbox states;
 * names and order come from the main window's current sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

/// <summary>Настройки: переименование секций и пунктов меню, скрытие пунктов и их порядок внутри секции
/// (кнопками вверх/вниз). Сброс к исходному виду — с подтверждением.</summary>
internal sealed class SettingsPage : UserControl
{
    private readonly MainWindow _main;
    private readonly StackPanel _sections = new();

    public SettingsPage(MainWindow main)
    {
        _main = main;
        var stack = new StackPanel { MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Settings, Style = (Style)Application.Current.FindResource(L10n.Res.PageTitleStyle),
        });
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Ui.Settings_Hint, TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(L10n.Res.MutedTextBrush),
            Margin = new Thickness(0, 6, 0, 0),
        });
        stack.Children.Add(_sections);

        var reset = new Button
        {
            Content = L10n.Ui.Settings_Reset,
            Style = (Style)Application.Current.FindResource(L10n.Res.SecondaryButtonStyle),
            Height = 34, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0),
        };
        reset.Click += (_, _) =>
        {
            // Only a Yes answer continues.
            if (System.Windows.MessageBox.Show(Window.GetWindow(this)!, L10n.Ui.Settings_ResetConfirm,
                    L10n.Settings, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Clears the stored layout first, so the menu that the main window reapplies and the
            // editors that Build recreates both show the default names and order.
            NavLayoutStore.Reset();
            _main.ApplyNavLayout();
            Build();
        };
        stack.Children.Add(reset);
        Content = stack;
        Build();
    }

    /// <summary>Загружает раскладку, применяет правку, сохраняет её и перерисовывает меню.</summary>
    private void Change(Action<NavLayout> change, bool rebuild = false)
    {
        // The layout is reloaded before every edit, so each change builds on what is stored rather
        // than on a copy kept by the page.
        var layout = NavLayoutStore.Load();
        change(layout);
        NavLayoutStore.Save(layout);
        _main.ApplyNavLayout();
        if (rebuild) Build();
    }

    private void Build()
    {
        // Clearing first lets Build run again after a reorder or reset without adding duplicate
        // cards.
        _sections.Children.Clear();
        var save = NavLayoutStore.Load();
        foreach (var section in _main.NavSections())
        {
            // Row positions and the up/down limits below count only these filtered items.
            var items = section.Items.Where(_main.CanConfigureNav).ToList();
            if (items.Count == 0) continue; // секция без настраиваемых пунктов не показывается

            var stack = new StackPanel();
            var key = section.Key;
            {
                var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                heading.Children.Add(new TextBlock
                {
                    Text = L10n.Ui.Settings_SectionName, VerticalAlignment = VerticalAlignment.Center,
                    Width = 70, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(L10n.Res.MutedTextBrush),
                });
                var headerBox = new TextBox
                {
                    Text = section.Header.Text, Width = 300, HorizontalAlignment = HorizontalAlignment.Left,
                    FontWeight = FontWeights.SemiBold, ToolTip = L10n.Ui.Settings_RenameTip + section.Key,
                };
                // The section title is stored under the prefixed key. Because the section key is
                // passed as the original, blank text or text equal to the key deletes the stored
                // title.
                headerBox.LostFocus += (_, _) => Change(l => SetTitle(l, L10n.SectionTitleKeyPrefix + key, headerBox.Text, key));
                heading.Children.Add(headerBox);
                stack.Children.Add(heading);
            }
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var name = item.Name!;
                var original = _main.OriginalNavTitle(item);
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };

                var show = new CheckBox
                {
                    IsChecked = !save.Hidden.Contains(name),
                    IsEnabled = MainWindow.CanHideNav(item), // пункт обязательного экрана не скрыть
                    VerticalAlignment = VerticalAlignment.Center, Width = 30,
                    ToolTip = MainWindow.CanHideNav(item) ? L10n.Ui.Settings_Shown : L10n.Ui.Settings_Fixed,
                };
                // The handlers are attached after IsChecked is set in the initializer, so building
                // the row does not trigger a save.
                show.Checked += (_, _) => Change(l => l.Hidden.Remove(name));
                show.Unchecked += (_, _) => Change(l => l.Hidden.Add(name));
                row.Children.Add(show);

                var title = new TextBox
                {
                    Text = item.Content as string ?? original, Width = 300,
                    HorizontalAlignment = HorizontalAlignment.Left, ToolTip = L10n.Ui.Settings_RenameTip + original,
                };
                // Saves when focus leaves the box, not on each keystroke.
                title.LostFocus += (_, _) => Change(l => SetTitle(l, name, title.Text, original));
                var up = Arrow(L10n.Ui.Settings_Up, L10n.Ui.Settings_MoveUpTip);
                var down = Arrow(L10n.Ui.Settings_Down, L10n.Ui.Settings_MoveDownTip);
                // The first row cannot move up and the last cannot move down, so Swap always gets
                // valid indexes. A lone item has both arrows disabled.
                up.IsEnabled = i > 0; down.IsEnabled = i < items.Count - 1;
                // The full order of this section's configurable items. Each move stores the whole
                // list under the section key.
                var names = items.Select(b => b.Name!).ToList();
                // The loop variable i is shared by every lambda, so without this copy each button
                // would see the value i has after the loop.
                var position = i;
                // Example: with names [A, B, C], Up on B (position 1) stores [B, A, C]. The
                // rebuild then redraws the rows from the main window's sections.
                up.Click += (_, _) => Change(l => l.Order[key] = Swap(names, position, position - 1), rebuild: true);
                down.Click += (_, _) => Change(l => l.Order[key] = Swap(names, position, position + 1), rebuild: true);
                DockPanel.SetDock(down, Dock.Right);
                DockPanel.SetDock(up, Dock.Right);
                var arrows = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
                arrows.Children.Add(up);
                arrows.Children.Add(down);
                row.Children.Add(title);
                row.Children.Add(arrows);
                // Without this, the last child (the arrows) would stretch to fill the rest of the
                // row.
                row.LastChildFill = false;
                stack.Children.Add(row);
            }
            _sections.Children.Add(new Border
            {
                Background = (System.Windows.Media.Brush)Application.Current.FindResource(L10n.Res.CardBrush),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource(L10n.Res.InputBorderBrush),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 12, 0, 0),
                Child = stack,
            });
        }
    }

    /// <summary>
    /// Creates the small secondary-style button used for both arrows.
    /// </summary>
    private static Button Arrow(string text, string tip) => new()
    {
        Content = text, Width = 32, Height = 28, Padding = new Thickness(0),
        Margin = new Thickness(0, 0, 4, 0), ToolTip = tip,
        Style = (Style)Application.Current.FindResource(L10n.Res.SecondaryButtonStyle),
    };

    private static List<string> Swap(List<string> names, int a, int b)
    {
        // Swapping a copy leaves the captured names list unchanged, so each click stores a new
        // list.
        var list = names.ToList();
        (list[a], list[b]) = (list[b], list[a]);
        return list;
    }

    private static void SetTitle(NavLayout layout, string key, string value, string original)
    {
        // Trimming means " Orders " with original "Orders" is treated as unchanged. Blank or
        // unchanged text removes the entry, so Titles keeps only real renames.
        value = value.Trim();
        if (value.Length == 0 || value == original) layout.Titles.Remove(key);
        else layout.Titles[key] = value;
    }
}

/*
 * Shows a picker button and, on click, a dialog for choosing saved marking codes of the
 * organisation connected in the main window, then hands the chosen codes to a caller-supplied
 * callback. Pick and PickOrders both go through PickCore. PickCore reads the organisation INN and
 * loads group summaries from CodePoolStore, passing the product group only in orders mode. It
 * shows a message and returns null when there is no organisation, loading fails or nothing is
 * stored. Otherwise it returns the dialog's selection, and only when the dialog is confirmed.
 * StatusName maps the known status strings to display names.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli
{
    /// <summary>
    /// Кнопка «Из сохранённых» и выбор кода(ов) из сохранённых в базе. Выбранные
    /// коды передаются в список ввода.
    /// </summary>
    public static class PoolCodePicker
    {
        /// <summary>Кнопка входа в окно выбора; productGroup — вид товара вкладки.</summary>
        public static Button CreateButton(Func<string> productGroup, Action<List<string>> add, string text = "Из сохранённых")
        {
            // productGroup is a Func, so it is read at each click and gives the tab's current kind
            // rather than the one at creation.
            var b = new Button
            {
                Content = text,
                Style = (Style)Application.Current.FindResource(Strings.PoolPicker.PoolPickerButtonStyleKey()),
                ToolTip = Strings.PoolPicker.PoolPickerTooltip()
            };
            ButtonIcon.SetIcon(b, (Geometry)Application.Current.FindResource(Strings.PoolPicker.PoolPickerIconKey()));
            b.Click += (_, _) =>
            {
                var picked = Pick(Window.GetWindow(b), productGroup());
                // Null results (cancel, errors, empty store) and empty lists are both skipped, so
                // add only receives at least one code.
                if (picked is { Count: > 0 }) add(picked);
            };
            return b;
        }

        /// <summary>Все сохранённые коды всех видов товара и статусов.</summary>
        public static List<string> Pick(Window owner, string productGroup)
        {
            return PickCore(owner, productGroup, false);
        }

        /// <summary>Только выданные коды под выбранный вид товара.</summary>
        public static List<string> PickOrders(Window owner, string productGroup)
        {
            return PickCore(owner, productGroup, true);
        }

        private static List<string> PickCore(Window owner, string productGroup, bool ordersOnly)
        {
            // If the main window is not a MainWindow, inn becomes empty and the "no organisation"
            // message is shown instead.
            var inn = (Application.Current.MainWindow as MainWindow)?.ConnectedOrganisationInn.Trim() ?? "";
            if (inn.Length == 0)
            {
                MessageBox.Show(owner, Strings.PoolPicker.PoolPickerNoOrganisation(),
                    Strings.PoolPicker.PoolPickerTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            IReadOnlyList<CodePoolGroupSummary> groups;
            try
            {
                // In general mode every filter argument is null. In orders mode the product group
                // goes along with the flag.
                groups = CodePoolStore.LoadGroups(inn, ordersOnly ? productGroup : null, null, null,
                    ordersOnly);
            }
            catch (Exception ex)
            {
                // Any load exception becomes an error box with its message appended, and the
                // caller gets null.
                MessageBox.Show(owner, Strings.PoolPicker.PoolPickerLoadError() + ex.Message,
                    Strings.PoolPicker.PoolPickerTitle(), MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            if (groups.Count == 0)
            {
                var emptyText = ordersOnly ? Strings.PoolPicker.PoolPickerNoOrders() : Strings.PoolPicker.PoolPickerEmpty();
                MessageBox.Show(owner, emptyText, ordersOnly ? Strings.PoolPicker.PoolPickerOrdersTitle() : Strings.PoolPicker.PoolPickerTitle(),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            var win = new PoolCodePickerWindow(inn, groups, productGroup, ordersOnly) { Owner = owner };
            // Selected is returned only when ShowDialog yields true. Closing or cancelling gives
            // null.
            return win.ShowDialog() == true ? win.Selected : null;
        }

        /// <summary>Понятное имя статуса кода маркировки, остальное — как есть.</summary>
        public static string StatusName(string status) => status switch
        {
            _ when status == Strings.PoolPicker.StatusPrinted() => Strings.PoolPicker.StatusPrintedName(),
            _ when status == Strings.PoolPicker.StatusIntroduced() => Strings.PoolPicker.StatusIntroducedName(),
            _ when status == Strings.PoolPicker.StatusRemain() => Strings.PoolPicker.StatusRemainName(),
            _ when status == Strings.PoolPicker.StatusApplied() => Strings.PoolPicker.StatusAppliedName(),
            _ => status
        };
    }
}

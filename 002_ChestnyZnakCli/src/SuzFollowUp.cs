/*
 * Chooses which follow-up document operation the user may take after a release order, from the
 * product group and the release method. Options builds candidate choices: the Open operation for
 * production orders, or otherwise the document SuzReference maps the method to. It then drops
 * choices that ProductGroupRules marks unavailable for the group, and CanContinue, CanRemark and
 * Choose all build on that list. ResolveMethod uses Normalize to reconcile a saved method with the
 * emission types of an order's codes, and throws unless they agree on exactly one method. Choose
 * returns the chosen operation string, or null on cancel, using the modal window from
 * CreateChoiceDialog, which reports the pick through its Tag. The window needs the application
 * resources AppBackground, TextPrimary, TextSecondary and GhostButton, because FindResource throws
 * when a key is missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

/// <summary>Choice of the valid official confirmation/rejection action after a SUZ order release.</summary>
public static class SuzFollowUp
{
    /// <summary>
    /// Operation is the value handed back to callers; Title and Description only label the dialog
    /// button.
    /// </summary>
    public sealed record Choice(string Operation, string Title, string Description);

    /// <summary>The choice that opens the remark document: the one CanRemark looks for.</summary>
    public const string RemarkButton = SuzWorkspaceOperations.DocumentOperations.Open;

    public static IReadOnlyList<Choice> Options(string group, string method)
    {
        // Trimming and upper-casing make the PRODUCTION_ORDER test and the SuzReference lookups
        // ignore case and surrounding spaces.
        method = method?.Trim().ToUpperInvariant();
        // Production orders offer the confirmation (the rejection is no operation of the document
        // wizard, so it is not offered); other methods have at most one confirming document, or
        // none.
        var choices = method == "PRODUCTION_ORDER"
            ? new[]
            {
                new Choice(SuzWorkspaceOperations.DocumentOperations.Open, "Подтвердить ввод в оборот", "UPD785 формируется сначала на стороне участника, затем подтверждается в ГИС МТ"),
            }
            : SuzReference.FollowUpDocument(method) is { } document
                ? [new Choice(document, "Подтвердить " + SuzReference.FollowUpActionName(method), "")]
                : [];
        // The group filter can empty the list, even for production orders, and an empty list makes
        // CanContinue false and Choose throw.
        return choices.Where(choice => ProductGroupRules.IsDocumentAvailable(choice.Operation, group)).ToArray();
    }
    /// <summary>
    /// With no method yet, continuing depends only on whether the group has the production-orders
    /// workspace or the Open document.
    /// </summary>
    public static bool CanContinue(string group, string method) => string.IsNullOrWhiteSpace(method)
        ? ProductGroupRules.IsWorkspaceAvailable("/v4/prod_orders", group) || ProductGroupRules.IsDocumentAvailable(SuzWorkspaceOperations.DocumentOperations.Open, group)
        : Options(group, method).Count > 0;
    /// <summary>
    /// True only when the Open operation survives the group filter.
    /// </summary>
    public static bool CanRemark(string group, string method) => Options(group, method)
        .Any(c => c.Operation == SuzWorkspaceOperations.DocumentOperations.Open);
    public static string ResolveMethod(string? savedMethod, IEnumerable<string> emissions)
    {
        var requested = Normalize(savedMethod);
        // Emission-type constants and the old aliases are mapped to release-method constants
        // first, so codes with equal emission types collapse to one value.
        var emitted = emissions.Select(Normalize).Distinct(StringComparer.Ordinal).ToArray();
        // Throws when there are no emissions, when they map to several methods, or when the single
        // value is empty.
        if (emitted.Length != 1 || emitted[0].Length == 0) throw new InvalidOperationException("Этот заказ содержит привязки к разным способам или вероятным коллекциям; UPD/сопроводительное письмо сформированы быть не могут.");
        // An empty saved method accepts the emitted one. For example, saved null with emissions
        // ["ZERO"] returns SuzReference.RetailReleaseMethod.
        if (requested.Length > 0 && requested != emitted[0])
            throw new InvalidOperationException("Выбранный способ вывода не совпадает с плановым заказом; выберите фактический способ и сформируйте UPD заново.");
        return emitted[0];
    }
    public static string? Choose(Window owner, string group, string method)
    {
        var choices = Options(group, method);
        // Throwing here keeps callers from opening an empty dialog.
        if (choices.Count == 0) throw new InvalidOperationException($"Этот способ вывода ({SuzReference.ReleaseMethodTypeToRu(method)}) для группы «{ProductGroups.ToRu(group)}» не поддерживает UPD по ГИС МТ.");
        // A single option is taken without asking, except for production orders, where the dialog
        // always appears.
        if (!string.Equals(method, "PRODUCTION_ORDER", StringComparison.OrdinalIgnoreCase) && choices.Count == 1) return choices[0].Operation;

        var dialog = CreateChoiceDialog(owner, group, method);
        dialog.ShowDialog();
        // Tag is set only by a choice button, so closing the window or pressing Cancel returns
        // null.
        return dialog.Tag as string;
    }
    /// <summary>
    /// Options is evaluated again here, so the buttons match what Choose counted. The caller must
    /// show the window and read Tag afterwards.
    /// </summary>
    public static Window CreateChoiceDialog(Window owner, string group, string method)
    {
        // Эта форма является официальной альтернативой, а не дополнительным действием рядом с ней.
        var dialog = new Window
        {
            Title = "Официальный ответ на заказ",
            Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            Background = (Brush)Application.Current.FindResource("AppBackground"),
            UseLayoutRounding = true, SnapsToDevicePixels = true,
        };
        // The fixed width with SizeToContent lets long texts wrap while the height grows to fit.
        var panel = new StackPanel { Margin = new Thickness(22), Width = 560 };
        panel.Children.Add(new TextBlock
        {
            Text = "Выводимый заказ уже создан",
            FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("TextPrimary"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Группа «" + ProductGroups.ToRu(group) + "», " + SuzReference.ReleaseMethodTypeToRu(method),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
            Foreground = (Brush)Application.Current.FindResource("TextSecondary"), LineHeight = 21,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Если ГИС МТ присылает ошибку, не повторяйте операцию слепо с тем же ключом: сначала проверьте номер операции этим же API-ключом.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 16),
            Foreground = (Brush)Application.Current.FindResource("TextSecondary"), LineHeight = 21,
        });

        // One button per option, in the order Options returns them.
        foreach (var choice in Options(group, method))
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = choice.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            });
            // Choices for methods other than production orders carry an empty description, so
            // their buttons show only the title.
            if (!string.IsNullOrWhiteSpace(choice.Description)) content.Children.Add(new TextBlock
            {
                Text = choice.Description, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 7, 0, 0), FontSize = 13, FontWeight = FontWeights.Normal, LineHeight = 20,
                Foreground = (Brush)Application.Current.FindResource("TextSecondary"),
            });
            var button = new Button
            {
                Content = content, Tag = choice.Operation,
                Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Thickness(18, 16, 18, 16), MinHeight = 130, Style = (Style)Application.Current.FindResource("GhostButton"),
            };
            // A foreach variable is fresh on each iteration, so each handler stores its own
            // button's operation.
            button.Click += (_, _) => { dialog.Tag = choice.Operation; dialog.Close(); };
            panel.Children.Add(button);
        }
        // IsCancel makes Esc or this button close the window without setting Tag.
        panel.Children.Add(new Button
        {
            Content = "Отмена", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0), MinWidth = 100, Style = (Style)Application.Current.FindResource("GhostButton"),
        });
        dialog.Content = panel;
        return dialog;
    }

    /// <summary>
    /// Legacy method names, and the emission types True API gives for made and imported codes, are
    /// mapped to the current reference constants; null becomes empty, and all other values pass
    /// through trimmed and upper-cased.
    /// </summary>
    internal static string Normalize(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        EmissionType.SelfMade => ReleaseMethodType.SelfMade,
        EmissionType.Unmanaged => ReleaseMethodType.Unmanaged,
        "ZERO" => SuzReference.RetailReleaseMethod,
        "CROSSBORDER" => SuzReference.ExportReleaseMethod,
        null => "",
        var method => method,
    };
}

/*
 * Helpers the wizard uses to read a special-symbol value from the invoice XML, to list the
 * accepted spellings of VAT rates, and to check whether a route or a sender draft matches what is
 * on screen now.
 */
using System.Text.Json;
using System.Net.Http;
using Microsoft.Win32;
using System;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow
{
    /// <summary>
    /// The УстановлСпецСимв list is looked for directly under the tag, then under Подписант, then
    /// under СвОрг. The first found wins, and an item's display text is preferred over its value.
    /// SingleOrDefault gives null for an empty list and throws if the list has more than one item.
    /// </summary>
    private static string? GetSignatureTag(string tag, ref QueryState state)
    {
        var tagElement = state.invoice?.Element(tag);
        var list = tagElement?.Element("УстановлСпецСимв")
            ?? tagElement?.Element("Подписант")?.Element("УстановлСпецСимв")
            ?? tagElement?.Element("СвОрг")?.Element("УстановлСпецСимв");
        return list?.Elements().Select(item =>
            (string?)item.Attribute("ТекстДляОтображения")
            ?? (string?)item.Attribute("Значение")).SingleOrDefault();
    }
    /// <summary>
    /// The match ignores case.
    /// </summary>
    private static readonly HashSet<string> AllowedVatRates = new(StringComparer.OrdinalIgnoreCase)
    {
        "без НДС", "0%", "10%", "20%", "5%", "7%", "10/110", "20/120",
        "5/105", "7/107", "10/100", "20/100", "5/100", "7/100",
        "18%", "22%", "восстановленный", "выделенный"
    };
    /// <summary>
    /// The picked route wins over the sent route, and the sent route wins over the saved preset.
    /// </summary>
    private bool IsBuyerInfoSource(BuyerEdoRoute route) => route.Id == (_pickedRoute ?? _sentRoute ?? _savedPreset);
    private bool HasCurrentSender(ref SenderDraft draft) =>
        BuyerInnTextBox.Text.Trim() == draft.recipientInn && SelectedBuyerRouteId() == draft.recipientId &&
        ManualBuyerRouteCheck.IsChecked.GetValueOrDefault() == draft.manualRoute;
}

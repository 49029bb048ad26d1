/*
 * Shows the card selected in CardsGrid as a text report. The card is fetched by GTIN through
 * _client, and the report is displayed in a modal GeneratedDocumentPreviewWindow owned by
 * OwnerWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli
{
    public partial class NationalCatalogWindow : UserControl
    {
        private async Task ViewSelectedCardAsync()
        {
            // A missing selection or a blank GTIN stops here with an information box, so no
            // request is sent and the busy state is left unchanged.
            if (CardsGrid.SelectedItem is not NationalCatalogCardRow row || string.IsNullOrWhiteSpace(row.Gtin))
            {
                MessageBox.Show(OwnerWindow, NationalCatalogWindowText.ChooseCardBeforeOpen, NationalCatalogWindowText.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                SetBusy(true);
                StatusText.Text = NationalCatalogWindowText.OpeningSelectedCard;

                // Only one GTIN is sent, so only the first returned card is used. An empty result
                // becomes an exception, which the catch below handles.
                var cards = await _client.GetProductInfoAsync(new[] { row.Gtin });
                var card = cards.FirstOrDefault() ?? throw new InvalidOperationException(NationalCatalogWindowText.ApiReturnedNoCardForGtin);
                var report = new StringBuilder();
                report.AppendLine($"{NationalCatalogWindowText.GtinLabel} {row.Gtin}");
                report.AppendLine($"{NationalCatalogWindowText.GoodIdLabel} {row.GoodId}");
                // Prefers the name from the API card and falls back to the grid row's name when
                // that is null.
                report.AppendLine($"{NationalCatalogWindowText.ProductLabel} {card.GoodName ?? row.GoodName}");
                report.AppendLine($"{NationalCatalogWindowText.StatusLabel} {row.StatusDisplay} / {row.DetailedStatusDisplay}");
                report.AppendLine();

                // A null attribute list is treated as empty, and attributes with blank values are
                // skipped. A non-blank value type is appended after ValueTypePrefix.
                foreach (var attr in card.GoodAttrs ?? new List<ProductAttribute>())
                {
                    if (string.IsNullOrWhiteSpace(attr.AttrValue))
                    {
                        continue;
                    }

                    var type = string.IsNullOrWhiteSpace(attr.AttrValueType) ? NationalCatalogWindowText.Empty : $"{NationalCatalogWindowText.ValueTypePrefix}{attr.AttrValueType}";
                    report.AppendLine($"{attr.AttrName}: {attr.AttrValue}{type}");
                }

                // Busy state is cleared before ShowDialog because the modal call does not return
                // until the preview closes. The catch also clears it for failures anywhere in the
                // block.
                StatusText.Text = NationalCatalogWindowText.Empty;
                SetBusy(false);

                var window = new GeneratedDocumentPreviewWindow($"{NationalCatalogWindowText.CardPrefix}{row.Gtin}", report.ToString()) { Owner = OwnerWindow };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                SetBusy(false);
                StatusText.Text = NationalCatalogWindowText.CannotOpenCard;
                MessageBox.Show(OwnerWindow, AppErrorLog.ForUser(ex), NationalCatalogWindowText.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}

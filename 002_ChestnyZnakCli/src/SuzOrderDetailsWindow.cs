/*
 * Shows one order as a read-only WPF window: a label–value card of order properties, a close
 * button and a grid of order lines. The constructor builds the layout, picks grid columns by
 * whether `order.Parts` is null, and fills `_lines` from `order.Positions` using only the order's
 * own data. Once the window has loaded, `LoadNamesAsync` queries the national catalog and
 * overwrites each line's name, kind and TNVED code in place. It then refreshes the grid, because
 * `Line` raises no change notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ChestnyZnakCli;

/// <summary>Карточка заказа СУЗ: параметры заказа и состав — номенклатура по GTIN
/// и код заказа СУЗ для каждой позиции.</summary>
internal sealed class SuzOrderDetailsWindow : Window
{
    /// <summary>
    /// This is the grid's `ItemsSource`. `LoadNamesAsync` changes its items in place rather than
    /// replacing them, so the grid needs an explicit refresh afterwards.
    /// </summary>
    private readonly ObservableCollection<Line> _lines = new();
    private readonly DataGrid _grid;

    /// <summary>Строка состава заказа: GTIN, наименование и код заказа СУЗ.</summary>
    public sealed class Line
    {
        public int Number { get; init; }
        public string OrderId { get; init; } = "";
        public string Gtin { get; init; } = "";
        /// <summary>
        /// The "—" default is the marker `LoadNamesAsync` uses for a line that still has no name.
        /// </summary>
        public string Name { get; set; } = "—";
        public string Kind { get; set; } = "";
        public string Tnved { get; set; } = "";
        public int Ordered { get; init; }
        public int Issued { get; init; }
        public int Left { get; init; }
        public string Status { get; init; } = "";
        public string? RejectionReason { get; init; }
    }

    public SuzOrderDetailsWindow(OrderInfo order, string releaseMethodText, string comment, NationalCatalogClient catalog)
    {
        Title = "Заказ №" + order.OrderId;
        Width = 1100;
        Height = 620;
        MinWidth = 760;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // `FindResource` throws if the key is missing from application resources, so every theme
        // key used here must be defined.
        Background = (Brush)Application.Current.FindResource("T_PageBg");

        var root = new DockPanel { Margin = new Thickness(20) };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = "Заказ в СУЗ", Style = (Style)Application.Current.FindResource("T_SectionTitle") });

        var info = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        info.ColumnDefinitions.Add(new ColumnDefinition());
        Row(info, "Код заказа", order.OrderId ?? "—");
        Row(info, "Создан", order.CreatedTimestampDisplay);
        Row(info, "Товарная группа", order.ProductGroupDisplay);
        Row(info, "Способ выпуска", releaseMethodText);
        Row(info, "Статус заказа", order.OrderStatusRu);
        Row(info, "Этикетки получены", order.CodesProgressDisplay);
        // An empty comment adds no row, but `comment` must not be null.
        if (comment.Length > 0)
        {
            Row(info, "Комментарий", comment);
        }

        header.Children.Add(new Border
        {
            Background = (Brush)Application.Current.FindResource("T_CardBgAlt"),
            BorderBrush = (Brush)Application.Current.FindResource("T_Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 10, 16, 10),
            Child = info,
        });
        header.Children.Add(new TextBlock { Text = "Состав", FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 0) });
        // The header is docked top and the button bottom before the grid is added, so the grid, as
        // the last child, fills the space left between them.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var close = new Button
        {
            Content = "Закрыть",
            IsCancel = true,
            Style = (Style)Application.Current.FindResource("T_OutlineButton"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // `IsCancel` makes Escape trigger this same `Click` handler.
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        _grid = new DataGrid
        {
            ItemsSource = _lines,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
        };
        // The layout has two forms. Without `Parts`, the grid shows a running number plus
        // per-position order code, counts and status. With `Parts`, it shows only the padded GTIN
        // and the catalog fields.
        if (order.Parts == null)
        {
            _grid.Columns.Add(Column("№", "Number", 46));
        }
        if (order.Parts != null)
        {
            _grid.Columns.Add(Column("GTIN партии", "Gtin", 285));
        }
        _grid.Columns.Add(Column("Тип продукта", "Kind", 140));
        _grid.Columns.Add(Column("Наименование", "Name", 0, star: true));
        _grid.Columns.Add(Column("ТНВЭД", "Tnved", 100));
        if (order.Parts == null)
        {
            _grid.Columns.Add(Column("Код заказа", "OrderId", 150));
            _grid.Columns.Add(Column("Заказано кодов", "Ordered", 110));
            _grid.Columns.Add(Column("Буфер", "Issued", 80));
            _grid.Columns.Add(Column("В конце", "Left", 85));
            _grid.Columns.Add(Column("Статус кодов", "Status", 150));
        }
        // The error column appears only if some buffer has a non-blank rejection reason. The `==
        // true` test also covers a null `Buffers`.
        if (order.Buffers?.Any(b => !string.IsNullOrWhiteSpace(b.RejectionReason)) == true)
        {
            _grid.Columns.Add(Column("Ошибка", "RejectionReason", 450));
        }
        root.Children.Add(_grid);

        Content = root;

        // `++number` runs before assignment, so line numbers start at 1.
        var number = 0;
        // One line is added per position, in the order's own order, with no deduplication by GTIN.
        foreach (var (suz, buf) in order.Positions)
        {
            _lines.Add(new Line
            {
                OrderId = suz.OrderId ?? "—",
                Number = ++number,
                Gtin = (buf.Gtin ?? "—").PadLeft(14, '0'),
                Name = suz.LocalPart?.ProductNames?.GetValueOrDefault(buf.Gtin ?? "—") ?? "—",
                Ordered = buf.TotalCodes,
                Left = buf.LeftInBuffer,
                Issued = Math.Max(0, buf.TotalCodes - buf.LeftInBuffer - buf.UnavailableCodes),
                Status = BufferStatusRu(buf.BufferStatus),
                RejectionReason = buf.RejectionReason,
            });
        }
        // When `Parts` is present, only lines still named "—" are sent to the catalog.
        Loaded += async (_, _) => await LoadNamesAsync(catalog, order.Parts != null);
    }

    /// <summary>Английский статус буфера СУЗ по-русски; неизвестное возвращается как есть.</summary>
    private static string BufferStatusRu(string status) => (status ?? "").ToUpperInvariant() switch
    {
        "ACTIVE" => "Активен",
        "EMPTY" => "Не сформирован",
        "PENDING" => "Ожидает",
        "COMPLETED" => "Произведён",
        "REJECTED" => "Отклонён",
        "CLOSED" => "Закрыт",
        "" => "—",
        var s => s,
    };

    /// <summary>Дополняет строки карточками из нацкаталога: наименование, вид товара
    /// и ТНВЭД. GTIN, для которых карточка в первом ответе не нашлась, запрашиваются
    /// повторно; строки без наименования получают пометку.</summary>
    private async System.Threading.Tasks.Task LoadNamesAsync(NationalCatalogClient catalog, bool namesOnly)
    {
        // GTINs are already padded and deduplicated, so each distinct GTIN is requested once even
        // if several lines share it.
        var gtins = _lines
            .Where(l => !namesOnly || l.Name == "—")
            .Select(l => l.Gtin)
            .Where(g => g.Length > 0)
            .Distinct()
            .ToList();
        // The early return also skips the placeholder step below, so lines keep their current
        // names.
        if (gtins.Count == 0)
        {
            return;
        }

        var cards = new Dictionary<string, ProductCardInfo>(StringComparer.Ordinal);
        try
        {
            var found = new List<ProductCardInfo>();
            try
            {
                // A failed first request leaves `found` empty, so every GTIN moves on to the
                // second request.
                found = await catalog.GetProductInfoAsync(gtins, null, default, true, null);
            }
            catch
            {
                // Первый запрос не удался — остальные GTIN запрашиваются ниже.
            }
            // Card GTINs are padded the same way as line GTINs before comparing, so a card
            // returned without its leading zero still counts as found.
            var rest = gtins.Where(g => !found.Any(c => (c.Gtin ?? "").PadLeft(14, '0') == g)).ToList();
            if (rest.Count > 0)
            {
                try
                {
                    found.AddRange(await catalog.GetProductInfoAsync(rest, null, default, false, null));
                }
                catch
                {
                    // Повторный запрос не удался — остаются найденные карточки.
                }
            }
            foreach (var card in found.Where(c => !string.IsNullOrWhiteSpace(c.Gtin)))
            {
                // `TryAdd` keeps the first card for a GTIN, so a card from the first response wins
                // over a duplicate from the retry.
                cards.TryAdd(card.Gtin.PadLeft(14, '0'), card);
            }
        }
        catch
        {
            // Нет сети — ниже остаются данные из заказа.
        }

        // This loop runs even when both requests failed, so any still-unnamed line gets the
        // placeholder. `Kind` and `Tnved` change only for lines whose card was found.
        foreach (var line in _lines)
        {
            if (cards.TryGetValue(line.Gtin, out var card))
            {
                if (!string.IsNullOrWhiteSpace(card.GoodName))
                {
                    line.Name = card.GoodName;
                }
                line.Kind = SuzCardType.Display(SuzCardType.Resolve(card, line.Gtin));
                line.Tnved = card.Tnved10 ?? "—";
            }
            if (line.Name == "—")
            {
                line.Name = "(к коду Неизвестно)";
            }
        }
        // `Line` has no change notification, so without this refresh the grid would keep showing
        // the old values.
        _grid.Items.Refresh();
    }

    /// <summary>Строка «заголовок — значение» в состав окна.</summary>
    private static void Row(Grid grid, string label, string value)
    {
        // The row index is the count before adding, so each call appends one row below the
        // previous ones.
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var head = new TextBlock
        {
            Text = label,
            Foreground = (Brush)Application.Current.FindResource("T_TextMuted"),
            Margin = new Thickness(0, 2, 16, 2),
        };
        // A borderless read-only `TextBox` looks like plain text but lets the value be selected
        // and copied.
        var text = new TextBox
        {
            Text = value,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 2, 0, 2),
        };
        Grid.SetRow(head, row);
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        grid.Children.Add(head);
        grid.Children.Add(text);
    }

    /// <summary>Текстовая колонка списка состава.</summary>
    internal static DataGridTextColumn Column(string head, string path, double width, bool star = false) =>
        new()
        {
            Header = head,
            Binding = new Binding(path)
            {
                StringFormat = path is "Tnved" or "Issued" or "Left" ? "N0" : null,
            },
            Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            MinWidth = star ? 220 : 0,
        };
}

/*
 * Shows a modal WPF window that lists the local and connected Windows printers, takes a copy
 * count, can open the system print settings, and returns a PrintDialog bound to the chosen queue
 * and ticket, or null when the window is closed without OK. Printer names come from winspool
 * EnumPrinters. The last used printer and a saved PrintTicket per printer are kept as files under
 * the local application data folder and preferred on later calls. Inside Choose, local functions
 * share the selected ticket and the page index: picking a printer loads its ticket, and
 * ShowPreview uses it to draw the sheet to scale with the rendered label page and a size warning.
 */
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ChestnyZnakCli;

internal static class PrinterPicker
{
    /// <summary>
    /// Called twice by ListPrinters, first with a zero buffer to learn the size in bytes and then
    /// to fill the buffer.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrinters(int flags, string? name, int level,
        nint buffer, int size, out int needed, out int returned);

    /// <summary>
    /// Called first with a null buffer and size 0, which reports the buffer size GetDefaultPrinter
    /// needs in its size argument.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinter(System.Text.StringBuilder buffer, ref int size);

    /// <summary>
    /// Mirrors the native level 4 printer record, so the field order must stay as it is for
    /// Marshal.PtrToStructure to read each entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        public string pPrinterName;
        public string pServerName;
        public int Attributes;
    }

    /// <summary>
    /// ListPrinters ORs these flags into 6 so that one call returns both local printers and printer
    /// connections.
    /// </summary>
    private const int PRINTER_ENUM_LOCAL = 2;
    private const int PRINTER_ENUM_CONNECTIONS = 4;
    /// <summary>
    /// 96 DIPs per inch divided by 25.4 mm per inch gives about 3.78 DIP per mm, so a 58 mm label
    /// is about 219.2 DIP wide.
    /// </summary>
    private const double DipPerMm = 96.0 / 25.4;

    private static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            j.daltedor.qfh());

    private static string LastPath => Path.Combine(Folder, j.daltedor.xmu());

    /// <summary>
    /// Builds the path of one printer's saved ticket; SaveTicket and LoadTicket depend on it giving
    /// the same path for the same name.
    /// </summary>
    private static string TicketPath(string printer)
    {
        // Each character that is invalid in a file name becomes '_', so a network name such as
        // \\srv\Label turns into the single file name __srv_Label.
        var safe = string.Concat(printer.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(Folder, j.daltedor.xmv(), safe + j.daltedor.rxe());
    }

    /// <summary>
    /// A missing or unreadable file gives the fallback value instead of an exception, so Choose
    /// falls back to the system default printer.
    /// </summary>
    private static string LoadLast()
    {
        try
        {
            return File.Exists(LastPath) ? File.ReadAllText(LastPath).Trim() : j.daltedor.ple();
        }
        catch
        {
            return j.daltedor.ple();
        }
    }

    /// <summary>
    /// Write errors are swallowed, so a failed save only means the choice is not remembered next
    /// time.
    /// </summary>
    private static void SaveLast(string name)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(LastPath, name);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null when no ticket file exists or it cannot be parsed, which lets TicketFor move on
    /// to the queue's own tickets.
    /// </summary>
    private static PrintTicket? LoadTicket(string printer)
    {
        try
        {
            if (File.Exists(TicketPath(printer)))
            {
                using var stream = File.OpenRead(TicketPath(printer));
                return new PrintTicket(stream);
            }
        }
        catch
        {
        }
        return null;
    }

    private static void SaveTicket(string printer, PrintTicket ticket)
    {
        try
        {
            // The ticket folder sits under Folder and may not exist yet, so it is created before
            // File.Create.
            Directory.CreateDirectory(Path.GetDirectoryName(TicketPath(printer))!);
            using var stream = ticket.GetXmlStream();
            using var file = File.Create(TicketPath(printer));
            stream.CopyTo(file);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Все принтеры Windows, включая сетевые (\\сервер\имя). PrintDialog это не отдаёт.
    /// </summary>
    public static List<string> ListPrinters()
    {
        var result = new List<string>();
        int flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
        int size;
        // This first call only measures, so its return value is ignored and only the required size
        // is used.
        EnumPrinters(flags, null, 4, nint.Zero, 0, out size, out _);
        // With no printers, or a failed measuring call, no buffer is allocated and an empty list
        // is returned.
        if (size <= 0) return result;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // The array of records sits at the start of the buffer, and count tells how many
            // records to read.
            if (!EnumPrinters(flags, null, 4, buffer, size, out _, out int count))
                return result;
            int itemSize = Marshal.SizeOf<PRINTER_INFO_4>();
            for (int i = 0; i < count; i++)
            {
                // Each record is read at its own offset of i times the record size; the strings
                // are copied into managed strings, so the buffer can be freed afterwards.
                var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + i * itemSize);
                // Blank names are dropped and names already added are skipped, so each name
                // appears once in the list.
                if (!string.IsNullOrWhiteSpace(info.pPrinterName) && !result.Contains(info.pPrinterName))
                    result.Add(info.pPrinterName);
            }
        }
        finally
        {
            // Runs on every path after allocation, including the early return when the second call
            // fails.
            Marshal.FreeHGlobal(buffer);
        }
        return result;
    }

    private static string DefaultPrinter()
    {
        int size = 0;
        // The null buffer only asks for the length; size then holds the characters needed,
        // terminator included.
        GetDefaultPrinter(null!, ref size);
        if (size <= 0) return j.daltedor.ple();
        var sb = new System.Text.StringBuilder(size);
        return GetDefaultPrinter(sb, ref size) ? sb.ToString() : j.daltedor.ple();
    }

    /// <summary>
    /// Names that start with the j.daltedor.xmw() prefix are split into a server part and a queue
    /// part; any other name is looked up on the local print server.
    /// </summary>
    private static PrintQueue OpenQueue(string name)
    {
        if (name.StartsWith(j.daltedor.xmw(), StringComparison.Ordinal))
        {
            // Searching from index 2 skips the two leading characters: for \\srv\Label the slash
            // is at 5, giving server \\srv and queue Label.
            int slash = name.IndexOf('\\', 2);
            // A slash at index 2 or earlier, or none at all, would leave no server name, so such
            // names go to the local print server.
            if (slash > 2)
                return new PrintServer(name[..slash]).GetPrintQueue(name[(slash + 1)..]);
        }
        return new LocalPrintServer().GetPrintQueue(name);
    }

    private static PrintTicket TicketFor(string name, PrintQueue queue)
    {
        queue.Refresh();
        // Refresh pulls the queue's current settings. The stored ticket is preferred, then the user
        // ticket, then the queue default, then an empty ticket, so the result is never null.
        return LoadTicket(name) ?? queue.UserPrintTicket ?? queue.DefaultPrintTicket ?? new PrintTicket();
    }

    /// <param name="preview">
    /// Постраничный источник того, что именно печатается (этикетки превью). Когда задан —
    /// в окне показывается холст бумаги с рамкой этикетки и листание страниц.
    /// </param>
    public static PrintDialog? Choose(Window owner, DocumentPaginator? preview = null,
        double labelWidthMm = 0, double labelHeightMm = 0)
    {
        var res = Application.Current;
        var paperCanvas = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Holds the label-size or render warning under the preview; ShowPreview clears it on every
        // redraw.
        var warning = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xB2, 0x6A, 0x00)),
        };

        // Постраничное превью (бывает многостраничным).
        PrintTicket? currentTicket = null;
        var pageIndex = 0;
        int pageCount = 0;
        // Page count is computed once, up front; if the paginator throws, pageCount stays 0 and
        // the label image and page bar are not shown.
        if (preview is not null)
        {
            try
            {
                preview.ComputePageCount();
                pageCount = preview.PageCount;
            }
            catch
            {
            }
        }

        var pageText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        var prev = MakePageButton(j.daltedor.xmz());
        var next = MakePageButton(j.daltedor.xna());

        var paperInfo = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = (Brush)res.FindResource(j.daltedor.poo()),
        };
        // The items are set only after the handlers are wired, so the first selection below
        // already runs ShowCurrent.
        var list = new ListBox
        {
            ItemsSource = null,  // вешаем ниже
            Height = 300,
            Margin = new Thickness(0, 10, 0, 0),
        };

        // Rebuilds the preview from scratch each time: the paper from currentTicket, the label
        // page at pageIndex, the page counter, the paper text and the fit warning.
        void ShowPreview()
        {
            paperCanvas.Children.Clear();
            warning.Text = j.daltedor.ple();
            string info = j.daltedor.ple();
            double labelW = labelWidthMm * DipPerMm;
            double labelH = labelHeightMm * DipPerMm;

            // Показываем размер выбранного листа, а не бумаги превью.
            double paperW = currentTicket?.PageMediaSize?.Width ?? 0;
            double paperH = currentTicket?.PageMediaSize?.Height ?? 0;
            // PageMediaSize gives portrait width and height, so for landscape tickets they are
            // swapped to match how the sheet is printed.
            bool landscape = currentTicket?.PageOrientation is PageOrientation.Landscape
                or PageOrientation.ReverseLandscape;
            if (landscape) (paperW, paperH) = (paperH, paperW);

            bool paperKnown = paperW > 0 && paperH > 0;
            // With no usable paper size the label itself, or a 200 by 120 DIP box, stands in for
            // the sheet, and paperKnown stays false so no fit warning is given.
            if (!paperKnown)
            {
                paperW = labelW > 0 ? labelW : 200;
                paperH = labelH > 0 ? labelH : 120;
            }

            // The sheet is fitted into a 300 by 276 box: an A4 ticket of about 794 by 1123 DIP
            // gives min(0.378, 0.246) = 0.246, so about 195 by 276.
            double scale = Math.Min(300.0 / paperW, 276.0 / paperH);
            var canvas = new Grid { Width = paperW * scale, Height = paperH * scale, Background = System.Windows.Media.Brushes.White };
            canvas.Children.Add(new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0xC9, 0xD3, 0xCF)),
                StrokeThickness = 1,
            });

            // The label image is drawn only when there is a page to show and a label width; labelH
            // is assumed positive as well, since it sizes the bitmap.
            if (preview is not null && pageCount > 0 && labelW > 0)
            {
                try
                {
                    // The clamp keeps GetPage inside 0..pageCount-1 even if pageIndex has moved
                    // past either end.
                    var visual = preview.GetPage(Math.Clamp(pageIndex, 0, pageCount - 1)).Visual;
                    // 288 dpi is three times 96, so the bitmap holds the label at triple
                    // resolution: 58 mm becomes ceil(219.2 times 3) = 658 pixels wide.
                    var bmp = new RenderTargetBitmap((int)Math.Ceiling(labelW * 3),
                        (int)Math.Ceiling(labelH * 3), 288, 288, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(visual);
                    // The label is pinned to the sheet's top-left corner and scaled by the same
                    // factor as the paper, so its size relative to the sheet is kept.
                    var label = new Grid { Width = labelW * scale, Height = labelH * scale,
                        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
                    label.Children.Add(new System.Windows.Controls.Image
                        { Source = bmp, Stretch = System.Windows.Media.Stretch.Fill });
                    label.Children.Add(new Rectangle
                    {
                        Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0x2E, 0x7D, 0x6B)),
                        StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 },
                        StrokeThickness = 1,
                    });
                    canvas.Children.Add(label);
                }
                catch (Exception ex)
                {
                    // A render failure is shown as the warning text, in place of the fit check
                    // below.
                    info = j.daltedor.abxb() + ex.Message;
                }
            }

            paperCanvas.Children.Add(canvas);

            // Shows the 1-based page number, so index 0 of 3 pages reads as page 1.
            pageText.Text = (pageIndex + 1) + j.daltedor.qqf() + pageCount;
            prev.IsEnabled = pageIndex > 0;
            next.IsEnabled = pageIndex < pageCount - 1;

            string media = currentTicket?.PageMediaSize?.PageMediaSizeName?.ToString() ?? j.daltedor.ple();
            string labelPart = labelW > 0
                ? j.daltedor.abxd() + labelWidthMm.ToString(j.daltedor.uoa()) + j.daltedor.unl() + labelHeightMm.ToString(j.daltedor.uoa()) + j.daltedor.unm()
                : j.daltedor.ple();
            // Millimetres are recovered by dividing by DipPerMm; the media name is added only when
            // it is non-empty and differs from the value of j.daltedor.abxf().
            paperInfo.Text = paperKnown
                ? j.daltedor.abxe() + (paperW / DipPerMm).ToString(j.daltedor.uoa()) + j.daltedor.unl() + (paperH / DipPerMm).ToString(j.daltedor.uoa()) + j.daltedor.unm()
                    + (media.Length > 0 && media != j.daltedor.abxf() ? j.daltedor.pma() + media + j.daltedor.plc() : j.daltedor.ple())
                    + labelPart
                : j.daltedor.abxc() + labelPart;

            if (info.Length > 0) warning.Text = info;
            else if (paperKnown && labelW > 0)
            {
                // Positive offsets mean spare paper and negative ones mean the label is larger: a
                // 58 mm label on a 56 mm sheet gives -2 and the first warning, and on a 62 mm
                // sheet gives 4 and the second.
                double offX = paperW / DipPerMm - labelWidthMm;
                double offY = paperH / DipPerMm - labelHeightMm;
                if (offX < -1 || offY < -1)
                    warning.Text = j.daltedor.abxg();
                else if (offX > 3 || offY > 3)
                    warning.Text = j.daltedor.abxh();
            }
        }

        Button MakePageButton(string t)
        {
            var b = new Button { Content = t, Width = 32, Height = 28, Padding = new Thickness(0),
                Style = (Style)res.FindResource(j.daltedor.pnx()) };
            return b;
        }

        // Runs on every selection change: it drops the previous ticket so a printer that cannot be
        // opened shows no paper size, instead of the previous printer's.
        void ShowCurrent()
        {
            currentTicket = null;
            if (list.SelectedItem is string name)
            {
                try { currentTicket = TicketFor(name, OpenQueue(name)); }
                catch { }
            }
            ShowPreview();
        }

        // Page buttons only move the index; ShowPreview disables them at the ends and clamps the
        // index it renders.
        prev.Click += (_, __) => { pageIndex--; ShowPreview(); };
        next.Click += (_, __) => { pageIndex++; ShowPreview(); };
        list.SelectionChanged += (_, __) => ShowCurrent();

        var printers = ListPrinters();
        var last = LoadLast();
        // The remembered printer wins only if it still exists; otherwise the system default is
        // tried, and the first printer after that.
        var def = printers.Contains(last) ? last : DefaultPrinter();

        list.ItemsSource = printers;

        var copies = new TextBox { Text = j.daltedor.snz(), Width = 60, Margin = new Thickness(8, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center };
        var ok = new Button { Content = j.daltedor.ptl(), IsDefault = true, Height = 34, MinWidth = 110 };
        var prefs = new Button
        {
            Content = j.daltedor.xmx(),
            Style = (Style)res.FindResource(j.daltedor.pnx()),
            Height = 34,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = j.daltedor.xmy(),
        };
        var cancel = new Button { Content = j.daltedor.tfd(), IsCancel = true, Style = (Style)res.FindResource(j.daltedor.pnx()), Height = 34, Margin = new Thickness(8, 0, 0, 0) };

        // The handlers below use window with a null-forgiving operator; they can only fire after
        // window is assigned further down and shown.
        Window? window = null;
        PrintDialog? result = null;
        // Opens the system print dialog preset with the current ticket; when accepted, the ticket
        // is saved under the queue's full name and that printer is remembered.
        prefs.Click += (_, __) =>
        {
            string? selected = list.SelectedItem as string;
            if (selected is null)
            {
                MessageBox.Show(window!, j.daltedor.abxi(), j.daltedor.ptl());
                return;
            }

            try
            {
                var queue = OpenQueue(selected);
                var dlg = new PrintDialog
                {
                    PrintQueue = queue,
                    PrintTicket = currentTicket ?? TicketFor(selected, queue),
                };
                if (dlg.ShowDialog() != true) return;

                string key = dlg.PrintQueue?.FullName ?? selected;
                SaveTicket(key, dlg.PrintTicket);
                SaveLast(key);
                // Changing the selection runs ShowCurrent, which reloads tickets, so currentTicket
                // is set after this to keep the ticket just chosen in the dialog.
                if (printers.Contains(key)) list.SelectedItem = key;
                currentTicket = dlg.PrintTicket;
                ShowPreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show(window!, j.daltedor.abxj() + selected + j.daltedor.abxk() + ex.Message, j.daltedor.ptl(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };

        // Builds the dialog that Choose returns, without showing it, and closes the window by
        // setting DialogResult, which ends ShowDialog.
        ok.Click += (_, __) =>
        {
            string? selected = list.SelectedItem as string;
            if (selected is null)
            {
                MessageBox.Show(window!, j.daltedor.abxi(), j.daltedor.ptl());
                return;
            }

            try
            {
                var queue = OpenQueue(selected);
                var dialog = new PrintDialog { PrintQueue = queue, PrintTicket = currentTicket ?? TicketFor(selected, queue) };
                // Values above 1 are used as given, while 1, 0, negative or non-numeric text all
                // give a single copy: "3" gives 3, "abc" gives 1.
                dialog.PrintTicket.CopyCount = int.TryParse(copies.Text, out int n) && n > 1 ? n : 1;
                SaveLast(selected);
                result = dialog;
                window!.DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(window!, j.daltedor.abxl() + selected + j.daltedor.abxk() + ex.Message, j.daltedor.ptl(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        // Double-clicking the list acts like pressing OK, so the same selection check and error
        // handling apply.
        list.MouseDoubleClick += (_, __) => ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var rightColumn = new StackPanel { Width = 340, Margin = new Thickness(20, 0, 0, 0) };
        rightColumn.Children.Add(new TextBlock { Text = j.daltedor.xnb(), FontSize = 16, FontWeight = FontWeights.SemiBold });
        rightColumn.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF2, 0xF0)),
            CornerRadius = new CornerRadius(8),
            Height = 300,
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(12),
            Child = paperCanvas,
            ClipToBounds = true,
        });
        // The page switcher is added only for multi-page previews; for a single page it is never
        // placed in the window.
        if (pageCount > 1)
        {
            var pageBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            };
            pageBar.Children.Add(prev);
            pageBar.Children.Add(pageText);
            pageBar.Children.Add(next);
            rightColumn.Children.Add(pageBar);
        }
        rightColumn.Children.Add(paperInfo);
        rightColumn.Children.Add(warning);

        currentTicket = null;

        var leftColumn = new StackPanel { Width = 360 };
        leftColumn.Children.Add(new TextBlock { Text = j.daltedor.xnc(), FontSize = 16, FontWeight = FontWeights.SemiBold });
        leftColumn.Children.Add(list);
        leftColumn.Children.Add(new TextBlock
        {
            Text = printers.Count == 0 ? j.daltedor.xne() : j.daltedor.xnd() + printers.Count,
            Foreground = (Brush)res.FindResource(j.daltedor.poo()),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });
        leftColumn.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { new TextBlock { Text = j.daltedor.xnf(), VerticalAlignment = VerticalAlignment.Center }, copies },
        });

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { leftColumn },
        };
        // Without a preview paginator the right column is left out and the window shows only the
        // printer list.
        if (preview is not null)
            panel.Children.Add(rightColumn);

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(panel);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(prefs);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        root.Children.Add(buttons);

        window = new Window
        {
            Title = j.daltedor.ptl(),
            Content = root,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = (Brush)res.FindResource(j.daltedor.pos()),
        };

        result = null;

        // Setting the selection fires SelectionChanged, which loads the ticket and draws the first
        // preview; with no printers nothing fires, so ShowPreview is called directly.
        list.SelectedItem = printers.Contains(def) ? def : printers.FirstOrDefault();
        if (list.SelectedItem is null)
            ShowPreview();

        // Blocks until OK sets DialogResult or the window is cancelled or closed; result stays
        // null unless the OK handler succeeded.
        window.ShowDialog();
        return result;
    }
}

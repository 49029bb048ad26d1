/*
 * Runs a WPF editor for one label layout, measured in millimetres, and previews it against one of
 * the supplied code items. The layout is deep-copied on entry and exposed through Layout. Every
 * edit follows the same path: Snapshot pushes the current layout as JSON onto the undo stack, the
 * model is mutated, and Rebuild redraws the canvas, the object list, the properties panel, the
 * problem markers and the rulers from scratch. Drag and resize use Thumb overlays that move the
 * model live and rebuild when the drag ends. _building mutes change handlers while Rebuild
 * repopulates controls. Templates are saved through LabelTemplateLibrary, and closing with unsaved
 * edits asks whether to save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Input;

namespace ChestnyZnakCli;

public sealed class LabelDesignerWindow : Window
{
    /// <summary>
    /// Code items supplied by the caller; the preview, the test print and template import all pick
    /// from this list.
    /// </summary>
    private readonly IReadOnlyList<LabelCodeItem> _items;
    /// <summary>
    /// _item chooses which code the canvas renders with. _fields holds the add-menu catalogue as
    /// key/caption pairs and also carries the chosen key into Add.
    /// </summary>
    private readonly ComboBox _item, _fields;
    private readonly Grid _host;
    private readonly Viewbox _view;
    private readonly Canvas _topRuler, _leftRuler;
    private readonly Slider _zoom;
    private readonly TextBlock _zoomText;
    private readonly CheckBox _gridToggle;
    private readonly StackPanel _properties;
    private readonly WrapPanel _imageGallery;
    private readonly TextBlock _status;
    private readonly ListBox _objects;
    /// <summary>
    /// Primary element: the properties panel and the resize handles follow it, and it can differ
    /// from the multi-selection in _objects (see Targets).
    /// </summary>
    private LabelElementSetting? _selected;
    /// <summary>
    /// Replaced by every DrawCanvas call, so handlers that reach it at a later time see the newest
    /// canvas.
    /// </summary>
    private Canvas? _canvas;
    /// <summary>
    /// True while Rebuild repopulates controls; selection and value handlers test it and return, so
    /// refilling a control never triggers a snapshot or a nested Rebuild.
    /// </summary>
    private bool _building;
    private ScrollViewer? _stageScroll;
    private readonly ComboBox _templates;
    private readonly TextBox _templateName;
    /// <summary>
    /// Each entry is a whole layout serialized to JSON, with the newest entry on top; undo and redo
    /// swap complete layouts rather than individual edits.
    /// </summary>
    private readonly Stack<string> _undo = new(), _redo = new();
    private Button? _undoButton, _redoButton;
    /// <summary>
    /// Set by every snapshot, undo, redo and name edit; cleared by a successful save or by Apply;
    /// Designer_Closing checks it.
    /// </summary>
    private bool _dirty;
    private readonly CheckBox _numberToggle;

    /// <summary>
    /// Working copy; undo, redo, import and Load replace it with a new instance, so element
    /// references taken before such a call no longer belong to it.
    /// </summary>
    public LabelLayoutSettings Layout { get; private set; }

    public LabelDesignerWindow(IReadOnlyList<LabelCodeItem> items, LabelLayoutSettings layout, bool applyToPrint = false)
    {
        _items = items;
        // A JSON round trip gives a deep copy, so edits never touch the instance passed in.
        Layout = JsonSerializer.Deserialize<LabelLayoutSettings>(JsonSerializer.Serialize(layout))!;
        _item = new ComboBox { DisplayMemberPath = nameof(LabelCodeItem.Label) };
        // Items are KeyValuePair<string,string>; SelectedValue is the key (such as "GTIN") and the
        // caption is displayed.
        _fields = new ComboBox { DisplayMemberPath = "Value", SelectedValuePath = "Key", MinWidth = 240 };
        _host = new();
        _view = new() { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both };
        _topRuler = new() { Height = 24, Background = Brushes.White };
        _leftRuler = new() { Width = 24, Background = Brushes.White };
        // Zoom in percent: 200 draws each millimetre at twice its 96-DPI size.
        _zoom = new() { Minimum = 50, Maximum = 400, Value = 200, TickFrequency = 25, Width = 130 };
        _zoomText = new() { Width = 48, VerticalAlignment = VerticalAlignment.Center };
        _gridToggle = new() { Content = "Сетка", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        _properties = new();
        _imageGallery = new() { Margin = new(0, 4, 0, 8) };
        _status = new() { TextWrapping = TextWrapping.Wrap };
        _objects = new() { Height = 150, SelectionMode = SelectionMode.Extended };
        // FindResource throws when the key is missing, so these theme resources must exist in
        // application resources before the window is built.
        _objects.ItemTemplate = (DataTemplate)Application.Current.FindResource("LABEL_ELEMENT_TEXT_TEMPLATE");
        _templates = new ComboBox { Width = 170 };
        _templateName = new TextBox { Width = 160 };
        _numberToggle = new()
        {
            Content = "№ упаковки",
            Margin = new(2, 6, 0, 2)
        };
        Title = "Конструктор шаблона печати";
        Width = 1180; Height = 820;
        MinWidth = 950; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("THEME_BACKGROUND_BRUSH");
        DockPanel root = new() { Margin = new(16), Background = Background };
        Content = root;
        DockPanel topbar = new() { LastChildFill = false };
        Border toolbar = Card(topbar, new(12, 6, 12, 6)); toolbar.Margin = new(0, 0, 0, 12);
        DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar);
        StackPanel templateActions = new() { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(templateActions, Dock.Left); topbar.Children.Add(templateActions);
        templateActions.Children.Add(new TextBlock { Text = "Имя:", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) });
        _templateName.Text = Layout.Name;
        _templateName.Width = 220;
        _templateName.VerticalAlignment = VerticalAlignment.Center;
        templateActions.Children.Add(_templateName);
        // Renaming counts as an unsaved change even though it goes through no snapshot.
        _templateName.TextChanged += (_, _) => _dirty = true;
        Button(templateActions, "Сохранить", SaveAs, true, "Сохранить текущий макет как шаблон");
        _undoButton = Button(templateActions, "Отменить", Undo, false, "Ctrl+Z");
        _redoButton = Button(templateActions, "Вернуть", Redo, false, "Ctrl+Shift+Z или Ctrl+Y");
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right); topbar.Children.Add(buttons);
        // Preview and test print are offered only when at least one item carries a full marking
        // code.
        if (items.Any(x => LabelPrintWindow.IsFullMarkingCode(x.Code, x.ProductGroup)))
        {
            Button(buttons, "Предпросмотр", Preview);
            Button(buttons, "Тестовая печать", TestPrint);
        }
        // Validate runs before DialogResult is set; if it throws, Safe shows the message and the
        // dialog stays open. _dirty is cleared first so the Closing prompt is skipped.
        if (applyToPrint) Button(buttons, "Применить", () =>
        {
            LabelLayoutStore.Validate(Layout);
            _dirty = false;
            DialogResult = true;
        }, true);
        Button(buttons, "Закрыть", Close);
        Grid grid = new();
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = new(16) });
        grid.ColumnDefinitions.Add(new() { Width = new(320) });
        root.Children.Add(grid);
        DockPanel stage = new() { Margin = new(0, 0, 15, 0) };
        grid.Children.Add(stage);
        _item.ItemsSource = items;
        // Defaults to the first item, then prefers the item whose GTIN equals the layout's
        // 14-character SourceGtin.
        _item.SelectedIndex = 0;
        if (Layout.SourceGtin.Length == 14)
        {
            var matching = items.FirstOrDefault(x => x.Gtin == Layout.SourceGtin);
            if (matching is not null) _item.SelectedItem = matching;
        }
        WrapPanel top = new() { Margin = new(0, 6, 0, 0) };
        top.Children.Add(new TextBlock { Text = "Масштаб", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) });
        top.Children.Add(_zoom); top.Children.Add(_zoomText); top.Children.Add(_gridToggle);
        DockPanel.SetDock(top, Dock.Bottom); stage.Children.Add(top);
        DockPanel.SetDock(_status, Dock.Bottom); stage.Children.Add(_status);
        // 2×2 grid: a 24-px top row and left column hold the rulers, and the Viewbox with the
        // canvas sits in cell (1,1).
        Grid ruled = new() { Margin = new(18), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        ruled.ColumnDefinitions.Add(new() { Width = new(24) }); ruled.ColumnDefinitions.Add(new());
        ruled.RowDefinitions.Add(new() { Height = new(24) }); ruled.RowDefinitions.Add(new());
        ruled.Children.Add(_topRuler.InColumn(1));
        Grid.SetRow(_leftRuler, 1); ruled.Children.Add(_leftRuler);
        _view.Child = _host; Grid.SetColumn(_view, 1); Grid.SetRow(_view, 1); ruled.Children.Add(_view);
        _stageScroll = new() { Background = new SolidColorBrush(Color.FromRgb(232, 236, 234)), Content = ruled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stage.Children.Add(_stageScroll);
        StackPanel right = new();
        Grid.SetColumn(right, 2);
        ScrollViewer rightScroll = new() { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        grid.Children.Add(Card(rightScroll, new(16)).InColumn(2));
        right.Children.Add(new TextBlock { Text = "Объекты на этикетке", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 6) });
        // Add-menu catalogue of field key to caption; ElementKeys maps these fixed keys to element
        // kinds, while the FIELD_ and GROUP_ keys added below become "catalogField" elements in
        // Add.
        Dictionary<string, string> fields = new()
        {
            ["PRODUCT_NAME"] = "Наименование товара",
            ["TEXT_MULTI"] = "Текст с полями",
            ["CODE_TEXT"] = "Код маркировки",
            ["PRODUCT_GROUP"] = "Товарная группа",
            ["GTIN"] = "GTIN",
            ["KITU_1"] = "KITU \u2116 1",
            ["EAN_13"] = "EAN-13",
            ["MARKETPLACE_CODE"] = "Код маркетплейса",
            ["GTIN_BARCODE"] = "Штрихкод GTIN",
            ["GS1_128"] = "GS1-128",
            ["EACL_LOGO"] = "Знак «Евразийский союз»",
            ["PRINT_ORDER"] = "№ упаковки на этикетке"
        };
        // Offered only when every item passes Sscc.IsValidKitu; the Count check matters because
        // All returns true on an empty list.
        if (items.Count > 0 && items.All(i => Sscc.IsValidKitu(i.Code))) fields["KITU_2"] = "KITU \u2116 2";
        foreach (LabelCodeItem i in items)
        {
            // Keys are built from per-code field names, so a name shared by several items ends up
            // with the caption of the last item.
            foreach (var f in i.FieldNames)
                fields["FIELD_" + f.Key] = f.Value + " из кода";
        }
        // Group column names that have a non-blank value in at least one item, de-duplicated,
        // minus three names the fixed fields already cover.
        var groupNames = items
            .SelectMany(i => i.GroupValues.Where(v => !string.IsNullOrWhiteSpace(v.Value)).Select(v => v.Key))
            .Distinct()
            .Where(c => c is not "Наименование товара" and not "SSCC" and not "GTIN")
            .ToList();
        foreach (string c in groupNames) fields["GROUP_" + c] = c + " из группы";
        _fields.ItemsSource = fields.ToList(); _fields.SelectedIndex = 0;
        var addButton = new Button { Content = "Добавить в шаблон", HorizontalAlignment = HorizontalAlignment.Left };
        var addMenu = new ContextMenu();
        AddMenuHeader(addMenu, "Структура");
        foreach (var k in new[] { "GTIN_BARCODE", "GS1_128", "EAN_13" })
            AddMenu(addMenu, fields[k], () => AddField(k));
        if (fields.ContainsKey("KITU_2")) AddMenu(addMenu, fields["KITU_2"], () => AddField("KITU_2"));
        AddMenu(addMenu, "Последние 5 цифр GTIN", AddShortGtin);
        AddMenuHeader(addMenu, "Подписи полей");
        foreach (var k in new[] { "PRODUCT_NAME", "TEXT_MULTI", "CODE_TEXT", "PRODUCT_GROUP", "GTIN", "KITU_1", "MARKETPLACE_CODE" })
            AddMenu(addMenu, fields[k], () => AddField(k));
        if (groupNames.Count > 0)
        {
            AddMenuHeader(addMenu, "Группа / Блок");
            foreach (var c in groupNames)
                AddMenu(addMenu, c == "CIS" ? "Группа упаковок" : c, () => AddField("GROUP_" + c));
        }
        // Per-code fields go into one submenu, with the " из кода" suffix removed from the
        // caption.
        var singles = fields.Where(f => f.Key.StartsWith("FIELD_") && !f.Key.StartsWith("GROUP_")).ToList();
        if (singles.Count > 0)
        {
            var single = new MenuItem { Header = "Поле кода" };
            foreach (var kv in singles)
            {
                var item = new MenuItem { Header = kv.Value.Replace(" из кода", "") };
                item.Click += (_, _) => Safe(() => AddField(kv.Key));
                single.Items.Add(item);
            }
            addMenu.Items.Add(single);
        }
        // Free text creates a StaticText element; every other entry routes a catalogue key through
        // AddField.
        AddMenu(addMenu, "Свободный текст", () => Add(true)); AddMenuHeader(addMenu, "EAC-знак");
        AddMenu(addMenu, "EAC на светлом фоне", () => AddEac(false));
        AddMenu(addMenu, "EAC на тёмном фоне", () => AddEac(true));
        AddMenuHeader(addMenu, "Знак обращения");
        var careMenu = new MenuItem { Header = "Из каталога" };
        foreach (var group in CareSymbols.All.GroupBy(x => x.Group))
        {
            var menu = new MenuItem { Header = group.Key };
            foreach (var symbol in group)
            {
                var item = new MenuItem { Header = symbol.Name, Icon = new CareSymbolElement(symbol.Code) { Width = 18, Height = 18 } };
                item.Click += (_, _) => Safe(() => AddCare(symbol.Code));
                menu.Items.Add(item);
            }
            careMenu.Items.Add(menu);
        }
        addMenu.Items.Add(careMenu);
        AddMenu(addMenu, "Изображение", AddImage);
        AddMenuHeader(addMenu, "Нумерация коробок");
        AddMenu(addMenu, "№ упаковки на этикетке", () => AddField("PRINT_ORDER"));
        addButton.ContextMenu = addMenu;
        // A left click opens the context menu under the button, so the menu works as a drop-down.
        addButton.Click += (_, _) =>
        {
            addMenu.PlacementTarget = addButton;
            addMenu.IsOpen = true;
        };
        right.Children.Add(addButton);
        Button(right, "Повернуть макет влево на 90°", RotateLayoutLeft);
        right.Children.Add(_imageGallery);
        right.Children.Add(_objects);
        _objects.ContextMenu = BuildObjectMenu();
        _numberToggle.Click += (_, _) => Safe(() => SetNumbering(_numberToggle.IsChecked == true));
        right.Children.Add(_numberToggle);
        right.Children.Add(_properties);
        right.Children.Add(new TextBlock { Text = "EAC-знак", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.DimGray, Margin = new(0, 16, 0, 2) });
        var eacs = new WrapPanel();
        eacs.Children.Add(PaletteButton(new EacSignElement(false), "EAC на светлом фоне", () => AddEac(false)));
        eacs.Children.Add(PaletteButton(new EacSignElement(true), "EAC на тёмном фоне", () => AddEac(true)));
        right.Children.Add(eacs);
        right.Children.Add(new TextBlock { Text = "Знаки обращения и хранения", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.DimGray, Margin = new(0, 14, 0, 0) });
        foreach (var group in CareSymbols.All.GroupBy(x => x.Group))
        {
            right.Children.Add(new TextBlock { Text = group.Key, FontSize = 11, Foreground = Brushes.DimGray, Margin = new(0, 6, 0, 2) });
            var carePanel = new WrapPanel();
            foreach (var symbol in group)
            {
                string care = symbol.Code;
                carePanel.Children.Add(PaletteButton(new CareSymbolElement(care), symbol.Name, () => AddCare(care)));
            }
            right.Children.Add(carePanel);
        }
        // Clicks in the list make its current item primary; during Rebuild the list is refilled
        // and this would otherwise loop.
        _objects.SelectionChanged += (_, _) =>
        {
            if (_building) return;
            _selected = _objects.SelectedItem as LabelElementSetting;
            Rebuild();
        };
        _item.SelectionChanged += (_, _) => Rebuild();
        // Zooming resizes the Viewbox and rulers at once; the full Rebuild is skipped while one is
        // running, because FitToWindow can set the zoom from inside it.
        _zoom.ValueChanged += (_, _) => { ApplyZoom(); DrawRulers(); if (!_building) Rebuild(); };
        _gridToggle.Click += (_, _) => Rebuild();
        // Starts with the first element selected, or none when the layout is empty.
        _selected = Layout.Elements.FirstOrDefault();
        RefreshImageGallery();
        Rebuild();
        PreviewKeyDown += Designer_KeyDown;
        Closing += Designer_Closing;
        // FitToWindow needs ActualWidth/ActualHeight, which only hold real values once layout has
        // run.
        Loaded += (_, _) => FitToWindow();
        UpdateUndoButtons();
    }

    /// <summary>
    /// Must be called before a mutation, so the pushed JSON is the state to return to; any new edit
    /// clears the redo history.
    /// </summary>
    private void Snapshot()
    {
        _undo.Push(JsonSerializer.Serialize(Layout));
        _redo.Clear();
        _dirty = true;
        // Keeps the newest 100 entries: Take enumerates from the top, Reverse lets the oldest kept
        // entry be pushed first, so order is kept. With 101 entries, only the oldest is dropped.
        if (_undo.Count > 100)
        {
            var kept = _undo.Take(100).Reverse().ToList();
            _undo.Clear();
            foreach (var item in kept) _undo.Push(item);
        }
        UpdateUndoButtons();
    }

    /// <summary>
    /// The current layout goes onto redo before the top undo entry is restored; the redo stack is
    /// not cleared here.
    /// </summary>
    private void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(JsonSerializer.Serialize(Layout));
        RestoreSnapshot(_undo.Pop());
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(JsonSerializer.Serialize(Layout));
        RestoreSnapshot(_redo.Pop());
    }

    /// <summary>
    /// Deserializing creates new element objects, so the selection is carried over by list index.
    /// If index 3 was selected and the restored layout has only two elements, the first element is
    /// selected.
    /// </summary>
    private void RestoreSnapshot(string json)
    {
        var selectedIndex = _selected is null ? -1 : Layout.Elements.IndexOf(_selected);
        Layout = JsonSerializer.Deserialize<LabelLayoutSettings>(json)!;
        _selected = selectedIndex >= 0 && selectedIndex < Layout.Elements.Count ? Layout.Elements[selectedIndex] : Layout.Elements.FirstOrDefault();
        _dirty = true;
        UpdateUndoButtons();
        Rebuild();
    }

    private void UpdateUndoButtons()
    {
        if (_undoButton is not null) _undoButton.IsEnabled = _undo.Count > 0;
        if (_redoButton is not null) _redoButton.IsEnabled = _redo.Count > 0;
    }
    /// <summary>
    /// Removes every target in a single undo step; the selection then falls back to the first
    /// remaining element.
    /// </summary>
    private void DeleteSelected()
    {
        var targets = Targets();
        if (targets.Count == 0) return;
        Snapshot();
        foreach (var target in targets) Layout.Elements.Remove(target);
        _selected = Layout.Elements.FirstOrDefault();
        Rebuild();
    }

    /// <summary>
    /// Copies only the primary element, through JSON. It is offset 1 mm but kept inside the label:
    /// on a 50 mm label, a 20 mm wide element at X 30 stays at X 30 because min(31, 30) = 30.
    /// </summary>
    private void Duplicate()
    {
        if (_selected is null) return;
        Snapshot();
        var copy = JsonSerializer.Deserialize<LabelElementSetting>(JsonSerializer.Serialize(_selected))!;
        copy.XMm = Math.Min(copy.XMm + 1, Math.Max(0, Layout.WidthMm - copy.WidthMm));
        copy.YMm = Math.Min(copy.YMm + 1, Math.Max(0, Layout.HeightMm - copy.HeightMm));
        Layout.Elements.Add(copy); _selected = copy; Rebuild();
    }

    /// <summary>
    /// Returns the list's multi-selection, unless the primary element is not part of it; then the
    /// primary element alone is returned. A canvas click therefore acts on just the clicked
    /// element. Returns an empty list when nothing is selected.
    /// </summary>
    private List<LabelElementSetting> Targets()
    {
        var targets = _objects.SelectedItems.Cast<LabelElementSetting>().ToList();
        if (_selected is not null && !targets.Contains(_selected))
            return new List<LabelElementSetting> { _selected };
        return targets;
    }

    /// <summary>
    /// Window-local clipboard of serialized elements; the system clipboard is not used.
    /// </summary>
    private List<string> _clipboard = new();
    private void CopySelected()
    {
        var targets = Targets();
        if (targets.Count == 0) return;
        _clipboard = targets.Select(t => JsonSerializer.Serialize(t)).ToList();
        _status.Text = $"Скопировано объектов: {targets.Count}. Вставка сместит копию на 1 мм.";
    }

    /// <summary>
    /// Copy runs first, so the clipboard is filled even though DeleteSelected then takes the
    /// snapshot.
    /// </summary>
    private void CutSelected() { CopySelected(); DeleteSelected(); }

    /// <summary>
    /// The 30-object limit is checked before the snapshot, so a rejected paste leaves no undo
    /// entry.
    /// </summary>
    private void Paste()
    {
        if (_clipboard.Count == 0) return;
        if (Layout.Elements.Count + _clipboard.Count > 30)
            throw new InvalidOperationException("На этикетке может быть не больше 30 объектов.");
        Snapshot();
        LabelElementSetting? pasted = null;
        foreach (string json in _clipboard)
        {
            var item = JsonSerializer.Deserialize<LabelElementSetting>(json)!;
            // Each copy is shrunk to fit the current label, which may be smaller than the one it
            // was copied from, and is then shifted 1 mm and clamped inside.
            item.WidthMm = Math.Min(item.WidthMm, Layout.WidthMm);
            item.HeightMm = Math.Min(item.HeightMm, Layout.HeightMm);
            item.XMm = Math.Clamp(item.XMm + 1, 0, Math.Max(0, Layout.WidthMm - item.WidthMm));
            item.YMm = Math.Clamp(item.YMm + 1, 0, Math.Max(0, Layout.HeightMm - item.HeightMm));
            Layout.Elements.Add(item);
            pasted = item;
        }
        // Stored copies move forward 1 mm, unclamped, so repeated pastes cascade: a copy at X 5
        // pastes at X 6, then at X 7.
        _clipboard = _clipboard.Select(json =>
        {
            var item = JsonSerializer.Deserialize<LabelElementSetting>(json)!;
            item.XMm += 1;
            item.YMm += 1;
            return JsonSerializer.Serialize(item);
        }).ToList();
        // Clearing the list selection makes Targets fall back to _selected, which is the last
        // pasted element.
        _objects.SelectedItems.Clear();
        _selected = pasted; Rebuild();
    }

    /// <summary>
    /// The front is the end of Layout.Elements and the back is index 0. Sending several targets
    /// back inserts each at 0, which reverses their order: A then B ends as B, A.
    /// </summary>
    private void BringToFront(bool front)
    {
        var targets = Targets();
        if (targets.Count == 0) return;
        Snapshot();
        foreach (var target in targets)
        {
            Layout.Elements.Remove(target);
            if (front) Layout.Elements.Add(target); else Layout.Elements.Insert(0, target);
        }
        Rebuild();
    }

    private ContextMenu BuildObjectMenu()
    {
        var menu = new ContextMenu();
        AddMenu(menu, "Копировать", CopySelected);
        AddMenu(menu, "Вырезать", CutSelected);
        AddMenu(menu, "Вставить", Paste);
        AddMenu(menu, "Дублировать", Duplicate);
        menu.Items.Add(new Separator());
        var align = new MenuItem { Header = "Выравнивание выбранных объектов" };
        // The shortcut text serves only as the mode id passed to AlignSelected; the header shows
        // the caption alone.
        foreach (var item in new[] { ("По левому краю", "Ctrl+L"), ("По центру", "Ctrl+H"), ("По правому краю", "Ctrl+R"), ("По верхнему краю", "Ctrl+T"), ("По центру по вертикали", "Ctrl+M"), ("По нижнему краю", "Ctrl+B") })
        {
            string mode = item.Item2;
            var child = new MenuItem { Header = item.Item1 };
            child.Click += (_, _) => Safe(() => AlignSelected(mode));
            align.Items.Add(child);
        }
        menu.Items.Add(align);
        AddMenu(menu, "На передний план", () => BringToFront(true));
        AddMenu(menu, "На задний план", () => BringToFront(false));
        menu.Items.Add(new Separator());
        AddMenu(menu, "Удалить объект", DeleteSelected);
        return menu;
    }

    /// <summary>
    /// Used after the label is resized or rotated. Squares keep equal sides, capped by the shorter
    /// label side; other elements are capped per axis; positions are then clamped. Shrinking a
    /// label to 30×20 turns a 25×25 square into 20×20, and its X can be at most 10.
    /// </summary>
    private void FitElementsIntoLabel()
    {
        foreach (var item in Layout.Elements)
        {
            if (item.IsSquare)
            {
                double side = Math.Min(Math.Min(item.WidthMm, item.HeightMm), Math.Min(Layout.WidthMm, Layout.HeightMm));
                item.WidthMm = item.HeightMm = side;
            }
            else
            {
                item.WidthMm = Math.Min(item.WidthMm, Layout.WidthMm);
                item.HeightMm = Math.Min(item.HeightMm, Layout.HeightMm);
            }
            item.XMm = Math.Clamp(item.XMm, 0, Math.Max(0, Layout.WidthMm - item.WidthMm));
            item.YMm = Math.Clamp(item.YMm, 0, Math.Max(0, Layout.HeightMm - item.HeightMm));
        }
    }

    /// <summary>
    /// Each call is its own undo step, so every arrow press can be undone separately; each target
    /// is clamped inside the label on its own.
    /// </summary>
    private void Nudge(double dx, double dy)
    {
        var targets = Targets();
        if (targets.Count == 0) return;
        Snapshot();
        foreach (var target in targets)
        {
            target.XMm = Math.Clamp(target.XMm + dx, 0, Math.Max(0, Layout.WidthMm - target.WidthMm));
            target.YMm = Math.Clamp(target.YMm + dy, 0, Math.Max(0, Layout.HeightMm - target.HeightMm));
        }
        Rebuild();
    }

    private void Designer_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into any TextBox pass through, so arrows, Delete and Ctrl+Z edit the text
        // instead of the layout.
        if (e.OriginalSource is TextBox) return;
        bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Arrow step in millimetres: 0.5, or 2 with Shift held.
        double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 2 : 0.5;
        // Both Ctrl+Z and Ctrl+Shift+Z match the first arm; Delete and the arrows work with or
        // without Control.
        Action? action = e.Key switch
        {
            Key.Z when control => Undo,
            Key.Y when control => Redo,
            Key.S when control => SaveAs,
            Key.D when control => Duplicate,
            Key.C when control => CopySelected,
            Key.V when control => Paste,
            Key.X when control => CutSelected,
            Key.Delete => DeleteSelected,
            Key.Left => () => Nudge(-step, 0),
            Key.Right => () => Nudge(step, 0),
            Key.Up => () => Nudge(0, -step),
            Key.Down => () => Nudge(0, step),
            _ => null
        };
        if (action is null) return;
        // Only mapped keys are marked handled; the rest pass on to the focused control.
        e.Handled = true;
        Safe(action);
    }

    /// <summary>
    /// Cancel keeps the window open; No closes it and drops the edits; Yes saves first.
    /// </summary>
    private void Designer_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_dirty) return;
        var result = MessageBox.Show(this, "Сохранить изменения шаблона?", "Шаблон этикетки", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        if (result == MessageBoxResult.Yes)
        {
            try
            {
                SaveAs();
                // SaveAs returns early, leaving _dirty set, when the user declines to overwrite an
                // existing template; closing is then cancelled as well.
                if (_dirty) e.Cancel = true;
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                MessageBox.Show(this, AppErrorLog.ForUser(ex), "Проверьте настройки");
            }
        }
    }

    /// <summary>
    /// Exceptions from actions are shown to the user instead of escaping the event handler; actions
    /// throw InvalidOperationException with user-facing text to report invalid input.
    /// </summary>
    private void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "Проверьте настройки"); }
    }

    /// <summary>
    /// _fields acts as the hand-off: the key is selected by value, and Add reads the selected pair
    /// back.
    /// </summary>
    private void AddField(string key) { _fields.SelectedValue = key; Add(false); }

    private void AddShortGtin()
    {
        // Uses the selected DataMatrix element when it is visible, otherwise the first visible
        // one.
        LabelElementSetting? source = _selected is { Key: LabelElementKind.Dm, Visible: true }
            ? _selected
            : Layout.Elements.FirstOrDefault(e => e.Visible && e.Key == LabelElementKind.Dm);
        if (source is null) throw new InvalidOperationException("Выберите подпись GTIN на этикетке или добавьте её из меню.");
        // Needs at least 4 mm of label width beside the source: a 3.5 mm strip plus a 0.5 mm gap.
        if (Layout.WidthMm - source.WidthMm < 4) throw new InvalidOperationException("На этикетке недостаточно свободного места.");
        AddField("GTIN");
        // Add has just made the new GTIN element primary; its snapshot predates both it and the
        // changes below, so one undo removes the strip and restores the source.
        var value = _selected!;
        // Places a vertical 3.5 mm strip 0.5 mm left of the source, moving the source right when
        // needed: a source at X 2 moves to 4 and the strip goes at X 0.
        source.XMm = Math.Max(4, source.XMm);
        value.XMm = source.XMm - 3.5 - .5; value.YMm = source.YMm; value.WidthMm = 3.5; value.HeightMm = source.HeightMm;
        value.Rotation = 270; value.GtinLastDigits = 5; value.Bold = true;
        value.HorizontalTextAlignment = value.VerticalTextAlignment = "center";
        Rebuild();
    }
    /// <summary>
    /// Turns the whole layout 90° counter-clockwise: new X is old Y, new Y is old width minus old X
    /// minus element width. On a 60×40 label, an element 20 wide at (10, 5) moves to (5, 30) and
    /// the label becomes 40×60.
    /// </summary>
    private void RotateLayoutLeft()
    {
        Snapshot();
        var oldWidth = Layout.WidthMm;
        foreach (var element in Layout.Elements)
        {
            var oldX = element.XMm;
            element.XMm = element.YMm;
            element.YMm = Math.Max(0, oldWidth - oldX - element.WidthMm);
            // Rotation steps back a quarter turn: 0 becomes 270 and 90 becomes 0.
            element.SetRotation((element.Rotation + 270) % 360);
        }
        (Layout.WidthMm, Layout.HeightMm) = (Layout.HeightMm, oldWidth);
        Rebuild();
        // The label's aspect ratio has flipped, so the zoom is fitted again.
        FitToWindow();
    }

    /// <summary>
    /// Only the first numbering element is considered. It is shown or hidden, never deleted; one is
    /// created only when numbering is turned on and none exists yet.
    /// </summary>
    private void SetNumbering(bool on)
    {
        var item = Layout.Elements.FirstOrDefault(e => e.Key == LabelElementKind.Num);
        if (on && item is null) { AddField("PRINT_ORDER"); return; }
        if (item is null) return;
        Snapshot();
        item.Visible = on;
        if (on) _selected = item;
        Rebuild();
    }

    private Button PaletteButton(FrameworkElement icon, string tip, Action add)
    {
        // The icon ignores hit testing, so clicks reach the button beneath it.
        icon.Width = 26; icon.Height = 26; icon.IsHitTestVisible = false;
        Button button = new()
        {
            Content = icon,
            Width = 40, Height = 40, MinHeight = 0, MinWidth = 0,
            Padding = new(4), Margin = new(0, 0, 4, 4), ToolTip = tip,
            Style = (Style)Application.Current.FindResource("THEME_COMPACT_BUTTON_STYLE")
        };
        ToolTipService.SetInitialShowDelay(button, 150);
        button.Click += (_, _) => Safe(add);
        return button;
    }

    /// <summary>
    /// Each new care symbol goes 1 mm to the right of the last one, on the same row, clamped to the
    /// right edge. The first one goes at X 1 near the bottom. On a 40×30 label the side is 6, so
    /// the first sits at (1, 23) and the next at X 8.
    /// </summary>
    private void AddCare(string code)
    {
        if (Layout.Elements.Count >= 30) throw new InvalidOperationException("На этикетке может быть не больше 30 объектов.");
        Snapshot();
        var last = Layout.Elements.LastOrDefault(e => e.Key == "careSymbol");
        double side = Math.Min(6, Math.Min(Layout.WidthMm, Layout.HeightMm) - 2);
        double x = last is null ? 1 : Math.Min(last.XMm + last.WidthMm + 1, Math.Max(0, Layout.WidthMm - side));
        double y = last?.YMm ?? Math.Max(0, Layout.HeightMm - side - 1);
        var item = new LabelElementSetting("careSymbol", CareSymbols.Find(code)?.Name ?? "Знак ухода / хранения", true, "", x, y, side, side, 0) { Symbol = code };
        Layout.Elements.Add(item); _objects.SelectedItems.Clear(); _selected = item; Rebuild();
    }

    private static Border Card(UIElement content, Thickness padding) => new()
    {
        Child = content, Padding = padding, CornerRadius = new(12),
        Background = (Brush)Application.Current.FindResource("THEME_SURFACE_BRUSH"),
        BorderBrush = (Brush)Application.Current.FindResource("THEME_BORDER_BRUSH"), BorderThickness = new(1)
    };

    /// <summary>
    /// Non-primary buttons get the compact style. Clicks go through Safe, and the button is
    /// returned so callers can set IsDefault, IsCancel or IsEnabled.
    /// </summary>
    private Button Button(Panel panel, string title, Action action, bool primary = false, string? tip = null)
    {
        Button item = new() { Content = title, Margin = new(0, 3, 6, 3), ToolTip = tip };
        if (!primary) item.Style = (Style)Application.Current.FindResource("THEME_COMPACT_BUTTON_STYLE");
        item.Click += (_, _) => Safe(action); panel.Children.Add(item); return item;
    }
    /// <summary>
    /// A tab in the title splits the header from the gesture text shown on the right; errors are
    /// shown the same way Safe shows them.
    /// </summary>
    private void AddMenu(ContextMenu menu, string title, Action action)
    {
        var parts = title.Split('\t');
        var item = new MenuItem { Header = parts[0], InputGestureText = parts.Length > 1 ? parts[1] : "" };
        item.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "Проверьте настройки"); }
        };
        menu.Items.Add(item);
    }
    /// <summary>
    /// A disabled bold item works as a non-clickable section title inside the menu.
    /// </summary>
    private static void AddMenuHeader(ContextMenu menu, string title)
        => menu.Items.Add(new MenuItem { Header = title, IsEnabled = false, FontWeight = FontWeights.SemiBold });
    private void Section(string title) => _properties.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.DimGray, Margin = new(0, 12, 0, 4) });

    /// <summary>
    /// The element key (the one <see cref="LabelVisualFactory"/> draws) of each field of the add
    /// menu; per-code and group fields become "catalogField" elements.
    /// </summary>
    private static readonly Dictionary<string, string> ElementKeys = new()
    {
        ["PRODUCT_NAME"] = LabelRenderSettings.ProductName,
        ["TEXT_MULTI"] = "customText",
        ["CODE_TEXT"] = "humanCode",
        ["PRODUCT_GROUP"] = "catalogField",
        ["GTIN"] = LabelLayoutSettings.GtinKey,
        ["KITU_1"] = "humanCode",
        ["KITU_2"] = LabelRenderSettings.Humming,
        ["EAN_13"] = LabelElementKind.MpQrText,
        ["MARKETPLACE_CODE"] = LabelElementKind.Marketplace,
        ["GTIN_BARCODE"] = LabelElementKind.Dm,
        ["GS1_128"] = LabelElementKind.QrText,
        ["EACL_LOGO"] = "eac",
        ["PRINT_ORDER"] = LabelElementKind.Num,
    };

    /// <summary>
    /// Anything outside this barcode and graphic list counts as text, including catalogField,
    /// static text and numbering, so any new key is treated as text by default.
    /// </summary>
    private static bool IsTextElement(LabelElementSetting element) => element.Key is not (LabelElementKind.QrText or LabelRenderSettings.Humming or "careSymbol" or LabelElementKind.Dm or LabelElementKind.MpQrText or "eac" or LabelRenderSettings.ImageBlock);

    /// <summary>
    /// The button stays disabled while the import runs, so a second import cannot start; any
    /// failure only updates the status line and shows a warning.
    /// </summary>
    private async Task ImportTemplateAsync(Button button)
    {
        var dialog = LabelTemplateImporter.CreateOpenDialog();
        if (dialog.ShowDialog(this) != true) return;
        button.IsEnabled = false;
        _status.Text = "Распознаю шаблон с этикетки…";
        try
        {
            var result = await LabelTemplateImporter.ImportAsync(dialog.FileName, System.Threading.CancellationToken.None);
            string message = result.Description +
                "\n\nШаблон загружен в конструктор как новый макет. Проверьте его и при необходимости скорректируйте элементы перед печатью.";
            // The imported layout replaces the working copy entirely; selection moves to its
            // DataMatrix element, and the preview switches to the item with the matching GTIN when
            // one exists.
            Layout = result.Layout;
            _templateName.Text = Layout.Name;
            _templates.SelectedItem = null;
            _selected = Layout.Elements.FirstOrDefault(x => x.Key == LabelElementKind.Dm);
            var matched = _items.FirstOrDefault(x => x.Gtin == Layout.SourceGtin);
            if (matched is not null) _item.SelectedItem = matched;
            Rebuild();
            _status.Text = "Шаблон загружен в конструктор. Проверьте объекты и цвета перед печатью.";
            MessageBox.Show(this, message, "Импорт шаблона", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _status.Text = "Шаблон не распознан. Попробуйте другой файл с тем же типом этикетки.";
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Импорт шаблона", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Per-user folder for images used earlier, under local application data.
    /// </summary>
    private static string GalleryDirectory => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ЧЗ_Касса", "label-gallery");

    private void AddImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp|Все файлы|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        var info = new FileInfo(dialog.FileName);
        // The 4 MB limit is checked on file length before any bytes are read.
        if (info.Length > 4 * 1024 * 1024)
            throw new InvalidOperationException("Выберите изображение размером не больше 4 МБ.");
        byte[] bytes = File.ReadAllBytes(dialog.FileName);
        // Only .png is labelled image/png; every other extension, .bmp included, is labelled
        // image/jpeg in the data URI.
        string mime = info.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? "image/png" : "image/jpeg";
        string data = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        Directory.CreateDirectory(GalleryDirectory);
        // Files are named by the SHA-256 of their bytes, so adding the same image again overwrites
        // one gallery file rather than adding another.
        string digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        File.WriteAllBytes(System.IO.Path.Combine(GalleryDirectory, digest + info.Extension.ToLowerInvariant()), bytes);
        AddImageElement(data, System.IO.Path.GetFileNameWithoutExtension(dialog.FileName));
        RefreshImageGallery();
    }

    /// <summary>
    /// Places a 15 mm square at (2, 2), capped at the label size minus 2 mm; the image travels
    /// inside the element as a base64 data URI.
    /// </summary>
    private void AddImageElement(string data, string name)
    {
        if (Layout.Elements.Count >= 30) throw new InvalidOperationException("На этикетке может быть не больше 30 объектов.");
        var element = new LabelElementSetting(LabelRenderSettings.ImageBlock, string.IsNullOrWhiteSpace(name) ? "Изображение" : name, true, "", 2, 2, Math.Min(15, Layout.WidthMm - 2), Math.Min(15, Layout.HeightMm - 2), 0) { ImageData = data };
        Layout.Elements.Add(element); _selected = element; Rebuild();
    }

    private void RefreshImageGallery()
    {
        _imageGallery.Children.Clear();
        if (!Directory.Exists(GalleryDirectory)) { _imageGallery.Visibility = Visibility.Collapsed; return; }
        // Shows at most 12 thumbnails: the last 12 image files in enumeration order.
        foreach (string file in Directory.EnumerateFiles(GalleryDirectory).Where(f => new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant())).TakeLast(12))
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(file);
                string mime = System.IO.Path.GetExtension(file).Equals(".png", StringComparison.OrdinalIgnoreCase)
                    ? "image/png" : "image/jpeg";
                string data = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                BitmapImage bitmap = new();
                using var stream = new MemoryStream(bytes);
                // OnLoad decodes the image at once, so the stream can be disposed at the end of
                // the iteration; Freeze makes the bitmap immutable. DecodePixelWidth keeps
                // thumbnails small.
                bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.DecodePixelWidth = 72; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
                Button thumb = new()
                {
                    Width = 56, Height = 56, Padding = new(4), Margin = new(0, 0, 6, 6),
                    Background = Brushes.White, BorderBrush = (Brush)Application.Current.FindResource("THEME_BORDER_BRUSH"), BorderThickness = new(1),
                    ToolTip = "Добавить из истории",
                    Content = new Image { Source = bitmap, Stretch = Stretch.Uniform }
                };
                // Per-iteration copies, so each click handler adds its own image.
                string localData = data, localName = System.IO.Path.GetFileNameWithoutExtension(file);
                thumb.Click += (_, _) => Safe(() => AddImageElement(localData, localName));
                _imageGallery.Children.Add(thumb);
            }
            catch { }
        }
        // The heading is added only when at least one thumbnail loaded; otherwise the whole panel
        // collapses.
        if (_imageGallery.Children.Count > 0)
        {
            _imageGallery.Children.Insert(0, new TextBlock { Text = "История изображений", Width = 280, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("THEME_TEXT_SECONDARY_BRUSH"), Margin = new(0, 5, 0, 6) });
            _imageGallery.Visibility = Visibility.Visible;
        }
        else _imageGallery.Visibility = Visibility.Collapsed;
    }

    private Brush CreateGridBrush() {
        // One millimetre in device-independent pixels: 96 / 25.4 ≈ 3.78. The canvas is drawn at
        // scale 1 and the Viewbox does the zooming.
        const double cell = 96 / 25.4;
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(42, 47, 125, 107)), .35);
        var group = new GeometryGroup();
        group.Children.Add(new LineGeometry(new(0,0), new(cell,0)));
        group.Children.Add(new LineGeometry(new(0,0), new(0,cell)));
        // Each tile draws only its top and left edges, so repeated tiles form a 1 mm grid without
        // doubled lines.
        var brush = new DrawingBrush(new GeometryDrawing(null, pen, group)) { TileMode = TileMode.Tile, Viewport = new(0,0,cell,cell), ViewportUnits = BrushMappingMode.Absolute };
        return brush;
    }

    private void ApplyZoom()
    {
        // 3.7795… is 96/25.4 pixels per millimetre. At 200%, a 50 mm label is about 378 px wide;
        // the 80 px minimum keeps tiny labels clickable.
        double scale = _zoom.Value / 100;
        _view.Width = Math.Max(80, Layout.WidthMm * 3.7795275590551185 * scale);
        _view.Height = Math.Max(80, Layout.HeightMm * 3.7795275590551185 * scale);
        _zoomText.Text = $"{_zoom.Value:0}%";
    }

    private void FitToWindow()
    {
        // Space inside the stage scroll viewer, minus room for the rulers and margins, never below
        // 150 px.
        double availableWidth = Math.Max(150, (_stageScroll?.ActualWidth ?? ActualWidth - 430) - 90);
        double availableHeight = Math.Max(150, (_stageScroll?.ActualHeight ?? ActualHeight - 210) - 90);
        double labelWidth = Layout.WidthMm * 3.7795275590551185;
        double labelHeight = Layout.HeightMm * 3.7795275590551185;
        // Chooses the zoom at which the label fits both ways. With 610×410 px free and a 58×40 mm
        // label (≈219×151 px), the ratios are 2.78 and 2.71, giving 271%. Setting the value runs
        // the ValueChanged handler.
        _zoom.Value = Math.Clamp(Math.Min(availableWidth / labelWidth, availableHeight / labelHeight) * 100, _zoom.Minimum, _zoom.Maximum);
    }

    private void DrawRulers()
    {
        _topRuler.Children.Clear(); _leftRuler.Children.Clear();
        // Pixels per millimetre are taken from the Viewbox size, so the ticks line up with the
        // zoomed canvas; Math.Max avoids dividing by zero.
        double scale = _view.Width / Math.Max(1, Layout.WidthMm);
        double verticalScale = _view.Height / Math.Max(1, Layout.HeightMm);
        _topRuler.Width = _view.Width; _leftRuler.Height = _view.Height;
        for (int mm = 0; mm <= Math.Ceiling(Layout.WidthMm); mm++)
        {
            // A tick for every millimetre; every fifth one is longer and carries a number.
            double x = mm * scale; bool major = mm % 5 == 0;
            var l = new Line { X1 = x, X2 = x, Y1 = major ? 8 : 15, Y2 = 24, Stroke = Brushes.Gray, StrokeThickness = .6 };
            _topRuler.Children.Add(l);
            if (!major) continue;
            var t = new TextBlock { Text = mm.ToString(), FontSize = 8, Foreground = Brushes.DimGray };
            Canvas.SetLeft(t, x + 2); _topRuler.Children.Add(t);
        }
        for (int mm = 0; mm <= Math.Ceiling(Layout.HeightMm); mm++)
        {
            double y = mm * verticalScale; bool major = mm % 5 == 0;
            var l = new Line { X1 = major ? 8 : 15, X2 = 24, Y1 = y, Y2 = y, Stroke = Brushes.Gray, StrokeThickness = .6 };
            _leftRuler.Children.Add(l);
            if (!major) continue;
            var t = new TextBlock { Text = mm.ToString(), FontSize = 8, Foreground = Brushes.DimGray };
            Canvas.SetTop(t, y + 1); _leftRuler.Children.Add(t);
        }
    }

    /// <summary>
    /// Left, right, top and bottom align to the bounding box of the targets; the two centre modes
    /// centre each target on the label itself. With targets at X 5 (width 10) and X 12 (width 20),
    /// right is 32, so Ctrl+R puts them at X 22 and X 12.
    /// </summary>
    private void AlignSelected(string mode)
    {
        var targets = Targets();
        if (targets.Count == 0) return;
        Snapshot();
        double left = targets.Min(x => x.XMm), right = targets.Max(x => x.XMm + x.WidthMm);
        double top = targets.Min(x => x.YMm), bottom = targets.Max(x => x.YMm + x.HeightMm);
        foreach (var item in targets)
        {
            if (mode == "Ctrl+L") item.XMm = left;
            else if (mode == "Ctrl+H") item.XMm = Math.Clamp((Layout.WidthMm - item.WidthMm) / 2, 0, Layout.WidthMm - item.WidthMm);
            else if (mode == "Ctrl+R") item.XMm = Math.Max(0, right - item.WidthMm);
            else if (mode == "Ctrl+T") item.YMm = top;
            else if (mode == "Ctrl+M") item.YMm = Math.Clamp((Layout.HeightMm - item.HeightMm) / 2, 0, Layout.HeightMm - item.HeightMm);
            else if (mode == "Ctrl+B") item.YMm = Math.Max(0, bottom - item.HeightMm);
        }
        Rebuild();
    }

    /// <summary>
    /// Returns the snapped top-left corner in millimetres, plus guide positions for the axes that
    /// snapped.
    /// </summary>
    private (double X, double Y, double? GuideX, double? GuideY) SnapPosition(LabelElementSetting element, double x, double y)
    {
        // Candidates for the element's left/top edge: label start, label centre and label end,
        // then for each other visible element its left-aligned, right-aligned and centre-aligned
        // positions.
        var xTargets = new List<double> { 0, (Layout.WidthMm - element.WidthMm) / 2, Layout.WidthMm - element.WidthMm };
        var yTargets = new List<double> { 0, (Layout.HeightMm - element.HeightMm) / 2, Layout.HeightMm - element.HeightMm };
        foreach (var item in Layout.Elements.Where(e => e.Visible && !ReferenceEquals(e, element)))
        {
            xTargets.Add(item.XMm); xTargets.Add(item.XMm + item.WidthMm - element.WidthMm); xTargets.Add(item.XMm + (item.WidthMm - element.WidthMm) / 2);
            yTargets.Add(item.YMm); yTargets.Add(item.YMm + item.HeightMm - element.HeightMm); yTargets.Add(item.YMm + (item.HeightMm - element.HeightMm) / 2);
        }
        // The lists always hold the three label candidates, so the nearest value is never null
        // here.
        double? guideX = xTargets.OrderBy(v => Math.Abs(v - x)).FirstOrDefault();
        double? guideY = yTargets.OrderBy(v => Math.Abs(v - y)).FirstOrDefault();
        // Within 0.8 mm the candidate wins; otherwise the value rounds to 0.5 mm. X 10.3 next to
        // an element at 10 snaps to 10, while X 13.3 with nothing nearby becomes 13.5.
        bool snappedX = guideX is not null && Math.Abs(guideX.Value - x) <= .8;
        bool snappedY = guideY is not null && Math.Abs(guideY.Value - y) <= .8;
        x = snappedX ? guideX!.Value : Math.Round(x * 2) / 2;
        y = snappedY ? guideY!.Value : Math.Round(y * 2) / 2;
        // A guide is reported only for a snapped axis, and it sits at the element's own new edge.
        return (x, y, snappedX ? x : null, snappedY ? y : null);
    }

    private void ShowSmartGuides(double? xMm, double? yMm)
    {
        if (_canvas is null) return;
        // Guides are tagged by Uid "GUIDE", so old lines can be removed before new ones are drawn
        // on every drag step.
        foreach (var line in _canvas.Children.OfType<Line>().Where(x => x.Uid == "GUIDE").ToList()) _canvas.Children.Remove(line);
        double scale = 3.7795275590551185;
        if (xMm is not null)
            _canvas.Children.Add(new Line { Uid = "GUIDE", X1 = xMm.Value * scale, X2 = xMm.Value * scale, Y1 = 0, Y2 = Layout.HeightMm * scale, Stroke = Brushes.Teal, StrokeThickness = .7, StrokeDashArray = [3, 2], IsHitTestVisible = false });
        if (yMm is not null)
            _canvas.Children.Add(new Line { Uid = "GUIDE", X1 = 0, X2 = Layout.WidthMm * scale, Y1 = yMm.Value * scale, Y2 = yMm.Value * scale, Stroke = Brushes.Teal, StrokeThickness = .7, StrokeDashArray = [3, 2], IsHitTestVisible = false });
    }

    private void Add(bool text)
    {
        // The 30-object limit is checked first; an exception here leaves the layout and the undo
        // stack untouched.
        if (Layout.Elements.Count >= 30) throw new InvalidOperationException("На этикетке может быть не больше 30 объектов.");
        // The cast assumes _fields has a selected pair; AddField and AddEac select one just before
        // calling.
        var field = (KeyValuePair<string, string>)_fields.SelectedItem;
        // Every per-code field is stored under the one key "catalogField", and the specific field goes
        // in FieldKey without the 6-character "FIELD_" prefix (a group column with the "gv:" prefix).
        var key = text ? LabelRenderSettings.StaticText : field.Key.StartsWith("FIELD_") || field.Key.StartsWith("GROUP_") ? "catalogField" : ElementKeys[field.Key];
        // The snapshot comes before the element is built, so the default size and the
        // type-specific tweaks below form one undo step.
        Snapshot();
        // Default frame: 25×8 mm at (1, 1), font 9, capped at label size minus 2 mm.
        LabelElementSetting item = new(key, text ? "Свободный текст" : field.Value, true, "", 1, 1, Math.Min(25, Layout.WidthMm - 2), Math.Min(8, Layout.HeightMm - 2), 9)
        {
            FieldKey = field.Key.StartsWith("FIELD_") ? field.Key[6..] : field.Key.StartsWith("GROUP_") ? "gv:" + field.Key[6..] : field.Key == "PRODUCT_GROUP" ? "gv:group" : "",
            StaticText = "ТОВАР",
            FontFamily = "Arial"
        };
        // GS1-128 is a QrText element whose barcode type is switched to CODE_128.
        if (!text && field.Key == "GS1_128") item.BarcodeType = "CODE_128";
        // Retail barcodes start at the nominal size RetailBarcode gives for their type, capped to
        // the label.
        if (key is LabelElementKind.MpQrText or LabelElementKind.QrText)
        {
            var size = RetailBarcode.NominalSize(item.BarcodeType);
            item.WidthMm = Math.Min(size.Width, Layout.WidthMm - 2);
            item.HeightMm = Math.Min(size.Height, Layout.HeightMm - 2);
        }
        if (key == LabelRenderSettings.Humming)
        {
            item.WidthMm = Math.Min(94, Layout.WidthMm - 2);
            item.HeightMm = Math.Min(32, Layout.HeightMm - 2);
        }
        if (key == "eac")
        {
            // The EAC sign is 8 mm where the label allows, never less than 5 mm: on a 10×10 label
            // the side is min(8, 8) = 8.
            item.WidthMm = item.HeightMm = Math.Max(5, Math.Min(8, Math.Min(Layout.WidthMm, Layout.HeightMm) - 2));
            item.FontSize = 18;
            item.Bold = true;
            item.HorizontalTextAlignment = item.VerticalTextAlignment = "center";
        }
        if (key == LabelElementKind.Num)
        {
            item.WidthMm = Math.Min(12, Layout.WidthMm - 2);
            item.HeightMm = Math.Min(5, Layout.HeightMm - 2);
            item.FontSize = 8;
        }
        Layout.Elements.Add(item); _selected = item; Rebuild();
    }

    /// <summary>
    /// Reuses Add, then renames the new element and sets its light or dark style.
    /// </summary>
    private void AddEac(bool darkBackground)
    {
        _fields.SelectedValue = "EACL_LOGO";
        Add(false);
        if (_selected is null) return;
        _selected.Name = darkBackground ? "Логотип EAC на тёмном фоне" : "Логотип EAC на светлом фоне";
        _selected.EacStyle = darkBackground ? "dark" : "light";
        Rebuild();
    }

    private void DrawCanvas(LabelCodeItem item)
    {
        _host.Children.Clear();
        // The live-code rendering applies only when the layout's source GTIN matches this item and
        // its code is a full marking code; otherwise the fourth argument to
        // LabelVisualFactory.Create is true.
        bool fullMarking = Layout.SourceGtin.Length == 14 && item.Gtin == Layout.SourceGtin && LabelPrintWindow.IsFullMarkingCode(item.Code, item.ProductGroup);
        _canvas = LabelVisualFactory.Create(item, Layout, 1, !fullMarking);
        _host.Children.Add(_canvas);
        if (_gridToggle.IsChecked == true) _canvas.Background = CreateGridBrush();
        // Children drawn by the factory carry their element in Tag; clicking one makes it the only
        // selection.
        foreach (FrameworkElement child in _canvas.Children)
        {
            if (child.Tag is not LabelElementSetting element) continue;
            child.Cursor = Cursors.SizeAll;
            child.MouseLeftButtonDown += (_, e) =>
            {
                _objects.SelectedItems.Clear();
                _selected = element; Rebuild(); e.Handled = true;
            };
        }
        // Visible elements get transparent move thumbs above the drawing; only the primary one
        // gets the eight resize handles.
        foreach (var element in Layout.Elements.Where(e => e.Visible))
        {
            var move = ThumbFor(element, "move");
            _canvas.Children.Add(move);
            if (IsTextElement(element))
            {
                move.ToolTip = "Двойной щелчок — редактировать текст";
                move.PreviewMouseLeftButtonDown += (_, args) =>
                {
                    if (args.ClickCount != 2) return;
                    args.Handled = true; _selected = element;
                    // Deferred through the dispatcher, so the double click finishes before the
                    // modal editor opens.
                    Dispatcher.BeginInvoke(() => EditTemplate(element, item));
                };
            }
            move.ContextMenu = BuildObjectMenu();
            move.PreviewMouseRightButtonDown += (_, _) =>
            {
                // Runs under _building so clearing the list does not rebuild the canvas while the
                // context menu opens on this thumb.
                if (!_objects.SelectedItems.Contains(element)) { _building = true; _objects.SelectedItems.Clear(); _building = false; }
                _selected = element;
            };
            if (!ReferenceEquals(element, _selected)) continue;
            foreach (var h in new[] { "nw", "n", "ne", "e", "se", "s", "sw", "w" })
                _canvas.Children.Add(ThumbFor(element, h));
        }
    }

    private void Rebuild()
    {
        // Nothing is drawn when no item is selected, for example with an empty item list.
        var item = _item.SelectedItem as LabelCodeItem; if (item is null) return;
        // Read before the list is refilled, because resetting ItemsSource drops SelectedItems.
        var selectedTargets = Targets();
        _building = true;
        DrawCanvas(item);
        // Setting null first forces the list to refresh even though Layout.Elements may be the
        // same instance.
        _objects.ItemsSource = null; _objects.ItemsSource = Layout.Elements;
        _numberToggle.IsChecked = Layout.Elements.Any(e => e.Key == LabelElementKind.Num && e.Visible);
        // Restores only the previous targets that still exist in the layout.
        foreach (var target in selectedTargets.Where(Layout.Elements.Contains))
            _objects.SelectedItems.Add(target);
        if (_objects.SelectedItems.Count == 0 && _selected is not null) _objects.SelectedItem = _selected;
        _properties.Children.Clear();
        Section("Размер этикетки, мм");
        // Label size has a 10 mm minimum; elements are refitted at once, and FitToWindow waits
        // until Loaded priority so it sees the new size.
        NumberPair("Ширина", Layout.WidthMm, v => { Layout.WidthMm = Math.Max(10, v); FitElementsIntoLabel(); Dispatcher.BeginInvoke(FitToWindow, System.Windows.Threading.DispatcherPriority.Loaded); }, "Высота", Layout.HeightMm, v => { Layout.HeightMm = Math.Max(10, v); FitElementsIntoLabel(); Dispatcher.BeginInvoke(FitToWindow, System.Windows.Threading.DispatcherPriority.Loaded); });
        if (_selected is null) { ShowProblems(item); _building = false; return; }
        var selected = _selected!;
        Section("Выбранный объект");
        _properties.Children.Add(new TextBlock { Text = selected.Name, FontWeight = FontWeights.Bold, Margin = new(0, 3, 0, 5) });
        // Shows the raw value of the element's field for the previewed item, or a dash when it is
        // empty.
        if (selected.Key == "catalogField") _properties.Children.Add(new TextBlock { Text = "Код: " + (item.Fields.GetValueOrDefault(selected.FieldKey, "") is { Length: > 0 } code ? code : "—"), TextWrapping = TextWrapping.Wrap });
        Text("Название", selected.Name, v => selected.Name = v);
        // Rotation is offered for text and DataMatrix elements; after a change the elements are
        // refitted into the label.
        if (IsTextElement(selected) || selected.Key == LabelElementKind.Dm) Choice("Поворот", new Dictionary<string, string> { ["0"] = "0°", ["90"] = "90°", ["180"] = "180°", ["270"] = "270°" }, selected.Rotation.ToString(), v => { selected.SetRotation(int.Parse(v)); FitElementsIntoLabel(); });
        if (IsTextElement(selected))
        {
            Section("Текст на этикетке");
            Button templateButton = new() { Content = "Изменить шаблон..." };
            templateButton.Click += (_, _) => EditTemplate(selected, item);
            _properties.Children.Add(templateButton);
            Number("Размер шрифта, pt", selected.FontSize, v => selected.FontSize = v);
            var fonts = new ComboBox { ItemsSource = new[] { "Arial", "Segoe UI", "Calibri", "Tahoma" }, SelectedItem = selected.FontFamily, Margin = new(0, 2, 0, 4) };
            _properties.Children.Add(new TextBlock { Text = "Шрифт" }); _properties.Children.Add(fonts);
            fonts.SelectionChanged += (_, _) => { if (_building) return; Snapshot(); selected.FontFamily = fonts.SelectedItem?.ToString() ?? "Arial"; Rebuild(); };
            Choice("По горизонтали", new Dictionary<string, string> { ["left"] = "по левому краю", ["center"] = "По центру", ["right"] = "по правому краю" }, selected.HorizontalTextAlignment, v => selected.HorizontalTextAlignment = v);
            Choice("По вертикали", new Dictionary<string, string> { ["top"] = "по верхнему краю", ["center"] = "По центру", ["bottom"] = "по нижнему краю" }, selected.VerticalTextAlignment, v => selected.VerticalTextAlignment = v);
            Toggle("Полужирный", selected.Bold, v => selected.Bold = v);
            Toggle("Курсив", selected.Italic, v => selected.Italic = v);
        }
        if (selected.Key is LabelElementKind.QrText or LabelElementKind.MpQrText)
        {
            Section("Штрихкод");
            var formats = new ComboBox { ItemsSource = LabelBarcode.Formats, SelectedItem = selected.BarcodeType };
            _properties.Children.Add(new TextBlock { Text = "Формат" }); _properties.Children.Add(formats);
            formats.SelectionChanged += (_, _) => { if (_building) return; Snapshot(); selected.BarcodeType = (string)formats.SelectedItem; Rebuild(); };
            Toggle("Показывать код под штрихкодом", selected.ShowBarcodeText, v => selected.ShowBarcodeText = v);
            if (RetailBarcode.Supports(selected.BarcodeType))
            {
                // The add-on length is the number of characters after '+': "4600000000003+12"
                // gives 2, and that changes the nominal size.
                string value = LabelVisualFactory.Value(item, Layout, selected);
                int plus = value.IndexOf('+');
                var size = RetailBarcode.NominalSize(selected.BarcodeType, plus < 0 ? 0 : value.Length - plus - 1);
                // Quarter-turned barcodes swap the nominal width and height.
                if (selected.IsQuarterTurn) size = new(size.Height, size.Width);
                var quiet = new Button { Content = $"Квадратный фон {size.Width:0.#}×{size.Height:0.#} мм" };
                // The button is enabled only when the label can hold the nominal size, so the
                // Math.Min calls below never go negative.
                quiet.IsEnabled = Layout.WidthMm >= size.Width && Layout.HeightMm >= size.Height;
                quiet.Click += (_, _) =>
                {
                    Snapshot();
                    selected.WidthMm = size.Width;
                    selected.HeightMm = size.Height;
                    selected.XMm = Math.Min(selected.XMm, Layout.WidthMm - size.Width);
                    selected.YMm = Math.Min(selected.YMm, Layout.HeightMm - size.Height);
                    Rebuild();
                };
                _properties.Children.Add(quiet);
                // The .001 tolerance keeps rounding noise from flagging a frame that already has
                // the nominal size.
                if (!quiet.IsEnabled || selected.WidthMm + .001 < size.Width || selected.HeightMm + .001 < size.Height)
                    _properties.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = quiet.IsEnabled ? "Текущий размер меньше минимального размера штрихкода. Увеличьте размер или нажмите кнопку квадратного фона." : "На этикетке недостаточно места для квадратного фона штрихкода." });
            }
        }
        if (selected.Key == "careSymbol")
        {
            Section("Знак");
            Choice("Знак", CareSymbols.All.ToDictionary(x => x.Code, x => x.Group + " / " + x.Name), selected.Symbol, v => { selected.Symbol = v; selected.Name = CareSymbols.Find(v)?.Name ?? selected.Name; });
        }
        if (selected.Key == "eac")
        {
            Section("Логотип EAC");
            Choice("Режим", new Dictionary<string, string> { ["light"] = "Светлый фон", ["dark"] = "Тёмный фон" }, selected.EacStyle, v => selected.EacStyle = v);
        }
        Section("Видимость");
        Toggle("Показывать на этикетке", selected.Visible, v => selected.Visible = v);
        ShowProblems(item);
        _building = false;
    }

    private void ShowProblems(LabelCodeItem item)
    {
        var problems = HighlightProblems(item);
        // Rebuild runs through here, so the Viewbox size and rulers follow any change to the label
        // size.
        ApplyZoom(); DrawRulers();
        _status.Foreground = problems.Count > 0 ? new SolidColorBrush(Color.FromRgb(176, 42, 42)) : Brushes.DimGray;
        // At most four problems are listed, then a count of the rest: seven problems show four and
        // "и ещё 3".
        _status.Text = problems.Count > 0
            ? "Есть размещение, которое может помешать сканированию: " + string.Join("; ", problems.Take(4)) + (problems.Count > 4 ? $" и ещё {problems.Count - 4}" : "")
            : $"Размер этикетки: {Layout.WidthMm:0}×{Layout.HeightMm:0} мм, объектов: {Layout.Elements.Count}" + (_dirty ? " Есть несохранённые изменения." : "");
    }

    private List<string> HighlightProblems(LabelCodeItem item)
    {
        var problems = new List<string>();
        if (_canvas is null) return problems;
        double scale = 3.7795275590551185;
        var visible = Layout.Elements.Where(e => e.Visible).ToList();
        var brush = new SolidColorBrush(Color.FromArgb(90, 220, 40, 40));
        // Every pair of visible elements is tested once. An overlap under 0.2 mm on either axis is
        // ignored; real overlaps get a translucent red marker.
        for (int i = 0; i < visible.Count; i++)
        {
            for (int j = i + 1; j < visible.Count; j++)
            {
                Rect a = new(visible[i].XMm, visible[i].YMm, visible[i].WidthMm, visible[i].HeightMm);
                Rect b = new(visible[j].XMm, visible[j].YMm, visible[j].WidthMm, visible[j].HeightMm);
                Rect overlap = Rect.Intersect(a, b);
                if (overlap.IsEmpty || overlap.Width < .2 || overlap.Height < .2) continue;
                var marker = new System.Windows.Shapes.Rectangle { Width = overlap.Width * scale, Height = overlap.Height * scale, Fill = brush, IsHitTestVisible = false };
                Canvas.SetLeft(marker, overlap.X * scale); Canvas.SetTop(marker, overlap.Y * scale); _canvas.Children.Add(marker);
                problems.Add($"наложение «{visible[i].Name}» и «{visible[j].Name}»");
            }
        }
        // The tolerances 4.99 and 3.99 keep sizes that are exactly 5 or 4 mm from being flagged by
        // rounding.
        foreach (var e in visible.Where(e => e.Key == "eac" && Math.Min(e.WidthMm, e.HeightMm) < 4.99))
            problems.Add("знак EAC должен быть не меньше 5×5 мм");
        foreach (var e in visible.Where(e => e.Key == "careSymbol" && Math.Min(e.WidthMm, e.HeightMm) < 3.99))
            problems.Add("знак «" + e.Name + "» должен быть не меньше 4×4 мм");
        foreach (var e in visible.Where(IsTextElement))
        {
            string text = LabelVisualFactory.DisplayText(item, Layout, e);
            if (e.Key == "humanCode" && string.IsNullOrWhiteSpace(text)) text = "—";
            // Text is measured wrapped at the frame width (the height for quarter turns); overflow
            // means the wrapped height exceeds the frame. A 25×8 mm frame measures at ≈94.5 px
            // wide against ≈30.2 px of height.
            var measure = new TextBlock { Text = text, FontFamily = new(e.FontFamily), FontSize = Math.Max(1, e.FontSize), TextWrapping = TextWrapping.Wrap, FontWeight = e.Bold ? FontWeights.Bold : FontWeights.Normal };
            measure.Measure(new(e.IsQuarterTurn ? e.HeightMm * scale : e.WidthMm * scale, double.PositiveInfinity));
            if (measure.DesiredSize.Height <= (e.IsQuarterTurn ? e.WidthMm : e.HeightMm) * scale + .1) continue;
            // Dividing by ZoomScale keeps the dashed outline about 1.2 screen pixels wide at any
            // zoom.
            var marker = new System.Windows.Shapes.Rectangle { Width = e.WidthMm * scale, Height = e.HeightMm * scale, Stroke = Brushes.OrangeRed, StrokeThickness = 1.2 / ZoomScale, StrokeDashArray = [3, 2], IsHitTestVisible = false };
            Canvas.SetLeft(marker, e.XMm * scale); Canvas.SetTop(marker, e.YMm * scale); _canvas.Children.Add(marker);
            problems.Add("текст «" + e.Name + "» слишком большой для своей рамки");
        }
        return problems;
    }

    private Thumb ThumbFor(LabelElementSetting element, string handle)
    {
        // "move" makes a thumb covering the whole element; any other handle name (compass points
        // such as "nw" or "e") makes a small resize handle sized in screen pixels.
        const double scale = 3.7795275590551185; bool resize = handle != "move";
        double s = HandleSize;
        var cursor = handle switch { "nw" or "se" => Cursors.SizeNWSE, "ne" or "sw" => Cursors.SizeNESW, "n" or "s" => Cursors.SizeNS, "w" or "e" => Cursors.SizeWE, _ => Cursors.SizeAll };
        var thumb = new Thumb
        {
            Width = resize ? s : element.WidthMm * scale,
            Height = resize ? s : element.HeightMm * scale,
            Cursor = cursor, Tag = element, Uid = handle
        };
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, resize
            ? new SolidColorBrush(Color.FromRgb(47, 125, 107))
            : Brushes.Transparent);
        border.SetValue(Border.BorderBrushProperty, ReferenceEquals(element, _selected) ? Brushes.Teal : Brushes.Transparent);
        // Handles end up white with a green border and rounded; move thumbs stay transparent with
        // a teal outline when primary, grey otherwise.
        border.SetValue(Border.BackgroundProperty, resize ? Brushes.White : Brushes.Transparent);
        border.SetValue(Border.BorderBrushProperty, resize
            ? new SolidColorBrush(Color.FromRgb(47, 125, 107))
            : (ReferenceEquals(element, _selected) ? Brushes.Teal : new SolidColorBrush(Color.FromRgb(150, 166, 160))));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(resize ? 1.4 / ZoomScale : 1 / ZoomScale));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(resize ? s / 2 : 0));
        thumb.Template = new ControlTemplate(typeof(Thumb)) { VisualTree = border };
        PositionThumb(thumb, element, scale);
        Point start = default;
        bool moved = false;
        var startRects = new Dictionary<LabelElementSetting, Rect>();
        // Remembers where the mouse started and each affected element's starting rectangle: all
        // targets for a move, only this element for a resize.
        thumb.DragStarted += (_, _) =>
        {
            if (!_objects.SelectedItems.Contains(element)) { _building = true; _objects.SelectedItems.Clear(); _building = false; }
            _selected = element;
            moved = false;
            start = _canvas is null ? default : Mouse.GetPosition(_canvas);
            startRects.Clear();
            var dragTargets = resize ? new List<LabelElementSetting> { element } : Targets();
            foreach (var target in dragTargets)
                startRects[target] = new(target.XMm, target.YMm, target.WidthMm, target.HeightMm);
        };
        thumb.DragDelta += (_, e) =>
        {
            if (_canvas is null) return;
            Point p = Mouse.GetPosition(_canvas);
            // Deltas come from the start point, not the last event, so every step applies the
            // total movement to the starting rectangles and errors don't build up.
            double dx = (p.X - start.X) / scale, dy = (p.Y - start.Y) / scale;
            if (!moved)
            {
                // Nothing changes until the pointer moves 4 screen pixels, so a plain click
                // selects without pushing an undo entry.
                if (Math.Abs(p.X - start.X) * ZoomScale < 4 && Math.Abs(p.Y - start.Y) * ZoomScale < 4) return;
                moved = true; Snapshot();
            }
            if (resize)
            {
                var r0 = startRects[element];
                double left = r0.Left, top = r0.Top, right = r0.Right, bottom = r0.Bottom;
                double rotatedDx = dx, rotatedDy = dy;
                // Each dragged edge stays inside the label and at least 0.5 mm from the opposite
                // edge.
                if (handle.Contains('w')) left = Math.Clamp(left + rotatedDx, 0, right - .5);
                if (handle.Contains('e')) right = Math.Clamp(right + rotatedDx, left + .5, Layout.WidthMm);
                if (handle.Contains('n')) top = Math.Clamp(top + rotatedDy, 0, bottom - .5);
                if (handle.Contains('s')) bottom = Math.Clamp(bottom + rotatedDy, top + .5, Layout.HeightMm);
                // Square elements take one side length: the dragged axis for edge handles, the
                // dominant axis for corners. Dragging "se" by dx 3, dy 1 on a 10 mm square gives a
                // side of 13.
                if (element.IsSquare)
                {
                    double side = handle is "n" or "s" ? bottom - top
                        : handle is "e" or "w" ? right - left
                        : Math.Abs(rotatedDx) >= Math.Abs(rotatedDy) ? right - left : bottom - top;
                    double max = Math.Min(handle.Contains('w') ? right : Layout.WidthMm - left, handle.Contains('n') ? bottom : Layout.HeightMm - top);
                    side = Math.Clamp(side, .5, Math.Max(.5, max));
                    if (handle.Contains('w')) left = right - side; else right = left + side;
                    if (handle.Contains('n')) top = bottom - side; else bottom = top + side;
                }
                element.XMm = left; element.YMm = top;
                element.WidthMm = right - left; element.HeightMm = bottom - top;
            }
            else
            {
                var r0 = startRects[element];
                // The grabbed element is clamped and snapped; the same snapped offset then moves
                // every target, each clamped on its own.
                double x = Math.Clamp(r0.X + dx, 0, Math.Max(0, Layout.WidthMm - element.WidthMm));
                double y = Math.Clamp(r0.Y + dy, 0, Math.Max(0, Layout.HeightMm - element.HeightMm));
                var snap = SnapPosition(element, x, y);
                double snapDx = snap.X - r0.X, snapDy = snap.Y - r0.Y;
                foreach (var pair in startRects)
                {
                    var selectedElement = pair.Key; var rect = pair.Value;
                    selectedElement.XMm = Math.Clamp(rect.X + snapDx, 0, Math.Max(0, Layout.WidthMm - selectedElement.WidthMm));
                    selectedElement.YMm = Math.Clamp(rect.Y + snapDy, 0, Math.Max(0, Layout.HeightMm - selectedElement.HeightMm));
                }
                ShowSmartGuides(snap.GuideX, snap.GuideY);
            }
            // Canvas children belonging to the dragged elements are repositioned directly for
            // speed; the full redraw waits for DragCompleted.
            foreach (FrameworkElement child in _canvas.Children)
            {
                if (child.Tag is not LabelElementSetting item || !startRects.ContainsKey(item)) continue;
                if (child is Thumb childThumb) PositionThumb(childThumb, item, scale);
                else { Canvas.SetLeft(child, item.XMm * scale); Canvas.SetTop(child, item.YMm * scale); child.Width = item.WidthMm * scale; child.Height = item.HeightMm * scale; }
            }
        };
        // Rebuild runs even without movement, which is how a click shows the new selection's
        // handles.
        thumb.DragCompleted += (_, _) => { if (moved) _dirty = true; Rebuild(); };
        return thumb;
    }
    /// <summary>
    /// The 0.1 floor keeps divisions by the zoom finite.
    /// </summary>
    private double ZoomScale => Math.Max(.1, _zoom.Value / 100.0);
    /// <summary>
    /// Handles stay 8 screen pixels: at 200% zoom they are 4 canvas units.
    /// </summary>
    private double HandleSize => 8.0 / ZoomScale;
    private void PositionThumb(Thumb thumb, LabelElementSetting element, double scale)
    {
        if (thumb.Uid == "move")
        {
            thumb.Width = element.WidthMm * scale; thumb.Height = element.HeightMm * scale;
            Canvas.SetLeft(thumb, element.XMm * scale); Canvas.SetTop(thumb, element.YMm * scale);
            return;
        }
        // Handles are centred on a corner or edge midpoint by shifting them half their size.
        double half = HandleSize / 2;
        double left = element.XMm * scale, top = element.YMm * scale;
        double right = (element.XMm + element.WidthMm) * scale, bottom = (element.YMm + element.HeightMm) * scale;
        double x = thumb.Uid switch { "nw" or "w" or "sw" => left, "n" or "s" => (left + right) / 2, _ => right };
        double y = thumb.Uid switch { "nw" or "n" or "ne" => top, "w" or "e" => (top + bottom) / 2, _ => bottom };
        Canvas.SetLeft(thumb, x - half); Canvas.SetTop(thumb, y - half);
    }

    private void EditTemplate(LabelElementSetting element, LabelCodeItem item)
    {
        // Token name → field key, starting with the built-in tokens; the element's saved
        // TextFields override them, then per-code fields are added under their captions.
        var fields = new Dictionary<string, string>(LabelVisualFactory.TextTokens);
        // Shadows the Add method inside this method. It skips keys already mapped, turns square
        // brackets in captions into parentheses, and makes names unique with " (2)", " (3)" and so
        // on.
        void Add(string key, string title)
        {
            if (fields.ContainsValue(key)) return;
            string name = title.Replace('[', '(').Replace(']', ')');
            string unique = name; int index = 2;
            while (fields.ContainsKey(unique)) unique = $"{name} ({index++})";
            fields.Add(unique, key);
        }
        if (element.TextFields is not null)
            foreach (var field in element.TextFields) fields[field.Key] = field.Value;
        foreach (var field in (IEnumerable<KeyValuePair<string, string>>)_fields.ItemsSource)
            if (field.Key.StartsWith("FIELD_")) Add("catalogField+" + field.Key[6..], field.Value);
        string key = element.Key == "catalogField" ? "catalogField+" + element.FieldKey : element.Key;
        if (element.Key == "catalogField") Add(key, element.Name);
        // Without a saved template, the text is built from Prefix plus either the static text or a
        // token for the element's own field; when no token maps to that key the token is empty
        // braces.
        string value = element.TextTemplate ?? element.Prefix.Replace("{{", LabelRenderSettings.FixedText) + (element.Key == LabelRenderSettings.StaticText ? element.StaticText.Replace("{{", LabelRenderSettings.FixedText) : "{{" + fields.FirstOrDefault(p => p.Value == key).Key + "}}");
        TextBox box = new() { Text = value, TextWrapping = TextWrapping.Wrap };
        TextBlock preview = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 6) };
        void UpdatePreview() => preview.Text = LabelVisualFactory.ExpandText(box.Text, fields, item, Layout, element);
        box.TextChanged += (_, _) => UpdatePreview();
        UpdatePreview();
        StackPanel panel = new() { Width = 330 };
        panel.Children.Add(box); panel.Children.Add(preview);
        WrapPanel actions = new();
        panel.Children.Add(actions);
        Window editor = new()
        {
            Title = "Шаблон: " + element.Name, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Content = new Border { Padding = new(16), Child = panel }
        };
        var add = new Button { Content = "Вставить поле" };
        var picker = new ListBox { ItemsSource = fields.Keys.ToList(), MaxHeight = 170, Visibility = Visibility.Collapsed };
        panel.Children.Add(picker);
        actions.Children.Add(add);
        add.Click += (_, _) => picker.Visibility = picker.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is not string picked) return;
            int caret = box.SelectionStart;
            string token = "{{" + picked + "}}";
            // The picked token replaces the current selection and the caret moves past it.
            box.SelectedText = token; box.Select(caret + token.Length, 0);
            picker.SelectedIndex = -1; picker.Visibility = Visibility.Collapsed; box.Focus();
        };
        Button(actions, "Готово", () => editor.DialogResult = true, true).IsDefault = true;
        Button(actions, "Отмена", () => editor.DialogResult = false).IsCancel = true;
        editor.ContentRendered += (_, _) => { box.Focus(); box.CaretIndex = box.Text.Length; };
        // Cancel or unchanged text leaves the element untouched and pushes no undo entry.
        if (editor.ShowDialog() != true || value == box.Text) return;
        Snapshot();
        element.TextTemplate = box.Text;
        // Stores only tokens the text uses whose mapping differs from the built-in one.
        element.TextFields = fields
            .Where(p => LabelVisualFactory.TextTokens.GetValueOrDefault(p.Key) != p.Value && box.Text.Contains("{{" + p.Key + "}}"))
            .ToDictionary(p => p.Key, p => p.Value);
        Rebuild();
    }

    /// <summary>
    /// Commits on focus loss or Enter, only when the text changed; value is updated so a repeated
    /// commit of the same text does nothing.
    /// </summary>
    private void Text(string label, string value, Action<string> set)
    {
        _properties.Children.Add(new TextBlock { Text = label, Margin = new(0, 5, 0, 0) });
        var box = new TextBox { Text = value };
        _properties.Children.Add(box);
        void apply()
        {
            if (_building || box.Text == value) return;
            Snapshot(); set(box.Text); value = box.Text; Rebuild();
        }
        box.LostKeyboardFocus += (_, _) => apply();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; apply(); } };
    }

    private void Number(string label, double value, Action<double> set)
    {
        // A comma counts as the decimal separator, so "12,5" is 12.5; unparsable, non-finite or
        // out-of-range values (outside 0–300) leave the setting unchanged.
        Text(label, value.ToString("0.#"), text =>
        {
            if (!double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)
                || !double.IsFinite(parsed) || parsed < 0 || parsed > 300) return;
            set(parsed);
        });
    }

    private void NumberPair(string label1, double value1, Action<double> set1, string label2, double value2, Action<double> set2)
    {
        Grid row = new() { Margin = new(0, 2, 0, 0) };
        row.ColumnDefinitions.Add(new()); row.ColumnDefinitions.Add(new() { Width = new(10) }); row.ColumnDefinitions.Add(new());
        StackPanel first = new(), second = new(); Grid.SetColumn(second, 2);
        row.Children.Add(first); row.Children.Add(second); _properties.Children.Add(row);
        AddNumberTo(first, label1, value1, set1); AddNumberTo(second, label2, value2, set2);
    }
    /// <summary>
    /// Invalid input restores the previous text and takes no snapshot; valid input snapshots,
    /// applies and rebuilds.
    /// </summary>
    private void AddNumberTo(Panel panel, string label, double value, Action<double> set)
    {
        panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Brushes.DimGray, Margin = new(0, 4, 0, 0) });
        string original = value.ToString("0.#");
        var box = new TextBox { Text = original }; panel.Children.Add(box);
        void apply()
        {
            if (_building || box.Text == original) return;
            if (!double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)
                || !double.IsFinite(parsed) || parsed < 0 || parsed > 300) { box.Text = original; return; }
            Snapshot(); set(parsed); original = box.Text; Rebuild();
        }
        box.LostKeyboardFocus += (_, _) => apply();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; apply(); } };
    }
    private void Toggle(string title, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = title, IsChecked = value, Margin = new(0, 4, 0, 0) };
        _properties.Children.Add(box);
        // Click fires only on user action, so setting IsChecked while the panel is built raises
        // nothing.
        box.Click += (_, _) => { Snapshot(); set(box.IsChecked == true); Rebuild(); };
    }
    private void Choice(string title, IReadOnlyDictionary<string, string> values, string selected, Action<string> set)
    {
        _properties.Children.Add(new TextBlock { Text = title, Margin = new(0, 5, 0, 0) });
        // SelectedValue is set before the handler is attached, so the initial selection raises no
        // change.
        var box = new ComboBox { ItemsSource = values.ToList(), DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = selected };
        _properties.Children.Add(box);
        box.SelectionChanged += (_, _) => { if (_building || box.SelectedValue is not string value) return; Snapshot(); set(value); Rebuild(); };
    }

    private void SaveAs()
    {
        // Validate runs first, so an invalid layout is never written; Safe shows the exception.
        LabelLayoutStore.Validate(Layout);
        Layout.Name = _templateName.Text.Trim();
        // An existing template is replaced only after the user confirms; declining returns with
        // _dirty still set.
        if (LabelTemplateLibrary.Load().ContainsKey(Layout.Name) &&
            MessageBox.Show(this, "Шаблон с таким именем уже есть. Заменить его?",
                "Шаблон этикетки", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The stored default layout is read before the template is saved, and that copy is written
        // back unless it has the template's name.
        var defaultLayout = LabelLayoutStore.Load();
        LabelTemplateLibrary.Save(Layout);
        if (defaultLayout.Name != Layout.Name) LabelLayoutStore.Save(defaultLayout);
        _dirty = false;
        _status.Text = "Шаблон «" + Layout.Name + "» сохранён. Его можно выбрать перед печатью этой этикетки.";
    }
    private void Load()
    {
        if (_templates.SelectedItem is not string name) return;
        // The indexer throws when no template has this name.
        Layout = LabelTemplateLibrary.Load()[name];
        _templateName.Text = name;
        _selected = Layout.Elements.FirstOrDefault();
        Rebuild();
    }

    private void Preview()
    { LabelLayoutStore.Validate(Layout); new LabelBatchPreview(_items, Layout) { Owner = this }.ShowDialog(); }
    private void TestPrint()
    {
        LabelLayoutStore.Validate(Layout);
        LabelCodeItem item = (LabelCodeItem)_item.SelectedItem;
        // Marketplace barcode elements need a real trade barcode on the chosen item before
        // anything is sent to the printer.
        if (Layout.Elements.Any(e => e.Visible && e.Key is LabelElementKind.MpQrText or LabelElementKind.Marketplace) && string.IsNullOrWhiteSpace(item.MarketplaceBarcode))
            throw new InvalidOperationException("Для этикетки этого типа нужен реальный торговый штрихкод упаковки. Отсканируйте его у выбранного кода или введите вручную в журнале и затем повторите попытку.");
        // The default answer is No, so pressing Enter does not print.
        if (MessageBox.Show(this, "На принтер поступит одна тестовая этикетка без формирования партии. Подключите принтер и проверьте размер, ориентацию и читаемость штрихкода.", "Тестовая печать", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var test = PrinterPicker.Choose(this, new LabelDocumentPaginator(new[] { item }, Layout), Layout.WidthMm, Layout.HeightMm); if (test == null) return;
        test.PrintTicket ??= new PrintTicket();
        test.PrintTicket.PageOrientation = PageOrientation.Portrait;
        // Page size is given in 1/96-inch units, converted from millimetres with the same factor
        // the canvas uses.
        test.PrintTicket.PageMediaSize = new(Layout.WidthMm * 3.7795275590551185, Layout.HeightMm * 3.7795275590551185);
        test.PrintDocument(new LabelDocumentPaginator(new[] { item }, Layout), "Тестовая печать этикетки");
        LabelPrintHistory.Record(new[] { item });
    }
}

/*
 * Builds a WPF page for one taxpayer and product group with three tabs: codes in stock, active
 * reports and archived reports. A checkbox turns the feature on or off in WarehouseStore, and
 * every change goes through Reload, which rebuilds all three lists from the stores. Printing from
 * stock opens LabelPrintWindow. Each queued print is recorded as a report via
 * WarehouseStore.AddPrinted and raised to the host through Printed. Product names arrive later
 * from the national catalog, and once they do, Reload shows them in the stock list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ChestnyZnakCli;

public sealed class WarehousePage:UserControl
{
 /// <summary>
 /// Maps a GTIN to the product name from the catalog. It stays empty until LoadNamesAsync succeeds,
 /// so stock rows fall back to a placeholder name.
 /// </summary>
 private readonly string _inn,_group;private readonly NationalCatalogClient _catalog;private readonly Dictionary<string,string> _names=new(StringComparer.Ordinal);
 /// <summary>
 /// _body shows either the tab panel or the card saying the feature is disabled, as chosen by
 /// Reload.
 /// </summary>
 private readonly ContentControl _body=new();private readonly CheckBox _enabled=new(){Content=j.daltedor.zex(),VerticalAlignment=VerticalAlignment.Center,FontWeight=FontWeights.SemiBold};
 private readonly ObservableCollection<CodePoolGroup> _stock=new();private readonly DataGrid _stockGrid=Grid();private readonly ComboBox _template=new(){Width=200};
 private readonly DatePicker _productionDate=new(){Width=140,SelectedDate=DateTime.Today};private readonly TextBox _quantity=new(){Width=80,Text=j.daltedor.snz(),VerticalContentAlignment=VerticalAlignment.Center};
 private readonly TextBlock _stockSummary=Muted();
 /// <summary>
 /// Reports are split by their Archived flag. Each collection is cleared and refilled on every
 /// Reload rather than updated in place.
 /// </summary>
 private readonly ObservableCollection<WarehouseReport> _reports=new(),_archive=new();
 private readonly DataGrid _reportsGrid=Grid(),_archiveGrid=Grid();
 private readonly WrapPanel _tabHeader=new(){Margin=new(0,12,0,0)};private readonly ContentControl _tabContent=new();private readonly StackPanel _tabs=new();
 /// <summary>
 /// Set by the Build*Tab methods. Reload and the print handler null-check them because they only
 /// exist after construction.
 /// </summary>
 private RadioButton? _stockTab,_reportsTab,_archiveTab;
 /// <summary>
 /// Raised by the Open button or a double-click on an active report. What opening means is left to
 /// the subscriber.
 /// </summary>
 public event Action<WarehouseReport>? OpenReportRequested;
 /// <summary>
 /// Carries the code strings that were queued for printing, either from this page's print or from
 /// the code pool window.
 /// </summary>
 public event Action<IReadOnlyList<string>>? Printed;
 public WarehousePage(string inn,string productGroup,NationalCatalogClient catalog)
 {
  (_inn,_group,_catalog)=(inn,productGroup,catalog);DockPanel root=new();
  DockPanel top=new(){Margin=new(0,0,0,4)};
  DockPanel.SetDock(_enabled,Dock.Right);top.Children.Add(_enabled);top.Children.Add(new TextBlock{Text=j.daltedor.rvp(),Style=(Style)FindResource(j.daltedor.yah())});
  DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);root.Children.Add(_body);Content=root;
  _tabs.Children.Add(_tabHeader);_tabs.Children.Add(_tabContent);
  // The stock tab is checked only after it is built, so its Checked handler can show its content
  // as the initial tab.
  BuildStockTab();BuildReportsTab();BuildArchiveTab();_stockTab!.IsChecked=true;
  // The initial state is assigned before the Checked and Unchecked handlers below are attached.
  // Setting it therefore neither writes back to the store nor triggers an extra Reload.
  _enabled.IsChecked=WarehouseStore.Load(_inn).Enabled;
  _enabled.Checked+=(_,_)=>{WarehouseStore.SetEnabled(_inn,true);Reload();};
  // LoadNamesAsync is not awaited. It catches its own errors and calls Reload again once names
  // arrive.
  _enabled.Unchecked+=(_,_)=>{WarehouseStore.SetEnabled(_inn,false);Reload();}; Reload();LoadNamesAsync();
 }
 /// <summary>
 /// Every grid here is read-only with single selection. The handlers rely on reading SelectedItem
 /// as one row.
 /// </summary>
 private static DataGrid Grid()=>new(){AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single,MinHeight=220,MaxHeight=520};
 private static TextBlock Muted()=>new(){Foreground=(Brush)Application.Current.FindResource(j.daltedor.poo()),VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap};
 private static Border Card(UIElement child)=>new(){Background=(Brush)Application.Current.FindResource(j.daltedor.pos()),BorderBrush=(Brush)Application.Current.FindResource(j.daltedor.pot()),BorderThickness=new(1),CornerRadius=new(12),Padding=new(16),Margin=new(0,10,0,0),Child=child};
 private static Button Btn(string text,bool secondary=false){var b=new Button{Content=text,Height=34,Margin=new(8,0,0,0)};if(secondary)b.Style=(Style)Application.Current.FindResource(j.daltedor.pnx());return b;}
 private static TextBlock Label(string text)=>new(){Text=text,VerticalAlignment=VerticalAlignment.Center,Margin=new(14,0,6,0)};
 private void BuildStockTab()
 {
  _stockGrid.ItemsSource=_stock;_stockGrid.Columns.Add(new DataGridTextColumn{Header=j.daltedor.ylo(),Binding=new Binding(j.daltedor.zey()),Width=new(1,DataGridLengthUnitType.Star)});
  _stockGrid.Columns.Add(new DataGridTextColumn{Header=j.daltedor.yll(),Binding=new Binding(j.daltedor.zez()),Width=190});
  _stockGrid.Columns.Add(new DataGridTextColumn{Header=j.daltedor.zfa(),Binding=new Binding(j.daltedor.zfb()){StringFormat=j.daltedor.pom()},Width=100});
  // Picking a stock row fills the quantity with all of its available codes. Reload reselecting a
  // row resets the quantity the same way.
  _stockGrid.SelectionChanged+=(_,_)=>{if(_stockGrid.SelectedItem is CodePoolGroup g)_quantity.Text=g.AvailableCount.ToString();};
  var print=Btn(j.daltedor.ptl());print.Click+=(_,_)=>PrintSelected();var pools=Btn("Пулы кодов",true);pools.Click+=(_,_)=>OpenCodePool();
  WrapPanel toolbar=new(){Margin=new(0,12,0,0)};
  toolbar.Children.Add(new TextBlock{Text=j.daltedor.zfc(),VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,6,0)});toolbar.Children.Add(_template);
  toolbar.Children.Add(Label(j.daltedor.sji()));toolbar.Children.Add(_productionDate);toolbar.Children.Add(Label(j.daltedor.zfd()));toolbar.Children.Add(_quantity);toolbar.Children.Add(print);toolbar.Children.Add(pools);
  StackPanel p=new();p.Children.Add(Muted().With(j.daltedor.zfe()));p.Children.Add(new Border{Margin=new(0,10,0,0),Child=_stockGrid});p.Children.Add(toolbar);p.Children.Add(_stockSummary.With(margin:new(0,8,0,0)));
  _stockTab=AddTab(j.daltedor.zff(),Card(p));
 }
 /// <summary>
 /// Every validation failure is thrown as an exception and shown in the warning box below, so the
 /// first failed check stops the print.
 /// </summary>
 private void PrintSelected()
 {
  var owner=Window.GetWindow(this);
  try
  {
   if(_stockGrid.SelectedItem is not CodePoolGroup row)throw new InvalidOperationException(j.daltedor.zfg());
   // Quantity must parse and lie between 1 and the row's available count. For example, with 50
   // available, "0", "51" and "abc" are all rejected.
   if(!int.TryParse(_quantity.Text,out var quantity)||quantity<1||quantity>row.AvailableCount)throw new InvalidOperationException($"{j.daltedor.zfh()}{row.AvailableCount.ToString(j.daltedor.pom())}{j.daltedor.pmj()}");
   // A production date is required, and its date part may not be later than today.
   if(_productionDate.SelectedDate is not {} selectedDate)throw new InvalidOperationException(j.daltedor.yxb());if(selectedDate.Date>DateTime.Today)throw new InvalidOperationException(j.daltedor.yum());
   // A template chosen in the combo box is looked up by name. If none is chosen or the name is not
   // in the library, the default layout from LabelLayoutStore is used.
   var template=_template.SelectedItem as string;var printSettings=template!=null&&LabelTemplateLibrary.Load().TryGetValue(template,out var sel)?sel:LabelLayoutStore.Load();
   // If the layout has no visible element with this key, the user must confirm with Yes. Any other
   // answer cancels silently.
   if(!printSettings.Elements.Any(e=>e.Key==j.daltedor.uqx()&&e.Visible)&&MessageBox.Show(owner,j.daltedor.zfi()+printSettings.Name+j.daltedor.zfj(),j.daltedor.rvp(),MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
   printSettings.ProductionDate=selectedDate.ToString(j.daltedor.scr());
   // Loads exactly the requested number of codes for this GTIN and status, tagging each code with
   // the row's product data for the label window.
   var items=CodePoolStore.LoadCodes(_inn,row.ProductGroup,null,row.Gtin,row.Status,quantity).Select(code=>new LabelCodeItem{Code=code,ProductGroup=row.ProductGroup,Gtin=row.Gtin,ProductName=row.NomenclatureName}).ToList();
   LabelPrintWindow window=new(items,_catalog,false,printSettings,null){Owner=owner};
   // The new report is selected only after Reload, because Reload replaces the contents of
   // _reports and the lookup by Id must find the fresh instance.
   window.PrintQueued+=(_,args)=>{var printedCodes=args.Items.Select(x=>x.Code).ToList();Printed?.Invoke(printedCodes);var report=WarehouseStore.AddPrinted(_inn,_group,row.ReleaseMethod,selectedDate,printedCodes);Reload();if(_reportsTab!=null)_reportsTab.IsChecked=true;_reportsGrid.SelectedItem=_reports.FirstOrDefault(r=>r.Id==report.Id);};window.ShowDialog();
  }catch(Exception x){MessageBox.Show(owner,x.Message,j.daltedor.rvp(),MessageBoxButton.OK,MessageBoxImage.Warning);}
 }
 // The code pool window: the pool by GTIN, its printed list and «Вернуть в пул». Its prints are marked
 // as this page's own (Printed), and the stock is reloaded when it closes, as returned codes count again.
 private void OpenCodePool()
 {
  CodePoolWindow pool=new(_inn,_group,_catalog);pool.PrintQueued+=(_,args)=>Printed?.Invoke(args.Items.Select(x=>x.Code).ToList());
  new Window{Title="Пулы кодов",Content=pool,Width=900,Height=640,Owner=Window.GetWindow(this),WindowStartupLocation=WindowStartupLocation.CenterOwner}.ShowDialog();Reload();
 }
 private void BuildReportsTab()
 {
  _reportsGrid.ItemsSource=_reports;AddReportColumns(_reportsGrid,false);var open=Btn(j.daltedor.zfk());open.Click+=(_,_)=>{if(_reportsGrid.SelectedItem is WarehouseReport r)OpenReportRequested?.Invoke(r);};
  _reportsGrid.MouseDoubleClick+=(_,_)=>{if(_reportsGrid.SelectedItem is WarehouseReport r)OpenReportRequested?.Invoke(r);};
  var codes=Btn(j.daltedor.zfl(),true);codes.Click+=(_,_)=>ShowCodes(_reportsGrid.SelectedItem as WarehouseReport);
  WrapPanel actions=new(){Margin=new(0,12,0,0)};actions.Children.Add(open);actions.Children.Add(codes);
  StackPanel p=new();p.Children.Add(Muted().With(j.daltedor.zfm()));p.Children.Add(new Border{Margin=new(0,10,0,0),Child=_reportsGrid});p.Children.Add(actions);
  _reportsTab=AddTab(j.daltedor.zfn(),Card(p));
 }
 private void BuildArchiveTab()
 {
  _archiveGrid.ItemsSource=_archive;AddReportColumns(_archiveGrid,true);
  _archiveGrid.MouseDoubleClick+=(_,_)=>ShowCodes(_archiveGrid.SelectedItem as WarehouseReport);
  var codes=Btn(j.daltedor.zfl(),true);codes.Click+=(_,_)=>ShowCodes(_archiveGrid.SelectedItem as WarehouseReport);
  WrapPanel actions=new(){Margin=new(0,12,0,0)};actions.Children.Add(codes);
  StackPanel p=new();p.Children.Add(Muted().With(j.daltedor.zfo()));p.Children.Add(new Border{Margin=new(0,10,0,0),Child=_archiveGrid});p.Children.Add(actions);
  _archiveTab=AddTab(j.daltedor.zfp(),Card(p));
 }
 /// <summary>
 /// Checking the returned button puts its content into _tabContent. Appending this instance's hash
 /// code to the group name keeps these tab buttons apart from radio groups on other pages.
 /// </summary>
 private RadioButton AddTab(string title,UIElement content)
 {
  RadioButton b=new(){Content=title,GroupName=j.daltedor.zfq()+GetHashCode(),Margin=new(0,0,6,0),Style=(Style)Application.Current.FindResource(j.daltedor.vrr())};
  b.Checked+=(_,_)=>_tabContent.Content=content;_tabHeader.Children.Add(b);return b;
 }
 /// <summary>
 /// The archived flag only changes the fourth column, which binds a different date property with a
 /// different header. The last column joins the code list through JoinConverter.
 /// </summary>
 private static void AddReportColumns(DataGrid grid,bool archived)
 {
  grid.Columns.Add(new DataGridTextColumn{Header=j.daltedor.sbp(),Binding=new Binding(j.daltedor.zfr()){StringFormat=j.daltedor.scr()},Width=140});
  grid.Columns.Add(new DataGridTextColumn{Header=j.daltedor.tez(),Binding=new Binding(j.daltedor.zfs()){StringFormat=j.daltedor.pom()},Width=90});
  grid.Columns.Add(new DataGridTextColumn{Header=j.daltedor.zft(),Binding=new Binding(j.daltedor.tfz()),Width=new(1,DataGridLengthUnitType.Star)});
  grid.Columns.Add(new DataGridTextColumn{Header=archived?j.daltedor.pxh():j.daltedor.zfu(),Binding=new Binding(archived?j.daltedor.zfw():j.daltedor.zfv()){StringFormat=j.daltedor.veb()},Width=140});
  grid.Columns.Add(new DataGridTextColumn{Header=j.daltedor.zfx(),Binding=new Binding(j.daltedor.zfy()){Converter=new JoinConverter()},Width=260});
 }
 /// <summary>
 /// A null report means no row was selected, and nothing happens. Otherwise the codes are shown in
 /// a modal preview window, with the date and count in its title.
 /// </summary>
 private void ShowCodes(WarehouseReport? report)
 {
  if(report==null)return; new GeneratedDocumentPreviewWindow($"{j.daltedor.zfz()}{report.ProductionDateValue.ToString(j.daltedor.scr())}{j.daltedor.zga()}{report.Codes.Count.ToString(j.daltedor.pom())}{j.daltedor.plc()}",string.Join(j.daltedor.rmc(),report.Codes)){Owner=Window.GetWindow(this)}.ShowDialog();
 }
 /// <summary>
 /// Rebuilds the whole page from stored state. Call it after anything changes the warehouse, code
 /// pool or template stores.
 /// </summary>
 public void Reload()
 {
  var state=WarehouseStore.Load(_inn);
  // When the feature is disabled, only the info card is shown. The tab lists are left as they were
  // until it is enabled again.
  if(!state.Enabled){_body.Content=Card(new TextBlock{TextWrapping=TextWrapping.Wrap,Text=j.daltedor.zgb()});return;}
  _body.Content=_tabs;
  // Only codes from when the feature was enabled onward count as stock. With no EnabledAt, every
  // code qualifies.
  var after=state.EnabledAt??DateTime.MinValue;
  // Rows sharing GTIN, release method, product group and status merge into one stock line with
  // summed counts. For example, pool rows of 30 and 20 for the same key give one line of 50.
  var stock=CodePoolStore.LoadGroups(_inn,_group,[j.daltedor.rtf()],after,false).GroupBy(x=>new{x.Gtin,x.ReleaseMethod,x.ProductGroup,x.Status}).Select(g=>new CodePoolGroup(j.daltedor.ple(),g.Key.Gtin,g.Key.ReleaseMethod,Array.Empty<string>(),_names.GetValueOrDefault(g.Key.Gtin,j.daltedor.ple()),g.Sum(x=>x.Count),g.Key.ProductGroup,g.Key.Status)).OrderBy(g=>g.NomenclatureName).ThenBy(g=>g.Gtin).ToList();
  // The selection is remembered by GTIN, because the old row objects are discarded when the list
  // is refilled.
  var selected=(_stockGrid.SelectedItem as CodePoolGroup)?.Gtin;_stock.Clear();foreach(var g in stock)_stock.Add(g);
  // If the old GTIN is gone, the first row is selected. The summary shows either the empty-stock
  // text or the total of all available counts.
  _stockGrid.SelectedItem=_stock.FirstOrDefault(g=>Equals(g.Gtin,selected))??_stock.FirstOrDefault();_stockSummary.Text=_stock.Count==0?j.daltedor.zgc():$"{j.daltedor.rvl()}{_stock.Sum(g=>g.AvailableCount).ToString(j.daltedor.pom())}";
  // Only reports of this page's product group are shown. Active ones are sorted newest-updated
  // first and archived ones newest-archived first.
  var reports=state.Reports.Where(r=>r.ProductGroup==_group).ToList();
  _reports.Clear();foreach(var r in reports.Where(r=>!r.Archived).OrderByDescending(r=>r.UpdatedAt))_reports.Add(r);
  _archive.Clear();foreach(var r in reports.Where(r=>r.Archived).OrderByDescending(r=>r.ArchivedAt))_archive.Add(r);
  if(_reportsTab!=null)_reportsTab.Content=_reports.Count==0?j.daltedor.zfn():$"{j.daltedor.zgd()}{_reports.Count}";
  if(_archiveTab!=null)_archiveTab.Content=_archive.Count==0?j.daltedor.zfp():$"{j.daltedor.zge()}{_archive.Count}";
  // Template names are reloaded on every Reload so that templates added or removed elsewhere show
  // up here.
  var template=_template.SelectedItem as string;var names=LabelTemplateLibrary.Load().Keys.OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase).ToList();_template.ItemsSource=names;
  // Keeps the previous template if it still exists. Otherwise it falls back to the default
  // layout's name when that is in the library, and failing that to the first name or none.
  _template.SelectedItem=template!=null&&names.Contains(template)?template:(names.Contains(LabelLayoutStore.Load().Name)?LabelLayoutStore.Load().Name:names.FirstOrDefault());
 }
 /// <summary>
 /// Any failure is swallowed, so names stay at their placeholder and the page works without the
 /// catalog.
 /// </summary>
 private async Task LoadNamesAsync()
 {
  try
  {
   var gtins=CodePoolStore.LoadDistinctGtins(_inn,_group).ToList();if(gtins.Count==0)return;
   // Keys are normalized GTINs from catalog entries that have a GTIN. A missing GoodName becomes
   // the placeholder text.
   foreach(var info in(await _catalog.GetProductInfoAsync(gtins)).Where(x=>!string.IsNullOrWhiteSpace(x.Gtin)))_names[LabelCatalogData.NormalizeGtin(info.Gtin)]=info.GoodName??j.daltedor.ple();
   Reload();
  }catch{}
 }
 /// <summary>
 /// Joins a string sequence for display in the codes column. Any other value shows the placeholder.
 /// It is one-way only, which suits the read-only grids.
 /// </summary>
 private sealed class JoinConverter:IValueConverter{public object Convert(object value,Type targetType,object parameter,System.Globalization.CultureInfo culture)=>value is IEnumerable<string> values?string.Join(j.daltedor.plb(),values):j.daltedor.ple();public object ConvertBack(object value,Type targetType,object parameter,System.Globalization.CultureInfo culture)=>throw new NotSupportedException();}
}

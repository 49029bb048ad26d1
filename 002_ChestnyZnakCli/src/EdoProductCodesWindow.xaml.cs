/*
 * Supports a dialog that lists one product's marking codes, checks them through a caller-supplied
 * async checker and records whether the user chose to replace or delete a code. It also holds a
 * unit-of-measure list, helpers that validate and label buyer EDO operator IDs, and a test for a
 * particular upload rejection in a JSON error body. The constructor fills the grid and, once the
 * window loads, checks every code. The Replace and Delete buttons set Action, SelectedOldCode and
 * ReplacementCode before setting DialogResult, so the caller reads those properties after the
 * dialog returns true.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Net.Http; using System.Net.Http.Headers; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Serialization; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Channels; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Documents; using System.Windows.Input; using ClosedXML.Excel; using Microsoft.Data.Sqlite;
namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow : UserControl
{
 public sealed partial record UnitOfMeasureOption
 {
  public static readonly UnitOfMeasureOption Pieces=new("796","шт","Штука");
  /// <summary>
  /// Pieces is both its own field and the first entry of All, so All[0] is the same instance.
  /// </summary>
  public static IReadOnlyList<UnitOfMeasureOption> All{get;}=new List<UnitOfMeasureOption>{Pieces,
   new("112","л","Литр"),new("111","мл","Миллилитр"),new("163","г","Грамм"),new("166","кг","Килограмм"),new("168","т","Тонна"),
   new("006","м","Метр"),new("055","м²","Квадратный метр"),new("004","м³","Кубический метр"),new("222","упак","Упаковка")};
 }
}
public partial class EdoProductCodesWindow:Window
{
 /// <summary>
 /// The checker gets a list of codes and returns a map from code to result text. Rows are updated
 /// in place, and the grid refreshes through each row's change notification.
 /// </summary>
 readonly ObservableCollection<EdoCodeCheckRow> _codes;readonly Func<IReadOnlyList<string>,Task<IReadOnlyDictionary<string,string>>> _checker;
 public EdoCodeDialogAction Action{get;private set;}
 /// <summary>
 /// ReplacementCode is set only by Replace and stays null after Delete.
 /// </summary>
 public string SelectedOldCode{get;private set;}public string ReplacementCode{get;private set;}
 public EdoProductCodesWindow(string productName,IEnumerable<string> codes,Func<IReadOnlyList<string>,Task<IReadOnlyDictionary<string,string>>> checker)
 {
  InitializeComponent();ProductNameText.Text=productName;_checker=checker;
  _codes=new ObservableCollection<EdoCodeCheckRow>(codes.Select(code=>new EdoCodeCheckRow(code)));
  // Selecting the first row raises SelectionChanged, which prefills the replacement box with that
  // row's code.
  CodesGrid.ItemsSource=_codes;if(_codes.Count>0)CodesGrid.SelectedIndex=0;
  // Errors from this check are caught and shown inside CheckAsync, so they do not escape this
  // async event handler.
  Loaded+=async(_,_)=>await CheckAsync(_codes.ToList());
 }
 void CodesGrid_SelectionChanged(object sender,SelectionChangedEventArgs e)
 {if(CodesGrid.SelectedItem is EdoCodeCheckRow row)ReplacementTextBox.Text=row.Code;}
 async void CheckSelectedButton_Click(object sender,RoutedEventArgs e)
 {
  if(CodesGrid.SelectedItem is not EdoCodeCheckRow row)
  {MessageBox.Show(this,AppText.CODES_NO_CODES_TO_CHECK,AppText.EDO_CODES_TITLE);return;}
  await CheckAsync(new[]{row});
 }
 async void CheckAllButton_Click(object sender,RoutedEventArgs e)=>await CheckAsync(_codes.ToList());
 async Task CheckAsync(IReadOnlyList<EdoCodeCheckRow> rows)
 {
  // An empty list returns before SetBusy, so no controls are toggled.
  if(rows.Count==0)return;SetBusy(true);
  try
  {
   StatusText.Text=$"Проверяю коды: {rows.Count} шт.";
   var results=await _checker(rows.Select(row=>row.Code).ToList());
   // A code missing from the map shows RESULT_NO_ANSWER. Rows that share a code all receive the
   // same result.
   foreach(var row in rows)row.CheckResult=results.TryGetValue(row.Code,out var result)?result:AppText.RESULT_NO_ANSWER;
   StatusText.Text="Проверка завершена.";
  }
  catch(Exception ex)
  {
   // On failure the rows keep whatever CheckResult they had before.
   StatusText.Text="Не удалось проверить коды.";
   MessageBox.Show(this,AppErrorLog.ForUser(ex),AppText.EDO_CODES_TITLE,MessageBoxButton.OK,MessageBoxImage.Error);
  }
  finally{SetBusy(false);}
 }
 void SetBusy(bool busy)
 {
  // Replace and Delete stay enabled during a check.
  CheckSelectedButton.IsEnabled=!busy;CheckAllButton.IsEnabled=!busy;
  CodesGrid.IsEnabled=!busy;
 }
 void ReplaceButton_Click(object sender,RoutedEventArgs e)
 {
  if(CodesGrid.SelectedItem is not EdoCodeCheckRow row)
  {MessageBox.Show(this,AppText.CODES_SELECT_ONE_TO_REPLACE,AppText.STATUS_ATTENTION_TITLE);return;}
  // Only spaces, tabs, CR and LF are trimmed, so other whitespace stays in the code.
  var replacement=ReplacementTextBox.Text.Trim(' ','\t','\r','\n');
  // The replacement needs at least one digit: "abc" is rejected, while "a1" passes this check.
  if(replacement.Length==0||!replacement.Any(char.IsDigit))
  {MessageBox.Show(this,AppText.CODES_ENTER_REPLACEMENT,AppText.STATUS_ATTENTION_TITLE);return;}
  // The comparison is ordinal, so a replacement that differs only in letter case counts as a
  // different code.
  if(string.Equals(row.Code,replacement,StringComparison.Ordinal))
  {MessageBox.Show(this,AppText.CODES_REPLACEMENT_SAME,AppText.STATUS_ATTENTION_TITLE);return;}
  Action=EdoCodeDialogAction.Replace;SelectedOldCode=row.Code;ReplacementCode=replacement;DialogResult=true;
 }
 void DeleteButton_Click(object sender,RoutedEventArgs e)
 {
  if(CodesGrid.SelectedItem is not EdoCodeCheckRow row)
  {MessageBox.Show(this,AppText.CODES_SELECT_ONE_TO_DELETE,AppText.EDO_CODES_TITLE);return;}
  // No is the default button, so pressing Enter cancels the deletion.
  if(MessageBox.Show(this,"Маркировки у строки не будет, но сама строка с товаром\nостанется. Если строку нужно убрать совсем — удалить.\n\nКод будет удалён из строки документа. Продолжить?",
   AppText.EDO_CODES_TITLE,MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
  Action=EdoCodeDialogAction.Delete;SelectedOldCode=row.Code;DialogResult=true;
 }
}
public sealed class EdoCodeCheckRow:System.ComponentModel.INotifyPropertyChanged
{
 public string Code{get;}
 /// <summary>
 /// The setter raises PropertyChanged even when the value is unchanged.
 /// </summary>
 public string CheckResult{get=>_checkResult;set{_checkResult=value;OnPropertyChanged(nameof(CheckResult));}}
 string _checkResult=AppText.RESULT_NOT_CHECKED;
 public EdoCodeCheckRow(string code){Code=code;}
 public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
 void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name=null)=>
  PropertyChanged?.Invoke(this,new(name));
}
public sealed record BuyerEdoRoute(string Name,string Id)
{
 public string DisplayText=>Name+"  —  "+Id;
 /// <summary>
 /// The checks run in order and the first failure's message is returned; null means the ID is
 /// accepted. The whitespace test comes before the character test, so "2AJ 1" gets the more
 /// specific message. An ID of "2AJ" plus 27 letters or digits (30 characters) passes, but "2AJ123"
 /// fails the last check.
 /// </summary>
 internal static string? ManualFormatError(string id)
 {
  if(id.Length==0)return "ID оператора не указан.";
  if(Regex.IsMatch(id,@"\s"))return "ID содержит пробелы. Проверьте значение и попробуйте ещё раз.";
  if(!Regex.IsMatch(id,@"^[A-Za-z0-9._-]+$"))return "В ID есть недопустимые символы. Допустимы латинские буквы, цифры, точка, дефис и подчёркивание.";
  if(id.StartsWith("2AJ",StringComparison.OrdinalIgnoreCase)&&!Regex.IsMatch(id[3..],@"^[0-9a-zA-Z]{27}$"))
   return "ID отличается от стандартного формата, но короче его. «СБИС» ID короче — это нормально; вводить значения вручную в этом случае не нужно.";
  return null;
 }
 /// <summary>
 /// The first three characters are upper-cased before matching, so "2ai…" maps the same way as
 /// "2AI…". Callers must pass at least three characters.
 /// </summary>
 internal static string OperatorLabel(string id)=>id[..3].ToUpperInvariant()switch
 {
  "2AF"=>"ИКС",
  "2AI"=>"СБИС",
  "2AJ"=>"ДИАДОК",
  _=>"Другое ("+id[..3]
 };
 /// <summary>
 /// The recipient's routes the program holds: the one remembered with its details (Settings' EDO
 /// parties, saved when a UPD is built or a found buyer is chosen). None for an INN without one.
 /// </summary>
 public static IReadOnlyList<BuyerEdoRoute> Presets(string inn)=>Settings.LoadEdoParty(inn)?.EdoId?.Trim() is {Length:>=3} id&&ManualFormatError(id) is null
  ? new BuyerEdoRoute[]{new(OperatorLabel(id)+" из сохранённых реквизитов",id)} : Array.Empty<BuyerEdoRoute>();
}
public sealed class EdoUploadRejectedException(string message):InvalidOperationException(message)
{
 /// <summary>
 /// "document.errorDescription" is looked up as a single property name containing a dot, not as a
 /// nested path.
 /// </summary>
 static bool Match(JsonElement item)=>item.ValueKind==JsonValueKind.Object&&
  item.TryGetProperty("document.errorDescription",out var reason)
  &&reason.ValueKind==JsonValueKind.String&&reason.GetString()!.Contains("Кодировка имени файла",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Returns true if the root object matches or any element of its "Errors" array matches. Malformed
 /// JSON returns false instead of throwing.
 /// </summary>
 public static bool IsSchemaRejection(string json)
 {
  try{using var document=JsonDocument.Parse(json);var root=document.RootElement;
   return Match(root)||root.ValueKind==JsonValueKind.Object&&root.TryGetProperty("Errors",out var errors)
   &&errors.ValueKind==JsonValueKind.Array&&errors.EnumerateArray().Any(Match);}
  catch(JsonException){return false;}
 }
}

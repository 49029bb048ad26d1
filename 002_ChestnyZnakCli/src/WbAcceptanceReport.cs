/*
 * Turns a spreadsheet acceptance report into header fields and item rows, and throws
 * InvalidDataException when the file fails a size, structure or consistency check. Read limits the
 * file and its zip archive, then picks the first worksheet whose first 30 used rows contain a
 * marker text. It reads the number, date and two INNs from those rows, finds columns by their
 * header text, and walks every row below the header. Rows numbered in column 1 become items, and a
 * marker row gives the stated total.
 */
namespace ChestnyZnakCli;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Globalization;
using System.Net.Sockets;
using System.Linq;
using ClosedXML.Excel;
using System.Text.Json;
using System.Data;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Encodings.Web;
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
public sealed class WbAcceptanceReport{public string Number{get;init;}=""; public DateTime Date{get;init;} public string SellerInn{get;init;}=""; public string BuyerInn{get;init;}=""; public List<MarketplaceItem> Items{get;init;}=new();
/// <summary>
/// Total adds up quantities of every item, including items that carry a problem.
/// </summary>
public decimal Total=>Items.Sum(x=>x.Quantity); public int CodeCount=>Items.Count(x=>x.Code.Length>0);
 public string SubmissionKey=>$"wb:{SellerInn}:{Number}:{Date:yyyy-MM-dd}";
 public IEnumerable<MarketplaceItem> ReadyItems=>Items.Where(x=>x.Problem.Length==0);
 /// <summary>
 /// The archive limits apply to uncompressed entry lengths and are checked before ClosedXML opens
 /// the workbook.
 /// </summary>
 public static WbAcceptanceReport Read(string path){long length=new FileInfo(path).Length; if(length<=0||length>25_000_000) throw new InvalidDataException(j.daltedor.vti()); using(var z=ZipFile.OpenRead(path)) if(z.Entries.Count>5000||z.Entries.Sum(x=>x.Length)>128_000_000) throw new InvalidDataException(j.daltedor.vtj()); using var w=new XLWorkbook(path);
 var s=w.Worksheets.FirstOrDefault(s=>s.RowsUsed().Take(30).Any(r=>r.CellsUsed().Any(c=>c.GetString().Contains(j.daltedor.ablu())))) ?? throw new InvalidDataException(j.daltedor.vtk()); var top=s.RowsUsed().Take(30).SelectMany(r=>r.CellsUsed()).Select(c=>c.GetString()).ToList();
 // Returns the first pattern group from the first top-area cell that starts with the prefix,
 // ignoring case, or an empty string when nothing matches.
 string Inn(string prefix)=>Regex.Match(top.FirstOrDefault(x=>x.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))??"",j.daltedor.vuh()).Groups[1].Value;
 // First cannot fail here, because the chosen sheet's top rows contain the marker.
 string num=Regex.Match(top.First(x=>x.Contains(j.daltedor.ablu())),@"Акт\s*№\s*(.+)").Groups[1].Value; string seller=Inn(j.daltedor.vtm()),buyer=Inn(j.daltedor.vtn());
 var md=top.Select(x=>Regex.Match(x,@"от\s+(\d{2})\.(\d{2})\.(\d{4})")).FirstOrDefault(x=>x.Success); if(num.Length==0||!InputValidation.TryNormalizeInn(seller,out _)||!InputValidation.TryNormalizeInn(buyer,out _)||md==null) throw new InvalidDataException(j.daltedor.vto());
 // An impossible date such as 31.02 makes the DateTime constructor throw
 // ArgumentOutOfRangeException.
 DateTime date=new(int.Parse(md.Groups[j.daltedor.vtp()].Value),int.Parse(md.Groups[j.daltedor.tyo()].Value),int.Parse(md.Groups[j.daltedor.vtq()].Value));
 var header=s.RowsUsed().Take(30).FirstOrDefault(r=>r.CellsUsed().Any(c=>c.GetString().Trim()==j.daltedor.ttc())) ?? throw new InvalidDataException(j.daltedor.vtr());
 // Single throws if the header row lacks the column name or has it twice.
 int Col(string n)=>header.CellsUsed().Single(c=>c.GetString().Trim().Equals(n,StringComparison.OrdinalIgnoreCase)).Address.ColumnNumber;
 // The amount column is found by an exact, untrimmed match across all 30 top rows and must occur
 // exactly once.
 int c1=Col(j.daltedor.ttc()),c3=Col(j.daltedor.vts()),name=Col(j.daltedor.vtt()),article=Col(j.daltedor.vtu()),size=Col(j.daltedor.vtv()); int amount=s.RowsUsed().Take(30).SelectMany(r=>r.CellsUsed()).Single(c=>c.GetString()==j.daltedor.ablw()).Address.ColumnNumber;
 var r=new WbAcceptanceReport{Number=num,Date=date,SellerInn=seller,BuyerInn=buyer}; int last=s.LastRowUsed()?.RowNumber()??0; if(last>100_000) throw new InvalidDataException(j.daltedor.vtw()); HashSet<string> codes=new(StringComparer.Ordinal); decimal? stated=null;
 // Formula cells are rejected with the row number, so only stored values are read.
 string Val(int c,int row){var cell=s.Cell(row,c); if(cell.HasFormula) throw new InvalidDataException($"{j.daltedor.vsj()}{row}{j.daltedor.vui()}"); return cell.GetString().Trim();}
 // Rows whose first cell is not an integer are skipped. A quantity of 0 or 2.5 is rejected.
 for(int row=header.RowNumber()+1;row<=last;row++){string mark=Val(1,row); if(mark==j.daltedor.vtx()){stated=NumberValue(Val(c3,row));continue;} if(!int.TryParse(mark,out _)) continue; decimal qty=NumberValue(Val(c3,row)); if(qty<=0m||qty!=decimal.Truncate(qty)) throw new InvalidDataException($"{j.daltedor.vsj()}{row}{j.daltedor.vty()}");
 string code=Val(c1,row), official=Val(amount,row), problem="", gtin="";
 // A row without a code is kept with a problem text, which leaves it out of ReadyItems. A coded
 // row needs a unique normalized code, a quantity of exactly 1 and a non-empty amount. The GTIN is
 // taken as 14 characters starting at index 2.
 if(code.Length==0) problem=j.daltedor.vtz(); else { try{code=EdoIdentificationCode.Normalize(code);}catch(InvalidDataException ex){throw new InvalidDataException($"{j.daltedor.vsj()}{row}{j.daltedor.plz()}{ex.Message}",ex);} gtin=code.Substring(2,14); if(!codes.Add(code)) throw new InvalidDataException($"{j.daltedor.vsj()}{row}{j.daltedor.vua()}"); if(qty!=1m) throw new InvalidDataException($"{j.daltedor.vsj()}{row}{j.daltedor.vub()}{qty}{j.daltedor.vuc()}"); if(official.Length==0) throw new InvalidDataException($"{j.daltedor.vsj()}{row}{j.daltedor.vud()}");}
 // Price is null when the amount does not parse, for example with a sign or spaces.
 r.Items.Add(new MarketplaceItem(row,Val(name,row),Val(article,row),Val(size,row),"",code,gtin,qty,problem){Price=decimal.TryParse(official.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var price)?price:null});
 }
 // A missing total row leaves stated null, and null never equals Total, so the report is rejected.
 if(r.Items.Count==0||stated!=r.Total) throw new InvalidDataException(j.daltedor.vue());
 return r; }
 /// <summary>
 /// A comma becomes a dot, so "12,5" gives 12.5. Signs and thousands separators make Parse throw
 /// FormatException.
 /// </summary>
 static decimal NumberValue(string text)=>decimal.Parse(text.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture);
 /// <summary>
 /// Appends article, then size, with a separator, unless the name already matches the pattern
 /// around that value, ignoring case. Blank values are skipped.
 /// </summary>
 public static string ProductName(MarketplaceItem item){string r=item.Name;foreach(string suffix in new[]{item.Article,item.Size}) if(!string.IsNullOrWhiteSpace(suffix)&&!Regex.IsMatch(r,j.daltedor.vuf()+Regex.Escape(suffix)+j.daltedor.vug(),RegexOptions.IgnoreCase))r+=j.daltedor.prn()+suffix;return r;}
}

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>
/// Одна строка со сведениями о товаре для печати этикетки.
/// </summary>
public sealed class LabelCodeItem
{
	/// <summary>
	/// Код товара в том виде, в каком он напечатан на этикетке и лежит в таблице.
	/// </summary>
	public string Code { get; set; } = "";

	/// <summary>
	/// Товарная группа кода; от неё зависит, в каком виде код печатается на этикетке.
	/// </summary>
	[JsonIgnore]
	public string? ProductGroup { get; set; }

	/// <summary>
	/// Derived from ProductGroup and Code on every read and not serialized, so it follows any
	/// change to either.
	/// </summary>
	[JsonIgnore]
	public string PrintableCode => SuzUtilisationProfiles.LabelCode(ProductGroup, Code);

	/// <summary>
	/// Порядковый номер этикетки при печати и сохранении.
	/// </summary>
	[JsonIgnore]
	public int SequenceNumber { get; set; }

	/// <summary>
	/// Значения столбцов для разбиения на папки и файлы.
	/// </summary>
	[JsonIgnore]
	public Dictionary<string, string> GroupValues { get; set; } = new(StringComparer.Ordinal);

	/// <summary>
	/// Gtin, ProductName, Brand, Article and Size are serialized; Gtin, ProductName and Size also
	/// form the product name used for file and folder names.
	/// </summary>
	public string Gtin { get; set; } = "";
	public string ProductName { get; set; } = "";
	public string Brand { get; set; } = "";
	public string Article { get; set; } = "";
	public string Size { get; set; } = "";

	/// <summary>
	/// Дополнительные поля этикетки по имени столбца.
	/// </summary>
	public Dictionary<string, string> Fields { get; set; } = new();

	/// <summary>
	/// Заголовки полей, как они названы в исходном файле. Пусто — берётся имя столбца.
	/// </summary>
	public Dictionary<string, string> FieldNames { get; set; } = new();

	/// <summary>
	/// Штрихкод маркетплейса.
	/// </summary>
	public string MarketplaceBarcode { get; set; } = "";

	/// <summary>
	/// Роль склада; в сохраняемые данные не попадает.
	/// </summary>
	[JsonIgnore]
	public string WarehouseRole { get; set; } = "";

	/// <summary>
	/// Shows at most the first 32 characters of Code; a shorter code is shown whole.
	/// </summary>
	[JsonIgnore]
	public string DisplayText => $"{Gtin}; {ProductName}; {Code.Substring(0, Math.Min(Code.Length, 32))}";

	/// <summary>
	/// The item as the designer's code list shows it: its <see cref="DisplayText"/>.
	/// </summary>
	[JsonIgnore]
	public string Label => DisplayText;
}

/*
 * Validates and renders label barcodes, and stores label templates as JSON files. Normalize checks
 * digits and check digits before Create builds either a RetailBarcode or a ZXing-based grid.
 * Templates live under the profile directory, each named by the SHA-256 hex of its trimmed name,
 * and bundled templates are copied in on every Load. LabelTemplateExchange wraps a layout in a
 * versioned package for export and checks that package on import.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

public static class LabelBarcode
{
	public static string Sample(string format) => format switch { "EAN_8" => "96385074", "UPC_A" => "036000291452", "UPC_E" => "01234565", "DATA_MATRIX" => "0104607014000223215KCnWOEnnd", _ => "04006381333931" };

/// <summary>
/// An add-on after '+' must be 2 or 5 digits and is not allowed for EAN_8; the main part is
/// normalized recursively and joined with "GS", so "4006381333931+12" returns "4006381333931GS12".
/// </summary>
public static string Normalize(string value, string format)
	{
		if (string.IsNullOrWhiteSpace(value))
			throw new InvalidOperationException("Укажите содержимое кода");
		var separator = value.IndexOf('+');
		if (separator >= 0 && RetailBarcode.Supports(format))
		{
			var outer = value[(separator + 1)..];
			if (format == "EAN_8" || outer.Length is not (2 or 5) || !outer.All(char.IsAsciiDigit))
				throw new InvalidOperationException("Комбинированный код содержит итоговые цифры неверной длины");
			return Normalize(value[..separator], format) + "GS" + outer;
		}
		// A 14-character EAN_13 value starting with '0' (48) loses that character before the
		// length and digit checks.
		if (format == "EAN_13" && value.Length == 14 && value[0] == 48)
			value = value[1..];
		var length = format switch
		{
			"EAN_13" => 13,
			"EAN_8" => 8,
			"UPC_A" => 12,
			"UPC_E" => 8,
			_ => 0
		};
		if (length > 0 && (value.Length != length || !value.All(char.IsAsciiDigit)))
			throw new InvalidOperationException("OmTemplDigitsOnlyPre" + format + "OmTemplDigitsOnlyPost2" + length + "OmTemplDigitsOnlyPost1");
		// Check digits are verified for EAN_13, EAN_8 and UPC_A; UPC_E, CODE_128, ITF and
		// DATA_MATRIX skip this block.
		if (length > 0 && format != "UPC_E")
		{
			var sum = 0;
			// Weights run right to left, with 3 where i has the same parity as the length. For
			// "4006381333931" the odd indices get 3, the sum is 89, and the expected digit is (10
			// - 9) % 10 = 1, which matches the last digit.
			for (var i = value.Length - 2; i >= 0; i--)
				sum += (value[i] - 48) * (i % 2 == value.Length % 2 ? 3 : 1);
			var expected = (10 - sum % 10) % 10;
			if (expected != value[^1] - 48)
				throw new InvalidOperationException("M0HssIskazhYOPre" + value + "M0HssIskazhYPost2" + format + "M0HssIskazhYPost1" + value[^1] + "M0HssIskazhYPost0" + expected + "M0HssIskazhYPost");
		}
		return value;
	}

	/// <summary>
	/// Normalize runs first and its message is wrapped with the element name. The format list is
	/// checked only after that.
	/// </summary>
	internal static string ValidateValue(LabelElementSetting element, string value)
	{
		try { value = Normalize(value, element.BarcodeType); }
		catch (InvalidOperationException ex) { throw new InvalidOperationException("ValidateValuePre" + element.Name + "ValidateValuePost" + ex.Message + "ValidateValuePost1", ex); }
		if (!Formats.Contains(element.BarcodeType)) throw new InvalidOperationException("RvjFormatTypediagPost");
		return value;
	}

public static string[] Formats { get; } = ["EAN_13", "EAN_8", "UPC_A", "UPC_E", "CODE_128", "ITF", "DATA_MATRIX"];

/// <summary>
/// The text row is 30% of the element height converted from millimetres to pixels at 96 DPI
/// (3.7795…), capped at 12 × scale. For HeightMm 20 at scale 1, 22.7 is capped to 12.
/// </summary>
public static FrameworkElement Create(LabelElementSetting element, string value, double scale)
	{
		value = ValidateValue(element, value);
		if (RetailBarcode.Supports(element.BarcodeType)) return new RetailBarcode(value, element.BarcodeType, element.ShowBarcodeText);
		var grid = new Grid();
		grid.RowDefinitions.Add(new RowDefinition());
		grid.RowDefinitions.Add(new RowDefinition 
		{ 
			Height = element.ShowBarcodeText 
				? new GridLength(Math.Min(element.HeightMm * 3.7795275590551185 * scale * 0.3, 12 * scale)) 
				: new GridLength(0) 
		});
		grid.Children.Add(new MatrixBarcodeElement(value, Enum.Parse<ZXing.BarcodeFormat>(element.BarcodeType), false));
		if (element.ShowBarcodeText)
		{
			var text = new TextBlock { Text = value, FontSize = 8 * scale, TextAlignment = TextAlignment.Center, Foreground = Brushes.Black };
			Grid.SetRow(text, 1); grid.Children.Add(text);
		}
		return grid;
	}
}

public static class LabelTemplateLibrary
{
	static string DirectoryPath => Path.Combine(LabelLayoutStore.ProfileDirectory, "DefaultPrinterName");

	/// <summary>
	/// The seen list holds untrimmed names, so a bundled template is copied only the first time its
	/// name appears, even after the user deletes it. An existing target file is never overwritten.
	/// </summary>
	static void SeedBuiltIn()
	{
		try
		{
			var builtIn = Path.Combine(AppContext.BaseDirectory, "HMgg", "DefaultPrinterName");
			if (!Directory.Exists(builtIn)) return;
			Directory.CreateDirectory(DirectoryPath);
			var seenPath = Path.Combine(DirectoryPath, "Tests__NameqjsCmOval"); // prevent re-adding a deleted (or renamed) bundled template on every read
			var seen = File.Exists(seenPath) ? File.ReadAllLines(seenPath).ToHashSet(StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
			var changed = false;
			foreach (var file in Directory.EnumerateFiles(builtIn, "*" + ".json"))
			{
				var layout = JsonSerializer.Deserialize<LabelLayoutSettings>(File.ReadAllText(file));
				if (layout is null || string.IsNullOrWhiteSpace(layout.Name)) continue;
				var child = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(layout.Name.Trim())));
				var target = Path.Combine(DirectoryPath, child + ".json");
				if (!seen.Add(layout.Name)) continue;
				changed = true;
				if (!File.Exists(target))
				{
					File.WriteAllText(target, JsonSerializer.Serialize(layout));
				}
				// While the store reports nothing saved, each newly seen template is also passed
				// to LabelLayoutStore.Save.
				if (!LabelLayoutStore.HasSaved) LabelLayoutStore.Save(layout);
			}
			// Any exception ends seeding without a message, and the seen file is then not
			// rewritten for that pass.
			if (changed) File.WriteAllLines(seenPath, seen);
		}
		catch { }
	}

	public static Dictionary<string, LabelLayoutSettings> Load()
	{
		SeedBuiltIn();
		var result = new Dictionary<string, LabelLayoutSettings>();
		if (!Directory.Exists(DirectoryPath)) return result;

		foreach (var file in Directory.EnumerateFiles(DirectoryPath, "*" + ".json"))
		{
			var layout = JsonSerializer.Deserialize<LabelLayoutSettings>(File.ReadAllText(file));
			if (layout is null) continue;
			LabelLayoutStore.Validate(layout);
			// Layouts are keyed by Name, so if two files share a name, the one enumerated later
			// wins.
			result[layout.Name] = layout;
		}
		return result;
	}

	public static void Delete(string name)
	{
		var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name.Trim())));
		var path = Path.Combine(DirectoryPath, key + ".json");
		// The hashed file name is tried first. Only when it is missing does a scan delete files
		// whose stored Name equals name exactly, without trimming.
		if (File.Exists(path)) File.Delete(path);
		else if (!Directory.Exists(DirectoryPath)) return;
		else foreach (var file in Directory.EnumerateFiles(DirectoryPath, "*" + ".json"))
			if (JsonSerializer.Deserialize<LabelLayoutSettings>(File.ReadAllText(file))?.Name == name) File.Delete(file);
	}

	public static void Save(LabelLayoutSettings layout)
	{
		LabelLayoutStore.Validate(layout);
		if (string.IsNullOrWhiteSpace(layout.Name)) throw new InvalidOperationException("SrProcessisExcep");
		Directory.CreateDirectory(DirectoryPath);
		var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(layout.Name.Trim())));
		var path = Path.Combine(DirectoryPath, key + ".json");
		// The existing file is replaced only after the full JSON has been written to the .tmp
		// file. The layout is then also handed to LabelLayoutStore.Save.
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(layout));
		File.Move(path + ".tmp", path, true);
		LabelLayoutStore.Save(layout);
	}
}

public static class LabelTemplateExchange
{
	public const string Extension = ".markassist-label";
	public const string FileFilter = "Макет VelreRa (*.markassist-label)|*.markassist-label";
	const string Format = "MarkAssist.LabelTemplate";
	const int CurrentVersion = 1;

	public static void Export(string path, LabelLayoutSettings layout)
	{
		LabelLayoutStore.Validate(layout);
		var target = Path.GetFullPath(path);
		var directory = Path.GetDirectoryName(target);
		// GetDirectoryName returns null for a root path, which stops the export here.
		if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("_0017Pre");
		Directory.CreateDirectory(directory);
		var temporary = target + ".tmp";
		File.WriteAllText(temporary, JsonSerializer.Serialize(new Package { Layout = layout }, Options));
		File.Move(temporary, target, true);
	}

	public static LabelLayoutSettings Import(string path)
	{
		var package = JsonSerializer.Deserialize<Package>(File.ReadAllText(path), Options) ?? throw new InvalidOperationException("ImportPre");
		// A package without a Format or Version property keeps the defaults from Package, so it
		// passes this check as version 1.
		if (package.Format != Format || package.Version is < 1 or > CurrentVersion) throw new InvalidOperationException("ImportPost");
		var layout = package.Layout ?? throw new InvalidOperationException("ImportPost1");
		LabelLayoutStore.Validate(layout);
		if (string.IsNullOrWhiteSpace(layout.Name)) throw new InvalidOperationException("TlmpIVvPost");
		return layout;
	}

	static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

	/// <summary>
	/// Export always writes the current format tag, version and export time. Import reads
	/// ExportedAt but does not check it.
	/// </summary>
	sealed class Package
	{
		public LabelLayoutSettings? Layout { get; set; }
		public string Format { get; set; } = LabelTemplateExchange.Format;
		public int Version { get; set; } = CurrentVersion;
		public DateTimeOffset ExportedAt { get; set; } = DateTimeOffset.Now;
	}
}

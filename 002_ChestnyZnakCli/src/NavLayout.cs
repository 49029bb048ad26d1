/*
 * Stores the user's navigation settings (hidden items, custom titles and per-group item order) as
 * indented JSON in a folder under the local application data directory. Load reads the current
 * file if it exists. Otherwise it builds a layout from the older file, which holds only the hidden
 * list. If anything fails, it returns an empty layout. Save writes a temporary file and then moves
 * it over the real one. Reset deletes both files. Every method swallows its exceptions.
 */
using System.IO;
using System.Text.Json;

namespace ChestnyZnakCli;

/// <summary>Настройка навигации: скрытые пункты, свои подписи и порядок пунктов в группах.</summary>
public sealed class NavLayout
{
    public HashSet<string> Hidden { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> Titles { get; set; } = new(StringComparer.Ordinal);

    public Dictionary<string, List<string>> Order { get; set; } = new(StringComparer.Ordinal);
}

public static class NavLayoutStore
{
    private static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "МаркАссист");

    private static string FilePath => Path.Combine(Folder, "nav-layout.json");

    /// <summary>Прежний файл, в котором хранился только список скрытых пунктов.</summary>
    private static string LegacyHiddenPath => Path.Combine(Folder, "nav-hidden.json");

    public static NavLayout Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<NavLayout>(File.ReadAllText(FilePath)) ?? new NavLayout();

            var layout = new NavLayout();
            if (File.Exists(LegacyHiddenPath))
            {
                // The older file is a bare JSON array of keys. It is copied into a set with the
                // ordinal comparer so that lookups match a freshly created Hidden set.
                var hidden = JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(LegacyHiddenPath));
                if (hidden is not null)
                    layout.Hidden = new HashSet<string>(hidden, StringComparer.Ordinal);
            }
            return layout;
        }
        catch
        {
            return new NavLayout();
        }
    }

    public static void Save(NavLayout layout)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath + ".tmp",
                JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }));
            // The overwrite flag lets the move replace an existing nav-layout.json. A failure
            // while serialising or writing only touches the .tmp file.
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch
        {
        }
    }

    public static void Reset()
    {
        try
        {
            File.Delete(FilePath);
            File.Delete(LegacyHiddenPath);
        }
        catch
        {
        }
    }
}

/*
 * Loads two tab-separated tables from embedded resources when the type is first used. Families
 * maps the first six characters of a ten-character tnved code to comma-separated eight-character
 * groups. Names maps codes to display names. Details indexes the twelve-character codes in Names
 * by their eight-character group. For picks candidate codes from the presets, a fixed pram code, a
 * special group or the families, then sorts and labels them. It returns the option list, a hint
 * and a flag for restricting input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ChestnyZnakCli
{
    internal static class CatalogOkpd
    {
        private static readonly Dictionary<string, string> Families = ReadTable(Literals.FamiliesResource());
        private static readonly Dictionary<string, string> Names = ReadTable(Literals.NamesResource());
        /// <summary>
        /// A missing group in the lookup yields an empty sequence, not an exception.
        /// </summary>
        private static readonly ILookup<string, string> Details = Names.Keys
            .Where(c => c.Length == 12)
            .ToLookup(c => c.Substring(0, 8));

        /// <summary>
        /// Each line must contain a tab and a key not seen before. Split with a limit of 2 keeps
        /// later tabs inside the value, and Add throws on a duplicate key.
        /// </summary>
        private static Dictionary<string, string> ReadTable(string file)
        {
            using (Stream stream = typeof(CatalogOkpd).Assembly.GetManifestResourceStream(file))
            using (StreamReader reader = new StreamReader(stream))
            {
                Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Split('\t', 2);
                    table.Add(parts[0], parts[1]);
                }
                return table;
            }
        }

        internal static string Code(string value)
        {
            // Returns the first match of the pattern in the trimmed input, or an empty string when
            // nothing matches.
            return Regex.Match(value.Trim(), Literals.OkpdCodePattern()).Value;
        }

        internal static (List<string> options, string hint, bool restrict) For(string tnved, string category, IReadOnlyList<string> presets, bool presetOnly, bool groupLevel)
        {
            // Presets with no recognisable code are dropped. For duplicate codes, only the first
            // preset text is kept.
            Dictionary<string, string> supplied = presets
                .Where(p => Code(p).Length > 0)
                .GroupBy(Code)
                .ToDictionary(g => g.Key, g => g.First());

            bool pram = tnved == Literals.PramTnved();
            // Families apply only to ten-character codes whose six-character prefix is in the
            // table. Otherwise the array is empty, which disables the family filter below.
            string[] families = tnved.Length == 10 && Families.TryGetValue(tnved.Substring(0, 6), out string familyList)
                ? familyList.Split(',')
                : Array.Empty<string>();

            IEnumerable<string> candidates;
            if (presets.Count > 0)
            {
                // When presets exist, candidates come only from them. Pram allows only its two
                // codes, and known families filter by the eight-character group.
                candidates = supplied.Keys.Where(c =>
                    (!pram || c == Literals.PramOkpd() || c == Literals.PramOkpdAlternative())
                    && (families.Length == 0 || families.Contains(c.Substring(0, 8))));
            }
            else if (pram)
            {
                candidates = new[] { Literals.PramOkpd() };
            }
            else if (tnved == Literals.SpecialTnved())
            {
                candidates = Details[Literals.SpecialOkpdGroup()]
                    .Where(c => Names[c].StartsWith(Literals.SpecialNamePrefix(), StringComparison.Ordinal));
            }
            else
            {
                candidates = families.SelectMany(family => Details[family]);
            }

            // Group-level truncation applies only when no presets supplied a code.
            if (groupLevel && supplied.Count == 0)
            {
                candidates = candidates.Select(c => c.Substring(0, 8));
            }

            // Sorting puts codes whose table name equals the category, ignoring case, first, then
            // the rest in ordinal order.
            List<string> codes = candidates
                .Distinct()
                .OrderByDescending(c => string.Equals(Names.GetValueOrDefault(c), category, StringComparison.OrdinalIgnoreCase))
                .ThenBy(c => c, StringComparer.Ordinal)
                .Select(code =>
                {
                    string preset = supplied.GetValueOrDefault(code) ?? Literals.Blank();
                    // A preset written as the code followed by " — Label" yields "Label". A preset
                    // that is only the code falls back to the table name.
                    string label = preset.Length > code.Length
                        ? preset.Substring(code.Length).Trim(' ', '—', '–', '-')
                        : Literals.Blank();
                    string name = label.Length > 0
                        ? label
                        : Names.GetValueOrDefault(code) ?? Literals.UnknownOkpdName();
                    return code + Literals.CodeNameSeparator() + name;
                })
                .ToList();

            // The first matching case wins. An empty list with presets and presetOnly gives the
            // no-match hint rather than nothing found.
            string hint = codes.Count == 0 && presets.Count > 0 && presetOnly ? Literals.NoPresetMatchHint()
                : codes.Count == 0 ? Literals.NothingFoundHint()
                : groupLevel ? Literals.GroupLevelHint()
                : pram ? Literals.PramHint()
                : supplied.Count > 0 ? Literals.PresetHint()
                : Literals.FamilyHint();

            // presets.Count includes presets whose code was unrecognised, so presetOnly restricts
            // even when none matched.
            return (codes, hint, pram || codes.Count > 0 || presets.Count > 0 && presetOnly);
        }
    }
}

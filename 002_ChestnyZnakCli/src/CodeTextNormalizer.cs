/*
 * Adds parentheses around GS1 application identifiers in raw marking-code text: (01) before a
 * matching GTIN head, (91) before an EE crypto tail, and (00) before an 18-digit SSCC. Text
 * matching none is returned unchanged.
 */
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

public static class CodeTextNormalizer
{
    /// <summary>
    /// The lookbehinds keep the matches from starting inside a longer alphanumeric run.
    /// </summary>
    private static readonly Regex Head = new Regex(@"(?<![0-9A-Za-z])01(?=293(?:10|21|31|41|51)[0-9]{6}21)", RegexOptions.Compiled | RegexOptions.CultureInvariant), Crypto = new Regex(@"(?<![0-9A-Za-z])91EE", RegexOptions.Compiled | RegexOptions.CultureInvariant), Sscc = new Regex(@"(?<![0-9A-Za-z])00(?=[0-9]{18})", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string StripAiParentheses(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var hasHead = Head.IsMatch(text); var hasSscc = Sscc.IsMatch(text);
        if (!hasHead && !hasSscc) return text;
        if (hasHead)
            text = Crypto.Replace(Head.Replace(text, "(01)"), "(91)EE");
        if (hasSscc) text = Sscc.Replace(text, "(00)");
        return text;
    }
}

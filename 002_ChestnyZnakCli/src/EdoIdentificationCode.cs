/*
 * Strips trailing GS and RS control characters from a scanned Datamatrix, passes the rest to
 * MarkingCodeStructure.ForTrueApi, and throws unless the result passes the GS1 or tobacco
 * structure check.
 */
using System.IO;

namespace ChestnyZnakCli;

public static class EdoIdentificationCode
{
    public static string Normalize(string source) => Normalize(source, null);

    public static string Normalize(string source, string? productGroup)
    {
        // Only trailing separators are cut, so GS characters inside the code still reach the
        // reshaping step.
        string withoutTerminators = source.TrimEnd('\u001d', '\u001e');
        string normalized = MarkingCodeStructure.ForTrueApi(withoutTerminators, productGroup);
        if (!MarkingCodeStructure.IsGs1IdentificationCode(normalized) &&
            !MarkingCodeStructure.IsTobaccoIdentificationCode(normalized, productGroup))
        {
            throw new InvalidDataException(
                "Datamatrix не является корректным кодом маркировки " +
                "(проверьте префикс AI, габарит, CRC и контрольные знаки).");
        }
        return normalized;
    }
}

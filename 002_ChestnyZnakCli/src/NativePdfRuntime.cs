namespace ChestnyZnakCli;

/// <summary>
/// Where the reader (001_part) lies: a folder under the program's output folder, laid there by the
/// program's build, holding the reader with pdfium.dll and libdmtx.dll beside it.
/// </summary>
public static class NativePdfRuntime
{
    public const string DirectoryName = "native";

    public static string ExecutableName => OperatingSystem.IsWindows() ? "NativePdf.exe" : "NativePdf";
}

namespace ChestnyZnakCli;

internal static class DesktopExtras
{
    /// <summary>The program's name, the caption of a message box shown without one.</summary>
    public static string CurrentAppName() => AppPaths.DisplayName;
}

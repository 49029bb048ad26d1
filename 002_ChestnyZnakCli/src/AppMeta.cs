using System.Reflection;

namespace ChestnyZnakCli;

/// <summary>
/// The program's name. It is also the name of its data folder under the user's local
/// application data, the same folder every other name below points at.
/// </summary>
public static class AppMeta
{
    public const string UpdTitle = "МаркАссист";
}

public static class AppPaths
{
    /// <summary>The name shown in the main window's title.</summary>
    public static string DisplayName => AppMeta.UpdTitle;
}

/// <summary>The program's data folder, %LOCALAPPDATA%\МаркАссист, and paths inside it.</summary>
public static class AppDataPaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppMeta.UpdTitle);

    /// <summary>A path under <see cref="Root"/>. Nothing is created: callers create the folders they write to.</summary>
    public static string Combine(params string[] parts) => Path.Combine([Root, .. parts]);
}

public static class LocalBuildIdentity
{
    /// <summary>The data folder's name under local application data.</summary>
    public static string ReleaseAppDataDirectory => AppMeta.UpdTitle;
}

public static class AppVersionInfo
{
    /// <summary>
    /// The assembly's informational version without its build metadata (the part after '+'),
    /// else its file version.
    /// </summary>
    public static string Version { get; } = Read();

    private static string Read()
    {
        var assembly = typeof(AppVersionInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
            ?? assembly.GetName().Version?.ToString()
            ?? "";
    }
}

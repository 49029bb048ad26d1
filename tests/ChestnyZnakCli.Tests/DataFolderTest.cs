namespace ChestnyZnakCli.Tests;

[CollectionDefinition("data folder", DisableParallelization = true)]
public sealed class DataFolderCollection;

/// <summary>
/// Tests of code that keeps its files in the program's data folder: each test gets a folder of its
/// own as the user's local application data (XDG_DATA_HOME), so nothing lands in the real one.
/// The variable is process-wide, so these tests run one at a time.
/// </summary>
[Collection("data folder")]
public abstract class DataFolderTest : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    protected readonly string DataHome = Directory.CreateTempSubdirectory("data-home-").FullName;

    protected DataFolderTest() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(DataHome, recursive: true);
    }
}

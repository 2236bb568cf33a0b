[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelsaDex.Tests;

// Points QUARATOR_DATA_DIRECTORY at a new temporary folder for each test, never the user's data folder.
public abstract class DataDirectoryTest : IDisposable
{
    protected readonly string DataDirectory = Directory.CreateTempSubdirectory("pelsadex-").FullName;

    /// <summary>
    /// The variable is process-wide, which is why tests in this assembly run one at a time.
    /// </summary>
    protected DataDirectoryTest() => Environment.SetEnvironmentVariable("QUARATOR_DATA_DIRECTORY", DataDirectory);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("QUARATOR_DATA_DIRECTORY", null);
        // The recursive delete also removes any license cache a test wrote.
        Directory.Delete(DataDirectory, true);
    }
}

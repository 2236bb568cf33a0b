using PelsaDex.Infrastructure;
using PelsaDex.Models;

namespace PelsaDex.Tests;

public sealed class ModelAndPathTests : DataDirectoryTest
{
    [Fact]
    public void RelativeDataDirectoryIsMadeAbsoluteAndCreated()
    {
        var folder = Path.Combine(DataDirectory, "data");
        // A relative path is resolved against the current directory, and reading it creates the
        // folder.
        Environment.SetEnvironmentVariable("QUARATOR_DATA_DIRECTORY", Path.GetRelativePath(Environment.CurrentDirectory, folder));

        Assert.Equal(folder, AppPaths.DataDirectory);
        Assert.True(Directory.Exists(folder));
        Assert.Equal(Path.Combine(folder, "license.dat"), AppPaths.LicenseCacheFile);
    }

    [Fact]
    public void AdapterDisplayNameAndSupport()
    {
        AdapterInfo Adapter(string description, string registryPath, string note) =>
            new("id", "Ethernet", description, "00-11-22-33-44-55", registryPath, true, "Ethernet", 1000, "Intel", "Intel NIC", true, note);

        // A blank description, or one equal to the name, gives the name alone; otherwise both are
        // joined with a dash.
        Assert.Equal("Ethernet", Adapter(" ", @"HKLM\0001", "").DisplayName);
        Assert.Equal("Ethernet", Adapter("Ethernet", @"HKLM\0001", "").DisplayName);
        Assert.Equal("Ethernet — Intel NIC", Adapter("Intel NIC", @"HKLM\0001", "").DisplayName);
        Assert.True(Adapter("", @"HKLM\0001", "Supported").IsLikelySupported);
        // An empty registry path, or a note starting LIKELY UNSUPPORTED, marks the adapter
        // unsupported.
        Assert.False(Adapter("", "", "Supported").IsLikelySupported);
        Assert.False(Adapter("", @"HKLM\0001", "LIKELY UNSUPPORTED: virtual adapter").IsLikelySupported);
    }
}

using System.IO;

namespace PelsaDex.Infrastructure;

public static class AppPaths
{
    public static string DataDirectory
    {
        get
        {
            var overridePath = Environment.GetEnvironmentVariable("QUARATOR_DATA_DIRECTORY");
            var path = string.IsNullOrWhiteSpace(overridePath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarator", "MacChanger")
                : Path.GetFullPath(overridePath);
            Directory.CreateDirectory(path);
            return path;
        }
    }
    public static string BackupFile => Path.Combine(DataDirectory, "adapter-backups.json");
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public static string LogFile => Path.Combine(DataDirectory, "activity.log");
    public static string LicenseCacheFile => Path.Combine(DataDirectory, "license.dat");
}

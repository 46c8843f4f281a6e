using System;
using System.IO;

namespace BBTT.Services;

/// <summary>
/// Centralized path resolution for self-contained deployment.
/// Everything lives inside the unzipped application folder, except the database and errors,
/// which go to a Local AppData directory that survives upgrades of the .exe/content.
/// Override the data directory with the BBTT_DATA_DIR environment variable.
/// </summary>
public static class AppPaths
{
    /// <summary>Directory containing apphost and the published bundle (native files, runtime, Content).</summary>
    public static string InstallDir => AppContext.BaseDirectory;

    /// <summary>
    /// This folder is never created here; it must ship with the install.
    /// </summary>
    public static string ContentDir => Path.Combine(InstallDir, "Content");

    public static string DataDir
    {
        get
        {
            // An empty variable is treated the same as an unset one.
            var dir = Environment.GetEnvironmentVariable("BBTT_DATA_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BetterBiomedTechTrainer");
            // This is a no-op when the folder exists. It runs on every access, so callers can
            // write without checking.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string ContentPacksDir
    {
        get
        {
            var dir = Path.Combine(DataDir, "ContentPacks");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Going through DataDir ensures the folder exists before the database file is opened.
    /// </summary>
    public static string DatabasePath => Path.Combine(DataDir, "training.db");
    public static string LogPath => Path.Combine(DataDir, "error.log");
}

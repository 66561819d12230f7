using System.Runtime.CompilerServices;

// The session file, the crash webhook address and the data pipe are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Project_Launcher.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points the launcher's local data folder (log, session) at a fresh temporary folder before any
    /// launcher type is loaded.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        };
    }
}

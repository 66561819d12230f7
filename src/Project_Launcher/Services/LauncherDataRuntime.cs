/*
 * Starts the launcher's data server once per process and ties its disposal to process exit. A lock
 * makes concurrent Start calls create at most one server.
 */
namespace Project_Launcher.Services
{
   using System;
   using Project_Launcher.Utils;

   internal static class LauncherDataRuntime
   {
      private static readonly object Sync = new();
      private static LauncherDataRuntimeServer? server;
      private static bool processExitRegistered;

      internal static void Start()
      {
         lock (Sync)
         {
            // Idempotent: once a server exists, later calls do nothing.
            if (server != null) return;
            try
            {
               server = new LauncherDataRuntimeServer();
               if (!processExitRegistered)
               {
                  // The handler reads the static field at exit time, so it disposes whichever
                  // server exists then. The flag keeps the handler from being added twice.
                  AppDomain.CurrentDomain.ProcessExit += (_, _) => server?.Dispose();
                  processExitRegistered = true;
               }
               LauncherLog.Info("Launcher data IPC initialized.");
            }
            catch (Exception exception)
            {
               // A failure is only logged and leaves the field null, so a later Start call tries
               // again.
               LauncherLog.Error("Launcher data IPC could not be initialized.", exception);
            }
         }
      }
   }
}

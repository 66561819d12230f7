/*
 * Appends timestamped lines to one startup log under the user's local application data folder.
 * Each write is serialized by a lock, creates the folder if needed and rotates the file first.
 * Once the file reaches 2 MB it is renamed to a single ".previous" copy, replacing any older one.
 */
namespace Project_Launcher.Utils
{
   using System;
   using System.IO;
   using System.Text;

   internal static class LauncherLog
   {
      private const long MaxLogBytes = 2L * 1024L * 1024L;
      private static readonly object Sync = new();
      private static readonly string LogDirectory = Path.Combine(
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MTA_X", "Logs");

      public static string StartupLogPath { get; } = Path.Combine(LogDirectory, "launcher-startup.log");

      public static void Info(string message)
      {
         Write("INFO", message);
      }

      public static void Warning(string message)
      {
         Write("WARN", message);
      }

      public static void Error(string message, Exception? exception = null)
      {
         // The exception is written with ToString, so its type, message and stack trace follow the
         // message on new lines.
         Write("ERROR", exception == null ? message : $"{message}{Environment.NewLine}{exception}");
      }

      /// <summary>
      /// Rotation and append happen under the same lock, so two threads cannot rotate and write the
      /// file at once within the process.
      /// </summary>
      private static void Write(string level, string message)
      {
         try
         {
            lock (Sync)
            {
               Directory.CreateDirectory(LogDirectory);
               RotateIfNeeded();
               // Timestamps use local time with milliseconds, and the level tag follows in
               // brackets.
               File.AppendAllText(StartupLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}",
                  Encoding.UTF8);
            }
         }
         catch
         {
            // Logging must never prevent the launcher from handling the original failure.
         }
      }

      private static void RotateIfNeeded()
      {
         // Rotation is checked before each write, so the file can grow past 2 MB by the one entry
         // that crosses the limit.
         if (!File.Exists(StartupLogPath) || new FileInfo(StartupLogPath).Length < MaxLogBytes)
         {
            return;
         }

         string previousPath = StartupLogPath + ".previous";
         if (File.Exists(previousPath))
         {
            File.Delete(previousPath);
         }

         // Deleting the old copy first is required because File.Move without overwrite throws when
         // the target exists.
         File.Move(StartupLogPath, previousPath);
      }
   }
}

namespace Project_Launcher.Utils
{
   using System;
   using System.IO;
   using System.Text.Json;

   /// <summary>
   /// Keeps the account's access token in a plain file beside the log folder, so a restarted
   /// launcher stays signed in until the token expires.
   /// </summary>
   internal static class AuthSessionStore
   {
      private static readonly object Sync = new();
      private static readonly string SessionPath = Path.Combine(
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MTA_X", "session.json");

      private sealed record StoredSession(string AccessToken, DateTimeOffset ExpiresAt);

      public static void Save(string accessToken, DateTimeOffset expiresAt)
      {
         lock (Sync)
         {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
            File.WriteAllText(SessionPath, JsonSerializer.Serialize(new StoredSession(accessToken, expiresAt)));
         }
      }

      /// <summary>
      /// Null when no token is stored, the file cannot be read, or the token has expired.
      /// </summary>
      public static string? GetValidAccessToken()
      {
         lock (Sync)
         {
            try
            {
               if (!File.Exists(SessionPath))
               {
                  return null;
               }

               StoredSession? session = JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(SessionPath));
               return session != null && !string.IsNullOrWhiteSpace(session.AccessToken) && session.ExpiresAt > DateTimeOffset.UtcNow
                  ? session.AccessToken
                  : null;
            }
            catch (Exception exception)
            {
               LauncherLog.Error("Stored session could not be read.", exception);
               return null;
            }
         }
      }

      public static void Clear()
      {
         lock (Sync)
         {
            try
            {
               File.Delete(SessionPath);
            }
            catch (Exception exception)
            {
               LauncherLog.Error("Stored session could not be deleted.", exception);
            }
         }
      }
   }
}

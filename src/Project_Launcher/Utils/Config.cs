namespace Project_Launcher.Utils
{
   using System;
   using System.IO;

   internal static class Config
   {
      /// <summary>
      /// Full key name, as Registry.GetValue and Registry.SetValue expect it.
      /// </summary>
      public const string PROJECT_REGISTRY_KEY = @"HKEY_CURRENT_USER\Software\MTA_X\Launcher";

      /// <summary>
      /// The launcher's folder, without a trailing separator.
      /// </summary>
      public static readonly string APP_PATH = AppContext.BaseDirectory.TrimEnd('\\', '/');

      public static readonly string DOWNLOADS_PATH = Path.Combine(
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MTA_X", "Downloads");

      /// <summary>
      /// Both addresses point at the stand-in backend's default address on this machine.
      /// </summary>
      public static string API_URL = "http://localhost:5080/";
      public static string CRASH_WEBHOOK_URL = "http://localhost:5080/webhook";

      /// <summary>
      /// Loaded from api.json at start-up; null before that.
      /// </summary>
      public static API api;

      public class API
      {
         public string urlAuthApi { get; set; }
         public string urlGameArchive { get; set; }
         public string urlServers { get; set; }
         public string urlNews { get; set; }
         public string urlFiles { get; set; }
         public string urlMonitoring { get; set; }
         public string launcherVersion { get; set; }
         public string urlLauncherUpdate { get; set; }
      }
   }
}

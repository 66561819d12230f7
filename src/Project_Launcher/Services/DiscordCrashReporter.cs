namespace Project_Launcher.Services
{
   using System;
   using System.Net.Http;
   using System.Net.Http.Json;
   using System.Threading.Tasks;
   using Project_Launcher.Utils;

   internal sealed record CrashReportResult(bool Sent, string Details);

   /// <summary>
   /// Posts crash reports to the chat webhook. A failure is logged and returned, never thrown, so
   /// reporting cannot hide the original error.
   /// </summary>
   internal static class DiscordCrashReporter
   {
      /// <summary>
      /// The webhook refuses a message longer than 2000 characters.
      /// </summary>
      private const int MaxContentLength = 2000;
      private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

      public static async Task<CrashReportResult> ReportAsync(string title, Exception? exception, bool isTerminating, string? note = null)
      {
         try
         {
            using HttpResponseMessage response = await Client.PostAsJsonAsync(
               Config.CRASH_WEBHOOK_URL, new { content = BuildContent(title, exception, isTerminating, note) });
            if (!response.IsSuccessStatusCode)
            {
               string details = $"Сервер отчётов вернул ошибку {(int)response.StatusCode} ({response.ReasonPhrase}).";
               LauncherLog.Error("Crash report was rejected. " + details);
               return new CrashReportResult(false, details);
            }

            return new CrashReportResult(true, "Отчёт об ошибке отправлен.");
         }
         catch (Exception reportException)
         {
            LauncherLog.Error("Crash report could not be sent.", reportException);
            return new CrashReportResult(false, "Не удалось отправить отчёт об ошибке: " + reportException.Message);
         }
      }

      /// <summary>
      /// Sends without waiting; the outcome is only logged.
      /// </summary>
      public static void Queue(string title, Exception? exception)
      {
         _ = ReportAsync(title, exception, false);
      }

      /// <summary>
      /// For handlers after which the process may end: waits for the report five seconds at most.
      /// </summary>
      public static void ReportBlocking(string title, Exception? exception, bool isTerminating)
      {
         Task.Run(() => ReportAsync(title, exception, isTerminating)).Wait(TimeSpan.FromSeconds(5));
      }

      private static string BuildContent(string title, Exception? exception, bool isTerminating, string? note)
      {
         string head = $"**{title}**\n"
            + $"Версия лаунчера: {typeof(DiscordCrashReporter).Assembly.GetName().Version}\n"
            + $"ОС: {Environment.OSVersion}\n"
            + $"Процесс завершается: {(isTerminating ? "да" : "нет")}\n"
            + (string.IsNullOrWhiteSpace(note) ? string.Empty : note + "\n");
         string body = exception?.ToString() ?? "Исключение не передано.";
         // The exception is cut first, so the title and the environment always reach the chat.
         int room = MaxContentLength - head.Length - "```\n\n```".Length;
         if (body.Length > room)
         {
            body = body[..Math.Max(0, room - 1)] + "…";
         }

         string content = head + "```\n" + body + "\n```";
         return content.Length <= MaxContentLength ? content : content[..MaxContentLength];
      }
   }
}

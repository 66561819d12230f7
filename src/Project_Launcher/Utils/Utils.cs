/*
 * Holds small helpers for network state and human-readable sizes and rates, plus the logic that
 * makes the WebView2 Runtime available. EnsureAvailableAsync checks for an installed runtime and
 * otherwise asks the user before installing. Installing writes the bootstrapper embedded in the
 * launcher to disk, accepts it only when its signature checks out and the signer is Microsoft,
 * runs it elevated and silently behind a progress window, then polls until the runtime is
 * detected. RepairAsync forces the same install, and VerifyBundledInstaller runs only the
 * extraction and signature check.
 */
namespace Project_Launcher.Utils
{
   using System;
   using System.IO;
   using System.Security.Cryptography.X509Certificates;
   using System.Diagnostics;
   using System.Threading;
   using System.Threading.Tasks;
   using System.Windows;
   using System.Windows.Forms;
   using Microsoft.Win32;
   using MessageBox = System.Windows.Forms.MessageBox;
   using System.Runtime.InteropServices;

   internal static class Utils
   {
      /// <summary>
      /// Indexed by powers of 1024, from bytes (index 0) up.
      /// </summary>
      private static readonly string[] SizeSuffixes = { "байтов", "КБ", "МБ", "ГБ", "ТБ", "ПБ", "EB", "ZB", "YB" };

      [DllImport("wininet.dll")]
      private static extern bool InternetGetConnectedState(out int description, int reservedValue);

      public static bool CheckNetworkConnection()
      {
         // Reports the system's own connection state without contacting any server.
         return InternetGetConnectedState(out _, 0);
      }

      public static string FormatFileSize(long value, int decimalPlaces = 1)
      {
         if (decimalPlaces < 0)
         {
            throw new ArgumentOutOfRangeException(nameof(decimalPlaces));
         }

         // Negating long.MinValue would overflow, so that one value returns a fixed string.
         if (value == long.MinValue)
         {
            return "-8,0 EB";
         }

         if (value < 0)
         {
            // Other negatives are formatted as their absolute value with a minus sign.
            return "-" + FormatFileSize(-value, decimalPlaces);
         }

         string numberFormat = "{0:n" + decimalPlaces + "}";
         if (value == 0)
         {
            return string.Format(numberFormat + " байтов", 0);
         }

         // The magnitude picks the unit: 1536 bytes gives log₁₀₂₄ ≈ 1.06, so magnitude 1 and "1.5
         // КБ". It reaches at most 6 for a long, so the shift below stays within 64 bits.
         int magnitude = (int)Math.Log(value, 1024);
         decimal scaledValue = (decimal)value / (1L << (magnitude * 10));
         // A value that would round to 1000 or more shows in the next unit instead, e.g. 1,023,980
         // bytes prints as 1.0 MB rather than 1000.0 KB.
         if (Math.Round(scaledValue, decimalPlaces) >= 1000)
         {
            magnitude++;
            scaledValue /= 1024;
         }

         // The "n" format uses the current culture's group and decimal separators.
         return string.Format(numberFormat + " {1}", scaledValue, SizeSuffixes[magnitude]);
      }

      /// <summary>
      /// Uses binary units with two decimals above 1 KB: 1,572,864 B/s prints "1.50 МБ/с" and 512
      /// prints "512 Б/с".
      /// </summary>
      public static string FormatRate(double bytesPerSec)
      {
         const double bytesInKilobyte = 1024d;
         const double bytesInMegabyte = 1024d * 1024d;

         if (bytesPerSec >= bytesInMegabyte)
         {
            return $"{bytesPerSec / bytesInMegabyte:0.00} МБ/с";
         }

         return bytesPerSec >= bytesInKilobyte
            ? $"{bytesPerSec / bytesInKilobyte:0.00} КБ/с"
            : $"{bytesPerSec:0} Б/с";
      }
   }

   internal static partial class WebView2RuntimeBootstrapper
   {
      /// <summary>
      /// Caps how long the installer may run before InstallAsync stops waiting for it.
      /// </summary>
      private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);
      private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

      /// <summary>
      /// Sequential layout with Unicode strings; the field order must match the native structure
      /// WinVerifyTrust expects.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      private struct WinTrustData
      {
         public uint StructSize;
         public IntPtr PolicyCallbackData;
         public IntPtr SipClientData;
         public uint UiChoice;
         public uint RevocationChecks;
         public uint UnionChoice;
         public IntPtr FileInfo;
         public uint StateAction;
         public IntPtr StateData;
         [MarshalAs(UnmanagedType.LPWStr)]
         public string UrlReference;
         public uint ProviderFlags;
         public uint UiContext;
         public IntPtr SignatureSettings;
      }

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      private struct WinTrustFileInfo
      {
         public uint StructSize;
         public IntPtr FilePath;
         public IntPtr FileHandle;
         public IntPtr KnownSubject;
      }

      [DllImport("wintrust.dll", ExactSpelling = true)]
      private static extern int WinVerifyTrust(IntPtr windowHandle, ref Guid actionId, ref WinTrustData trustData);

      public static async Task<bool> EnsureAvailableAsync()
      {
         // An installed runtime is enough; no prompt or install follows.
         if (TryGetInstalledVersion(out string installedVersion))
         {
            LauncherLog.Info($"WebView2 Runtime detected. Version={installedVersion}.");
            return true;
         }

         LauncherLog.Info("WebView2 Runtime is not installed.");

         DialogResult result = MessageBox.Show(
            "Для работы интерфейса требуется Microsoft Edge WebView2 Runtime.\n\n" +
            "Установить его сейчас? Установщик Microsoft скачает необходимые файлы из интернета.",
            "MTA X Launcher",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1);

         // Declining returns false without any install attempt.
         if (result != DialogResult.Yes)
         {
            LauncherLog.Info("WebView2 Runtime installation was declined by the user.");
            return false;
         }

         // No success box here, because the launcher simply continues.
         return await InstallAsync(showSuccessMessage: false);
      }

      /// <summary>
      /// Extracts the bundled installer and checks its signature without running it; details is set
      /// on every path, and any exception gives false with its message.
      /// </summary>
      public static bool VerifyBundledInstaller(out string details)
      {
         try
         {
            string bootstrapperPath = ExtractBootstrapper();
            if (!IsTrustedMicrosoftBinary(bootstrapperPath))
            {
               details = "Цифровая подпись встроенного установщика Microsoft не прошла проверку.";
               return false;
            }

            string runtimeState = TryGetInstalledVersion(out string installedVersion)
               ? $"Установленный Runtime: {installedVersion}."
               : "WebView2 Runtime сейчас не обнаружен.";
            details = $"Встроенный установщик WebView2 исправен и подписан Microsoft. {runtimeState}";
            return true;
         }
         catch (Exception exception)
         {
            LauncherLog.Error("Bundled WebView2 installer verification failed.", exception);
            details = $"Проверка встроенного установщика WebView2 завершилась ошибкой: {exception.Message}";
            return false;
         }
      }

      /// <summary>
      /// Runs the installer even when a runtime is already present, and confirms success with a
      /// message box.
      /// </summary>
      public static async Task<bool> RepairAsync()
      {
         LauncherLog.Info("Forced WebView2 Runtime repair requested.");
         return await InstallAsync(showSuccessMessage: true);
      }

      private static async Task<bool> InstallAsync(bool showSuccessMessage)
      {
         try
         {
            string bootstrapperPath = ExtractBootstrapper();

            // A signature failure throws into the general catch below, so the user sees the
            // install error message.
            if (!IsTrustedMicrosoftBinary(bootstrapperPath))
            {
               throw new InvalidDataException("Цифровая подпись установщика WebView2 не прошла проверку.");
            }

            using System.Windows.Forms.Form progressForm = CreateProgressForm();
            progressForm.Show();
            // Refresh paints the window right away, before the method starts waiting on the
            // installer.
            progressForm.Refresh();

            try
            {
               // The "runas" verb needs shell execution and asks for elevation; if the user
               // refuses, Process.Start throws and the general catch reports it.
               ProcessStartInfo startInfo = new()
               {
                  FileName = bootstrapperPath,
                  Arguments = "/silent /install",
                  UseShellExecute = true,
                  Verb = "runas",
                  WorkingDirectory = Path.GetDirectoryName(bootstrapperPath)!
               };

               using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить установщик WebView2.");
               using CancellationTokenSource timeout = new(InstallTimeout);
               // Exceeding the ten-minute limit throws OperationCanceledException, handled by the
               // timeout catch below.
               await process.WaitForExitAsync(timeout.Token);
               LauncherLog.Info($"WebView2 bootstrapper exited with code {process.ExitCode}.");

               // Detection is retried up to ten times, 500 ms apart (about five seconds), in case
               // the runtime shows up only shortly after the installer exits.
               for (int attempt = 0; attempt < 10; attempt++)
               {
                  if (TryGetInstalledVersion(out string installedVersion))
                  {
                     LauncherLog.Info($"WebView2 Runtime installed. Version={installedVersion}.");
                     if (showSuccessMessage)
                     {
                        MessageBox.Show(
                           $"Microsoft Edge WebView2 Runtime установлен или восстановлен.\n\nВерсия: {installedVersion}",
                           "MTA X Launcher",
                           MessageBoxButtons.OK,
                           MessageBoxIcon.Information);
                     }

                     return true;
                  }

                  await Task.Delay(TimeSpan.FromMilliseconds(500));
               }

               // The message distinguishes a clean exit with no runtime found from a non-zero exit
               // code.
               throw new InvalidOperationException(process.ExitCode == 0
                  ? "Установка завершилась, но WebView2 Runtime не обнаружен."
                  : $"Установщик WebView2 завершился с кодом {process.ExitCode}.");
            }
            finally
            {
               // The window closes whether the install succeeds or fails; the using declaration
               // then disposes it.
               progressForm.Close();
            }
         }
         catch (OperationCanceledException)
         {
            LauncherLog.Error("WebView2 Runtime installation timed out.");
            ShowInstallationError("Установка WebView2 выполняется слишком долго. Повторите запуск лаунчера после её завершения.");
            return false;
         }
         catch (Exception exception)
         {
            LauncherLog.Error("WebView2 Runtime installation failed.", exception);
            ShowInstallationError(
               "Не удалось установить Microsoft Edge WebView2 Runtime. Проверьте интернет-соединение и повторите запуск лаунчера.\n\n" +
               exception.Message);
            return false;
         }
      }

      /// <summary>
      /// A blank version string counts as not installed. A missing runtime is expected and not
      /// logged, while other detection errors are logged.
      /// </summary>
      private static bool TryGetInstalledVersion(out string version)
      {
         try
         {
            version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            return !string.IsNullOrWhiteSpace(version);
         }
         catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
         {
            version = string.Empty;
            return false;
         }
         catch (Exception exception)
         {
            LauncherLog.Error("WebView2 Runtime detection failed.", exception);
            version = string.Empty;
            return false;
         }
      }

      /// <summary>
      /// Writes the embedded installer to a uniquely named temporary file and then moves it over
      /// the final path, so an older or partial copy is replaced on every call.
      /// </summary>
      private static string ExtractBootstrapper()
      {
         const string bootstrapperResource = "LauncherBundle/Dependencies/MicrosoftEdgeWebview2Setup.exe";
         const string bootstrapperFileName = "MicrosoftEdgeWebview2Setup.exe";
         string launcherDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MTA_X", "Dependencies");
         Directory.CreateDirectory(launcherDataDirectory);

         string bootstrapperPath = Path.Combine(launcherDataDirectory, bootstrapperFileName);
         string temporaryPath = bootstrapperPath + ".tmp-" + Guid.NewGuid().ToString("N");
         using Stream resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(bootstrapperResource)
            ?? throw new InvalidDataException("В лаунчере отсутствует установщик WebView2.");

         try
         {
            // CreateNew ensures the temporary name was not already in use, and flushing to disk
            // completes the data before the move.
            using (FileStream temporaryStream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
               resourceStream.CopyTo(temporaryStream);
               temporaryStream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, bootstrapperPath, overwrite: true);
            return bootstrapperPath;
         }
         finally
         {
            // After a successful move the temporary file is gone and the delete does nothing;
            // after a failure it removes the partial file.
            try { File.Delete(temporaryPath); } catch { }
         }
      }

      /// <summary>
      /// Requires both that VerifyEmbeddedSignature returns zero and that the signing certificate's
      /// simple name is "Microsoft Corporation", compared case-insensitively. Any exception while
      /// reading the certificate counts as untrusted.
      /// </summary>
      private static bool IsTrustedMicrosoftBinary(string path)
      {
         if (VerifyEmbeddedSignature(path) != 0)
         {
            return false;
         }

         try
         {
            using X509Certificate2 certificate = new(X509Certificate.CreateFromSignedFile(path));
            string? subjectName = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return string.Equals(subjectName, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase);
         }
         catch
         {
            return false;
         }
      }

      /// <summary>
      /// Appends the log path so the user can find the details written by LauncherLog.
      /// </summary>
      private static void ShowInstallationError(string message)
      {
         MessageBox.Show(
            message + "\n\nЖурнал: " + LauncherLog.StartupLogPath,
            "MTA X Launcher",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
      }

      /// <summary>
      /// Builds a fixed window with no control box, so the user cannot close it during the install.
      /// The marquee bar animates without a percentage, since the installer reports none.
      /// </summary>
      private static System.Windows.Forms.Form CreateProgressForm()
      {
         System.Windows.Forms.Form form = new();
         form.Text = "MTA X Launcher";
         form.Width = 460;
         form.Height = 145;
         form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
         form.MaximizeBox = false;
         form.MinimizeBox = false;
         form.ControlBox = false;
         form.ShowInTaskbar = true;

         System.Windows.Forms.Label label = new();
         label.AutoSize = false;
         label.Left = 22;
         label.Top = 20;
         label.Width = 400;
         label.Height = 34;
         label.Text = "Загрузка и установка Microsoft Edge WebView2 Runtime...";

         System.Windows.Forms.ProgressBar progressBar = new();
         progressBar.Left = 22;
         progressBar.Top = 62;
         progressBar.Width = 400;
         progressBar.Height = 18;
         progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
         progressBar.MarqueeAnimationSpeed = 24;

         form.Controls.Add(label);
         form.Controls.Add(progressBar);
         return form;
      }
   }
}

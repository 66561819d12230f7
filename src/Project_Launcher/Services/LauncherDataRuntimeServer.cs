namespace Project_Launcher.Services
{
   using System;
   using System.IO.Pipes;
   using System.Text;
   using System.Text.Json;
   using System.Threading;
   using System.Threading.Tasks;
   using Project_Launcher.Utils;

   /// <summary>
   /// Hands the launcher's data to local programs such as the game: each client that connects to
   /// the per-user pipe receives one JSON line and is disconnected.
   /// </summary>
   internal sealed class LauncherDataRuntimeServer : IDisposable
   {
      internal static readonly string PipeName = "MTAX_LauncherData_" + Environment.UserName;
      private readonly CancellationTokenSource stop = new();
      private readonly Task listener;

      public LauncherDataRuntimeServer()
      {
         // The first instance is created here, so a pipe that cannot be created fails the caller.
         NamedPipeServerStream first = CreatePipe();
         listener = Task.Run(() => ListenAsync(first, stop.Token));
      }

      private static NamedPipeServerStream CreatePipe()
      {
         return new NamedPipeServerStream(PipeName, PipeDirection.Out, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
      }

      private static async Task ListenAsync(NamedPipeServerStream? pipe, CancellationToken cancellationToken)
      {
         while (!cancellationToken.IsCancellationRequested)
         {
            try
            {
               pipe ??= CreatePipe();
               await pipe.WaitForConnectionAsync(cancellationToken);
               string line = JsonSerializer.Serialize(new
               {
                  launcherVersion = typeof(LauncherDataRuntimeServer).Assembly.GetName().Version?.ToString(),
                  accessToken = AuthSessionStore.GetValidAccessToken()
               }) + "\n";
               await pipe.WriteAsync(Encoding.UTF8.GetBytes(line), cancellationToken);
               await pipe.FlushAsync(cancellationToken);
               if (OperatingSystem.IsWindows())
               {
                  // Closing before the client has read would discard the line on Windows.
                  pipe.WaitForPipeDrain();
               }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
               break;
            }
            catch (Exception exception)
            {
               LauncherLog.Error("Launcher data IPC client could not be served.", exception);
            }
            finally
            {
               pipe?.Dispose();
               pipe = null;
            }
         }
      }

      public void Dispose()
      {
         stop.Cancel();
         try
         {
            listener.Wait(TimeSpan.FromSeconds(2));
         }
         catch (AggregateException)
         {
            // The listener ends by cancellation; nothing is left to release.
         }

         stop.Dispose();
      }
   }
}

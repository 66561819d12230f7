/*
 * Keeps one launcher per Windows user. A named mutex in the session-local namespace marks the
 * first instance, and a named auto-reset event lets later instances ask it to show its window. A
 * losing TryAcquire signals the owner and returns false. The owner registers a thread-pool wait
 * that hands each signal to the UI dispatcher. Setup failures return true, so the launcher still
 * runs without the guard. Dispose unregisters the wait, closes the event, and releases the mutex
 * only when this process owns it.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using Project_Launcher;
using Project_Launcher.Utils;

public static class WpfSingleInstance
{
    private static Mutex? instanceMutex;
    private static EventWaitHandle? activationEvent;
    private static RegisteredWaitHandle? activationRegistration;
    private static bool ownsMutex;

    internal static bool TryAcquire()
    {
        // Uses the user's SID string, or the user name as a fallback. Slashes are replaced because
        // a backslash separates the namespace from the name in kernel object names.
        string userName = (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName)
            .Replace('\\', '_')
            .Replace('/', '_');
        string mutexName = "Local\\MTAX_Launcher_Mutex_" + userName;
        string activationName = "Local\\MTAX_Launcher_Activate_" + userName;

        try
        {
            // Initial ownership is granted only when this call creates the mutex, which createdNew
            // reports.
            instanceMutex = new Mutex(true, mutexName, out var createdNew);
            ownsMutex = createdNew;

            if (!createdNew)
            {
                SignalRunningInstance(activationName);
                // The losing instance closes its handle right away. It never owned the mutex.
                instanceMutex.Dispose();
                instanceMutex = null;
                return false;
            }

            // Auto-reset, so each signal wakes the wait exactly once. The wait has no timeout,
            // and the registration repeats for every later signal.
            activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, activationName);
            activationRegistration = ThreadPool.RegisterWaitForSingleObject(
                activationEvent,
                OnActivationRequested,
                null,
                Timeout.Infinite,
                executeOnlyOnce: false);
            LauncherLog.Info("Single-instance ownership acquired.");
            return true;
        }
        catch (Exception ex)
        {
            // Если мьютексы недоступны в системе, лаунчер всё же запускается, не теряя игрока.
            LauncherLog.Error("Single-instance initialization failed. Continuing without the guard.", ex);
            return true;
        }
    }

    internal static void Dispose()
    {
        try
        {
            activationRegistration?.Unregister(null);
        }
        catch
        {
            // Дескриптор мог быть уже закрыт корректным завершением приложения.
        }

        activationRegistration = null;
        activationEvent?.Dispose();
        activationEvent = null;

        if (ownsMutex && instanceMutex is not null)
        {
            try
            {
                // ReleaseMutex throws unless it is called on the thread that acquired the mutex.
                // Any such exception is swallowed here.
                instanceMutex.ReleaseMutex();
            }
            catch
            {
                // Мьютекс мог быть освобождён системой при аварийном завершении.
            }
        }

        ownsMutex = false;
        instanceMutex?.Dispose();
        instanceMutex = null;
    }

    private static void SignalRunningInstance(string activationEventName)
    {
        Exception? lastError = null;

        // The owner creates its mutex before its event, so a second instance may briefly find no
        // event. It tries up to 8 times, 50 ms apart, roughly 400 ms in total.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                using var activation = EventWaitHandle.OpenExisting(activationEventName);
                activation.Set();
                LauncherLog.Info("Activation signal sent to the running instance.");
                return;
            }
            catch (WaitHandleCannotBeOpenedException ex)
            {
                lastError = ex;
                Thread.Sleep(50);
            }
        }

        // Reached only after all 8 attempts failed to open the event, so the running window is not
        // brought forward.
        LauncherLog.Error("Running instance was found, but activation event was unavailable.", lastError);
    }

    private static void OnActivationRequested(object? state, bool timedOut)
    {
        // With an infinite timeout, timedOut stays false. Current is null when no WPF application
        // object exists.
        if (timedOut || Application.Current is null)
        {
            return;
        }

        // This callback runs on a thread-pool thread, so the window work is queued onto the UI
        // dispatcher.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                App.ShowLauncherWindow();
            }
            catch (Exception ex)
            {
                LauncherLog.Error("Failed to activate the launcher window.", ex);
            }
        }));
    }
}

using IxriNex.Common;
using IxriNexController;
using Strings;

namespace Launcher;

/// <summary>
/// Application entry point for IxriNex Controller.
/// </summary>
internal static class Program
{
    // 'Global' kernel-object names are 'Local' by default, i.e., session-specific;
    // the 'Global\' prefix makes them visible across sessions (needed when the Controller
    // runs as a per-user instance on a Citrix/RDS server).
    private static string InstanceMutexName =
        StringTable.GetString567();

    /// <summary>
    /// Name of a second named mutex, with the 'Global\' prefix so it is visible across sessions;
    /// nothing in this file acquires it.
    /// </summary>
    internal const string SecondaryInstanceMutexName = "Global\\{7F200221-A7B1-44E8-8CF5-CD15851D17F8}";

    [STAThread]
    private static void Main()
    {
        using Mutex mutex = new(true, InstanceMutexName, out bool createdNew);
        // Another copy already owns the mutex: signal it through the named event and quit instead
        // of starting a second UI.
        if (!createdNew)
        {
            try
            {
                using EventWaitHandle eventWaitHandle = EventWaitHandle.OpenExisting(StringTable.GetString310());
                // Wakes the running instance; this process then exits without touching the
                // ProgramData folder or showing a window.
                eventWaitHandle.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The first copy has not created its event yet (or is shutting down), so there is
                // nobody to notify.
                return; // event not created; exit silently
            }
        }
        // Pre-flight check: is the ProgramData folder writable?
        CheckProgramDataWritable();

        // Handlers are hooked before any form is created so that failures during construction of
        // the main window are reported too.
        Application.ThreadException +=
            App_ThreadException;
        AppDomain.CurrentDomain.UnhandledException +=
            App_UnhandledException;
        TaskScheduler.UnobservedTaskException +=
            App_UnobservedTaskException;

        ApplicationConfiguration.Initialize();
        // Reads the dark-mode flag before any window exists, because the color mode must be set
        // before the first form is created.
        Application.SetColorMode(
            Settings.PeekDarkMode() ? SystemColorMode.Dark : SystemColorMode.Classic);
        Application.Run(new MainForm());
    }

    /// <summary>
    /// Probes the ProgramData folder used by IxriNex
    /// and logs what it found; on an unwritable folder it warns the administrator due to 'Event Log' and message box.
    /// Diagnostic only - the Controller keeps running even if everything is unwritable.
    /// </summary>
    private static void CheckProgramDataWritable()
    {
        string probeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetString128());
        string probeFile = string.Empty;
        try
        {
            // A missing folder is only logged as a warning; no folder is created here and no
            // message box is shown.
            if (!Directory.Exists(probeFolder))
            {                
                EventLogger.LogWarning(StringTable.GetString543() + probeFolder);
                return;
            }
            // Probe with GUID-based names: two IxriNex instances (or two users) may probe at the same time.
            probeFile = Path.Combine(probeFolder, StringTable.GetString544() + Guid.NewGuid().ToString(StringTable.GetString54()) + StringTable.GetString545());
            File.WriteAllText(probeFile, StringTable.GetString546() + DateTime.Now.ToString(StringTable.GetString547()));
            // The probe file is removed at once; if the delete throws, the write already succeeded
            // but the error is still logged below.
            File.Delete(probeFile);
            EventLogger.LogInformation(StringTable.GetString548() + probeFolder + StringTable.GetString549() + Environment.UserName + StringTable.GetString550());
        }
        catch (UnauthorizedAccessException exc)
        {
            EventLogger.LogError(StringTable.GetString551() + probeFolder + StringTable.GetString552() + Environment.UserName + StringTable.GetString553() + exc.Message + StringTable.GetString554());
            // Only an access-denied result reaches the user, because that needs an administrator
            // to change permissions.
            MessageBox.Show(StringTable.GetString555() + probeFolder + StringTable.GetString426() + StringTable.GetString556() + exc.Message + StringTable.GetString426() + StringTable.GetString557(),
                StringTable.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (IOException exc)
        {
            // Transient I/O issues: log the detail, but do not bother the administrator with a message box.
            EventLogger.LogError(StringTable.GetString559() + probeFolder + StringTable.GetString553() + exc.Message);
        }
        catch (Exception exc)
        {
            EventLogger.LogError(StringTable.GetString551() + probeFolder + StringTable.GetString560() + exc.GetType().Name + StringTable.GetString561() + exc.Message);
        }
    }

    private static void App_ThreadException(
        object? sender, ThreadExceptionEventArgs ea)
    {
        // Reports exceptions from the UI thread; the message loop keeps running afterwards.
        MessageBox.Show(StringTable.GetString562() + ea.Exception.Message + StringTable.GetString563(),
            StringTable.GetString564(), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private static void App_UnhandledException(
        object? sender, UnhandledExceptionEventArgs ea)
    {
        // ExceptionObject may be a non-Exception object; in that case nothing is shown.
        if (ea.ExceptionObject is Exception exc)
        {
            // When IsTerminating is set, the process ends after this handler returns, so a
            // different message is shown.
            if (ea.IsTerminating)
            {
                MessageBox.Show(StringTable.GetString565() + exc.Message,
                    StringTable.GetString566(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                MessageBox.Show(StringTable.GetString562() + exc.Message + StringTable.GetString563(),
                    StringTable.GetString564(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private static void App_UnobservedTaskException(
        object? sender, UnobservedTaskExceptionEventArgs ea)
    {
        // Marking the exception as observed keeps an unobserved task fault from escalating; it is
        // neither logged nor shown.
        ea.SetObserved();
    }
}

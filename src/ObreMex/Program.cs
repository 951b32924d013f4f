/*
 * Starts the tray application as a single instance per machine. It applies the saved language,
 * claims a named mutex, sets up daily file logging, then runs the tray context until it exits.
 * Once past the mutex check, any escaping exception is logged and shown, and shutdown flushes the
 * log and releases the mutex.
 */
using System.IO.Pipes;
using System.Management;
using System.Text.Json;
using System.Diagnostics;
using Serilog;
using ObreMex.Resources;
using ObreMex.Services;

namespace ObreMex;

internal static class Program
{
    private const string MutexName = "Global\\ObreMex";
    private static Mutex? _mutex;

    [STAThread]
    private static void Main()
    {
        // Runs before the mutex check so the already-running message appears in the saved
        // language.
        LanguageHelper.Apply(new SettingsService().Settings.Language);

        // The Global\ prefix makes the mutex visible across all sessions on the machine, and isNew
        // is false when another instance already holds it.
        _mutex = new Mutex(true, MutexName, out bool isNew);

        if (!isNew)
        {
            MessageBox.Show(
                Strings.AlreadyRunningText,
                Strings.AlreadyRunningTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // Returns before the try so the finally block never calls ReleaseMutex on a mutex this
            // thread does not own, which would throw.
            return;
        }

        try
        {
            InitializeLogging();
            Log.Information("ObreMex starting");

            ApplicationConfiguration.Initialize();
            Application.Run(new TrayApplicationContext());
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application crashed");

            MessageBox.Show(
                string.Format(Strings.FatalErrorText, ex.Message),
                Strings.ErrorTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            Log.Information("ObreMex shutting down");
            // Writes any buffered events to the file before the process ends.
            Log.CloseAndFlush();

            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }
    }

    private static void InitializeLogging()
    {
        // Serilog inserts each day's date before the extension of "manager-.log".
        string logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Talmetia",
            "Logs",
            "manager",
            "manager-.log");

        // Keeps at most 5 daily files, each capped at 10 × 1024 × 1024 = 10,485,760 bytes.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                logPath,
                outputTemplate:
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 5,
                fileSizeLimitBytes: 10 * 1024 * 1024)
            .CreateLogger();
    }
}

/*
 * Routes unhandled exceptions from the UI thread and from other threads to one crash report, which
 * writes a text log to the desktop and shows the error in a message box. UI-thread exceptions are
 * marked handled, so the app keeps running after the report.
 */
using System;
using System.IO;
using System.Windows;

namespace CysaTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked before base.OnStartup, so startup code that runs afterwards is covered too.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

            base.OnStartup(e);
            new MainWindow().Show();
        }

        private void OnDispatcherUnhandledException(object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ShowCrash(e.Exception);
            e.Handled = true;
        }

        /// <summary>
        /// This event has no Handled flag, so the report is shown but the runtime still ends the
        /// process. ExceptionObject may not be an Exception, in which case ShowCrash receives null.
        /// </summary>
        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ShowCrash(e.ExceptionObject as Exception);
        }

        private static void ShowCrash(Exception? ex)
        {
            var crashLog = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "CysaTra_crash.txt");

            string msg = ex?.ToString() ?? "Unknown error (null exception)";
            // Each crash overwrites the same desktop file. A failed write is ignored, so the
            // message box still appears.
            try { File.WriteAllText(crashLog, $"[{DateTime.Now}]\n\n{msg}"); } catch { }
            MessageBox.Show(
                $"CysaTra crashed.\n\n{msg}\n\nLog saved to:\n{crashLog}",
                "CysaTra – Crash", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

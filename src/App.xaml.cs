/*
 * Installs process-wide exception handlers and appends exception details to error.log under the
 * user's local application data folder.
 */
using System;
using System.IO;
using System.Windows;

namespace TorneNex;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        try
        {
            DispatcherUnhandledException += (_, ex) =>
            {
                Log(ex.Exception);
                MessageBox.Show(ex.Exception.Message, "10 Parmak", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the message
                // box.
                ex.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            {
                if (ex.ExceptionObject is Exception x) Log(x);
            };
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "10 Parmak");
            Shutdown(1);
        }
    }

    public static void Log(Exception ex)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TorneNex", "error.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each entry is the local time, the exception text and a blank line; a failure while
            // logging is swallowed.
            File.AppendAllText(path, DateTime.Now + "\r\n" + ex + "\r\n\r\n");
        }
        catch { }
    }
}

/*
 * Starts the update window only when no other copy is running, checked first by process name and
 * then by a named mutex. The AUTOUPD_UPDATE_URL environment variable can replace the feed address
 * before the form reads it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // The count includes this process, so more than one means another copy with the same
        // executable name is running.
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Length >1)
        {
            MessageBox.Show("Приложение уже запущено");
            return;
        }
        AppErrorReporter.UpdateUrl = Environment.GetEnvironmentVariable("AUTOUPD_UPDATE_URL") ?? AppErrorReporter.UpdateUrl;
        // The Global prefix makes the mutex visible across all sessions.
        Mutex mutex = new Mutex(false, "Global\\CYRIREXAutoUPdate");
        try
        {
            // A zero timeout tries once without waiting.
            if (mutex.WaitOne(0, false))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new UpdateForm());
            }
            else
            {
                MessageBox.Show("Приложение уже запущено");
            }
        }
        finally
        {
            if (mutex!=null)
            {
                mutex.Close();
                mutex = null;
            }
        }
       
    }
}

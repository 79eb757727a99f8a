/*
 * Holds the update feed address, the launcher and local info file names used by the updater, and
 * the fixed error dialog shown on failure.
 */
using System;
using System.Windows.Forms;

public static class AppErrorReporter
{
    public static string UpdateUrl = "https://updates.example/update.xml";
    public static string LauncherFileName = "LAUNCHER_PLACEHOLDER.exe";
    public static string UpdateInfoFileName = "UPDATE_INFO_PLACEHOLDER.xml";

    public static void ShowError(Exception ex)
    {
        MessageBox.Show("Произошла ошибка при обновлении", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }
}

// Stand-in for the updated program that the updater starts after an update (AppErrorReporter.LauncherFileName):
// it notes that it was started in launched.txt beside itself (its folder taken from the path it was started by,
// which the updater writes with a Windows separator).
using System;
using System.IO;

static class Launcher
{
    static void Main()
    {
        string self = Environment.GetCommandLineArgs()[0].Replace('\\', '/');
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(self)), "launched.txt"), DateTime.Now.ToString("o"));
    }
}

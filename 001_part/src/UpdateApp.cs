using System.Collections.Generic;

namespace autoUpd
{
    /// <summary>
    /// The update list on the server: every version with its zip.
    /// </summary>
    public class UpdateApp
    {
        public List<VersionApp> item { get; set; }
    }

    public class VersionApp
    {
        public string number { get; set; }
        public string linkUrl { get; set; }
        public List<string> fileName { get; set; }
    }

    /// <summary>
    /// The local record of the installed versions (AppErrorReporter.UpdateInfoFileName).
    /// </summary>
    public class UpdateAppLocal
    {
        public List<VersionAppLocal> item { get; set; } = new List<VersionAppLocal>();
    }

    public class VersionAppLocal
    {
        public string number { get; set; }
        public string dateModified { get; set; }
    }
}

using System.Collections.Generic;

namespace MultiLaunch
{
    /// <summary>
    /// Everything kept in the settings file. System.Text.Json reads and writes the public
    /// properties.
    /// </summary>
    public class LauncherSettings
    {
        public string Token { get; set; }

        public bool Notifications { get; set; }

        public List<LauncherProgram> Programs { get; set; } = new List<LauncherProgram>();
    }

    /// <summary>
    /// A named program that may be launched, with the arguments it is given.
    /// </summary>
    public class LauncherProgram
    {
        public string Name { get; set; }

        public string FileName { get; set; }

        public string Arguments { get; set; }
    }
}

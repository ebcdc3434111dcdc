using System.Collections.Generic;
using System.Diagnostics;

namespace IxriNex.Common
{
    public class LoggerConfig
    {

        // Master log level
        public LogLevel GlobalLogLevel { get; set; } = LogLevel.Info;

        // Per-module toggles
        public Dictionary<string, bool> ModuleEnabled { get; set; } = GetDefaultModuleConfig();

        // If true, log output is redirected to Debug console/IDE instead of the log file
        public bool DebugConsoleRedirect { get; set; }

        // Log file rotation settings
        public long MaxLogFileSizeBytes { get; set; } = 1024 * 1024 * 5; // 5 MB
        /// <summary>
        /// This counts only the timestamped IxriNex_*.log files kept after rotation. The live IxriNex.log
        /// is not included.
        /// </summary>
        public int MaxRotatedFiles { get; set; } = 5;

        // Optional: wipe the log file on startup
        public bool ClearLogfileAtStartup { get; set; } = true;

        /// <summary>
        /// Keys must match the module string passed to Logger exactly, because the default comparer
        /// is case-sensitive. A config file that has ModuleEnabled replaces this whole dictionary,
        /// so modules missing from the file count as disabled. "*" set to true enables every
        /// module.
        /// </summary>
        private static Dictionary<string, bool> GetDefaultModuleConfig()
        {
            return new Dictionary<string, bool>
            {
                { "IxriNexService", true },
                { "Bridge", true },
                { "RadioClient", true },
                { "PluginLoader", false },
                { "PluginFactory", false },
                { "Interlock", true },
                { "InterlockBase", true },
                { "InterlockAmp", true },
                { "InterlockTuner", true },
                { "Kpa1500CommandQueue", false },
                { "Kat1500ResponseParser", false },
                { "Kpa1500Configuration", false },
                { "Kpa1500Plugin", false },
                { "Kpa500CommandQueue", false },
                { "Kpa500ResponseParser", false },
                { "Kpa500Configuration", false },
                { "Kpa500Plugin", false },
                { "Kat500CommandQueue", false },
                { "Kat500ResponseParser", false },
                { "Kat500Configuration", false },
                { "Kat500Plugin", false },
                { "TcpMultiplexServer", false },
                { "VitaMeterSender", false },
                { "*", false }
            };
        }
    }
}

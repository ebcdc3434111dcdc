/*
 * Writes log lines into a per-instance folder under the machine-wide application data folder,
 * filtered by a JSON config that holds a global level and per-module switches. Initialize must run
 * first: it fixes the paths, loads or creates LoggerConfig.json, optionally deletes the old log
 * and writes a startup banner; before that, Log drops every message. Each public Log* call goes
 * through Log, which applies the module and level filters, then either writes only to the debug
 * output or, under the lock, rotates the file by size and appends. Settings methods change the
 * in-memory config, which reaches disk only through SaveLoggerConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Diagnostics;


namespace IxriNex.Common
{
    /// <summary>
    /// All state is static and shared by every caller in the process, so there is one log file and
    /// one config per process.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Logger
    {
        //possibilities are:
        // C:\ProgramData
        // C:\Users\<username>\AppData\Local
        // C:\Users\<username>\AppData\Roaming
        // C:\Users\<username>\AppData\LocalLow

        private const string wildcard = "*";  //used to enable/disable logging for all modules
        /// <summary>
        /// Holds the instance folder after Initialize, e.g. C:\ProgramData\IxriNex\0 for the
        /// controller or for instance 0.
        /// </summary>
        private static string appDataPath;


        /// <summary>
        /// Full path of the live log; null until Initialize, so RotateLogIfNeeded returns early
        /// before then.
        /// </summary>
        private static string  _logfileFQN;
        /// <summary>
        /// Full path of the config file; null until Initialize, so SaveConfig does nothing before
        /// then.
        /// </summary>
        private static string _logConfigFQN;
        /// <summary>
        /// Null until Initialize; LoadOrCreateDefaultConfig leaves it non-null on every path, and
        /// Log treats null as not yet initialized.
        /// </summary>
        private static LoggerConfig _config;
        /// <summary>
        /// Created in the static constructor and held by Log around rotation and append, so no
        /// thread appends while another renames the file.
        /// </summary>
        private static readonly object _lock;

        /// <summary>
        /// Numeric copy of the global level exposed by CurrentLogLevel; Log itself filters on
        /// _config.GlobalLogLevel, not on this field.
        /// </summary>
        private static int _loglevel = 0;


        
        /// <summary>
        /// Messages tagged with this name skip the module filter in Log, so the startup banner is
        /// written even when "Logger" is absent from ModuleEnabled.
        /// </summary>
        private const string _moduleName = "Logger";
        /// <summary>
        /// True when Initialize got -1; such a caller shares folder 0 with instance 0 but writes no
        /// startup banner.
        /// </summary>
        private static bool _isController = false;


        static Logger()
        {
            _lock = new object();

        }

        /// <summary>
        /// Both return null before Initialize.
        /// </summary>
        public static string GetLogFileFQN() { return _logfileFQN; }
        public static string GetLogConfigFQN() { return _logConfigFQN; }

        /// <summary>
        /// Reads the version of the entry assembly, not of this library, so each host app reports
        /// its own version.
        /// </summary>
        public static string GetAppVersion()
        {
            //Simple version using MAJOR.MINOR.PATCH - can have 4 or 5 components in the version string
            var appassembly = Assembly.GetEntryAssembly();

            return appassembly.GetName().Version.ToString();
        }

        /// <summary>
        /// instanceNum picks the log folder, and -1 marks the controller, which maps to folder 0.
        /// Call this once before logging: it sets both paths, creates the folder and loads the
        /// config, which the clear and banner steps below depend on.
        /// </summary>
        public static void Initialize(int instanceNum)
        {

            if (instanceNum == -1)
            {
                _isController = true;
                instanceNum = 0;
            }


            appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);    //returns to C:\ProgramData

            //name logs folder on instance number
            appDataPath = Path.Combine(appDataPath, "IxriNex");

            // Each instance gets its own folder, e.g. instance 2 logs to
            // C:\ProgramData\IxriNex\2\IxriNex.log, so instances never rotate each other's files.
            appDataPath = Path.Combine(appDataPath, instanceNum.ToString());

            //set the logger config file path
            _logConfigFQN = Path.Combine(appDataPath, "LoggerConfig.json");

            //Set the log file path
            _logfileFQN = Path.Combine(appDataPath, "IxriNex.log");
            

            // The folder must exist before LoadOrCreateDefaultConfig writes the default config
            // into it.
            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);

            LoadOrCreateDefaultConfig();
            try
            {
                // Deleting comes before the creation step below, so a cleared log is recreated at
                // once; if the delete fails, the error is ignored and logging appends to the old
                // file.
                if (_config.ClearLogfileAtStartup & File.Exists(_logfileFQN))
                    File.Delete(_logfileFQN);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch { }


            // Ensure file exists
            try
            {
                if (!File.Exists(_logfileFQN))
                {
                    using var fs = File.Create(_logfileFQN);
                    var bytes = Encoding.UTF8.GetBytes("\n");
                    fs.Write(bytes, 0, bytes.Length);
                }

            }
            catch (Exception)
            {
              // Returning here still runs the finally block, so the banner is attempted even when
              // the file could not be created; AppendToLogFile then tries again and reports its
              // own failure to the Windows event log.
              return; //don't worry about the exception
            }
            finally
            {
                //write a list of information into the log file
                string osversion = (Environment.Is64BitOperatingSystem) ? "64-Bit" : "32-bit";


                // The banner is logged at Info under module "Logger", so it passes both filters in
                // Log: the level is clamped to at least Info and the module name is exempt. Only
                // DebugConsoleRedirect keeps it out of the file.
                int levelNumber = (int)_config.GlobalLogLevel;
                if (!_isController)
                {
                    LogInfo(_moduleName, "***********************************************************************************");
                    LogInfo(_moduleName, $"Log started       : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    LogInfo(_moduleName, $"Instance Number   : {instanceNum}");
                    LogInfo(_moduleName, $"Log Level  (1-6)  : {levelNumber} - {_config.GlobalLogLevel}");
                    LogInfo(_moduleName, "Logger Config File: " + _logConfigFQN);
                    LogInfo(_moduleName, "Log File          : " + _logfileFQN);
                    LogInfo(_moduleName, "Hostname          : " + Environment.MachineName);
                    LogInfo(_moduleName, $"OS Version        : {Environment.OSVersion} {osversion}");
                    LogInfo(_moduleName, "Build Type        : RELEASE");
                    LogInfo(_moduleName, $"Build Date        : {File.GetLastWriteTime(Assembly.GetEntryAssembly().Location)}");
                    LogInfo(_moduleName, "App Version       : " + GetAppVersion());
                    // Integer division: the default 5242880 bytes prints as 5 MB, and any limit
                    // under 1048576 bytes prints 0.
                    LogInfo(_moduleName, $"Log File Max Size : {_config.MaxLogFileSizeBytes / 1048576} MB.  Max Rotated Files : {_config.MaxRotatedFiles}");
                    LogInfo(_moduleName, "*************************************************************************************");
                }
            }
        }

        /// <summary>
        /// Stays 0 until Initialize or SetLogLevel sets it.
        /// </summary>
        public static int CurrentLogLevel => _loglevel;

        // Public API for Settings Panel - NO EXCEPTIONS THROWN
        public static LogLevel GlobalLogLevel =>  _config?.GlobalLogLevel ?? LogLevel.Info;

        /// <summary>
        /// Takes effect on the next Log call but stays in memory until SaveLoggerConfig. Unlike
        /// loading, it does not clamp the level to the Info to Plaid range, and it does nothing
        /// before Initialize.
        /// </summary>
        public static void SetLogLevel(LogLevel level)
        {
            if (_config != null)
            {
                _config.GlobalLogLevel = level;
                _loglevel = (int)level;
            }
        }

        /// <summary>
        /// Checks only the named entry: a true "*" entry, which Log treats as enabling every
        /// module, does not make this return true for other names. Missing names and calls before
        /// Initialize give false.
        /// </summary>
        public static bool IsModuleEnabled(string moduleName)
        {
            if (_config?.ModuleEnabled == null)
                return false;

            return _config.ModuleEnabled.ContainsKey(moduleName) && _config.ModuleEnabled[moduleName];
        }

        /// <summary>
        /// Adds or overwrites the entry in memory; Log reads ModuleEnabled on every call, so the
        /// change applies at once, and SaveLoggerConfig persists it.
        /// </summary>
        public static void SetModuleEnabled(string moduleName, bool enabled)
        {
            if (_config?.ModuleEnabled != null)
                _config.ModuleEnabled[moduleName] = enabled;
        }

        /// <summary>
        /// Returns a copy, so edits by the caller do not change filtering; SetModuleEnabled does
        /// that.
        /// </summary>
        public static Dictionary<string, bool> GetAllModules()
        {
            if (_config?.ModuleEnabled == null)
                return new Dictionary<string, bool>();

            return new Dictionary<string, bool>(_config.ModuleEnabled);
        }

        // Public API for Settings Panel - NO EXCEPTIONS THROWN
        public static bool ClearLogfileAtStartup => _config?.ClearLogfileAtStartup ?? true;
              

        /// <summary>
        /// Matters only for the next Initialize, and only if written out with SaveLoggerConfig.
        /// </summary>
        public static void SetClearLogfileAtStartup(bool clear)
        {
            if (_config != null)
                _config.ClearLogfileAtStartup = clear;
        }

        /// <summary>
        /// Unlike the load path, this can throw: UnauthorizedAccessException at once, or
        /// IOException after the third failed write. It does nothing before Initialize.
        /// </summary>
        public static void SaveLoggerConfig()
        {
            SaveConfig();
        }

        // ---------------------------------------------------------
        //  CONFIG LOADING / CREATION
        // ---------------------------------------------------------
        private static void LoadOrCreateDefaultConfig()
        {
            // A missing file yields defaults, which are written out so there is a file to edit; if
            // the write fails, the error is ignored and the defaults still apply.
            if (!File.Exists(_logConfigFQN))
            {
                _config = new LoggerConfig();
                try
                {
                    SaveConfig();
                }
                catch { }
            }
            else
            {
                try
                {
                    // Comments in the JSON are skipped; a parse error or any other exception goes
                    // to the catch below, which overwrites the file with defaults.
                    string json = File.ReadAllText(_logConfigFQN);
                    var opts = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        ReadCommentHandling = JsonCommentHandling.Skip
                    };
                    // A JSON literal null deserializes to null rather than throwing, which the
                    // next check handles.
                    _config = JsonSerializer.Deserialize<LoggerConfig>(json, opts);

                    // Check if config was successfully deserialized AND contains required fields
                    if (_config == null)
                    {
                        _config = new LoggerConfig();
                        SaveConfig();
                    }

                    // Validate that ModuleEnabled was loaded
                    if (_config.ModuleEnabled == null)
                    {
                        // An explicit null is replaced by an empty map, not the defaults, so only
                        // messages from the "Logger" module pass the module filter until entries
                        // are added.
                        _config.ModuleEnabled = new Dictionary<string, bool>();
                    }
                }
                catch (Exception)
                {
                    // Goes to Trace listeners, not the log file, since the file path is set but
                    // the config needed by Log is being rebuilt.
                    Trace.WriteLine("[Logger] Error reading config, recreating default.");
                    _config = new LoggerConfig();
                    try
                    {
                        SaveConfig();
                    }
                    catch { }
                }
            }

            // Levels outside Info to Plaid are pulled back into that range, e.g. a level ordered
            // below Info becomes Info, so Info messages are never dropped by the level check.
            if (_config.GlobalLogLevel < LogLevel.Info)
                _config.GlobalLogLevel = LogLevel.Info;

            if (_config.GlobalLogLevel > LogLevel.Plaid)
                _config.GlobalLogLevel = LogLevel.Plaid;

            _loglevel = (int)_config.GlobalLogLevel;
        }

        // ---------------------------------------------------------
        //  SAVE CONFIG
        // ---------------------------------------------------------
        private static void SaveConfig()
        {
            // Returns silently before Initialize has set the path.
            if (string.IsNullOrEmpty(_logConfigFQN))
                return;

            var opts = new JsonSerializerOptions
            {
                WriteIndented = true,
                ReadCommentHandling = JsonCommentHandling.Skip
            };

            string json = JsonSerializer.Serialize(_config, opts);

            // Retry write (in case of file locks)
            for (int i = 1; i <= 3; i++)
            {
                // Up to three writes: the first two IOExceptions wait 100 ms and retry, and the
                // third propagates to the caller because the filter no longer matches.
                try
                {
                    File.WriteAllText(_logConfigFQN, json);
                    break;
                }
                catch (IOException) when (i < 3)
                {
                    System.Threading.Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException)
                {
                    // Access errors are not retried.
                    throw;
                }
            }
        }

        // ---------------------------------------------------------
        //      LOGGING CORE
        // ---------------------------------------------------------
        private static void Log(LogLevel level, string module, string message)
        {
            // The trimmed name is used only for filtering; the written line keeps the name as
            // passed, so " Bridge" matches the "Bridge" switch but is logged with its leading
            // space.
            string cleaned_module = (module?.Trim()) ?? string.Empty;
            //1234567890
            string level_string = level.ToString().PadRight(9);

            if (_config == null || _config.ModuleEnabled == null)
                return;  // reduce noise in log file caused by modules sharing the logger starting before the logger is initialized


            // Module filter: a true "*" entry lets everything through and "Logger" always passes;
            // any other module needs its own entry set to true, and a missing or false entry drops
            // the message, errors included.
            if (!(_config.ModuleEnabled.ContainsKey(wildcard) && _config.ModuleEnabled[wildcard]) && !(cleaned_module == _moduleName))
            {   // wildcard does not enable all modules, so the module must be explicitly enabled
                if (! (_config.ModuleEnabled.ContainsKey(cleaned_module) && _config.ModuleEnabled[cleaned_module])) return;
            }

            
            // Errors skip the level check; any other message passes only when its level is not
            // ordered above GlobalLogLevel, e.g. at Info, the lowest allowed setting, every level
            // above Info is dropped.
            if (level != LogLevel.Error && level > _config.GlobalLogLevel)
                return;

            // In redirect mode nothing reaches the file, rotation never runs, and the timestamp
            // and level are left out.
            if (_config.DebugConsoleRedirect)
            {
                string messageout = "[" + module + "] " + message;
                Debug.WriteLine(messageout);
                return;
            }

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Each line reads "[level padded to 9] timestamp | module:message" and ends with a
            // newline.
            string line = $"[{level_string}] {timestamp} | {module}:{message}{Environment.NewLine}";

            
            lock (_lock)
            {
                // After a rotation the live file is gone; FileMode.Append in AppendToLogFile
                // creates it again for this line.
                RotateLogIfNeeded();
                AppendToLogFile(line);
            }

            //write to the debugger too
            {
                // Lines written to the file are also echoed to the debugger, without the timestamp
                // or level.
                string messageout = "[" + module + "] " + message;
                Debug.WriteLine(messageout);
            }
         }

        /// <summary>
        /// Three attempts: IOExceptions on the first two wait 50 ms, then 100 ms; a third
        /// IOException or any other exception reports the line to the Windows event log through
        /// EventLogger and drops it.
        /// </summary>
        private static void AppendToLogFile(string text)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // FileShare.Read lets other readers open the log while this handle writes.
                    using var fs = new FileStream(_logfileFQN, FileMode.Append, FileAccess.Write, FileShare.Read);
                    var bytes = Encoding.UTF8.GetBytes(text);
                    fs.Write(bytes, 0, bytes.Length);
                    break; // Success
                }
                catch (IOException) when (attempt < 2)
                {
                    System.Threading.Thread.Sleep(50 * (attempt + 1));
                    continue; // Retry
                }
                catch (Exception)
                {
                    EventLogger.LogWarning("Log file write failed: " + text.Trim());
                    break;
                }
            }
        }

        // ---------------------------------------------------------
        //          SAFE FILE SIZE CHECK (No locking)
        // ---------------------------------------------------------

        private static long GetFileSizeSafely()
        {
            // Requests the widest sharing so other open handles are less likely to block the
            // check; any failure yields -1, which RotateLogIfNeeded treats as no rotation.
            try
            {
                using var fs = new FileStream(
                    _logfileFQN,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete
                );
                return fs.Length;
            }
            catch
            {
                return -1;
            }
        }

        // ---------------------------------------------------------
        //          LOG ROTATION
        // ---------------------------------------------------------
        private static void RotateLogIfNeeded()
        {
            // Returns before Initialize, and when the live file does not exist.
            if (_config == null || string.IsNullOrEmpty(_logfileFQN))
                return;


            if (!File.Exists(_logfileFQN))
                return;

            long currentSize = GetFileSizeSafely();

            // Rotation starts once the size reaches the limit, e.g. with the 5242880-byte default
            // a file of exactly 5242880 bytes rotates; -1 from a failed size read skips it.
            if (currentSize < 0 || currentSize < _config.MaxLogFileSizeBytes)
                return;

            // Rotate to new filename with timestamp
            string dir = Path.GetDirectoryName(_logfileFQN);
            if (string.IsNullOrEmpty(dir))
                return;

            // The timestamp has one-second resolution, e.g. IxriNex_yyyyMMdd_HHmmss.log.
            string rotatedPath = Path.Combine(dir, $"IxriNex_{DateTime.Now:yyyyMMdd_HHmmss}.log");

            // Try to rotate the main log
            for (int i = 0; i < 5; i++)
            {
                // Up to five renames to the same target: IOExceptions on the first four wait 100,
                // 200, 300 and 400 ms; a fifth IOException or any other error returns without
                // cleanup, and the live file keeps growing.
                try
                {
                    File.Move(_logfileFQN, rotatedPath);
                    break; // Success
                }
                catch (IOException) when (i < 4)
                {
                    System.Threading.Thread.Sleep(100 * (i + 1));
                    continue;
                }
                catch
                {
                    return; // Skip rotation on error
                }
            }

            // Clean up old rotated files
            try
            {
                // The pattern IxriNex_*.log excludes the live IxriNex.log. Files are sorted newest first
                // by the rotation time in their names; a rotated file keeps the live log's creation
                // time, so that time does not tell them apart.
                var allFiles = Directory.GetFiles(dir, "IxriNex_*.log")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                    .ToList();

                // Keeps the first MaxRotatedFiles entries in newest-first order and deletes the
                // rest, e.g. with the default 5 and seven rotated files the two oldest go; a value
                // of 0 deletes them all. Failed deletes are skipped.
                for (int i = _config.MaxRotatedFiles; i < allFiles.Count; i++)
                {
                    try { allFiles[i].Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Joins the messages of the exception and each InnerException, outermost first, one per
        /// line; null gives an empty string.
        /// </summary>
        public static string GetAllExceptionMessages(Exception ex)
        {
            StringBuilder sb = new StringBuilder();

            while (ex != null)
            {
                sb.AppendLine(ex.Message);
                ex = ex.InnerException; // Move to the next level
            }

            return sb.ToString();
        }

        // ---------------------------------------------------------
        //      PUBLIC LOGGING METHODS
        // ---------------------------------------------------------

        public static void LogWarning(string module, string message)
            => Log(LogLevel.Warning, module, message);

        /// <summary>
        /// Each wrapper fixes the level passed to Log, where both filters apply.
        /// </summary>
        public static void LogInfo(string module, string message)
            => Log(LogLevel.Info, module, message);

        public static void LogVerbose(string module, string message)
            => Log(LogLevel.Verbose, module, message);

        public static void LogTrace(string module, string message)
            => Log(LogLevel.Trace, module, message);

        /// <summary>
        /// Errors skip the level check in Log but still need their module enabled.
        /// </summary>
        public static void LogError(string module, string message)
            => Log(LogLevel.Error, module, message);
        
        public static void LogLudicrous(string module, string message)
            => Log(LogLevel.Ludicrous, module, message);
        public static void LogPlaid(string module, string message)
            => Log(LogLevel.Plaid, module, message);
    }
}

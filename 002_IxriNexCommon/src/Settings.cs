/*
 * Keeps the program's settings in static fields behind properties and mirrors them to a JSON file
 * in a per-instance folder under the common application data folder. Initialize sets the paths and
 * bridge addresses, loads the file (creating it from current values when it is missing), then
 * starts a FileSystemWatcher that reloads on outside edits. SaveConfig copies persisted fields
 * into a private ConfigData and overwrites the file. LoadConfig deserializes one and copies values
 * back, falling back on zero or null, migrating older license and plugin layouts, and rewriting
 * the file after a failure. One lock orders saves against watcher reloads.
 */
using IxriNex.Helpers;
namespace IxriNex.Common;

using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Serialization;
using System.Text.Json;
/// <summary>
/// Every field below is process-wide and shared by whichever threads use the properties. Only file
/// saves, watcher reloads and heard-list edits take a lock; plain property reads and writes do not.
/// </summary>
public static class Settings
{
    /// <summary>
    /// Empty until Initialize runs; SaveConfig takes an empty value as the sign that Initialize has
    /// not run and calls it.
    /// </summary>
    public static string ConfigDirectory { get { return _configDirectory; } } 
    /// <summary>
    /// Initialize fills this from Logger.GetLogFileFQN; it is neither written to nor read from the
    /// settings file.
    /// </summary>
    public static string LogFileFQN { get { return _logfileFQN; } set { _logfileFQN = value; } }

	/// <summary>
	/// Folder placed under the common application data folder; PeekDarkMode and Initialize both
	/// build the same path from it plus the instance number.
	/// </summary>
	private const string APPNAME = "IxriNex";
	private const string SETTINGSFILENAME = "SettingsConfig.json";
    public const int RESTARTDELAYSECONDS = 25;
    /// <summary>
    /// These two limits seed the static fields and ConfigData's initializers. A file without those
    /// keys loads these numbers, while a file holding 0 keeps whatever value is already in memory.
    /// </summary>
    private const int MAX_POWER_OPERATE_MODE_DEFAULT = 10;
    private const int MAX_POWER_STANDBY_MODE_DEFAULT = 100;
    private const int FLEX_API_UPGRADE_PORT = 4995;
    private const int FLEX_API_UPGRADE_PORT_ALTERNATE_PORT = 42607;
   
    /// <summary>
    /// LoadConfig overwrites this with the file's value, or with 1 when the file holds 0; a file
    /// missing the key gets ConfigData's initializer of 13. SaveConfig writes back whatever it
    /// holds.
    /// </summary>
    private static int _settingsVersion = 13;  // Current settings version - bump when adding new settings

    private static string _configDirectory = string.Empty;
    /// <summary>
    /// Full path of the settings file; every read, write, existence check and watcher comparison in
    /// this class uses this one path.
    /// </summary>
    private static string _configFileFQN = string.Empty;
    /// <summary>
    /// Target for BackupAndRecreateDefaults: the settings file name with .bak appended in the same
    /// folder, overwritten on each backup.
    /// </summary>
    private static string _backupFilePath = string.Empty;
    
    /// <summary>
    /// Evaluates to "Settings" and prefixes every log line written here.
    /// </summary>
    private static readonly string _moduleName = typeof(Settings).Name;
    /// <summary>
    /// Non-null exactly while a watcher exists; StartConfigWatcher checks it to avoid a second
    /// watcher and StopConfigWatcher clears it.
    /// </summary>
    private static FileSystemWatcher? _configWatcher = null;
    // Held by a reload from the watcher and by each save, so a save waits for a reload still
    // reading the file and writes what it brought in instead of the values from before it.
    private static readonly object _configFileLock = new();
    /// <summary>
    /// Exact text of the last successful SaveConfig write. It stays empty until the first save, and
    /// a failed write leaves the previous text, so the watcher compares against the last text this
    /// process actually wrote.
    /// </summary>
    private static string _lastSavedJson = string.Empty;

    /// <summary>
    /// The registration file LoadConfig reads as its last source of license codes; the name is
    /// joined to the instance folder there.
    /// </summary>
    public static string RadioHashFileName { get { return HASHFILENAME;} }
    public static string TrialCodePrefix { get { return TRIAL_CODE_PREFIX; } }
    public static int TrialPeriodDays { get { return TRIAL_PERIOD_DAYS; } }
    /// <summary>
    /// These three flags have no line in SaveConfig or LoadConfig, so they start from their
    /// initializers on every run.
    /// </summary>
    public static bool TrialExpired {  get { return _trialExpired; } set { _trialExpired = value; } }
    public static bool PingKeepaliveEnable { get { return _pingKeepaliveEnable; } set { _pingKeepaliveEnable = value; } }
    public static bool FlexApiInterlockEnable { get { return _interlockEnable; } set { _interlockEnable = value; } }

    private const string HASHFILENAME = "RegistrationCode.txt";
    /// <summary>
    /// Seeds _trialDaysLeft and ConfigData.TrialDaysLeft, so a file without that key starts a full
    /// trial period.
    /// </summary>
    private static readonly int TRIAL_PERIOD_DAYS = 31;
    private static readonly string TRIAL_CODE_PREFIX = "-TRIAL-";

    /// <summary>
    /// Read-only to callers: only Initialize sets the two addresses, from NetworkHelper, and
    /// neither is persisted.
    /// </summary>
    public static System.Net.IPAddress BridgeIpAddress { get { return _bridgeIpAddress; } }
    public static System.Net.IPAddress BridgeBroadcastAddress { get { return _bridgeBroadcastAddress; } }
    public static string RadioIpAddress { get { return _RadioIpAddress; } set { _RadioIpAddress = value; } }
    public static int PgxlPort { get { return _PGXLPort; } set { _PGXLPort = value; } }
    public static int TgxlPort { get { return _TGXLPort; } set { _TGXLPort = value; } }
    public static int RadioPortTCP { get { return _RadioPortTCP; } set { _RadioPortTCP = value; } }
    public static int RadioPortUDP { get { return _RadioPortUDP; } set { _RadioPortUDP = value; } }
    public static int ControllerPort { get { return _ControllerPort; } set { _ControllerPort = value; } }
    public static string PreferredRadioSerial { get { return _preferredRadioSerial; } set { _preferredRadioSerial = value; } }
    public static string AmpSerialNumber { get { return _ampSerialNumber; } set { _ampSerialNumber = value; } }
    public static string TunerSerialNumber { get { return _tunerSerialNumber; } set { _tunerSerialNumber = value; } }
    public static string AmpFwVersion { get { return _ampFwVersion; } set { _ampFwVersion = value; } }
    public static string TunerFwVersion { get { return _tunerFwVersion; } set { _tunerFwVersion = value; } }
    public static string LastRadioConnectedSerial { get { return _lastRadioSerial; } set { _lastRadioSerial = value; } }
    public static string LastRadioConnectedName { get { return _lastRadioName; } set { _lastRadioName = value; } }
    /// <summary>
    /// The fallback text is returned only when the field is null; the field starts as the loopback
    /// address and Initialize replaces it with NetworkHelper's result.
    /// </summary>
    public static string BridgeIpAddressString { get { return _bridgeIpAddress?.ToString() ?? "127.0.0.1"; } }
    public static string BridgeBroadcastAddressString { get { return _bridgeBroadcastAddress?.ToString() ?? "127.0.0.2"; } }
    public static string ControllerAltBridgeIpAddress { get { return _controllerAltBridgeIpAddress; } set { _controllerAltBridgeIpAddress = value; } }
    /// <summary>
    /// A null assignment stores the same name the field starts with, so the property never returns
    /// null; LicenseHashes, VisibleMeters and PluginConfigurations likewise swap null for an empty
    /// list.
    /// </summary>
    public static string AmplifierName { get { return _ampName; } set { _ampName = value ?? "PG-XL"; } }
    public static string TunerName { get { return _tunerName; } set { _tunerName = value ?? "TG-XL"; } }
    public static bool TcpMultiplexServerEnable { get { return _TcpSharingServerEnable; } set { _TcpSharingServerEnable = value; } }
    public static int TcpMultiplexListenPort { get { return _tcpSharingListenPort; } set { _tcpSharingListenPort = value; } }
    public static int TcpSharingMaxConnections { get { return _tcpSharingMaxConnections; } set { _tcpSharingMaxConnections = value; } }
    public static string TcpSharingTargetHost { get { return _tcpSharingTargetHost; } set { _tcpSharingTargetHost = value ?? "192.168.111.8"; } }
    public static int TcpSharingRequestTimeoutMs { get { return _tcpSharingRequestTimeoutMs; } set { _tcpSharingRequestTimeoutMs = value; } }
    public static bool WaitForDebugger { get { return _waitForDebugger; } set { _waitForDebugger = value; } }
    public static bool PgxlEnable { get { return _PgxlEnable; } set { _PgxlEnable = value; } }
    public static bool TgxlEnable { get { return _TgxlEnable; } set { _TgxlEnable = value; } }
    /// <summary>
    /// Marked obsolete for callers, yet SaveConfig and LoadConfig still write and read the backing
    /// fields, stored as numbers because System.Text.Json writes enums as integers by default.
    /// </summary>
    [Obsolete("Use PluginConfigurations instead. Device model is determined by the selected plugin.")]
    public static AmplifierModel AmplifierModel { get { return _amplifierModel; } set { _amplifierModel = value; } }
    [Obsolete("Use PluginConfigurations instead. Device brand is determined by the selected plugin.")]
    public static AmplifierBrand AmplifierBrand { get { return _amplifierBrand; } set { _amplifierBrand = value; } }
    public static bool VitaDemoDataEnable { get { return _vitaDemoDataEnable; } set { _vitaDemoDataEnable = value; } }
    public static bool AutoStart { get { return _autoStartEnable; } set { _autoStartEnable = value; } }
    public static bool ShowNotifications { get { return _showNotifications; } set { _showNotifications = value; } }
    /// <summary>
    /// The field comment lists 0 and 1, and 2 is taken as by-IP: LoadConfig's banner logs
    /// PreferredRadioIpAddress only when this is 2.
    /// </summary>
    public static int DiscoveryMethod { get { return _discoveryMethod; } set { _discoveryMethod = value; } }
    public static string PreferredRadioIpAddress { get { return _preferredRadioIpAddress; } set { _preferredRadioIpAddress = value; } }
    public static bool SendPttTwice { get { return _sendPttTwice; } set { _sendPttTwice = value; } }
    /// <summary>
    /// The getter hands out the stored list itself, so a caller adding to it changes what the next
    /// SaveConfig writes.
    /// </summary>
    public static List<string> LicenseHashes { get { return _licenseHashes; } set { _licenseHashes = value ?? new List<string>(); } }
    public static bool PowerControlOperateStandbyEnable { get { return _powerControlOperateStandbyEnable; } set { _powerControlOperateStandbyEnable = value; } }
    public static string PowerControlBandValues { get { return _powerControlBandValues; } set { _powerControlBandValues = value; } }
    /// <summary>
    /// Stored as short, as in ConfigData, so a file value outside short range, such as 40000, fails
    /// deserialization and sends LoadConfig into its backup path.
    /// </summary>
    public static short MaxPowerInOperateMode { get { return _maxPowerOperateMode; } set { _maxPowerOperateMode = value; } }
    public static short MaxPowerInStandbyMode { get { return _maxPowerStandbyMode; } set { _maxPowerStandbyMode = value; } }
    public static int WakeupMode { get { return _wakeupMode; } set { _wakeupMode = value; } }
    public static int ShutdownMode { get { return _shutdownMode; } set { _shutdownMode = value; } }
    public static int ShutdownMins { get => _shutdownMins; set => _shutdownMins = value; }
    public static int ClientReconnectWaitSeconds { get { return _clientReconnectWaitSeconds; } set { _clientReconnectWaitSeconds = value; }}
    public static bool WakeupAmp { get { return _wakeupAmp; } set { _wakeupAmp = value; } }
    public static bool WakeupTuner { get { return _wakeupTuner; } set { _wakeupTuner = value; } }
    public static bool ShutdownAmp { get { return _shutdownAmp; } set { _shutdownAmp = value; } }
    public static bool ShutdownTuner { get { return _shutdownTuner; } set { _shutdownTuner = value; } }
    /// <summary>
    /// Settable by callers; SaveConfig writes whatever it holds, and the next LoadConfig reads it
    /// back unchanged unless it is 0.
    /// </summary>
    public static int SettingsVersion { get { return _settingsVersion; } set { _settingsVersion = value; } }
    /// <summary>
    /// Raw JSON text of the heard-radio list; GetRadioHeardList parses it and AddRadioToHeardList
    /// rewrites it. Setting it here bypasses the heard-list lock.
    /// </summary>
    public static string RadioHeardList { get { return _radiosHeardList; } set { _radiosHeardList = value; } }
    public static int SettingsFormTabPage { get { return _settingsFormTabPage; } set { _settingsFormTabPage = value; } }
    public static bool KeyAmpDuringTuneCarrier { get { return _keyAmpDuringTuneCarrier; } set { _keyAmpDuringTuneCarrier = value; } }
    public static bool KeyAmpViaTCP { get { return _keyAmpViaTCP; } set { _keyAmpViaTCP = value; } }
    public static bool LogMultiplexTrafficFromEMU { get { return _logMultiplexTrafficFromEMU; } set { _logMultiplexTrafficFromEMU = value; } }

    /// <summary>
    /// No setter: only LoadConfig assigns the field, so the value always comes from the file.
    /// </summary>
    public static bool OptionConnectByIpEnable { get { return _optionConnectByIpEnable; } }

    public static bool OBEcompleted { get { return _OBEcompleted; } set { _OBEcompleted = value; } }

    public static int TuneCycleWatchdogSeconds { get { return _tuneCycleWatchDogSeconds; } set { _tuneCycleWatchDogSeconds = value; } }
    public static bool DarkMode { get { return _darkMode; } set { _darkMode = value; } }

    /// Returns the DarkMode value from the settings file on disk without loading the full config.
    /// Safe to call before Initialize(). Returns false if file not found.
    public static bool PeekDarkMode(int instance = 0)
    {
        try
        {
            // Builds the same per-instance path as Initialize but creates no folder and touches no
            // field.
            string appDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), APPNAME, instance.ToString());
            string filePath = System.IO.Path.Combine(appDataPath, SETTINGSFILENAME);
            if (!System.IO.File.Exists(filePath)) return false;
            string json = System.IO.File.ReadAllText(filePath);
            var opts = new System.Text.Json.JsonSerializerOptions { ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip };
            var cfg = System.Text.Json.JsonSerializer.Deserialize<ConfigData>(json, opts);
            // A file whose JSON is the literal null deserializes to null and yields false, a file
            // without the key gets ConfigData's false, and any read or parse error lands in the
            // catch, which also returns false.
            return cfg?.DarkMode ?? false;
        }
        catch { return false; }
    }
    /// <summary>
    /// Set by Initialize after the first load; not persisted.
    /// </summary>
    public static DateOnly ApplicationTerminateDate { get { return _applicationTerminateDate; } set { _applicationTerminateDate = value; } }

    /// <summary>
    /// Loaded from the file's TrialDaysLeft with no check and written back by SaveConfig.
    /// </summary>
    public static int TrialDaysLeft { get { return _trialDaysLeft; } set { _trialDaysLeft = value; } }

    /// <summary>
    /// ConfigData.LicenseValid's initializer reads this field, so a file without that key leaves
    /// the value that was in memory when ConfigData was constructed.
    /// </summary>
    public static bool LicenseValid { get { return _licenseValid; }  set { _licenseValid = value; } }
    public static bool DumpVitaPackets { get { return _dumpVitaPackets; } set { _dumpVitaPackets = value; } }

    // VisibleMeters: MeterNames that are currently shown in the Meter window.
    // All others are hidden. Null/empty = show all (first-run default).
    public static List<string> VisibleMeters { get => _visibleMeters; set => _visibleMeters = value ?? new List<string>(); }

    public static bool OptionMultiplyPowerDisplay3xEnable { get { return _optionMultplyPowerDisplay3xEnable; } set { _optionMultplyPowerDisplay3xEnable = value; } }
    public static int PluginFreqModeProtocol { get { return _pluginFreqModeProtocol; } set { _pluginFreqModeProtocol = value; } }
    /// <summary>
    /// Stored as short and passed through SaveConfig and LoadConfig with no range check.
    /// </summary>
    public static short PluginCivTransceiverAddress { get { return _pluginCivTransceiverAddress; } set { _pluginCivTransceiverAddress = value; } }
    public static short PluginCivControllerAddress { get { return _pluginCivControllerAddress; } set { _pluginCivControllerAddress = value; } }
    public static List<PluginConfigurationEntry> PluginConfigurations { get { return _pluginConfigurations; } set { _pluginConfigurations = value ?? new List<PluginConfigurationEntry>(); } }

    // UI state — Log Viewer window geometry
    public static int LogViewerWidth { get; set; } = 900;
    /// <summary>
    /// LoadConfig assigns these window-geometry properties straight from the file, so whatever it
    /// holds, 0 included, is used; only the meter and device widths fall back when not positive.
    /// </summary>
    public static int LogViewerHeight { get; set; } = 650;
    public static int LogViewerX { get; set; } = -1;   // -1 = auto-center
    public static int LogViewerY { get; set; } = -1;

    // UI state — Meter Form
    public static bool MeterFormOpen { get; set; } = false;
    /// <summary>
    /// LoadConfig replaces a width of 0 or less with 288.
    /// </summary>
    public static int MeterFormWidth { get; set; } = 288;
    public static int MeterFormHeight { get; set; } = -1;   // -1 = free
    public static int MeterFormX { get; set; } = -1;
    public static int MeterFormY { get; set; } = -1;
    public static bool MeterFormVertical { get; set; } = false;
    public static int MeterFormFontSize { get; set; } = 0;  // 0 = default

    // UI state — Device Form
    public static bool DeviceFormOpen { get; set; } = false;
    /// <summary>
    /// LoadConfig replaces a width of 0 or less with 400.
    /// </summary>
    public static int DeviceFormWidth { get; set; } = 400;
    public static int DeviceFormHeight { get; set; } = -1;  // -1 = free
    public static int DeviceFormX { get; set; } = -1;
    public static int DeviceFormY { get; set; } = -1;
    public static bool DeviceFormHorizontal { get; set; } = true;
    /// <summary>
    /// Loaded as stored, 0 included; no fallback applies to the scale factor.
    /// </summary>
    public static float DeviceFormScaleFactor { get; set; } = 1.0f;

    /// <summary>
    /// Valid antennas for this controller, comma-separated (e.g. "ANT1" or "ANT1,ANT2").
    /// </summary>
    public static string ValidAntennas { get { return _validAntennas; } set { _validAntennas = value; } }

    /// <summary>
    /// Field initializers are the values used until LoadConfig runs, the values a first save writes
    /// when no file exists, and the values that the ?? and non-zero checks in LoadConfig keep when
    /// the file holds null or 0.
    /// </summary>
    private static string _preferredRadioSerial = "";
    /// <summary>
    /// This initializer differs from ConfigData.AmpSerialNumber's, so a file lacking the key loads
    /// the ConfigData value while an explicit null keeps this one; the tuner serial behaves the
    /// same way.
    /// </summary>
    private static string _ampSerialNumber = "2-50/18-0100";
    private static string _ampFwVersion = "3.8.9";
    private static string _tunerFwVersion = "1.2.17";
    private static string _lastRadioSerial = string.Empty;
    private static string _lastRadioName = string.Empty;
    private static string _controllerAltBridgeIpAddress = "";
    /// <summary>
    /// No public property. It is saved and loaded, and LoadPluginConfigurationsWithMigration
    /// multiplies it by 1000 for the default entry's ReconnectDelayMs, so 5 gives 5000.
    /// </summary>
    private static int _kpaReconnectSeconds = 5;
    private static System.Net.IPAddress _bridgeIpAddress = System.Net.IPAddress.Loopback;
    private static System.Net.IPAddress _bridgeBroadcastAddress = System.Net.IPAddress.Broadcast;
    private static string _RadioIpAddress = string.Empty;
    private static int _ControllerPort = 4990;
    private static int _RadioPortTCP = 4992;
    private static int _RadioPortUDP = 4991;
    private static int _PGXLPort = 9008;
    private static int _TGXLPort = 9010;
    private static bool _TcpSharingServerEnable = false;
    private static bool _PgxlEnable = true;
    private static bool _TgxlEnable = true;
    private static int _tcpSharingListenPort = 1500;
    private static int _tcpSharingMaxConnections = 5;
    private static string _tcpSharingTargetHost = "";
    private static string _ampName = "PG-XL";
    private static string _tunerName = "TG-XL";
    private static string _tunerSerialNumber = "210021-1";
    /// <summary>
    /// No public property; only SaveConfig and LoadConfig touch it, and a 0 in the file keeps the
    /// current value.
    /// </summary>
    private static int _tcpSharingReconnectDelaySeconds = 3;
    private static string _validAntennas = "ANT1";
    private static int _tcpSharingRequestTimeoutMs = 5000;
    private static bool _waitForDebugger = false;
    private static bool _pingKeepaliveEnable = true;
    private static bool _interlockEnable = false;
    private static bool _vitaDemoDataEnable = false;
    private static bool _autoStartEnable = true;
    private static bool _keyAmpDuringTuneCarrier = false;
    private static bool _keyAmpViaTCP = false;
    private static bool _showNotifications = true;
    private static int _discoveryMethod = 0;  // 0 = First Detected, 1 = By Serial#
    private static string _preferredRadioIpAddress = "";  // Used when discovery method is 2 (By IP Address)
    private static bool _sendPttTwice = false;
    private static List<string> _licenseHashes = new List<string>();  // All registered 64-char hex codes
    private static bool _powerControlOperateStandbyEnable = true;

    /// <summary>
    /// Opaque string passed through SaveConfig and LoadConfig unchanged; nothing here parses it.
    /// </summary>
    private static string _powerControlBandValues = string.Empty;

    private static short _maxPowerOperateMode = MAX_POWER_OPERATE_MODE_DEFAULT;
    private static short _maxPowerStandbyMode = MAX_POWER_STANDBY_MODE_DEFAULT;

    private static int _wakeupMode = 1;  // Matches Defs.DEVICEPOWERMODE_AUTOWAKE
    private static int _shutdownMode = 1;  // Matches Defs.DEVICEPOWERMODE_AUTOSHUTDOWN
    /// <summary>
    /// LoadConfig reads this from AmpShutdownMins, treating 0 as keep-current.
    /// </summary>
    private static int _shutdownMins = 15;
    /// <summary>
    /// Loaded with no zero check, so a file holding 0 sets it to 0.
    /// </summary>
    private static int _clientReconnectWaitSeconds = 10;
    private static bool _wakeupAmp = true;
    private static bool _wakeupTuner = true;
    private static bool _shutdownAmp = true;
    private static bool _shutdownTuner = true;

    /// <summary>
    /// Taken only by AddRadioToHeardList around its read, append and save, and that method takes
    /// _configFileLock inside it, so where both are held here the heard-list lock always comes
    /// first.
    /// </summary>
    private static readonly object _radioHeardListLock = new();
    private static string _radiosHeardList = string.Empty;
    private static int _settingsFormTabPage = 0;  // 0 = General, 1 = Amplifier, 2 = Tuner, 3 = Controller

    private static bool _trialExpired = false;

    private static bool _logMultiplexTrafficFromEMU = false;

    // Plugin configuration (set via Settings UI or config file)
    private static List<PluginConfigurationEntry> _pluginConfigurations = new List<PluginConfigurationEntry>();

    private static bool _optionConnectByIpEnable = false;

    private static string _logfileFQN = string.Empty;

    private static bool _OBEcompleted = false;

    /// <summary>
    /// Initial values only; LoadConfig assigns the file's values with no fallback, so a file
    /// without these keys loads the enum value 0.
    /// </summary>
    private static AmplifierModel _amplifierModel = Common.AmplifierModel.KPA_1500;
    private static AmplifierBrand _amplifierBrand = AmplifierBrand.Elecraft;

    /// <summary>
    /// Last ConfigData that LoadConfig deserialized, replaced on each load; SaveConfig builds its
    /// own instance and never reads this one.
    /// </summary>
    private static ConfigData config = new ConfigData();

    private static int _trialDaysLeft = TRIAL_PERIOD_DAYS; // Trial period in days
    private static bool _licenseValid = false;
    private static bool _dumpVitaPackets = false;
    private static bool _optionMultplyPowerDisplay3xEnable = false;

    // Plugin interface: FreqMode configuration
    private static int _pluginFreqModeProtocol = 1;
    /// <summary>
    /// These initial values also feed ConfigData's initializers for the same keys.
    /// </summary>
    private static short _pluginCivTransceiverAddress = 40;
    private static short _pluginCivControllerAddress = 224;
    private static int _tuneCycleWatchDogSeconds = 15;  // Watchdog timer for tune carrier cycle (0=disabled, >0=seconds)
    private static bool _darkMode = false;
    /// <summary>
    /// Empty means show all; SaveConfig writes null in place of an empty list and LoadConfig turns
    /// null back into an empty list.
    /// </summary>
    private static List<string> _visibleMeters = new List<string>();

    private static DateOnly _applicationTerminateDate;  // Application auto-terminates after this date
    /// <summary>
    /// Must run before LoadConfig or SaveConfig because it sets the folder, file and backup paths
    /// they use. Any exception is only logged, so a failure part way leaves the remaining steps,
    /// the watcher included, undone.
    /// </summary>
    public static void Initialize(int instanceNum)
    {
        try
        {
            _configDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), APPNAME);
            // Each instance number gets its own subfolder, so instances 0 and 1 read and write
            // separate settings files.
            _configDirectory = Path.Combine(_configDirectory, instanceNum.ToString());
            _configFileFQN = Path.Combine(_configDirectory,  SETTINGSFILENAME);
            Logger.LogInfo(_moduleName, "Configuration File: " + _configFileFQN);
            _backupFilePath = Path.Combine(_configDirectory, SETTINGSFILENAME + ".bak");

            // Ensure the instance directory exists — production runs as SYSTEM where
            // CommonApplicationData already exists, but dev (non-elevated) doesn't.
            if (!Directory.Exists(_configDirectory))
            {
                Directory.CreateDirectory(_configDirectory);
            }

            // Looked up on each Initialize and never saved, so the bridge addresses follow the
            // current network rather than the file.
            _bridgeIpAddress = NetworkHelper.GetDefaultLocalIPAddress();
            _bridgeBroadcastAddress = NetworkHelper.GetDefaultBroadcastAddress();

            LogFileFQN = Logger.GetLogFileFQN();
            // Loads with the banner; a missing file is first written from the in-memory defaults.
            // Loading before the watcher starts puts any file this first load creates or rewrites
            // in place before change events are watched.
            LoadConfig(instanceNum, true);

            // Set application termination date
            ApplicationTerminateDate = new DateOnly(2026, 12, 31);

            // Start file watcher for external configuration changes
            StartConfigWatcher(instanceNum);
        }
        catch (Exception e)
        {
            Logger.LogError(_moduleName, "Error initializing settings: " + e.Message);
        }
    }

    /// <summary>
    /// Reloads the settings each time the file changes to other than this process's last save. A
    /// single write can raise Changed more than once, so LoadConfig may run several times for it. Calling this again while a watcher
    /// exists does nothing.
    /// </summary>
    public static void StartConfigWatcher(int instance)
    {
        // Returns early when a watcher exists, so a second Initialize keeps the first watcher and
        // the instance number it captured.
        if (_configWatcher != null)
        {
            Logger.LogLudicrous(_moduleName, "Config watcher already running, skipping start.");
            return;
        }

        try
        {
            // Watches only the settings file name in the instance folder, so the .bak copy and the
            // registration file raise no events.
            _configWatcher = new FileSystemWatcher(_configDirectory, SETTINGSFILENAME);
            // Only the Changed event gets a handler; this filter selects which kinds of change
            // raise it.
            _configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            // The handler captures this call's instance number and passes it to LoadConfig, which
            // uses it only for any save it makes.
            _configWatcher.Changed += (s, e) =>
            {
                Logger.LogInfo(_moduleName, "Config file changed: " + e.FullPath);
                // A failing read or load is logged here and the watcher stays enabled for the next
                // change.
                try
                {
                    // Runs on a FileSystemWatcher thread, so the fields can change while other
                    // threads read them.
                    // The file as this process last saved it holds nothing newer than memory;
                    // loading it would undo what was set after that save.
                    lock (_configFileLock)
                        if (!File.Exists(_configFileFQN) || File.ReadAllText(_configFileFQN) != _lastSavedJson)
                            LoadConfig(instance, false);
                }
                catch (Exception ex)
                {
                    Logger.LogError(_moduleName, "Error reloading config: " + ex.Message);
                }
            };
            // Raising is enabled only after the handler is attached, so no event fires before
            // there is a handler.
            _configWatcher.EnableRaisingEvents = true;
            Logger.LogLudicrous(_moduleName, "Config watcher started.");
        }
        catch (Exception e)
        {
            Logger.LogError(_moduleName, "Error starting config watcher: " + e.Message);
        }
    }

    /// <summary>
    /// Disables events before disposing, then clears the field so StartConfigWatcher can create a
    /// fresh watcher; with no watcher this does nothing.
    /// </summary>
    public static void StopConfigWatcher()
    {
        if (_configWatcher != null)
        {
            _configWatcher.EnableRaisingEvents = false;
            _configWatcher.Dispose();
            _configWatcher = null;
            Logger.LogLudicrous(_moduleName, "Config watcher stopped.");
        }
    }

    /// <summary>
    /// Reads the file and retries after a 100 ms pause on IOException, which covers the file still
    /// being held open by the writer, or on text that is not whole JSON yet, which is what a reader
    /// meets on systems that let it read while the writer is still writing. Up to 3 tries inside
    /// the loop, then one more outside it whose exception reaches the caller.
    /// </summary>
    private static string ReadFileWithRetry(string filePath)
    {
        // Failed tries 1 and 2 are each logged and followed by a 100 ms sleep, so a file that
        // stays locked waits about 200 ms before the third try.
        const int MAX_RETRIES = 3;
        const int RETRY_DELAY_MS = 100;

        for (int attempt = 1; attempt <= MAX_RETRIES; attempt++)
        {
            try
            {
                string text = File.ReadAllText(filePath);
                // Parses only to confirm the text is whole JSON, allowing comments as LoadConfig's
                // reader does; the document is disposed at once because JsonDocument holds pooled
                // buffers.
                using (JsonDocument.Parse(text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }))
                {
                }
                return text;
            }
            catch (Exception ex) when ((ex is IOException || ex is JsonException) && attempt < MAX_RETRIES)
            {
                // The when-filter lets only IOException and JsonException with attempt below 3
                // reach here. On attempt 3 the filter is false and the exception leaves the method
                // for LoadConfig's catch, and other types such as UnauthorizedAccessException are
                // never retried.
                Logger.LogVerbose(_moduleName, $"File read attempt {attempt} failed, retrying: {ex.Message}");
                System.Threading.Thread.Sleep(RETRY_DELAY_MS);
                continue;
            }
        }

        // Final attempt without retry
        return File.ReadAllText(filePath);
    }

    /// <summary>
    /// Builds a ConfigData from the current values and overwrites the whole settings file. The
    /// watcher sees this write and leaves it unloaded while the file holds just what was saved.
    /// </summary>
    public static void SaveConfig(int instance)
    {
        // Enter sits before the try so Exit in finally runs only when the lock was taken. The lock
        // is reentrant, so the Initialize and LoadConfig calls that can nest inside this method on
        // the same thread do not deadlock.
        Monitor.Enter(_configFileLock);
        try
        {
            // CRITICAL: Safety check to prevent saving to wrong directory
            if (string.IsNullOrEmpty(_configDirectory))
            {
                Logger.LogError(_moduleName, "SaveConfig called before Initialize()! Reinitializing with instance: " + instance);
                // Runs with the lock held; its LoadConfig may call SaveConfig again on this
                // thread, and that inner save finishes before this one continues.
                Initialize(instance);
            }

            // Rechecked on every save so a folder removed after Initialize is recreated before
            // writing.
            if (!Directory.Exists(_configDirectory))
            {
                Directory.CreateDirectory(_configDirectory);
            }

            // Only values assigned to configData here reach the file; a setting needs a line here
            // and a matching line in LoadConfig, or it reverts to its initializer on the next
            // start. LicenseHashes gets a copy of the list.
            ConfigData configData = new ConfigData
            {
                LicenseHashes = new List<string>(_licenseHashes),
                PreferredRadioSerial = _preferredRadioSerial,
                AmpSerialNumber = _ampSerialNumber,
                AmpFwVersion = _ampFwVersion,
                LastRadioConnectedSerial = _lastRadioSerial,
                LastRadioConnectedName = _lastRadioName,
                KPAreconnectSeconds = _kpaReconnectSeconds,
                TcpMultiplexServerEnable = _TcpSharingServerEnable,
                TcpMultiplexListenPort = _tcpSharingListenPort,
                TcpSharingMaxConnections = _tcpSharingMaxConnections,
                TcpSharingRequestTimeoutMs = _tcpSharingRequestTimeoutMs,
                TcpSharingReconnectDelaySeconds = _tcpSharingReconnectDelaySeconds,
                AmplifierName = _ampName,
                TunerName = _tunerName,
                TunerFwVersion = _tunerFwVersion,
                TunerSerialNumber = _tunerSerialNumber,
                ValidAntennas = _validAntennas

            };

            // A stored UDP port of 0 is written as the TCP port minus one: with 0 and 4992 the
            // file gets 4991, which LoadConfig reads back as a non-zero value.
            configData.RadioPortUDP = _RadioPortUDP != 0 ? _RadioPortUDP : _RadioPortTCP - 1;
            configData.RadioPortTCP = _RadioPortTCP;
            configData.WaitForDebugger = _waitForDebugger;
            configData.TgxlEnable = _TgxlEnable;
            configData.AutoStart = _autoStartEnable;
            configData.ShowNotifications = _showNotifications;
            configData.DiscoveryMethod = _discoveryMethod;
            configData.PreferredRadioIpAddress = _preferredRadioIpAddress;
            configData.SendPttTwice = _sendPttTwice;
            configData.ControllerPort = _ControllerPort;
            configData.PowerControlOperateStandbyEnable = _powerControlOperateStandbyEnable;
            configData.PowerControlBandValues = _powerControlBandValues;
            configData.MaxPowerStandbyMode = _maxPowerStandbyMode;
            configData.MaxPowerOperateMode = _maxPowerOperateMode;
            configData.WakeupMode = _wakeupMode;
            configData.WakeupAmp = _wakeupAmp;
            configData.WakeupTuner = _wakeupTuner;
            configData.ShutdownMode = _shutdownMode;
            configData.ShutdownAmp = _shutdownAmp;
            configData.ShutdownTuner = _shutdownTuner;
            configData.AmpShutdownMins = _shutdownMins;
            configData.ClientReconnectWaitSeconds = _clientReconnectWaitSeconds;
            configData.SettingsVersion = _settingsVersion;
            configData.RadioHeardList = _radiosHeardList;
            configData.SettingsFormTabPage = _settingsFormTabPage;
            configData.AmplifierModel = _amplifierModel;
            configData.AmplifierBrand = _amplifierBrand;
            configData.KeyAmpDuringTuneCarrier = _keyAmpDuringTuneCarrier;
            configData.KeyAmpViaTCP = _keyAmpViaTCP;
            configData.LogMultiplexTrafficFromEMU = _logMultiplexTrafficFromEMU;
            configData.OptionConnectByIpEnable = _optionConnectByIpEnable;
            // The live list is assigned, not copied, and is serialized before the lock is
            // released.
            configData.PluginConfigurations = _pluginConfigurations;
            configData.LogViewerWidth = LogViewerWidth;
            configData.LogViewerHeight = LogViewerHeight;
            configData.LogViewerX = LogViewerX;
            configData.LogViewerY = LogViewerY;
            configData.MeterFormOpen = MeterFormOpen;
            configData.MeterFormWidth = MeterFormWidth;
            configData.MeterFormHeight = MeterFormHeight;
            configData.MeterFormX = MeterFormX;
            configData.MeterFormY = MeterFormY;
            configData.MeterFormVertical = MeterFormVertical;
            configData.MeterFormFontSize = MeterFormFontSize;
            configData.DeviceFormOpen = DeviceFormOpen;
            configData.DeviceFormWidth = DeviceFormWidth;
            configData.DeviceFormHeight = DeviceFormHeight;
            configData.DeviceFormX = DeviceFormX;
            configData.DeviceFormY = DeviceFormY;
            configData.DeviceFormHorizontal = DeviceFormHorizontal;
            configData.DeviceFormScaleFactor = DeviceFormScaleFactor;
            configData.OBEcompleted = _OBEcompleted;
            configData.TrialDaysLeft = _trialDaysLeft;
            configData.DumpVitaPackets = _dumpVitaPackets;
            configData.VisibleMeters = _visibleMeters.Count > 0 ? _visibleMeters : null;
            configData.ControllerAltBridgeIpAddress = _controllerAltBridgeIpAddress;
            configData.OptionMultiplyPowerDisplay3xEnable = _optionMultplyPowerDisplay3xEnable;
            configData.PgxlEnable = _PgxlEnable;
            configData.PluginFreqModeProtocol = _pluginFreqModeProtocol;
            configData.PluginCivTransceiverAddress = _pluginCivTransceiverAddress;
            configData.PluginCivControllerAddress = _pluginCivControllerAddress;
            configData.TuneCycleWatchdogSeconds = _tuneCycleWatchDogSeconds;
            configData.LicenseValid = _licenseValid;
            configData.DarkMode = _darkMode;

            // Indented output; the comment option only affects reading and has no effect on this
            // write.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                ReadCommentHandling = JsonCommentHandling.Skip
            };

            // Serializes by public property name; System.Text.Json ignores the DataContract and
            // DataMember attributes, so renaming a ConfigData property renames its key and older
            // files no longer fill it.
            string json = JsonSerializer.Serialize(configData, options);
            // The file is overwritten in place, not swapped in from a temporary file; a reader
            // that catches it half written reads it again (ReadFileWithRetry).
            File.WriteAllText(_configFileFQN, json);
            // Set only after the write succeeds; the watcher compares the file text against it to
            // skip events raised by this save.
            _lastSavedJson = json;
            Logger.LogInfo(_moduleName, "Configuration saved.");
        }
        catch (UnauthorizedAccessException)
        {
            // Race condition: installer creates directory, DLL reads before ACL is fully applied.
            // Reinstall (msiexec /i IxriNexBridge.msi) fixes permissions.
            Logger.LogError(_moduleName, "Access denied saving configuration. Reinstall IxriNexBridge to repair folder permissions.");
            // Only this exception type is rethrown after logging; every other failure is logged
            // and swallowed, leaving _lastSavedJson as it was.
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError(_moduleName, "Error saving configuration file: " + e.Message);
        }
        finally
        {
            Monitor.Exit(_configFileLock);
        }
    }

    /// <summary>
    /// showBanner only controls the summary log lines, and the watcher passes false. When called
    /// from the watcher this runs under _configFileLock.
    /// </summary>
    public static void LoadConfig(int instance, bool showBanner)
    {
        try
        {
            // A missing file is first written from the current in-memory values, then read back
            // below like any other file.
            if (!File.Exists(_configFileFQN))
            {
                Logger.LogInfo(_moduleName, "Config file not found. Creating default...");
                SaveConfig(instance);
            }

            Logger.LogVerbose(_moduleName, "Reading configuration file.");
            // Throws after the third failed try; the outer catch then backs the file up and
            // rewrites it.
            string json = ReadFileWithRetry(_configFileFQN);

            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                ReadCommentHandling = JsonCommentHandling.Skip
            };

            // Keys absent from the file keep ConfigData's initializers and unknown keys are
            // ignored. Text that is the literal null gives a null object despite the ! operator;
            // the next line then throws and the catch takes the backup path.
            config = JsonSerializer.Deserialize<ConfigData>(json, options)!;

            // Load LicenseHashes: prefer v2 LicenseHashes list, migrate from v1 LicenseHash
            if (config.LicenseHashes != null && config.LicenseHashes.Count > 0)
            {
                // The deserialized list is used directly. Preference runs non-empty list, then the
                // single legacy value, then the registration file: an empty list beside a legacy
                // value X loads as the one-element list [X].
                _licenseHashes = config.LicenseHashes;
            }
            else if (!string.IsNullOrEmpty(config.LicenseHash))
            {
                // Migrate from v1 single-hash format
                _licenseHashes = new List<string> { config.LicenseHash };
            }
            else
            {
                // Fresh install: load codes from external registration file (v1.17+ pattern)
                // Works identically with 0, 1, or N codes
                try
                {
                    // Reached only when the file has neither form. If the registration file is
                    // missing, empty or unreadable, _licenseHashes keeps its current value, the
                    // empty initial list on a first load.
                    string hashFilePath = Path.Combine(_configDirectory, HASHFILENAME);
                    if (File.Exists(hashFilePath))
                    {
                        // Each line is trimmed and blank lines dropped; duplicates are kept, so a
                        // file listing one code twice loads two entries.
                        var codes = File.ReadAllLines(hashFilePath)
                            .Select(l => l.Trim())
                            .Where(l => !string.IsNullOrEmpty(l))
                            .ToList();

                        if (codes.Count > 0)
                        {
                            _licenseHashes = codes;
                            if (showBanner)
                            {
                                Logger.LogLudicrous(_moduleName, "License hash(es) loaded from hash file.");
                            }
                        }
                    }
                }
                catch { }
            }

            // From here on, ?? keeps the current value only when the file holds an explicit null,
            // and != 0 keeps it only when the file holds 0; a key missing from the file gives
            // ConfigData's initializer instead.
            _preferredRadioSerial = config.PreferredRadioSerial ?? _preferredRadioSerial;
            _ampSerialNumber = config.AmpSerialNumber ?? _ampSerialNumber;
            _ampFwVersion = config.AmpFwVersion ?? _ampFwVersion;
            _tunerFwVersion = config.TunerFwVersion ?? _tunerFwVersion;
            _lastRadioSerial = config.LastRadioConnectedSerial ?? _lastRadioSerial;
            _lastRadioName = config.LastRadioConnectedName ?? _lastRadioName;
            _kpaReconnectSeconds = config.KPAreconnectSeconds != 0 ? config.KPAreconnectSeconds : _kpaReconnectSeconds;
            // Plain assignments such as this one take the file's value as it is, including false,
            // 0 or null.
            _TcpSharingServerEnable = config.TcpMultiplexServerEnable;
            _tcpSharingListenPort = config.TcpMultiplexListenPort != 0 ? config.TcpMultiplexListenPort : _tcpSharingListenPort;
            _tcpSharingMaxConnections = config.TcpSharingMaxConnections != 0 ? config.TcpSharingMaxConnections : _tcpSharingMaxConnections;
            _tcpSharingRequestTimeoutMs = config.TcpSharingRequestTimeoutMs != 0 ? config.TcpSharingRequestTimeoutMs : _tcpSharingRequestTimeoutMs;
            _tcpSharingReconnectDelaySeconds = config.TcpSharingReconnectDelaySeconds != 0 ? config.TcpSharingReconnectDelaySeconds : _tcpSharingReconnectDelaySeconds;
            _ampName = config.AmplifierName ?? _ampName;
            _tunerName = config.TunerName ?? _tunerName;
            _tunerSerialNumber = config.TunerSerialNumber ?? _tunerSerialNumber;
            _validAntennas = config.ValidAntennas ?? _validAntennas;

            _RadioPortTCP = config.RadioPortTCP != 0 ? config.RadioPortTCP : _RadioPortTCP;
            _RadioPortUDP = config.RadioPortUDP != 0 ? config.RadioPortUDP : _RadioPortUDP;
            _waitForDebugger = config.WaitForDebugger;
            _TgxlEnable = config.TgxlEnable;
            _autoStartEnable = config.AutoStart;
            _showNotifications = config.ShowNotifications;
            _discoveryMethod = config.DiscoveryMethod;
            _preferredRadioIpAddress = config.PreferredRadioIpAddress;
            _sendPttTwice = config.SendPttTwice;
            _ControllerPort = config.ControllerPort != 0 ? config.ControllerPort : _ControllerPort;
            _powerControlOperateStandbyEnable = config.PowerControlOperateStandbyEnable;
            _powerControlBandValues = config.PowerControlBandValues;
            // A 0 in the file keeps the current limit; any other short, negative ones included, is
            // taken.
            _maxPowerOperateMode = config.MaxPowerOperateMode != 0 ? config.MaxPowerOperateMode : _maxPowerOperateMode;
            _maxPowerStandbyMode = config.MaxPowerStandbyMode != 0 ? config.MaxPowerStandbyMode : _maxPowerStandbyMode;

            _wakeupMode = config.WakeupMode;
            _wakeupAmp = config.WakeupAmp;
            _wakeupTuner = config.WakeupTuner;
            // ShutdownMode defaults to -1 in ConfigData, so an older file holding only
            // AmpShutdownMode, say 2, loads 2 here. After a save the file carries ShutdownMode
            // from the field, so the legacy key matters only while that value is negative.
            _shutdownMode = config.ShutdownMode >= 0 ? config.ShutdownMode : config.AmpShutdownMode;
            _shutdownAmp = config.ShutdownAmp;
            _shutdownTuner = config.ShutdownTuner;
            _shutdownMins = config.AmpShutdownMins != 0 ? config.AmpShutdownMins : _shutdownMins;
            _clientReconnectWaitSeconds = config.ClientReconnectWaitSeconds;
            // 0 becomes 1, but a file without the key loads ConfigData's 13, so only an explicit 0
            // counts as version 1.
            _settingsVersion = config.SettingsVersion != 0 ? config.SettingsVersion : 1;  // Default to v1 if not set
            _radiosHeardList = config.RadioHeardList ?? _radiosHeardList;
            _settingsFormTabPage = config.SettingsFormTabPage;
            _amplifierModel = config.AmplifierModel;
            _amplifierBrand = config.AmplifierBrand;
            _keyAmpDuringTuneCarrier = config.KeyAmpDuringTuneCarrier;
            _keyAmpViaTCP = config.KeyAmpViaTCP;
            _logMultiplexTrafficFromEMU = config.LogMultiplexTrafficFromEMU;
            _optionConnectByIpEnable = config.OptionConnectByIpEnable;
            _OBEcompleted = config.OBEcompleted;
            // Taken from the file with no check; a missing key gives TRIAL_PERIOD_DAYS through
            // ConfigData.
            _trialDaysLeft = config.TrialDaysLeft;
            _dumpVitaPackets = config.DumpVitaPackets;
            _visibleMeters = config.VisibleMeters ?? new List<string>();
            _controllerAltBridgeIpAddress = config.ControllerAltBridgeIpAddress ?? _controllerAltBridgeIpAddress;
            _optionMultplyPowerDisplay3xEnable = config.OptionMultiplyPowerDisplay3xEnable;
            _PgxlEnable = config.PgxlEnable;
            // 0 falls back to 1, the first protocol in ConfigData's list.
            _pluginFreqModeProtocol = config.PluginFreqModeProtocol != 0 ? config.PluginFreqModeProtocol : 1;
            // These four keys use ConfigData initializers that read the current static fields, so
            // a file missing one keeps the value already in memory; a missing watchdog key keeps
            // 15 on a first load.
            _pluginCivTransceiverAddress = config.PluginCivTransceiverAddress;
            _pluginCivControllerAddress = config.PluginCivControllerAddress;
            _tuneCycleWatchDogSeconds = config.TuneCycleWatchdogSeconds;
            _licenseValid = config.LicenseValid;
            _darkMode = config.DarkMode;

            LogViewerWidth = config.LogViewerWidth;
            LogViewerHeight = config.LogViewerHeight;
            LogViewerX = config.LogViewerX;
            LogViewerY = config.LogViewerY;
            MeterFormOpen = config.MeterFormOpen;
            MeterFormWidth = config.MeterFormWidth > 0 ? config.MeterFormWidth : 288;
            MeterFormHeight = config.MeterFormHeight;
            MeterFormX = config.MeterFormX;
            MeterFormY = config.MeterFormY;
            MeterFormVertical = config.MeterFormVertical;
            MeterFormFontSize = config.MeterFormFontSize;
            DeviceFormOpen = config.DeviceFormOpen;
            DeviceFormWidth = config.DeviceFormWidth > 0 ? config.DeviceFormWidth : 400;
            DeviceFormHeight = config.DeviceFormHeight;
            DeviceFormX = config.DeviceFormX;
            DeviceFormY = config.DeviceFormY;
            DeviceFormHorizontal = config.DeviceFormHorizontal;
            DeviceFormScaleFactor = config.DeviceFormScaleFactor;

            // Runs after every other field is set because, when the file has no plugin entries, it
            // saves the config, and that save must write the values just loaded.
            _pluginConfigurations = LoadPluginConfigurationsWithMigration(config, instance);

            if (showBanner)
            {
                // Reports Trial for zero codes and the count otherwise; the plugin lines read the
                // list set just above.
                string codeCount = _licenseHashes.Count == 0 ? "Trial" : $"{_licenseHashes.Count} code(s) registered";
                Logger.LogInfo(_moduleName, "Registration: " + codeCount);
                Logger.LogInfo(_moduleName, $"Tuner Emulation: {TgxlEnable}");
                Logger.LogInfo(_moduleName, $"Auto Start: {AutoStart}");
                Logger.LogInfo(_moduleName, $"Discovery Method: {DiscoveryMethod} (0=First Detected, 1=Serial#)");
                Logger.LogInfo(_moduleName, "Preferred Radio Serial: " + PreferredRadioSerial);
                if (DiscoveryMethod == 2)
                {
                    Logger.LogInfo(_moduleName, "Preferred Radio IP: " + PreferredRadioIpAddress);
                }
                var ampPlugin = GetFirstPluginByCapability(PluginCapabilityType.Amplifier);
                if (ampPlugin != null)
                {
                    Logger.LogInfo(_moduleName, $"Amplifier Plugin: {ampPlugin.PluginId} ({ampPlugin.IpAddress}:{ampPlugin.Port})");
                }
                Logger.LogInfo(_moduleName, $"Plugin Configurations: {_pluginConfigurations.Count} plugins");
                Logger.LogInfo(_moduleName, "Configuration loaded successfully.");
                Logger.LogInfo(_moduleName, "*************************************************************************************");
            }
        }
        catch (Exception e)
        {
            Logger.LogError(_moduleName, "Error loading config: " + e.Message);
            // Any failure while loading, including a read that still fails after retries, leads
            // here; fields assigned before the failure keep their new values.
            BackupAndRecreateDefaults(instance);
        }
    }

    /// <summary>
    /// Copies the bad file to the .bak path, replacing any earlier backup, then saves the in-memory
    /// values over the settings file. The save runs whether or not the copy succeeded.
    /// </summary>
    private static void BackupAndRecreateDefaults(int instance)
    {
        try
        {
            if (File.Exists(_configFileFQN))
            {
                File.Copy(_configFileFQN, _backupFilePath, overwrite: true);
                Logger.LogInfo(_moduleName, "Corrupt config backed up to " + _backupFilePath);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(_moduleName, "Failed to backup corrupt config: " + e.Message);
        }

        // Writes the current fields: the initializers when a first load failed in deserialization,
        // or the values the process was running with when a watcher reload failed.
        SaveConfig(instance);
    }

    /// <summary>
    /// Loads plugin configuration from settings. If PluginConfigurations is empty (fresh install),
    /// falls back to encoding default KPA1500 settings for backward compatibility.
    /// </summary>
    private static List<PluginConfigurationEntry> LoadPluginConfigurationsWithMigration(ConfigData config, int instance)
    {
        // If plugin configurations exist, use them
        if (config.PluginConfigurations != null && config.PluginConfigurations.Count > 0)
        {
            Logger.LogInfo(_moduleName, $"Loaded {config.PluginConfigurations.Count} plugin configuration(s) from settings.");
            // The file's list is returned as it is, with no check for duplicate ids or disabled
            // entries.
            return config.PluginConfigurations;
        }

        // Otherwise fall back to the default KPA1500 plugin configuration
        Logger.LogInfo(_moduleName, "No plugin configurations found. Using default settings for KPA1500");
        // Reached when the key is missing, null or an empty list: builds one enabled entry with
        // both capabilities, a local host address, port 1500 and a delay taken from
        // _kpaReconnectSeconds.
        var result = new List<PluginConfigurationEntry>();

        var controllerConfig = new PluginConfigurationEntry
        {
            PluginId = "elecraft.kpa1500",
            Enabled = true,
            Capability = PluginCapabilityType.AmplifierAndTuner,
            IpAddress = "127.0.0.1",
            Port = 1500,
            ReconnectDelayMs = _kpaReconnectSeconds * 1000
        };
        result.Add(controllerConfig);
        Logger.LogInfo(_moduleName, $"Migrated legacy KPA1500 settings: {controllerConfig.IpAddress}:{controllerConfig.Port}");
        // Set before SaveConfig so the saved file holds the new entry; while the file holds
        // exactly that text, the watcher's comparison skips the event the save raises.
        _pluginConfigurations = result;
        // May run inside a watcher reload that holds _configFileLock; the lock is reentrant, so
        // the nested save goes ahead.
        SaveConfig(instance);

        return result;
    }

    /// <summary>
    /// Adds one radio to the JSON list held in _radiosHeardList and saves the whole config. A blank
    /// serial is ignored, and serials compare case-insensitively, so ABC and abc count as one
    /// radio.
    /// </summary>
    public static void AddRadioToHeardList(string serial, string nickname, string callsign, int instance)
    {
        if (string.IsNullOrWhiteSpace(serial)) return;

        lock (_radioHeardListLock)
        {
            try
            {
                // Parses a fresh list each call; stored text that fails to parse comes back empty,
                // and the save below then replaces it with a list holding only the new radio.
                var heardList = GetRadioHeardList();

                // Avoid duplicates
                if (heardList.Any(r => string.Equals(r.Serial, serial, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                // A null nickname or callsign becomes an empty string before the item is stored.
                heardList.Add(new RadioHeardItem(serial, nickname ?? string.Empty, callsign ?? string.Empty));

                // Written without indentation, so the stored string holds no line breaks.
                var options = new JsonSerializerOptions { WriteIndented = false };
                _radiosHeardList = JsonSerializer.Serialize(heardList, options);
                // Saves every setting, not only the list, while still holding the heard-list lock.
                SaveConfig(instance);
                Logger.LogInfo(_moduleName, $"Added radio to heard list: {serial} ({nickname})");
            }
            catch (Exception e)
            {
                Logger.LogError(_moduleName, "Error adding radio to heard list: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Returns a new list on each call, so callers can change it without touching the stored text;
    /// blank text, a JSON null or unparseable text all give an empty list, the last with a warning.
    /// </summary>
    public static List<RadioHeardItem> GetRadioHeardList()
    {
        if (string.IsNullOrWhiteSpace(_radiosHeardList))
        {
            return new List<RadioHeardItem>();
        }

        try
        {
            var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
            return JsonSerializer.Deserialize<List<RadioHeardItem>>(_radiosHeardList, options) ?? new List<RadioHeardItem>();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(_moduleName, "Error deserializing radio heard list: " + ex.Message);
            return new List<RadioHeardItem>();
        }
    }

    // Plugin configuration getters/setters
    public static PluginConfigurationEntry? GetPluginConfiguration(string pluginId)
    {
        // Ids compare case-insensitively and the first match wins; no match gives null.
        return _pluginConfigurations.FirstOrDefault(p => string.Equals(p.PluginId, pluginId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replaces the first entry whose id matches case-insensitively, at its current index, or
    /// appends: with entries a and B, setting b replaces the second. Nothing is saved until
    /// SaveConfig runs, and the list is changed without a lock.
    /// </summary>
    public static void SetPluginConfiguration(PluginConfigurationEntry config)
    {
        var existing = _pluginConfigurations.FirstOrDefault(p => string.Equals(p.PluginId, config.PluginId, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            var index = _pluginConfigurations.IndexOf(existing);
            _pluginConfigurations[index] = config;
        }
        else
        {
            _pluginConfigurations.Add(config);
        }
    }

    /// <summary>
    /// Gets the first enabled plugin configuration with the specified capability.
    /// </summary>
    public static PluginConfigurationEntry? GetFirstPluginByCapability(PluginCapabilityType capability)
    {
        // List order decides which entry wins when several enabled entries share a capability;
        // disabled entries are skipped.
        return _pluginConfigurations.FirstOrDefault(p => p.Enabled && p.HasCapability(capability));
    }

    /// <summary>
    /// Gets all enabled plugin configurations with the specified capability.
    /// </summary>
    public static IReadOnlyList<PluginConfigurationEntry> GetPluginsByCapability(PluginCapabilityType capability)
    {
        // ToList copies the matches, so the returned list does not change when the settings list
        // later does, though its entries are the same objects.
        return _pluginConfigurations.Where(p => p.Enabled && p.HasCapability(capability)).ToList();
    }

    /// <summary>
    /// The file's shape: SaveConfig fills one, LoadConfig and PeekDarkMode deserialize one.
    /// Property initializers are what a key missing from the file loads as, and being nested, the
    /// class can read Settings' private fields in them.
    /// </summary>
    [DataContract]
    private class ConfigData
    {
        /// <summary>
        /// No initializer, so a file without the key loads null; LoadConfig treats null and empty
        /// alike.
        /// </summary>
        [DataMember]
        public List<string> LicenseHashes { get; set; }
        /// <summary>
        /// SaveConfig never assigns it, so saved files hold an empty string here and the migration
        /// acts only on files that carry a non-empty value.
        /// </summary>
        [DataMember] public string LicenseHash { get; set; } = string.Empty; // v1 compat, migrated to LicenseHashes
        [DataMember] public string PreferredRadioSerial { get; set; } = string.Empty;
        [DataMember] public string AmpSerialNumber { get; set; } = "2-50/18-0099";
        [DataMember] public string TunerSerialNumber { get; set; } = "210020-1";
        [DataMember] public string AmpFwVersion { get; set; } = "3.8.9";
        [DataMember] public string TunerFwVersion { get; set; } = "1.2.17";
        [DataMember] public string LastRadioConnectedSerial { get; set; } = string.Empty;
        [DataMember] public string LastRadioConnectedName { get; set; } = string.Empty;
        [DataMember] public int KPAreconnectSeconds { get; set; } = 5;
        /// <summary>
        /// These TCP-sharing numbers default to 0, which LoadConfig reads as keep-current, so a
        /// file without them keeps the field values.
        /// </summary>
        [DataMember] public bool TcpMultiplexServerEnable { get; set; }
        [DataMember] public int TcpMultiplexListenPort { get; set; }
        [DataMember] public int TcpSharingMaxConnections { get; set; }
        [DataMember] public int TcpSharingRequestTimeoutMs { get; set; }
        [DataMember] public int TcpSharingReconnectDelaySeconds { get; set; }
        [DataMember] public string AmplifierName { get; set; } = "PG-XL";  // Default device name
        [DataMember] public string TunerName { get; set; } = "TG-XL";    // Default tuner name
        [DataMember] public string ValidAntennas { get; set; } = "ANT1"; // Comma-separated valid antennas (e.g. "ANT1" or "ANT1,ANT2")
        [DataMember] public int RadioPortTCP { get; set; } = 4992;
        [DataMember] public int RadioPortUDP { get; set; } = 4991;
        [DataMember] public int ControllerPort { get; set; } = 4990;
        [DataMember] public bool PgxlEnable { get; set; } = true;
        [DataMember] public bool TgxlEnable { get; set; } = true;
        [DataMember] public bool WaitForDebugger { get; set; }
        /// <summary>
        /// No initializer: a missing key loads the enum value 0.
        /// </summary>
        [DataMember] public AmplifierModel AmplifierModel { get; set; }
        [DataMember] public AmplifierBrand AmplifierBrand { get; set; }
        [DataMember] public bool VitaDemoDataEnable { get; set; }
        /// <summary>
        /// These flags default to false here while the AutoStart and notification fields start
        /// true, so a file missing those keys loads false.
        /// </summary>
        [DataMember] public bool AutoStart { get; set; }
        [DataMember] public bool ShowNotifications { get; set; }
        [DataMember] public int DiscoveryMethod { get; set; }
        [DataMember] public string PreferredRadioIpAddress { get; set; } = string.Empty;
        [DataMember] public bool SendPttTwice { get; set; }

        [DataMember] public bool PowerControlOperateStandbyEnable { get; set; }
        [DataMember] public string PowerControlBandValues { get; set; } = string.Empty;
        [DataMember] public short MaxPowerOperateMode { get; set; } = MAX_POWER_OPERATE_MODE_DEFAULT;
        [DataMember] public short MaxPowerStandbyMode { get; set; } = MAX_POWER_STANDBY_MODE_DEFAULT;

        [DataMember] public int WakeupMode { get; set; } = 1;  // Matches Defs.DEVICEPOWERMODE_AUTOWAKE
        [DataMember] public bool WakeupAmp { get; set; } = true;
        [DataMember] public bool WakeupTuner { get; set; } = true;
        [DataMember] public int ShutdownMode { get; set; } = -1;  // -1 = not configured; falls back to AmpShutdownMode
        [DataMember] public bool ShutdownAmp { get; set; } = true;
        [DataMember] public bool ShutdownTuner { get; set; } = true;
        /// <summary>
        /// SaveConfig never sets it, so it is written as 0; LoadConfig reads it only while
        /// ShutdownMode is negative.
        /// </summary>
        [DataMember] public int AmpShutdownMode { get; set; }  // Legacy key; kept so old configs deserialize
        [DataMember] public int AmpShutdownMins { get; set; } = 15;
        [DataMember] public int ClientReconnectWaitSeconds { get; set; } = 10;
        [DataMember] public int SettingsVersion { get; set; } = 13;  // Default to 13 for new configs
        [DataMember] public string RadioHeardList { get; set; } = string.Empty;
        [DataMember] public int SettingsFormTabPage { get; set; } = 0;  // 0 = General, 1 = Amplifier, 2 = Tuner, 3 = Controller
        [DataMember] public bool KeyAmpDuringTuneCarrier { get; set; }
        /// <summary>
        /// The matching static field starts false, so a file without this key switches keying to
        /// TCP on load.
        /// </summary>
        [DataMember] public bool KeyAmpViaTCP { get; set; } = true;  // Default to TCP; false = UDP
        [DataMember] public bool LogMultiplexTrafficFromEMU { get; set; }

        [DataMember] public bool OptionConnectByIpEnable { get; set; } = false;
        /// <summary>
        /// No initializer; null or empty sends LoadPluginConfigurationsWithMigration to its default
        /// entry and a save.
        /// </summary>
        [DataMember] public List<PluginConfigurationEntry> PluginConfigurations { get; set; }

        // UI state persistence
        [DataMember] public int LogViewerWidth { get; set; } = 900;
        [DataMember] public int LogViewerHeight { get; set; } = 650;
        [DataMember] public int LogViewerX { get; set; } = -1;
        [DataMember] public int LogViewerY { get; set; } = -1;
        [DataMember] public bool MeterFormOpen { get; set; } = false;
        [DataMember] public int MeterFormWidth { get; set; } = 288;
        [DataMember] public int MeterFormHeight { get; set; } = -1;
        [DataMember] public int MeterFormX { get; set; } = -1;
        [DataMember] public int MeterFormY { get; set; } = -1;
        [DataMember] public bool MeterFormVertical { get; set; } = false;
        [DataMember] public int MeterFormFontSize { get; set; } = 0;
        [DataMember] public bool DeviceFormOpen { get; set; } = false;
        [DataMember] public int DeviceFormWidth { get; set; } = 400;
        [DataMember] public int DeviceFormHeight { get; set; } = -1;
        [DataMember] public int DeviceFormX { get; set; } = -1;
        [DataMember] public int DeviceFormY { get; set; } = -1;
        [DataMember] public bool DeviceFormHorizontal { get; set; } = true;
        [DataMember] public float DeviceFormScaleFactor { get; set; } = 1.0f;
        [DataMember] public bool OBEcompleted { get; set; } = false;
        [DataMember] public int TrialDaysLeft { get; set; } = TRIAL_PERIOD_DAYS;
        [DataMember] public bool DumpVitaPackets { get; set; }

        [DataMember] public string ControllerAltBridgeIpAddress { get; set; } = string.Empty;
        /// <summary>
        /// Nullable because SaveConfig writes null for an empty list.
        /// </summary>
        [DataMember] public List<string>? VisibleMeters { get; set; }
        [DataMember] public bool OptionMultiplyPowerDisplay3xEnable { get; set; } = false;
        [DataMember] public bool DarkMode { get; set; } = false;

        // ── Plugin interface: FreqMode configuration ─────────────────────────
        // FreqModeProtocol: 1=CaretFaModeSlot1-4, 2=CaretFaSlot0, 3=CaretRmdm, 4=CIV
        [DataMember] public int PluginFreqModeProtocol { get; set; } = 1;
        /// <summary>
        /// These initializers read Settings' static fields when the object is built, so the default
        /// for a missing key is whatever value is in memory then, not a fixed number.
        /// </summary>
        [DataMember] public short PluginCivTransceiverAddress { get; set; } = _pluginCivTransceiverAddress;
        [DataMember] public short PluginCivControllerAddress { get; set; } = _pluginCivControllerAddress;
        [DataMember] public int TuneCycleWatchdogSeconds { get; set; } = _tuneCycleWatchDogSeconds;  // Watchdog timer (0=disabled, default=15s)
        [DataMember] public bool LicenseValid { get; set; } = _licenseValid;  // Cached last-known-good license state
    }
}

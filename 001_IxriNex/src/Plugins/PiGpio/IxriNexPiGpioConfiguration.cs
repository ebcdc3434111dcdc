/*
 * Holds the GPIO plugin's settings: TCP and serial connection fields, support flags, a reconnect
 * delay, a PTT watchdog time and a map from output name to action name. Every instance starts from
 * the field initializers, which map all sixteen outputs to la.pf.bc(). FromCustomSettings builds
 * such an instance and then overwrites only the mapping and the watchdog time when the settings
 * hold them.
 */
namespace IxriNex.Plugins.PiGpio;

public class IxriNexPiGpioConfiguration : IxriNex.Plugins.Core.IPluginConfiguration
{
    private bool enabled = false;
    private IxriNex.Common.PluginConnectionType connectionType;
    private bool serialSupported;
    private bool wolSupported;
    private bool skipDeviceWakeup;

    public string PluginId
    {
        get => pluginId;
        set => pluginId = value;
    }

    public bool Enabled
    {
        get => enabled;
        set => enabled = value;
    }

    public IxriNex.Common.PluginConnectionType ConnectionType
    {
        get => connectionType;
        set => connectionType = value;
    }

    public string IpAddress
    {
        get => ipAddress;
        set => ipAddress = value;
    }

    public int Port
    {
        get => port;
        set => port = value;
    }

    public string SerialPort
    {
        get => serialPort;
        set => serialPort = value;
    }

    public int BaudRate
    {
        get => baudRate;
        set => baudRate = value;
    }

    public int ReconnectDelayMs
    {
        get => reconnectDelayMs;
        set => reconnectDelayMs = value;
    }

    public int PttWatchdogMs
    {
        get => pttWatchdogMs;
        set => pttWatchdogMs = value;
    }

    public bool TcpSupported
    {
        get => tcpSupported;
        set => tcpSupported = value;
    }

    public bool SerialSupported
    {
        get => serialSupported;
        set => serialSupported = value;
    }

    public bool WolSupported
    {
        get => wolSupported;
        set => wolSupported = value;
    }

    public bool SkipDeviceWakeup
    {
        get => skipDeviceWakeup;
        set => skipDeviceWakeup = value;
    }

    public bool DisableControlsOnDisconnect
    {
        get => disableControlsOnDisconnect;
        set => disableControlsOnDisconnect = value;
    }

    public System.Collections.Generic.Dictionary<string, string> OutputMappings
    {
        // The setter stores the given dictionary reference itself, null included. Later changes
        // made through the caller's dictionary show up here.
        get => outputMappings;
        set => outputMappings = value;
    }

    /// <summary>
    /// Builds a fresh dictionary with one entry per output. The key is la.pf.fa() with the output
    /// number appended, so output 3 gets that prefix followed by "3". Every value is la.pf.bc().
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> CreateDefaultOutputMappings()
    {
        System.Collections.Generic.Dictionary<string, string> mappings = new System.Collections.Generic.Dictionary<string, string>();
        // Runs for outputs 1 through 16 inclusive, giving sixteen keys.
        for (int output = 1; output <= 16; ++output)
        {
            mappings[la.pf.fa() + output] = la.pf.bc();
        }
        return mappings;
    }

    /// <summary>
    /// Field initializers run before any constructor body, so each new instance, including the one
    /// FromCustomSettings creates, starts with these values.
    /// </summary>
    private string pluginId = la.pf.Bl();
    private string ipAddress = la.pf.hg();
    private int port = 5555;
    private string serialPort = la.pf.hH();
    private int baudRate = 38400;
    private int reconnectDelayMs = 5000;
    private int pttWatchdogMs = 10000;
    private bool tcpSupported = true;
    private bool disableControlsOnDisconnect = true;
    /// <summary>
    /// Each instance gets its own default dictionary, so changing one configuration's mappings
    /// leaves the others alone.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> outputMappings = CreateDefaultOutputMappings();

    public IxriNexPiGpioConfiguration()
    {
    }

    /// <summary>
    /// A configuration with what the plugin's settings entry holds in its CustomSettings:
    /// "OutputMappings" (output name to GpioAction name) and "PttWatchdogMs", as JsonElements read
    /// from the settings file; a missing key keeps the default. The Bridge copies the entry's
    /// common fields onto it.
    /// </summary>
    public static IxriNexPiGpioConfiguration FromCustomSettings(System.Collections.Generic.Dictionary<string, object> customSettings)
    {
        IxriNexPiGpioConfiguration config = new IxriNexPiGpioConfiguration();
        // A null customSettings makes the ?. expression null, and null == true is false, so the
        // default mappings stay.
        if (customSettings?.TryGetValue(nameof(OutputMappings), out object mappings) == true)
        {
            // Replaces the whole dictionary rather than merging into it, so outputs missing from
            // the settings have no entry. A JSON null yields a null dictionary, and a value that
            // is not a JsonElement makes the cast throw.
            config.OutputMappings = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>((System.Text.Json.JsonElement)mappings);
        }
        if (customSettings?.TryGetValue(nameof(PttWatchdogMs), out object watchdogMs) == true)
        {
            // GetInt32 throws if the element is not a number that fits in Int32. Nothing checks
            // the range, so zero or a negative value is stored as given.
            config.PttWatchdogMs = ((System.Text.Json.JsonElement)watchdogMs).GetInt32();
        }
        return config;
    }
}

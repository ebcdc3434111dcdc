/*
 * Keeps the set of device plugins the program has loaded, creating each from the built-in factory
 * or, failing that, from the external loader. A plugin is initialized first, and only then are its
 * events wired to this manager's own events and the plugin filed into a list plus per-role
 * dictionaries for amplifiers, tuners and GPIO outputs. One lock guards the list and dictionaries.
 * Bulk operations copy a snapshot under the lock and then await each plugin outside it, so no
 * plugin call runs while the lock is held. Dispose detaches, disposes and forgets every plugin and
 * drops all outside subscribers.
 */
using la;
using IxriNex.Common;
using IxriNex.Plugins.Core;

namespace IxriNex.Plugins;

/// <summary>
/// Manages the lifecycle of all loaded plugins
/// </summary>
public class PluginManager : IDisposable
{
    private const string LogTag = "PluginManager";

    /// <summary>
    /// Every registered plugin in load order; StartAllAsync, StopAllAsync, Dispose and the Info.Id
    /// lookups all read this list.
    /// </summary>
    private readonly List<IDevicePlugin> _plugins = new();
    /// <summary>
    /// The role dictionaries are keyed by the id passed to LoadPluginAsync, and one plugin can sit
    /// in several of them at once, for example a device that is both amplifier and tuner.
    /// </summary>
    private readonly Dictionary<string, IAmplifierPlugin> _amplifierPlugins = new();
    private readonly Dictionary<string, ITunerPlugin> _tunerPlugins = new();
    private readonly Dictionary<string, IGpioOutputPlugin> _gpioPlugins = new();
    /// <summary>
    /// Held only for short copies and mutations, never across an await, since C# does not allow
    /// await inside a lock block.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Handed to every plugin at creation and to InitializeAsync; StartAllAsync also checks it
    /// before each start.
    /// </summary>
    private readonly CancellationToken _cancellationToken;
    private readonly PluginLoader _pluginLoader;
    /// <summary>
    /// Set once by Dispose. LoadPluginAsync checks it on entry and again under the lock, which
    /// catches a Dispose that ran during the initialization await.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Event raised when meter data is received from any plugin
    /// </summary>
    public event EventHandler<MeterDataEventArgs>? MeterDataReceived;

    /// <summary>
    /// Event raised when amplifier status changes
    /// </summary>
    public event EventHandler<AmplifierStatusEventArgs>? AmplifierStatusChanged;

    /// <summary>
    /// Event raised when tuner status changes
    /// </summary>
    public event EventHandler<TunerStatusEventArgs>? TunerStatusChanged;

    /// <summary>
    /// Event raised when plugin connection state changes
    /// </summary>
    public event EventHandler<PluginConnectionStateChangedEventArgs>? PluginConnectionStateChanged;

    public PluginManager(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
        _pluginLoader = new PluginLoader();
    }

    /// <summary>
    /// Discover all available plugins including built-in ones
    /// </summary>
    /// <param name="externalPluginsPath">Path to the external plugins directory</param>
    public IReadOnlyList<PluginInfo> DiscoverPlugins(string? externalPluginsPath = null)
    {
        // Built-in plugins are listed first and external ones appended; a null or empty path skips
        // the external scan entirely.
        var plugins = new List<PluginInfo>();

        // Get built-in plugins
        plugins.AddRange(PluginFactory.GetAvailablePlugins());

        // Get external plugins
        if (!string.IsNullOrEmpty(externalPluginsPath))
        {
            var externalPlugins = _pluginLoader.DiscoverPlugins(externalPluginsPath);
            plugins.AddRange(externalPlugins);
        }

        // The log reports the combined count alongside the built-in count, which is fetched from
        // the factory a second time.
        Logger.LogInfo(la.pf.Bz(), la.pf.bA() + plugins.Count + la.pf.ba() + PluginFactory.GetAvailablePlugins().Count + la.pf.bB());

        return plugins;
    }

    /// <summary>
    /// Load and initialize a plugin by its ID
    /// </summary>
    public async Task LoadPluginAsync(string pluginId, IPluginConfiguration? configuration)
    {
        // After Dispose, a load request only logs an error and returns, without throwing.
        if (_disposed)
        {
            Logger.LogError(la.pf.Bz(), la.pf.HU());
            return;
        }

        Logger.LogInfo(la.pf.Bz(), la.pf.Hu() + pluginId);

        // Try built-in plugins first
        IDevicePlugin? plugin = PluginFactory.CreatePlugin(pluginId, _cancellationToken);

        // If not found, try external plugins
        if (plugin == null)
        {
            // External plugins are tried only when the factory returns null, so a built-in id
            // takes precedence over an external plugin with the same id.
            plugin = _pluginLoader.CreatePlugin(pluginId, _cancellationToken);
        }

        // An unknown id is logged and thrown as InvalidOperationException; nothing has been
        // subscribed or registered yet.
        if (plugin == null)
        {
            Logger.LogError(la.pf.Bz(), la.pf.HV() + pluginId);
            throw new InvalidOperationException(la.pf.Hv() + pluginId + la.pf.fR());
        }

        // Initialize the plugin; one that fails is disposed, as it is tracked nowhere
        try
        {
            // Initialization runs before any registration, so a plugin whose InitializeAsync
            // throws never appears in the list. The original exception reaches the caller after
            // the plugin is disposed.
            await plugin.InitializeAsync(configuration, _cancellationToken);
        }
        catch
        {
            plugin.Dispose();
            throw;
        }

        // Subscribe to plugin events
        SubscribeToPluginEvents(plugin);

        // Register specialized interfaces
        lock (_lock)
        {
            // Dispose ran while the plugin was initializing and found nothing to tear down.
            if (_disposed)
            {
                // Events were attached just above, so they are detached before disposal. The
                // caller gets a normal return, not an exception.
                UnsubscribeFromPluginEvents(plugin);
                plugin.Dispose();
                return;
            }

            // The role checks below are independent ifs, so a plugin implementing several
            // interfaces is filed under each. The indexer silently replaces an entry that already
            // has the same id.
            _plugins.Add(plugin);

            if (plugin is IAmplifierPlugin amplifierPlugin)
            {
                _amplifierPlugins[pluginId] = amplifierPlugin;
                Logger.LogInfo(la.pf.Bz(), la.pf.HW() + pluginId);
            }

            if (plugin is ITunerPlugin tunerPlugin)
            {
                _tunerPlugins[pluginId] = tunerPlugin;
                Logger.LogInfo(la.pf.Bz(), la.pf.Hw() + pluginId);
            }

            if (plugin is IGpioOutputPlugin gpioPlugin)
            {
                _gpioPlugins[pluginId] = gpioPlugin;
                Logger.LogInfo(la.pf.Bz(), la.pf.HX() + pluginId);
            }
        }

        // Success is logged only after the plugin is fully registered.
        Logger.LogInfo(la.pf.Bz(), la.pf.Hx() + pluginId);
    }

    /// <summary>
    /// Unload a plugin by its ID
    /// </summary>
    public async Task UnloadPluginAsync(string pluginId)
    {
        IDevicePlugin? plugin;

        lock (_lock)
        {
            // The lookup matches Info.Id; when nothing matches, the call logs a warning and
            // returns without error.
            plugin = _plugins.FirstOrDefault(p => p.Info.Id == pluginId);
            if (plugin == null)
            {
                Logger.LogWarning(la.pf.Bz(), la.pf.he() + pluginId);
                return;
            }

            // Removal happens under the lock and before stopping, so later snapshots taken by
            // StartAllAsync or StopAllAsync no longer include this plugin. Dictionary removals
            // with an absent key are harmless no-ops.
            _plugins.Remove(plugin);
            _amplifierPlugins.Remove(pluginId);
            _tunerPlugins.Remove(pluginId);
            _gpioPlugins.Remove(pluginId);
        }

        // Handlers are detached before StopAsync, so events the plugin raises while stopping are
        // not forwarded.
        UnsubscribeFromPluginEvents(plugin);

        try
        {
            // A failing stop is logged rather than rethrown, so Dispose below still runs.
            await plugin.StopAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(la.pf.Bz(), la.pf.hE() + pluginId + la.pf.BH() + ex.Message);
        }

        plugin.Dispose();
        Logger.LogInfo(la.pf.Bz(), la.pf.hF() + pluginId);
    }

    /// <summary>
    /// Start all loaded plugins
    /// </summary>
    public async Task StartAllAsync()
    {
        // Disposal is reported as an error and a cancelled token as info; either way no plugin is
        // started.
        if (_disposed)
        {
            Logger.LogError(la.pf.Bz(), la.pf.HZ());
            return;
        }

        if (_cancellationToken.IsCancellationRequested)
        {
            Logger.LogInfo(la.pf.Bz(), la.pf.Hz());
            return;
        }

        List<IDevicePlugin> pluginsToStart;
        lock (_lock)
        {
            // The copy lets loads and unloads proceed during the awaits below without modifying
            // the list being enumerated.
            pluginsToStart = _plugins.ToList();
        }

        Logger.LogInfo(la.pf.Bz(), la.pf.hA() + pluginsToStart.Count + la.pf.ha());

        foreach (var plugin in pluginsToStart)
        {
            // With three plugins, if the second's StartAsync throws OperationCanceledException,
            // the loop ends and the third stays unstarted. If it throws any other exception
            // instead, that is logged and the third is still started.
            if (_cancellationToken.IsCancellationRequested)
            {
                Logger.LogInfo(la.pf.Bz(), la.pf.hB());
                break;
            }

            try
            {
                Logger.LogInfo(la.pf.Bz(), la.pf.hb() + plugin.Info.Id);
                await plugin.StartAsync();
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo(la.pf.Bz(), la.pf.hC() + plugin.Info.Id);
                break;
            }
            catch (Exception ex)
            {
                Logger.LogError(la.pf.Bz(), la.pf.hc() + plugin.Info.Id + la.pf.BH() + ex.Message);
                // Continue starting other plugins even if one fails
            }
        }
    }

    /// <summary>
    /// Stop all loaded plugins
    /// </summary>
    public async Task StopAllAsync()
    {
        List<IDevicePlugin> pluginsToStop;
        lock (_lock)
        {
            // No disposal or cancellation guard applies here. Every plugin in the snapshot gets
            // StopAsync, and each stays loaded afterwards.
            pluginsToStop = _plugins.ToList();
        }

        Logger.LogInfo(la.pf.Bz(), la.pf.hD() + pluginsToStop.Count + la.pf.ha());

        foreach (var plugin in pluginsToStop)
        {
            try
            {
                await plugin.StopAsync();
                Logger.LogInfo(la.pf.Bz(), la.pf.hd() + plugin.Info.Id);
            }
            catch (Exception ex)
            {
                Logger.LogError(la.pf.Bz(), la.pf.hE() + plugin.Info.Id + la.pf.BH() + ex.Message);
            }
        }
    }

    /// <summary>
    /// Wakeup all amplifier plugins
    /// </summary>
    public async Task WakeupAmplifiersAsync()
    {
        List<IAmplifierPlugin> amplifiers;
        lock (_lock)
        {
            // Amplifiers are woken one at a time in snapshot order; a failure is logged and the
            // rest are still woken.
            amplifiers = _amplifierPlugins.Values.ToList();
        }

        foreach (var amplifier in amplifiers)
        {
            try
            {
                await amplifier.WakeupDeviceAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(la.pf.Bz(), la.pf.hf() + amplifier.Info.Id + la.pf.BH() + ex.Message);
            }
        }
    }

    /// <summary>
    /// Shutdown all amplifier plugins
    /// </summary>
    public async Task ShutdownAmplifiersAsync()
    {
        List<IAmplifierPlugin> amplifiers;
        lock (_lock)
        {
            // Mirrors WakeupAmplifiersAsync, calling ShutdownDeviceAsync on each amplifier in
            // turn.
            amplifiers = _amplifierPlugins.Values.ToList();
        }

        foreach (var amplifier in amplifiers)
        {
            try
            {
                await amplifier.ShutdownDeviceAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(la.pf.Bz(), la.pf.HY() + amplifier.Info.Id + la.pf.BH() + ex.Message);
            }
        }
    }

    /// <summary>
    /// Wakeup all tuner plugins (non-amplifier)
    /// </summary>
    public async Task WakeupTunersAsync()
    {
        List<ITunerPlugin> tuners;
        lock (_lock)
        {
            tuners = _tunerPlugins.Values.ToList();
        }

        foreach (var tuner in tuners)
        {
            // A tuner that is also an amplifier is skipped because the amplifier methods already
            // cover it, so running both wakeup methods reaches such a device once.
            if (tuner is IAmplifierPlugin)
                continue;

            try
            {
                await tuner.WakeupDeviceAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(la.pf.Bz(), la.pf.hG() + tuner.Info.Id + la.pf.BH() + ex.Message);
            }
        }
    }

    /// <summary>
    /// Shutdown all tuner plugins (non-amplifier)
    /// </summary>
    public async Task ShutdownTunersAsync()
    {
        List<ITunerPlugin> tuners;
        lock (_lock)
        {
            tuners = _tunerPlugins.Values.ToList();
        }

        foreach (var tuner in tuners)
        {
            // Same exclusion as WakeupTunersAsync, so a combined device gets a single shutdown
            // call.
            if (tuner is IAmplifierPlugin)
                continue;

            try
            {
                await tuner.ShutdownDeviceAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(la.pf.Bz(), la.pf.Hy() + tuner.Info.Id + la.pf.BH() + ex.Message);
            }
        }
    }

    /// <summary>
    /// Get the first available amplifier plugin
    /// </summary>
    public IAmplifierPlugin? GetAmplifierPlugin(string? pluginId = null)
    {
        lock (_lock)
        {
            // With an id, the result is an exact lookup that yields null when the id is absent.
            // Without one, it is whichever entry the dictionary enumerates first, or null when
            // none is registered.
            if (pluginId != null)
            {
                return _amplifierPlugins.TryGetValue(pluginId, out var plugin) ? plugin : null;
            }
            return _amplifierPlugins.Values.FirstOrDefault();
        }
    }

    /// <summary>
    /// Get the first available tuner plugin
    /// </summary>
    public ITunerPlugin? GetTunerPlugin(string? pluginId = null)
    {
        lock (_lock)
        {
            if (pluginId != null)
            {
                return _tunerPlugins.TryGetValue(pluginId, out var plugin) ? plugin : null;
            }
            return _tunerPlugins.Values.FirstOrDefault();
        }
    }

    /// <summary>
    /// Get the first available GPIO plugin
    /// </summary>
    public IGpioOutputPlugin? GetGpioPlugin(string? pluginId = null)
    {
        lock (_lock)
        {
            if (pluginId != null)
            {
                return _gpioPlugins.TryGetValue(pluginId, out var plugin) ? plugin : null;
            }
            return _gpioPlugins.Values.FirstOrDefault();
        }
    }

    /// <summary>
    /// Get all GPIO plugins
    /// </summary>
    public IReadOnlyList<IGpioOutputPlugin> GetAllGpioPlugins()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can hold it safely while plugins are loaded or unloaded.
            return _gpioPlugins.Values.ToList();
        }
    }

    /// <summary>
    /// Get all loaded plugins
    /// </summary>
    public IReadOnlyList<IDevicePlugin> GetAllPlugins()
    {
        lock (_lock)
        {
            return _plugins.ToList();
        }
    }

    /// <summary>
    /// Check if a plugin is loaded
    /// </summary>
    public bool IsPluginLoaded(string pluginId)
    {
        lock (_lock)
        {
            // Matches on Info.Id, the same key UnloadPluginAsync searches by.
            return _plugins.Any(p => p.Info.Id == pluginId);
        }
    }

    /// <summary>
    /// The base events are always attached, and the role events are attached according to the
    /// interfaces the plugin implements. Each += here has a matching -= in
    /// UnsubscribeFromPluginEvents, and the two must stay in step.
    /// </summary>
    private void SubscribeToPluginEvents(IDevicePlugin plugin)
    {
        plugin.MeterDataAvailable += OnPluginMeterDataAvailable;
        plugin.ConnectionStateChanged += OnPluginConnectionStateChanged;

        if (plugin is IAmplifierPlugin amplifierPlugin)
        {
            amplifierPlugin.StatusChanged += OnAmplifierStatusChanged;
        }

        if (plugin is ITunerPlugin tunerPlugin)
        {
            tunerPlugin.TunerStatusChanged += OnTunerStatusChanged;
        }
    }

    private void UnsubscribeFromPluginEvents(IDevicePlugin plugin)
    {
        plugin.MeterDataAvailable -= OnPluginMeterDataAvailable;
        plugin.ConnectionStateChanged -= OnPluginConnectionStateChanged;

        if (plugin is IAmplifierPlugin amplifierPlugin)
        {
            amplifierPlugin.StatusChanged -= OnAmplifierStatusChanged;
        }

        if (plugin is ITunerPlugin tunerPlugin)
        {
            tunerPlugin.TunerStatusChanged -= OnTunerStatusChanged;
        }
    }

    private void OnPluginMeterDataAvailable(object? sender, MeterDataEventArgs e)
    {
        // Meter data is re-raised with the manager as sender. The three handlers below keep the
        // originating plugin as sender instead.
        MeterDataReceived?.Invoke(this, e);
    }

    private void OnPluginConnectionStateChanged(object? sender, PluginConnectionStateChangedEventArgs e)
    {
        PluginConnectionStateChanged?.Invoke(sender, e);
    }

    private void OnAmplifierStatusChanged(object? sender, AmplifierStatusEventArgs e)
    {
        AmplifierStatusChanged?.Invoke(sender, e);
    }

    private void OnTunerStatusChanged(object? sender, TunerStatusEventArgs e)
    {
        TunerStatusChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// A second call returns at once. The flag is set before taking the lock so that a
    /// LoadPluginAsync finishing initialization sees it under the lock and disposes its own plugin.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        lock (_lock)
        {
            foreach (var plugin in _plugins)
            {
                UnsubscribeFromPluginEvents(plugin);
                try
                {
                    // Plugins are disposed without StopAsync. Each disposal is wrapped in try, so
                    // one failure does not keep the others from being disposed.
                    plugin.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogError(la.pf.Bz(), la.pf.bb() + plugin.Info.Id + la.pf.BH() + ex.Message);
                }
            }
            _plugins.Clear();
            _amplifierPlugins.Clear();
            _tunerPlugins.Clear();
            _gpioPlugins.Clear();
        }

        // The loader is disposed only after every plugin it may have created has been disposed.
        _pluginLoader.Dispose();

        // Clearing the events releases all outside subscribers, so nothing is raised to them after
        // disposal.
        MeterDataReceived = null;
        AmplifierStatusChanged = null;
        TunerStatusChanged = null;
        PluginConnectionStateChanged = null;

        Logger.LogInfo(la.pf.Bz(), la.pf.bC());
    }
}

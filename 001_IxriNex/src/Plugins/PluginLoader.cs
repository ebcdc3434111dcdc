using System.Reflection;
using IxriNex.Common;
using IxriNex.Plugins.Core;

namespace IxriNex.Plugins;

/// <summary>
/// Finds plugins in the assemblies of an external plugins folder, the same way PluginFactory finds
/// the built-in ones.
/// </summary>
public sealed class PluginLoader : IDisposable
{
	private const string LogTag = "PluginLoader";

	private readonly Dictionary<string, (Type Type, PluginInfo Info)> _plugins = new(StringComparer.OrdinalIgnoreCase);

	public IReadOnlyList<PluginInfo> DiscoverPlugins(string pluginsPath)
	{
		if (!Directory.Exists(pluginsPath))
			return [];

		foreach (var file in Directory.GetFiles(pluginsPath, "*.dll"))
		{
			try
			{
				foreach (var plugin in PluginFactory.FindPlugins(Assembly.LoadFrom(file)))
					_plugins[plugin.Key] = plugin.Value;
			}
			catch (Exception ex)
			{
				Logger.LogError(LogTag, $"Could not load plugins from {file}: {ex.Message}");
			}
		}

		return _plugins.Values.Select(p => p.Info).ToList();
	}

	/// <summary>
	/// Null unless DiscoverPlugins found a plugin with this id.
	/// </summary>
	public IDevicePlugin? CreatePlugin(string pluginId, CancellationToken cancellationToken) =>
		_plugins.TryGetValue(pluginId, out var plugin)
			? (IDevicePlugin)Activator.CreateInstance(plugin.Type, cancellationToken)!
			: null;

	public void Dispose() => _plugins.Clear();
}

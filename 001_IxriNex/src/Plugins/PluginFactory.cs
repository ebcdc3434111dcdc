using System.Reflection;
using IxriNex.Common;
using IxriNex.Plugins.Core;

namespace IxriNex.Plugins;

/// <summary>
/// Creates the built-in plugins: every class of this assembly that carries a PluginInfo attribute
/// and takes the plugin-lifetime CancellationToken in its constructor.
/// </summary>
public static class PluginFactory
{
	private const string LogTag = "PluginFactory";

	private static readonly Dictionary<string, (Type Type, PluginInfo Info)> BuiltIn = FindPlugins(typeof(PluginFactory).Assembly);

	public static IReadOnlyList<PluginInfo> GetAvailablePlugins() => BuiltIn.Values.Select(p => p.Info).ToList();

	public static PluginInfo? GetPluginInfo(string pluginId) =>
		BuiltIn.TryGetValue(pluginId, out var plugin) ? plugin.Info : null;

	/// <summary>
	/// Null when no built-in plugin has this id.
	/// </summary>
	public static IDevicePlugin? CreatePlugin(string pluginId, CancellationToken cancellationToken)
	{
		if (!BuiltIn.TryGetValue(pluginId, out var plugin))
			return null;

		Logger.LogVerbose(LogTag, "Creating plugin " + pluginId);
		return (IDevicePlugin)Activator.CreateInstance(plugin.Type, cancellationToken)!;
	}

	/// <summary>
	/// Plugin classes of an assembly by plugin id, ignoring case.
	/// </summary>
	internal static Dictionary<string, (Type Type, PluginInfo Info)> FindPlugins(Assembly assembly)
	{
		var plugins = new Dictionary<string, (Type, PluginInfo)>(StringComparer.OrdinalIgnoreCase);
		foreach (var type in assembly.GetTypes())
		{
			var attribute = type.GetCustomAttribute<PluginInfoAttribute>();
			if (attribute != null && !type.IsAbstract && typeof(IDevicePlugin).IsAssignableFrom(type)
				&& type.GetConstructor([typeof(CancellationToken)]) != null)
			{
				plugins[attribute.PluginId] = (type, attribute.ToPluginInfo());
			}
		}
		return plugins;
	}
}

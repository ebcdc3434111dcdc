namespace IxriNex.Plugins.Core;

/// <summary>
/// Represents information about a device plugin.
/// </summary>
public class PluginInfo
{
	/// <summary>
	/// Unique identifier for this plugin.
	/// </summary>
	public string Id { get; set; } = string.Empty;

	/// <summary>
	/// Display name of the plugin.
	/// </summary>
	public string Name { get; set; } = string.Empty;

	/// <summary>
	/// Version of the plugin (e.g., "1.0.0").
	/// </summary>
	public string Version { get; set; } = string.Empty;

	/// <summary>
	/// Manufacturer name.
	/// </summary>
	public string Manufacturer { get; set; } = string.Empty;

	/// <summary>
	/// Optional description.
	/// </summary>
	public string Description { get; set; } = string.Empty;

	/// <summary>
	/// Device capabilities this plugin provides (Amplifier, Tuner, or both).
	/// </summary>
	public PluginCapability Capability { get; set; }

	/// <summary>
	/// The type of configuration this plugin requires (e.g., typeof(PikatronicsConfiguration)).
	/// </summary>
	public Type? ConfigurationType { get; set; }

	/// <summary>
	/// UI sections this plugin contributes to the Amplifier Settings screen.
	/// Multiple contributions to the same section stack vertically in plugin-load order.
	/// </summary>
	public PluginUiSection UiSections { get; set; }
}

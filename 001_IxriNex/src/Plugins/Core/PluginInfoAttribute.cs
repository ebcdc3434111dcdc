namespace IxriNex.Plugins.Core;

/// <summary>
/// Marks a class as a device plugin; PluginFactory and PluginLoader find plugins by it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PluginInfoAttribute : Attribute
{
	public PluginInfoAttribute(string pluginId, string displayName)
	{
		this.PluginId = pluginId;
		this.DisplayName = displayName;
	}

	public string PluginId { get; }

	public string DisplayName { get; }

	public string Version { get; set; } = string.Empty;

	public string Manufacturer { get; set; } = string.Empty;

	public PluginCapability Capability { get; set; }

	public string Description { get; set; } = string.Empty;

	public PluginUiSection UiSections { get; set; }

	/// <summary>
	/// Properties the attribute leaves unset arrive as empty strings or zero values.
	/// </summary>
	public PluginInfo ToPluginInfo() => new PluginInfo
	{
		Id = this.PluginId,
		Name = this.DisplayName,
		Version = this.Version,
		Manufacturer = this.Manufacturer,
		Capability = this.Capability,
		Description = this.Description,
		UiSections = this.UiSections
	};
}

namespace IxriNex.Plugins.Core;

/// <summary>
/// Event args for plugin connection state changes.
/// </summary>
public class PluginConnectionStateChangedEventArgs : EventArgs
{
	/// <summary>
	/// Previous connection state.
	/// </summary>
	public PluginConnectionState PreviousState { get; }

	/// <summary>
	/// Current connection state.
	/// </summary>
	public PluginConnectionState CurrentState { get; }

	/// <summary>
	/// Error message if state changed due to error.
	/// </summary>
	public string? ErrorMessage { get; }

	/// <summary>
	/// errorMessage defaults to null, so ordinary transitions carry no text; nothing checks that
	/// the previous and current states differ.
	/// </summary>
	public PluginConnectionStateChangedEventArgs(
		PluginConnectionState previousState,
		PluginConnectionState currentState,
		string? errorMessage = null)
	{
		this.PreviousState = previousState;
		this.CurrentState = currentState;
		this.ErrorMessage = errorMessage;
	}
}

namespace IxriNex.Controllers
{
	/// <summary>
	/// The bridge states the service reports, followed by the /api/data command words it parses
	/// with Enum.TryParse. Undefined is 0: the state before the service sets its first one, and the
	/// answer to a word that names no command.
	/// </summary>
	public enum BridgeState
	{
		Undefined,
		Initializing,
		Starting,
		BridgeConfigured,
		Stopping,
		Stopped,
		Restarting,
		CoolingDown,
		StartFailure,
		AwaitingLicenseConfirmation,

		// Command words
		Start,
		Stop,
		Restart,
		Status,
		DiscoveredRadios,
		SendToast,
		LicenseStatus
	}
}

/*
 * Adapts the shared TCP server base for the emulator: each received text and its client are
 * wrapped in EmuAmpDataReceivedEventArgs, the server names itself for the base, and it supplies a
 * banner built from the firmware version.
 */
using System.Net.Sockets;
using IxriNex.Common;
using IxriNex.CommonBase;

namespace IxriNex.PGXL;

public class PgTcpServer : BaseTcpServer<EmuAmpDataReceivedEventArgs>
{
	// Bridge business state
	public string CurrentAmplifierState
	{
		get => this._currentAmplifierState;
		set => this._currentAmplifierState = value;
	}

	private string _currentAmplifierState = "STANDBY";

	public PgTcpServer(int port, CancellationToken emuToken) : base(port, emuToken) { }

	protected override EmuAmpDataReceivedEventArgs CreateDataReceivedEventArgs(string data, TcpClient client)
	{
		return new EmuAmpDataReceivedEventArgs(data, client);
	}

	protected override string GetServerTypePrefix()
	{
		return "EMU TCP Server";
	}

	/// <summary>
	/// Sends welcome banner to newly connected client
	/// </summary>
	protected override string? GetConnectionBanner()
	{
		// Settings.AmpFwVersion is read on each call.
		return "V" + Settings.AmpFwVersion;
	}
}

/*
 * Adapts the generic TCP server for the emulated tuner by supplying the event args for received
 * text, the log prefix, the greeting banner and Info log levels.
 */
using System.Net.Sockets;
using System.Threading;
using IxriNex.CommonBase;
using IxriNex.Common; // For LogLevel
using static IxriNex.Common.Settings;

namespace IxriNex.TGXL
{
	public class TgTcpServer : BaseTcpServer<EmuTunerDataReceivedEventArgs>
	{
		public TgTcpServer(int port, CancellationToken emuToken) : base(port, emuToken) { }

		protected override EmuTunerDataReceivedEventArgs CreateDataReceivedEventArgs(string data, TcpClient client)
			=> new EmuTunerDataReceivedEventArgs(data, client);

		protected override string GetServerTypePrefix() => "EMU TUNER TCP Server";

		/// <summary>
		/// The banner reads the TunerFwVersion setting each time it is built.
		/// </summary>
		protected override string GetConnectionBanner() => "TG-44-XL:" + TunerFwVersion;

		protected override LogLevel GetStartLogLevel() => LogLevel.Info;

		protected override LogLevel GetClientConnectionLogLevel() => LogLevel.Info;
	}
}

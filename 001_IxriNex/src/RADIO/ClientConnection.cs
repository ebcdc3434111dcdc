/*
 * Wraps one accepted TcpClient, giving it a process-wide numeric id and a loopback flag that are
 * fixed at construction. IsConnected and Close act on that socket.
 */
using IxriNex.Common;
using System;
using System.Net.Sockets;
using System.Threading;

namespace IxriNex.RADIO
{
	public class ClientConnection
	{
		private static int AllClientCount = 0;
		private readonly bool isLocal;

		private readonly int thisClientId;
		private readonly TcpClient tcpClient;
		public int Id => thisClientId;
		public bool IsLocal => isLocal;
		public TcpClient Client => tcpClient;

		public ClientConnection(TcpClient client)
		{
			this.tcpClient = client ?? throw new ArgumentNullException(nameof(client));
			isLocal = Client?.Client?.RemoteEndPoint?.ToString().StartsWith("127.0.0.1") ?? false;
			// Interlocked keeps ids distinct when clients connect on several threads at once; the
			// first client gets 1.
			thisClientId = Interlocked.Increment(ref AllClientCount);
			var localString = (isLocal == true) ? $"Local" : $"External";
			Logger.LogVerbose("Clients", $"{localString} client connected on this channel, ID={Id}, Endpoint={Client?.Client?.RemoteEndPoint}");
		}

		public bool IsConnected => Client?.Connected ?? false;

		public void Close()
		{
			Logger.LogLudicrous("Clients", "Closing client connection object");
			try
			{
				// Any exception from closing is swallowed, so Close never throws.
				Client?.Close();
			}
			catch { }
		}
	}
}

using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IxriNex.Helpers;

/// <summary>
/// Gets the time by SNTP from the default gateways of this machine's networks, which commonly
/// serve time on a local network; it names no server of its own.
/// </summary>
public class NetworkTimeHelper
{
	private const int NtpPort = 123;
	private const int TimeoutMs = 2000;
	private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// The local time from the first gateway that answers, or null when none does.
	/// </summary>
	public async Task<DateTime?> GetNetworkTimeAsync()
	{
		var gateways = NetworkInterface.GetAllNetworkInterfaces()
			.Where(nic => nic.OperationalStatus == OperationalStatus.Up)
			.SelectMany(nic => nic.GetIPProperties().GatewayAddresses)
			.Select(gateway => gateway.Address)
			.Where(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))
			.Distinct();

		foreach (IPAddress gateway in gateways)
		{
			DateTime? time = await QueryAsync(gateway);
			if (time.HasValue)
				return time;
		}

		return null;
	}

	private static async Task<DateTime?> QueryAsync(IPAddress server)
	{
		using var udp = new UdpClient(AddressFamily.InterNetwork);
		using var cts = new CancellationTokenSource(TimeoutMs);
		byte[] request = new byte[48];
		request[0] = 0x1B; // version 3, client mode

		try
		{
			await udp.SendAsync(request, new IPEndPoint(server, NtpPort), cts.Token);
			byte[] reply = (await udp.ReceiveAsync(cts.Token)).Buffer;
			if (reply.Length < 48)
				return null;

			// Transmit timestamp: seconds since 1900 and a 32-bit fraction, big-endian.
			uint seconds = BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(40));
			uint fraction = BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(44));
			return seconds == 0 ? null : NtpEpoch.AddSeconds(seconds + fraction / 4294967296.0).ToLocalTime();
		}
		catch (Exception ex) when (ex is OperationCanceledException or SocketException)
		{
			return null;
		}
	}
}

using System.Net;

namespace IxriNex.Helpers;

/// <summary>
/// Address and port of a socket end point for log lines; an end point that is not an IP end point
/// (or null) gives an empty address and port 0.
/// </summary>
public static class IPEndPointExtensions
{
	public static string GetIP(this EndPoint? endPoint) => (endPoint as IPEndPoint)?.Address.ToString() ?? string.Empty;

	public static int GetPort(this EndPoint? endPoint) => (endPoint as IPEndPoint)?.Port ?? 0;
}

using System.Net.Sockets;
using System.Text;

namespace IxriNex.Helpers;

/// <summary>
/// Reads ASCII lines from a network stream with blocking reads. The stream's ReadTimeout bounds
/// each call, so the caller gets control back at least that often.
/// </summary>
public sealed class NetworkLineReaderSync
{
	private readonly NetworkStream _stream;
	private readonly byte[] _buffer;
	private readonly StringBuilder _pending = new();

	public NetworkLineReaderSync(NetworkStream stream, int bufferSize)
	{
		_stream = stream;
		_buffer = new byte[bufferSize];
	}

	/// <summary>
	/// Returning false ends the wait for a line, as if the stream had ended.
	/// </summary>
	public Func<bool>? IsConnectedCheck { get; set; }

	/// <summary>
	/// The next line without its line end; empty when no whole line came within the ReadTimeout;
	/// null when the stream ended, the token was cancelled or <see cref="IsConnectedCheck"/> said
	/// the link is down. Bytes after the line are kept for the next call. A read error other than a
	/// timeout is thrown.
	/// </summary>
	public string? ReadLineSync(CancellationToken token)
	{
		while (true)
		{
			var text = _pending.ToString();
			var newline = text.IndexOf('\n');
			if (newline >= 0)
			{
				_pending.Remove(0, newline + 1);
				return text[..newline].TrimEnd('\r');
			}

			if (token.IsCancellationRequested || IsConnectedCheck?.Invoke() == false)
				return null;

			int count;
			try
			{
				count = _stream.Read(_buffer, 0, _buffer.Length);
			}
			catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
			{
				return string.Empty;
			}

			if (count == 0)
				return null;
			_pending.Append(Encoding.ASCII.GetString(_buffer, 0, count));
		}
	}
}

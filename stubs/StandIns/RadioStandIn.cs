// Stand-in for the radio, not the real device: everything on 127.0.0.1. It
// - sends a discovery packet in the RadioDiscoveryPacket format ("V<version> discover <app> ip=...
//   port=... serial=... nickname=... callsign=...") every --interval seconds (3) to
//   --discovery-address:--discovery-port (127.0.0.1:5000, where RadioDiscovery listens);
// - accepts the radio clients' TCP API connections on --port (4992) and prints what each sends;
//   the API's command words, prefixes and line ends are hidden strings, so it answers nothing and
//   prints what arrives as it arrives, split at real line ends;
// - prints each VITA-49 packet reaching UDP --port - 1: header fields, then meter id and raw value
//   per word, with the value read as fixed point with 7 and with 6 fraction bits;
// - hears the PGXL and TGXL discovery broadcasts on UDP --pg-discovery-port (9008) and
//   --tg-discovery-port (9010), connects to the address each names on TCP --pgxl-port (9008) or
//   --tgxl-port (9010), sends each --pg-send / --tg-send line (repeatable; "hello" when none is
//   given) once after connecting, and prints the banner and what the server answers. The radio's
//   own words to these servers are not known here, so the lines are plain text.
// Also: --serial, --nickname, --callsign, --version. Values go into the packet as given (no spaces).
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class RadioStandIn
{
    public static async Task<int> Run(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is int i and >= 0 ? args[i + 1] : fallback;
        string[] All(string name) => args.Where((a, i) => i > 0 && args[i - 1] == name).DefaultIfEmpty("hello").ToArray();
        int port = int.Parse(Option("--port", "4992"));
        var discovery = new IPEndPoint(IPAddress.Parse(Option("--discovery-address", "127.0.0.1")), int.Parse(Option("--discovery-port", "5000")));
        string packet = $"V{Option("--version", "1.0.0.0")} discover radio-standin ip=127.0.0.1 port={port} " +
                        $"serial={Option("--serial", "STANDIN-0001")} nickname={Option("--nickname", "StandInRadio")} callsign={Option("--callsign", "N0CALL")}";

        var api = new TcpListener(IPAddress.Loopback, port);
        api.Start();
        var vita = new UdpClient(new IPEndPoint(IPAddress.Loopback, port - 1));
        Console.WriteLine($"radio stand-in: API on 127.0.0.1:{port}, VITA on UDP 127.0.0.1:{port - 1}, discovery to {discovery}");
        _ = Task.Run(() => PrintVita(vita));
        _ = Task.Run(() => HearDevice("PGXL", int.Parse(Option("--pg-discovery-port", "9008")), int.Parse(Option("--pgxl-port", "9008")), All("--pg-send")));
        _ = Task.Run(() => HearDevice("TGXL", int.Parse(Option("--tg-discovery-port", "9010")), int.Parse(Option("--tgxl-port", "9010")), All("--tg-send")));
        _ = Task.Run(() => AcceptApi(api));

        using var sender = new UdpClient();
        var interval = TimeSpan.FromSeconds(double.Parse(Option("--interval", "3")));
        Console.WriteLine("discovery: " + packet);
        while (true)
        {
            await sender.SendAsync(Encoding.UTF8.GetBytes(packet), discovery);
            await Task.Delay(interval);
        }
    }

    private static async Task AcceptApi(TcpListener api)
    {
        for (int n = 1; ; n++)
        {
            var client = await api.AcceptTcpClientAsync();
            var name = $"api#{n}";
            _ = Task.Run(() => Print(name, client));
        }
    }

    /// <summary>
    /// Prints what a connection sends until it closes, one output line per received line or chunk.
    /// </summary>
    private static async Task Print(string name, TcpClient client)
    {
        Console.WriteLine($"{name} connected from {client.Client.RemoteEndPoint}");
        var buffer = new byte[4096];
        try
        {
            var stream = client.GetStream();
            for (int count; (count = await stream.ReadAsync(buffer)) > 0;)
                foreach (var line in Encoding.ASCII.GetString(buffer, 0, count).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    Console.WriteLine($"{name} < {line.TrimEnd('\r')}");
        }
        catch (IOException)
        {
        }
        client.Dispose();
        Console.WriteLine($"{name} closed");
    }

    /// <summary>
    /// Header: type (bits 31-28), class id flag (27), packet count (19-16), size in words (15-0),
    /// a stream id for the odd types, a class id of two words (OUI; information and packet class
    /// codes) when flagged; then one word per meter: id in the upper, signed value in the lower half.
    /// </summary>
    private static async Task PrintVita(UdpClient vita)
    {
        while (true)
        {
            var packet = (await vita.ReceiveAsync()).Buffer;
            uint Word(int index) => (uint)(packet[index * 4] << 24 | packet[index * 4 + 1] << 16 | packet[index * 4 + 2] << 8 | packet[index * 4 + 3]);
            if (packet.Length < 4)
                continue;
            uint first = Word(0);
            int type = (int)(first >> 28), next = 1;
            var text = new StringBuilder($"vita: {packet.Length} bytes, type {type}, class id flag {(first >> 27) & 1}, count {(first >> 16) & 0xF}, size {first & 0xFFFF} words");
            if (type % 2 == 1 && packet.Length >= 8)
                text.Append($", stream id 0x{Word(next++):X8}");
            if (((first >> 27) & 1) == 1 && packet.Length >= (next + 2) * 4)
            {
                text.Append($", class id OUI 0x{Word(next):X6} information class 0x{Word(next + 1) >> 16:X4} packet class 0x{Word(next + 1) & 0xFFFF:X4}");
                next += 2;
            }
            Console.WriteLine(text);
            for (; next * 4 + 3 < packet.Length; next++)
            {
                short value = (short)(Word(next) & 0xFFFF);
                Console.WriteLine($"  meter {Word(next) >> 16}: raw {value} (/128 = {value / 128.0:0.00}, /64 = {value / 64.0:0.00})");
            }
        }
    }

    /// <summary>
    /// Listens for one device's discovery broadcasts, prints each new one and connects to the
    /// address it names (the first IPv4 address among its words).
    /// </summary>
    private static async Task HearDevice(string device, int discoveryPort, int serverPort, string[] send)
    {
        var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
        string? last = null;
        Task? connection = null;
        while (true)
        {
            var message = Encoding.UTF8.GetString((await udp.ReceiveAsync()).Buffer);
            if (message != last)
                Console.WriteLine($"{device} discovery: {message}");
            last = message;
            var address = message.Split(' ', ';', '=').FirstOrDefault(w => w.Count(c => c == '.') == 3 && IPAddress.TryParse(w, out _));
            if (address == null || connection is { IsCompleted: false })
                continue;

            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(address, serverPort);
            }
            catch (SocketException ex)
            {
                Console.WriteLine($"{device} connect to {address}:{serverPort} failed: {ex.Message}");
                client.Dispose();
                continue;
            }
            connection = Print($"{device}@{address}:{serverPort}", client);
            foreach (var line in send)
            {
                Console.WriteLine($"{device}@{address}:{serverPort} > {line}");
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(line + "\n"));
            }
        }
    }
}

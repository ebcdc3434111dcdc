// Stand-in for the Elecraft KPA1500 amplifier with its built-in ATU, not the real device: a TCP
// device on 127.0.0.1 (--port, 1500 by default) serving one client at a time. It keeps power,
// operate/standby, PTT, frequency and band, ATU inline/bypass and tuning, antenna, forward power,
// SWR and temperature, prints each command it gets, answers queries ("^OS;") from that state and
// changes it on set commands ("^OS1;"). While off (after "^ON0;") it answers only "^ON;".
// A line "ptt" on standard input toggles the PTT input, as the radio's key line would. A tune
// ("^TU1;") takes 2 seconds and matches the antenna on that frequency (SWR 1.1 instead of 1.9).
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class Kpa1500StandIn
{
    private static readonly object Lock = new();
    private static readonly int[] BandEdgesKhz = [1800, 3500, 5300, 7000, 10100, 14000, 18000, 21000, 24800, 28000, 50000];
    private static bool on = true, operate, ptt, inline = true, tuning;
    private static int frequencyKhz = 14200, antenna = 1, tunedKhz;

    public static async Task<int> Run(string[] args)
    {
        int port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 1500;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"kpa1500 stand-in listening on 127.0.0.1:{port}");
        _ = Task.Run(() =>
        {
            while (Console.ReadLine() is string line)
                if (line.Trim() == "ptt")
                    lock (Lock)
                        Console.WriteLine("PTT " + ((ptt = !ptt) ? "on" : "off"));
        });
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync();
            Console.WriteLine($"connected: {client.Client.RemoteEndPoint}");
            await Serve(client.GetStream());
            Console.WriteLine("disconnected");
        }
    }

    private static async Task Serve(NetworkStream stream)
    {
        var buffer = new byte[1024];
        var text = new StringBuilder();
        try
        {
            int count;
            while ((count = await stream.ReadAsync(buffer)) > 0)
            {
                text.Append(Encoding.ASCII.GetString(buffer, 0, count));
                var reply = new StringBuilder();
                for (int end; (end = text.ToString().IndexOf(';')) >= 0; text.Remove(0, end + 1))
                {
                    var command = text.ToString(0, end).Trim();
                    Console.WriteLine("< " + command + ";");
                    lock (Lock)
                        reply.Append(Handle(command));
                }
                if (reply.Length > 0)
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply.ToString()));
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The reply to one command without its ';' ("" for set commands and unknown ones).
    /// </summary>
    private static string Handle(string command)
    {
        if (command.Length < 3 || command[0] != '^')
            return "";
        string name = command.Substring(1, 2), value = command.Substring(3);
        bool set = value.Length > 0;
        if (!on && name != "ON")
            return "";

        string Bit(ref bool field)
        {
            if (set)
                field = value == "1";
            return set ? "" : $"^{name}{(field ? 1 : 0)};";
        }

        switch (name)
        {
            case "ON":
                return Bit(ref on);
            case "OS":
                return Bit(ref operate);
            case "AT":
                return Bit(ref inline);
            case "TU":
                bool wasTuning = tuning;
                var reply = Bit(ref tuning);
                if (tuning && !wasTuning)
                    Task.Delay(2000).ContinueWith(_ =>
                    {
                        lock (Lock)
                            if (tuning)
                            {
                                tuning = false;
                                tunedKhz = frequencyKhz;
                                Console.WriteLine($"tune done on {frequencyKhz} kHz");
                            }
                    });
                return reply;
            case "TQ":
                return $"^TQ{(ptt ? 1 : 0)};";
            case "FL":
                return "^FL00;";
            case "TM":
                return "^TM035;";
            case "AN":
                if (set && int.TryParse(value, out var newAntenna))
                    antenna = newAntenna;
                return set ? "" : $"^AN{antenna};";
            case "FR":
                if (set && int.TryParse(value, out var newFrequency))
                    frequencyKhz = newFrequency;
                return set ? "" : $"^FR{frequencyKhz:D5};";
            case "BN":
                return $"^BN{Array.FindLastIndex(BandEdgesKhz, edge => edge <= frequencyKhz):D2};";
            case "WS":
                int watts = ptt ? (operate ? 1200 : 100) : 0;
                int swr = !ptt ? 0 : inline && tunedKhz == frequencyKhz ? 11 : 19;
                return $"^WS{watts:D4} {swr:D3};";
            default:
                return "";
        }
    }
}

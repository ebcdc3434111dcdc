// Stand-in for the Elecraft KPA500 amplifier, not the real device: a TCP device on 127.0.0.1
// (--port, 1501 by default) serving one client at a time, as a serial-to-network adapter in front of
// the amplifier would. It keeps power, operate/standby, PTT, band, fan and fault, prints each command
// it gets with its reply, answers the queries ("^OS;") from that state and changes it on set commands
// ("^OS1;", "^TR1;", "^BN05;", "^FC3;", "^FLC;"). Keyed in operate it reports 500 W at SWR 1.3,
// otherwise no power; the temperature stays at 35 C. "SWT44;" or "^ON0;" switch it off, after which
// it answers only "^ON;"; "RXM true false true;" or "^ON1;" switch it on. Options: --off starts it
// switched off, --fault N starts it with fault N, which keeps it in standby until "^FLC;".
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class Kpa500StandIn
{
    private static bool on, operate, ptt;
    private static int band = 5, fan = 1, fault, temperature = 35;

    public static async Task<int> Run(string[] args)
    {
        int Option(string name, int fallback) => Array.IndexOf(args, name) is int i and >= 0 ? int.Parse(args[i + 1]) : fallback;
        int port = Option("--port", 1501);
        fault = Option("--fault", 0);
        on = !args.Contains("--off");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"kpa500 stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync();
            Console.WriteLine($"connected: {client.Client.RemoteEndPoint}");
            await Task.Run(() => Serve(client.GetStream()));
            Console.WriteLine("disconnected");
        }
    }

    private static void Serve(NetworkStream stream)
    {
        var command = new StringBuilder();
        try
        {
            for (int c; (c = stream.ReadByte()) >= 0;)
            {
                if (c != ';')
                {
                    command.Append((char)c);
                    continue;
                }
                string text = command.ToString().Trim();
                command.Clear();
                string reply = Handle(text);
                Console.WriteLine("< " + text + ";" + (reply.Length > 0 ? "   > " + reply : ""));
                stream.Write(Encoding.ASCII.GetBytes(reply));
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The reply to one command given without its ';': "" for set commands and unknown ones.
    /// </summary>
    private static string Handle(string command)
    {
        if (command is "RXM true false true" or "^ON1")
            on = true;
        else if (command is "SWT44" or "^ON0")
            on = operate = ptt = false;
        if (command == "^ON")
            return $"^ON{(on ? 1 : 0)};";
        if (!on || command.Length < 3 || command[0] != '^')
            return "";

        string value = command.Substring(3);
        switch (command.Substring(1, 2), value)
        {
            case ("OS", ""): return $"^OS{(operate ? 1 : 0)};";
            case ("OS", "0" or "1"): operate = value == "1" && fault == 0; break;
            case ("TQ", ""): return $"^TQ{(ptt ? 1 : 0)};";
            case ("TR", "0" or "1"): ptt = value == "1"; break;
            case ("WS", ""): return ptt && operate ? "^WS500 013;" : "^WS000 000;";
            case ("TM", ""): return $"^TM{temperature:000};";
            case ("FL", ""): return $"^FL{fault:00};";
            case ("FL", "C"): fault = 0; break;
            case ("BN", ""): return $"^BN{band:00};";
            case ("BN", _) when int.TryParse(value, out int b) && b <= 10: band = b; break;
            case ("FC", ""): return $"^FC{fan};";
            case ("FC", _) when int.TryParse(value, out int f) && f <= 6: fan = f; break;
            case ("SN", ""): return "^SN01234;";
            case ("RV", ""): return "^RV01.54;";
        }
        return "";
    }
}

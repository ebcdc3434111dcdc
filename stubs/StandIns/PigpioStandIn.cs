// Stand-in for the PiGpio box (the GPIO outputs the PiGpio plugin drives over TCP), not the real
// device: listens on 127.0.0.1 (--port, 5555 by default), prints each PLAY and INFO line it gets,
// keeps each output's last PLAY value and prints the table of outputs when one changes.
using System.Net;
using System.Net.Sockets;

public static class PigpioStandIn
{
    public static async Task<int> Run(string[] args)
    {
        int port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 5555;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"pigpio stand-in listening on 127.0.0.1:{port}");
        var outputs = new SortedDictionary<string, string>();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client, outputs));
        }
    }

    private static async Task Serve(TcpClient client, SortedDictionary<string, string> outputs)
    {
        Console.WriteLine($"connected: {client.Client.RemoteEndPoint}");
        try
        {
            using var reader = new StreamReader(client.GetStream());
            while (await reader.ReadLineAsync() is string line)
            {
                Console.WriteLine("< " + line);
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3 || parts[0] != "PLAY")
                    continue;
                lock (outputs)
                {
                    if (outputs.TryGetValue(parts[1], out var old) && old == parts[2])
                        continue;
                    outputs[parts[1]] = parts[2];
                    Console.WriteLine("outputs:");
                    foreach (var output in outputs)
                        Console.WriteLine($"  {output.Key,-16} {output.Value}");
                }
            }
        }
        catch (IOException)
        {
        }
        client.Dispose();
        Console.WriteLine("disconnected");
    }
}

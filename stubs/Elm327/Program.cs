// Stand-in for an ELM327 OBD-II adapter on a car (a device this machine lacks): a TCP server on
// 127.0.0.1:PORT answering the AT commands and mode 01 PID requests the app sends, from a car
// state set by typed commands.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elm327;

public class Elm327Server
{
    const string Version = "ELM327 v1.5";
    static readonly int[] Served = { 0x04, 0x05, 0x0C, 0x0D, 0x11, 0x49, 0x5B };

    readonly TcpListener listener;
    readonly List<TcpClient> clients = new();
    volatile int speed, rpm, throttle, load, coolant = 90, soc = 60;

    public Elm327Server(int port)
    {
        Port = port;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port { get; }
    public int Speed { get => speed; set => speed = value; }
    public int Rpm { get => rpm; set => rpm = value; }
    public int Throttle { get => throttle; set => throttle = value; }
    public int Load { get => load; set => load = value; }
    public int Coolant { get => coolant; set => coolant = value; }
    public int Soc { get => soc; set => soc = value; }

    public void Start()
    {
        listener.Start();
        Task.Run(AcceptLoop);
    }

    public void Stop()
    {
        listener.Stop();
        lock (clients)
        {
            foreach (var c in clients) c.Close();
            clients.Clear();
        }
    }

    public bool Command(string line)
    {
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1 && parts[0] == "quit") return false;
        if (parts.Length == 2 && int.TryParse(parts[1], out int n))
        {
            switch (parts[0])
            {
                case "speed": Speed = n; return true;
                case "rpm": Rpm = n; return true;
                case "throttle": Throttle = n; return true;
                case "load": Load = n; return true;
                case "coolant": Coolant = n; return true;
                case "soc": Soc = n; return true;
            }
        }
        Console.WriteLine("?");
        return true;
    }

    async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            lock (clients) clients.Add(client);
            _ = Task.Run(() => Serve(client));
        }
    }

    async Task Serve(TcpClient client)
    {
        bool echo = true, spaces = true;
        var raw = new StringBuilder();
        var buffer = new byte[1024];
        try
        {
            var stream = client.GetStream();
            int n;
            while ((n = await stream.ReadAsync(buffer)) > 0)
            {
                foreach (char ch in Encoding.ASCII.GetString(buffer, 0, n))
                {
                    if (ch != '\r' && ch != '\n') { raw.Append(ch); continue; }
                    string text = raw.ToString();
                    raw.Clear();
                    string cmd = text.Replace(" ", "").ToUpperInvariant();
                    if (cmd.Length == 0) continue;
                    var reply = new StringBuilder();
                    if (echo) reply.Append(text).Append('\r');
                    var lines = Answer(cmd, ref echo, ref spaces);
                    foreach (var l in lines) reply.Append(l).Append('\r');
                    reply.Append("\r>");
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply.ToString()));
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
        finally
        {
            lock (clients) clients.Remove(client);
            client.Close();
        }
    }

    string[] Answer(string cmd, ref bool echo, ref bool spaces)
    {
        switch (cmd)
        {
            // Only echo and spaces are reset; a real ELM327 also resets its protocol, linefeeds
            // and other settings.
            case "ATZ": echo = spaces = true; return [Version];
            case "ATI": return [Version];
            case "ATD": echo = spaces = true; return ["OK"];
            case "ATE0": echo = false; return ["OK"];
            case "ATE1": echo = true; return ["OK"];
            case "ATS0": spaces = false; return ["OK"];
            case "ATS1": spaces = true; return ["OK"];
            // Fixed, whatever ATSP chose; a real adapter reports its current protocol.
            case "ATDP": return ["AUTO, ISO 15765-4 (CAN 11/500)"];
            // Accepted, but no linefeed is ever added after a carriage return, as a real ATL1
            // would.
            case "ATL0" or "ATL1" or "ATPC" or "ATKW0": return ["OK"];
        }
        if (cmd.StartsWith("AT"))
        {
            // ATH and most other commands give ? here though a real ELM327 accepts them; the
            // listed prefixes answer OK but change nothing.
            string[] okPrefixes = ["ATSP", "ATSH", "ATST", "ATIB", "ATIIA", "ATAT"];
            return [okPrefixes.Any(cmd.StartsWith) ? "OK" : "?"];
        }
        if (!cmd.All(Uri.IsHexDigit)) return ["?"];
        // Every mode but 01, such as stored trouble codes or vehicle information, gives NO DATA.
        if (!cmd.StartsWith("01")) return ["NO DATA"];

        var bytes = new List<byte> { 0x41 };
        int served = 0;
        for (int i = 2; i + 1 < cmd.Length; i += 2)
        {
            int pid = Convert.ToInt32(cmd.Substring(i, 2), 16);
            var data = PidData(pid);
            if (data == null) continue;
            bytes.Add((byte)pid);
            bytes.AddRange(data);
            served++;
        }
        if (served == 0) return ["NO DATA"];
        return [string.Join(spaces ? " " : "", bytes.Select(b => b.ToString("X2")))];
    }

    byte[]? PidData(int pid)
    {
        static byte B(long v) => (byte)Math.Clamp(v, 0, 255);
        static byte Pct(int v) => B(v * 255L / 100);
        switch (pid)
        {
            case 0x00 or 0x20 or 0x40:
                uint mask = 0;
                foreach (int p in pid < 0x40 ? Served.Append(pid + 0x20) : Served)
                    if (p > pid && p <= pid + 0x20) mask |= 1u << (pid + 0x20 - p);
                return [(byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask];
            case 0x04: return [Pct(Load)];
            case 0x05: return [B(Coolant + 40L)];
            case 0x0C:
                int r = (int)Math.Clamp(Rpm * 4L, 0, 65535);
                return [(byte)(r >> 8), (byte)r];
            case 0x0D: return [B(Speed)];
            case 0x11 or 0x49: return [Pct(Throttle)];
            case 0x5B: return [Pct(Soc)];
            default: return null;
        }
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: Elm327 PORT");
            return 1;
        }
        var server = new Elm327Server(port);
        server.Start();
        Console.WriteLine($"ELM327 stand-in listening on 127.0.0.1:{port}");
        string? line;
        while ((line = Console.ReadLine()) != null && server.Command(line)) { }
        server.Stop();
        return 0;
    }
}

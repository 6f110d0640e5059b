// Stand-in for the PC receiver on the local network that the app sends sessions to: a small working
// replacement that listens on 127.0.0.1, answers the test flag, and saves each file it receives
// under its folder, sub-folders of the remote name kept. Start: Receiver <folder> [port].
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HotFix;

public class Receiver
{
    readonly string _folder;
    readonly TcpListener _listener;

    public Receiver(string folder, int port)
    {
        _folder = folder;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    static void Main(string[] args)
    {
        var receiver = new Receiver(args[0], args.Length > 1 ? int.Parse(args[1]) : WELVANOConfig.PORT);
        receiver.Start();
        Console.WriteLine("Receiving into " + Path.GetFullPath(args[0]) + "; Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop() => _listener.Stop();

    void Serve()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = _listener.AcceptTcpClient();
            }
            // Stop ends the wait for a client (SocketException), or comes before it (InvalidOperationException).
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                return;
            }
            using (client)
            using (var stream = client.GetStream())
            {
                var message = new MemoryStream();
                stream.CopyTo(message);
                var reply = Encoding.UTF8.GetBytes(Handle(message.ToArray()));
                stream.Write(reply, 0, reply.Length);
            }
        }
    }

    /// <summary>
    /// A file comes as START_FLAG and the remote name on one line, the byte count on the next, the
    /// bytes and END_FLAG; anything short of that is asked for again.
    /// </summary>
    string Handle(byte[] message)
    {
        if (Encoding.UTF8.GetString(message) == WELVANOConfig.TEST_FLAG)
            return WELVANOConfig.SUCCEED_FLAG;
        int nameEnd = Array.IndexOf(message, (byte)'\n');
        int countEnd = nameEnd < 0 ? -1 : Array.IndexOf(message, (byte)'\n', nameEnd + 1);
        var end = Encoding.UTF8.GetBytes(WELVANOConfig.END_FLAG);
        if (countEnd < 0) return WELVANOConfig.RESEND_FLAG;
        var name = Encoding.UTF8.GetString(message, 0, nameEnd);
        if (!name.StartsWith(WELVANOConfig.START_FLAG)
            || !int.TryParse(Encoding.UTF8.GetString(message, nameEnd + 1, countEnd - nameEnd - 1), out var count)
            || message.Length != countEnd + 1 + count + end.Length
            || !message.Skip(countEnd + 1 + count).SequenceEqual(end))
            return WELVANOConfig.RESEND_FLAG;
        var path = Path.Combine(_folder, name.Substring(WELVANOConfig.START_FLAG.Length));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, message.Skip(countEnd + 1).Take(count).ToArray());
        Console.WriteLine("Received " + path + " (" + count + " bytes)");
        return WELVANOConfig.SUCCEED_FLAG;
    }
}

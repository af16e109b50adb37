/*
 * Gives the tests both ends of a connection. TestServer runs the real ChatServer through
 * ConsoleShell.Run on a loopback port in a long-running task, and stops it by cancelling the
 * token. WireClient frames each packet with a 4-byte length head and reads replies back through a
 * PacketBuffer. Receive reads from the socket only when no whole packet is waiting, so packets are
 * taken strictly in arrival order.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The real chat server on a free loopback port, run as its Main runs it.
/// </summary>
class TestServer : IDisposable
{
    public readonly int Port;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly Task running;

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Binding port 0 makes the OS pick a free port, which is then released for the server.
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new ChatServer { serverShell = new ConsoleShell() };
        running = Task.Factory.StartNew(() => ConsoleShell.Run(server, Port, stop.Token), TaskCreationOptions.LongRunning);
        // Retries connecting every 100 ms; the filter lets the failure at i = 50, the 51st
        // attempt, escape. The probe connection is closed at once.
        for (int i = 0; ; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port)) break;
            }
            catch (SocketException) when (i < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        // Waiting for Run to return keeps the test from ending while the server still runs.
        running.Wait();
    }
}

/// <summary>
/// A TCP peer that writes and reads the length-headed packets as BaseSession.SendData and
/// PacketBuffer do.
/// </summary>
class WireClient : IDisposable
{
    private readonly Socket socket;
    private readonly PacketBuffer buffer = new PacketBuffer();

    public WireClient(Socket socket)
    {
        this.socket = socket;
        // A missing packet makes a receive throw after 10 s instead of hanging the test.
        socket.ReceiveTimeout = 10000;
    }

    public WireClient(int port) : this(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
    {
        socket.Connect(IPAddress.Loopback, port);
    }

    /// <summary>Connects, takes the welcome and joins a channel.</summary>
    public static WireClient Join(int port, int channelNumber, string nickname = "peer")
    {
        var client = new WireClient(port);
        client.Receive<PAK_SC_APP_WELCOME>(AppSignal.SC_APP_WELCOME);
        client.Send(AppSignal.CS_JOIN_CHANNEL, new PAK_CS_JOIN_CHANNEL { ChannelNumber = channelNumber, Nickname = nickname });
        return client;
    }

    public void Send<T>(AppSignal signal, T packet)
    {
        byte[] data = PacketCoder.EncodeSignalAndPacket(signal, packet);
        // The head holds the body length, not counting the 4 head bytes.
        socket.Send(BitConverter.GetBytes(data.Length).Concat(data).ToArray());
    }

    public void Say(string text, string nickname = "peer")
    {
        // The body is encrypted with the same password and iv the app uses.
        Send(AppSignal.CS_CHAT_MESSAGE, new PAK_CS_CHAT_MESSAGE { Nickname = nickname, Message = MyAes.AESEncrypt(text, MyAes.password, MyAes.iv) });
    }

    /// <summary>The next packet, which must carry this signal.</summary>
    public T Receive<T>(AppSignal signal) where T : new()
    {
        return Receive<T>(signal, packet => true, false);
    }

    /// <summary>The first packet with this signal that matches, passing over the others.</summary>
    public T Receive<T>(AppSignal signal, Func<T, bool> match, bool passOver = true) where T : new()
    {
        // Packets larger than this chunk arrive over several reads, and PacketBuffer joins them.
        var received = new byte[5000];
        while (true)
        {
            bool streamError = false;
            byte[] data = buffer.PopOneLogicPacket(ref streamError);
            if (data == null)
            {
                int length = socket.Receive(received);
                // A read of 0 bytes means the other end closed the connection.
                Assert.True(length > 0, "connection closed");
                buffer.PushData(received, length);
                continue;
            }
            var packet = new T();
            if ((AppSignal)PacketCoder.DecodeSignal(data) == signal)
            {
                PacketCoder.DecodePacket(data, packet);
                if (match(packet)) return packet;
            }
            // Without passOver any other packet first fails the test; with it, that packet is
            // dropped, not kept for a later call.
            Assert.True(passOver, $"{(AppSignal)PacketCoder.DecodeSignal(data)} came instead of {signal}");
        }
    }

    public void ExpectNothing()
    {
        bool streamError = false;
        Assert.Null(buffer.PopOneLogicPacket(ref streamError));
        // Poll waits 500,000 µs (0.5 s) and also reports a closed connection as readable, so this
        // asserts neither data nor a close arrived.
        Assert.False(socket.Poll(500 * 1000, SelectMode.SelectRead));
    }

    public void Dispose()
    {
        socket.Close();
    }
}

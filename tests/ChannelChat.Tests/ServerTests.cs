/*
 * Tests the chat server over raw sockets through WireClient, with a fresh TestServer per test: the
 * welcome with the version code, the ping echo, joins and member-count broadcasts, message
 * numbering and replay, channel creation, and that chat stays within its channel. Receive takes
 * packets in arrival order, so many calls exist only to drain SC_CHANNEL_INFO updates before the
 * packet under test. ProtocolTests checks PacketCoder and PacketBuffer directly, with no socket.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

public class ServerTests : IDisposable
{
    private readonly TestServer server = new TestServer();

    /// <summary>
    /// xUnit builds this class once per test, so each test gets and then stops its own server.
    /// </summary>
    public void Dispose() => server.Dispose();

    private PAK_SC_CHANNEL_INFO Info(WireClient client) => client.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO);

    private PAK_SC_CHAT_MESSAGE Chat(WireClient client) => client.Receive<PAK_SC_CHAT_MESSAGE>(AppSignal.SC_CHAT_MESSAGE);

    [Fact]
    public void OpeningSendsTheRequiredVersion()
    {
        using var client = new WireClient(server.Port);
        Assert.Equal(ChatSession.VersionCode, client.Receive<PAK_SC_APP_WELCOME>(AppSignal.SC_APP_WELCOME).VersionCode);
    }

    [Fact]
    public void PingIsAnsweredWithItsCount()
    {
        using var client = new WireClient(server.Port);
        client.Receive<PAK_SC_APP_WELCOME>(AppSignal.SC_APP_WELCOME);
        client.Send(AppSignal.CS_APP_PING, new PAK_CS_APP_PING { PingCount = 1234567890123 });
        // The value is beyond int range, so it checks that PingCount travels as 64 bits.
        Assert.Equal(1234567890123, client.Receive<PAK_SC_APP_PING>(AppSignal.SC_APP_PING).PingCount);
    }

    [Fact]
    public void JoiningCountsMembersAndReplaysKeptMessages()
    {
        using var first = WireClient.Join(server.Port, 7);
        var joined = Info(first);
        // The first member's own join reports channel 7 with one member.
        Assert.Equal((7, 1), (joined.ChannelNumber, joined.ChaterCount));
        first.Say("one");
        first.Say("two");
        // Numbers start at 1 in a new channel and rise by one per message.
        Assert.Equal(1, Chat(first).Number);
        Assert.Equal(2, Chat(first).Number);

        // Messages after the last one the joiner saw are replayed.
        using var second = new WireClient(server.Port);
        second.Receive<PAK_SC_APP_WELCOME>(AppSignal.SC_APP_WELCOME);
        // MessageNumberLast = 1 says message 1 was already seen, so only message 2 is replayed.
        second.Send(AppSignal.CS_JOIN_CHANNEL, new PAK_CS_JOIN_CHANNEL { ChannelNumber = 7, MessageNumberLast = 1, Nickname = "b" });
        // The join is broadcast, so first also gets the new count.
        Assert.Equal(2, Info(first).ChaterCount);
        Assert.Equal(2, Info(second).ChaterCount);
        Assert.Equal(2, Chat(second).Number);

        // A number above the channel's last comes from another run: clear, then everything kept.
        second.Send(AppSignal.CS_JOIN_CHANNEL, new PAK_CS_JOIN_CHANNEL { ChannelNumber = 7, MessageNumberLast = 50, Nickname = "b" });
        Info(second);
        second.Receive<PAK_SC_MESSAGE_CLEAR>(AppSignal.SC_MESSAGE_CLEAR);
        Assert.Equal(1, Chat(second).Number);
        Assert.Equal(2, Chat(second).Number);

        // Joining another channel leaves this one.
        second.Send(AppSignal.CS_JOIN_CHANNEL, new PAK_CS_JOIN_CHANNEL { ChannelNumber = 8, Nickname = "b" });
        joined = Info(second);
        Assert.Equal((8, 1), (joined.ChannelNumber, joined.ChaterCount));
        // first saw second's rejoin as a leave then a join (1, then 2), and the move to channel 8
        // as a leave (1).
        Assert.Equal(new[] { 1, 2, 1 }, new[] { Info(first), Info(first), Info(first) }.Select(i => (int)i.ChaterCount));
    }

    [Fact]
    public void CreatingJoinsAnEmptySixDigitChannel()
    {
        using var stayer = WireClient.Join(server.Port, 0);
        using var creator = WireClient.Join(server.Port, 0);
        // Drains creator's own join info, which shows 2 members.
        Info(creator);
        creator.Send(AppSignal.CS_CREATE_CHANNEL, new PAK_CS_CREATE_CHANNEL());
        var created = Info(creator);
        Assert.InRange(created.ChannelNumber, 100000, 999999);
        Assert.Equal(1, created.ChaterCount);
        // stayer passes over its earlier infos to the count of 2; the next info is 1, after
        // creator has moved to the new channel.
        stayer.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO, i => i.ChaterCount == 2);
        Assert.Equal(1, Info(stayer).ChaterCount);
    }

    [Fact]
    public void ChatReachesItsChannelOnly()
    {
        using var sender = WireClient.Join(server.Port, 5);
        using var member = WireClient.Join(server.Port, 5);
        using var outsider = WireClient.Join(server.Port, 6);
        Info(outsider);
        member.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO, i => i.ChaterCount == 2);
        // The server relays Message and IsSystemMessage as given, without decrypting or changing
        // them.
        sender.Send(AppSignal.CS_CHAT_MESSAGE, new PAK_CS_CHAT_MESSAGE { Nickname = "甲", Message = "正文", IsSystemMessage = true });

        foreach (var client in new[] { sender, member })
        {
            // The always-true match passes over any SC_CHANNEL_INFO still queued on this client.
            var chat = client.Receive<PAK_SC_CHAT_MESSAGE>(AppSignal.SC_CHAT_MESSAGE, c => true);
            // Ip is the loopback address the server saw the sender connect from.
            Assert.Equal((1, "甲", "正文", true, "127.0.0.1"), (chat.Number, chat.Nickname, chat.Message, chat.IsSystemMessage, chat.Ip));
            // TimeString must parse as a TimeSpan, such as "08:30:00".
            Assert.True(TimeSpan.TryParse(chat.TimeString, out _), chat.TimeString);
        }
        outsider.ExpectNothing();
    }

    [Fact]
    public void LeavingTellsThoseLeftTheNewCount()
    {
        using var stayer = WireClient.Join(server.Port, 3);
        var leaver = WireClient.Join(server.Port, 3);
        // Drains to the count of 2, so the next info read after the close is the one caused by the
        // leave.
        stayer.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO, i => i.ChaterCount == 2);
        leaver.Dispose();
        Assert.Equal(1, Info(stayer).ChaterCount);
    }
}

public class ProtocolTests
{
    /// <summary>
    /// One property of each type PacketCoder must carry; Empty checks that "" comes back as "".
    /// </summary>
    private class AllFields
    {
        public bool Flag { get; set; }
        public short Small { get; set; }
        public int Middle { get; set; }
        public long Large { get; set; }
        public string Text { get; set; }
        public DateTime When { get; set; }
        public string Empty { get; set; }
    }

    [Fact]
    public void PacketCoderRoundTripsEachFieldType()
    {
        var sent = new AllFields { Flag = true, Small = -2, Middle = 70000, Large = long.MaxValue, Text = "频道 chat", When = new DateTime(2026, 12, 13, 8, 30, 0), Empty = "" };
        byte[] data = PacketCoder.EncodeSignalAndPacket(AppSignal.SC_CHAT_MESSAGE, sent);
        var got = new AllFields();
        PacketCoder.DecodePacket(data, got);
        // The signal is read back from the same bytes, separately from the body.
        Assert.Equal((short)AppSignal.SC_CHAT_MESSAGE, PacketCoder.DecodeSignal(data));
        Assert.Equivalent(sent, got, strict: true);
    }

    [Fact]
    public void PacketBufferReassemblesAPacketSplitAcrossReceives()
    {
        // A 4-byte length head holding 3, then 3 body bytes: 7 bytes in all.
        byte[] packet = BitConverter.GetBytes(3).Concat(Encoding.ASCII.GetBytes("abc")).ToArray();
        var buffer = new PacketBuffer();
        bool streamError = false;
        // Five bytes give the head plus one body byte, not yet a whole packet.
        buffer.PushData(packet, 5);
        Assert.Null(buffer.PopOneLogicPacket(ref streamError));
        // The remaining 2 bytes plus a whole second packet make 9 bytes, which complete the first
        // packet and hold all of the second.
        buffer.PushData(packet.Skip(5).Concat(packet).ToArray(), 9);
        Assert.Equal("abc", Encoding.ASCII.GetString(buffer.PopOneLogicPacket(ref streamError)));
        Assert.Equal("abc", Encoding.ASCII.GetString(buffer.PopOneLogicPacket(ref streamError)));
        Assert.Null(buffer.PopOneLogicPacket(ref streamError));
        Assert.False(streamError);
    }

    [Fact]
    public void PacketBufferReportsABadLengthHead()
    {
        var buffer = new PacketBuffer();
        bool streamError = false;
        // A head of −1 produces no packet and sets streamError.
        buffer.PushData(BitConverter.GetBytes(-1), 4);
        Assert.Null(buffer.PopOneLogicPacket(ref streamError));
        Assert.True(streamError);
    }
}

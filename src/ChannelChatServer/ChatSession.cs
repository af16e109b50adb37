/*
 * Handles one client connection. On open it records the peer's IP and sends a welcome carrying the
 * required version. It then answers pings, joins or creates channels, and posts chat messages into
 * the current channel. A session is in at most one channel at a time: every join leaves the old
 * channel first, and closing the connection leaves too.
 */
using System;
using System.Net;

/// <summary>
/// 一个聊天客户端的会话
/// </summary>
class ChatSession : BaseSession
{
    /// <summary>
    /// 服务器要求的客户端版本号
    /// </summary>
    public const short VersionCode = 146;

    private readonly ChatServer server;
    private Channel channel;
    private string nickname = "";
    private string ip = "";

    public ChatSession(ChatServer server)
    {
        this.server = server;
    }

    public void Send<T>(AppSignal signal, T packet)
    {
        SendData(PacketCoder.EncodeSignalAndPacket(signal, packet));
    }

    public override void OnOpen()
    {
        ip = ((IPEndPoint)connection.RemoteEndPoint).Address.ToString();
        Send(AppSignal.SC_APP_WELCOME, new PAK_SC_APP_WELCOME { VersionCode = VersionCode });
    }

    public override void OnClose()
    {
        LeaveChannel();
    }

    public override void OnReceivedData(byte[] data)
    {
        switch ((AppSignal)PacketCoder.DecodeSignal(data))
        {
            case AppSignal.CS_APP_PING:
                var ping = new PAK_CS_APP_PING();
                PacketCoder.DecodePacket(data, ping);
                Send(AppSignal.SC_APP_PING, new PAK_SC_APP_PING { PingCount = ping.PingCount });
                break;

            case AppSignal.CS_JOIN_CHANNEL:
                var join = new PAK_CS_JOIN_CHANNEL();
                PacketCoder.DecodePacket(data, join);
                JoinChannel(join.ChannelNumber, join.MessageNumberLast, join.Nickname);
                break;

            case AppSignal.CS_CREATE_CHANNEL:
                // Create joins a random free channel, starts from message 0, and keeps the
                // nickname from the last join.
                JoinChannel(server.NewChannelNumber(), 0, nickname);
                break;

            case AppSignal.CS_CHAT_MESSAGE:
                var chat = new PAK_CS_CHAT_MESSAGE();
                PacketCoder.DecodePacket(data, chat);
                // Messages sent before any join are dropped. The text is relayed as received, with
                // the sender's IP and server time added, and Post assigns the number.
                channel?.Post(new PAK_SC_CHAT_MESSAGE
                {
                    Nickname = chat.Nickname,
                    Message = chat.Message,
                    IsSystemMessage = chat.IsSystemMessage,
                    Ip = ip,
                    TimeString = DateTime.Now.ToString("HH:mm:ss"),
                });
                break;
        }
    }

    private void JoinChannel(int channelNumber, short messageNumberLast, string nickname)
    {
        // Leaving first prevents the session from being listed in two channels.
        LeaveChannel();
        this.nickname = nickname;
        channel = server.GetChannel(channelNumber);
        server.serverShell.Log("{0} {1} 加入频道 {2:000000}", ip, nickname, channelNumber);
        channel.Join(this, messageNumberLast);
    }

    private void LeaveChannel()
    {
        var left = channel;
        // The field is cleared before Leave runs, so a nested LeaveChannel during Leave finds null
        // and does nothing.
        channel = null;
        left?.Leave(this);
    }
}

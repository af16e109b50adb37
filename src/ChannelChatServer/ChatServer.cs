/*
 * Keeps the server's channels by number and makes a ChatSession for each new connection. Sessions
 * get channels through GetChannel, which creates a channel on first use; a private dictionary
 * holds them and nothing in this class removes them. NewChannelNumber hands out an unused or empty
 * six-digit number. A Channel numbers each posted message, keeps the latest 100 for replay to
 * members who join, and broadcasts channel info on every join and leave.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 频道聊天服务器，按频道号保存各个频道
/// </summary>
class ChatServer : BaseServer
{
    private readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
    private readonly Random random = new Random();

    protected override BaseSession NewSession()
    {
        return new ChatSession(this);
    }

    public Channel GetChannel(int channelNumber)
    {
        if (!channels.TryGetValue(channelNumber, out Channel channel))
        {
            channel = new Channel(channelNumber);
            channels.Add(channelNumber, channel);
        }
        return channel;
    }

    /// <summary>
    /// 随机找一个没有人的六位频道号
    /// </summary>
    public int NewChannelNumber()
    {
        while (true)
        {
            int channelNumber = random.Next(100000, 1000000);
            // Random.Next's upper bound is exclusive, so numbers run from 100000 to 999999. An
            // existing channel that has no members counts as free and is reused along with its
            // kept messages.
            if (!channels.TryGetValue(channelNumber, out Channel channel) || channel.members.Count == 0)
            {
                return channelNumber;
            }
        }
    }
}

/// <summary>
/// 一个频道：成员，消息编号，保留的最近消息
/// </summary>
class Channel
{
    public const int KeptMessageCount = 100;

    public readonly int channelNumber;
    public readonly List<ChatSession> members = new List<ChatSession>();
    private readonly Queue<PAK_SC_CHAT_MESSAGE> keptMessages = new Queue<PAK_SC_CHAT_MESSAGE>();
    private short messageNumberLast = 0;

    public Channel(int channelNumber)
    {
        this.channelNumber = channelNumber;
    }

    public void Join(ChatSession session, short sessionMessageNumberLast)
    {
        members.Add(session);
        // Info goes to all members, including the newcomer, so everyone sees the new count.
        SendChannelInfo();

        //客户端看到的编号比这里的还大，说明是上一次运行的编号，让它先清空
        if (sessionMessageNumberLast > messageNumberLast)
        {
            session.Send(AppSignal.SC_MESSAGE_CLEAR, new PAK_SC_MESSAGE_CLEAR());
            sessionMessageNumberLast = 0;
        }
        foreach (var message in keptMessages)
        {
            // Example: last number 50 and client at 47, so the client receives 48, 49 and 50, if
            // still kept.
            if (message.Number > sessionMessageNumberLast)
            {
                session.Send(AppSignal.SC_CHAT_MESSAGE, message);
            }
        }
    }

    public void Leave(ChatSession session)
    {
        members.Remove(session);
        SendChannelInfo();
    }

    public void Post(PAK_SC_CHAT_MESSAGE message)
    {
        // Numbers start at 1 per channel; the number is set on the packet before it is stored and
        // sent.
        message.Number = ++messageNumberLast;
        keptMessages.Enqueue(message);
        // The oldest message is dropped once the queue passes 100, so at most 100 are kept.
        if (keptMessages.Count > KeptMessageCount)
        {
            keptMessages.Dequeue();
        }
        SendToMembers(PacketCoder.EncodeSignalAndPacket(AppSignal.SC_CHAT_MESSAGE, message));
    }

    private void SendChannelInfo()
    {
        SendToMembers(PacketCoder.EncodeSignalAndPacket(AppSignal.SC_CHANNEL_INFO,
            new PAK_SC_CHANNEL_INFO { ChannelNumber = channelNumber, ChaterCount = (short)members.Count }));
    }

    private void SendToMembers(byte[] data)
    {
        //发送失败的会话会关闭并离开频道，所以遍历一个副本
        foreach (var member in members.ToArray())
        {
            member.SendData(data);
        }
    }
}

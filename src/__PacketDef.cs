/// <summary>
/// Packet bodies for PacketCoder: each class's public properties, in order, form its wire layout
/// after the 2-byte signal, so adding, removing or reordering them changes the format on both ends.
/// </summary>
class PAK_SC_APP_WELCOME
{
    public short VersionCode { get; set; }
}

class PAK_CS_APP_PING
{
    public long PingCount { get; set; }
}

class PAK_SC_APP_PING
{
    public long PingCount { get; set; }
}

/// <summary>
/// 聊天发言
/// </summary>
class PAK_CS_CHAT_MESSAGE
{
    public string Nickname { get; set; }
    public string Message { get; set; }
    public bool IsSystemMessage { get; set; } = false;
}

class PAK_SC_CHAT_MESSAGE
{
    public short Number { get; set; }
    public string Nickname { get; set; }
    public string Message { get; set; }
    public bool IsSystemMessage { get; set; }

    public string Ip { get; set; }
    public string TimeString { get; set; }
}

class PAK_SC_CHANNEL_INFO
{
    public int ChannelNumber { get; set; }
    public short ChaterCount { get; set; }
}

/// <summary>
/// With no properties, this packet encodes to the 2-byte signal alone.
/// </summary>
class PAK_SC_MESSAGE_CLEAR
{
}

class PAK_CS_JOIN_CHANNEL
{
    public int ChannelNumber { get; set; }
    public short MessageNumberLast { get; set; }
    public string Nickname { get; set; }
}

class PAK_CS_CREATE_CHANNEL
{
}

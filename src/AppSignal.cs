/// <summary>
/// 数据包信号，每个数据包类一个，名字去掉 PAK_ 前缀
/// </summary>
enum AppSignal : short
{
    SC_APP_WELCOME,
    CS_APP_PING,
    SC_APP_PING,
    CS_CHAT_MESSAGE,
    SC_CHAT_MESSAGE,
    SC_CHANNEL_INFO,
    SC_MESSAGE_CLEAR,
    CS_JOIN_CHANNEL,
    CS_CREATE_CHANNEL,
}

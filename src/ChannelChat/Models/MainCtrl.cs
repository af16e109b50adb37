/*
 * Runs the client side of the chat. Preferences are loaded from and saved to
 * Application.Current.Properties through MainData's ChannelInfo. A background thread keeps one TCP
 * connection to serverAddress:serverPort and reconnects after each drop. Received packets are
 * dispatched by signal: chat and system lines are queued in textMessages for the main page, and
 * channel number and member count are written to ChannelInfo on the main thread. Packets going out
 * from any thread pass through Send, which adds a length header and writes under sendLock. Each
 * welcome triggers a join built from the current ChannelInfo, so preferences should be loaded
 * before StartSocketThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Xamarin.Forms;
using Color = System.Drawing.Color;

namespace ChannelChat.Models
{
    /// <summary>
    /// 页面绑定的数据
    /// </summary>
    public class MainData
    {
        public ChannelInfo ChannelInfo { get; } = new ChannelInfo();
    }

    /// <summary>
    /// 客户端控制：偏好设置，与服务器的连接，等待显示的消息
    /// </summary>
    public static class MainCtrl
    {
        /// <summary>
        /// 客户端自己的版本号，低于服务器要求的版本号时无法使用
        /// </summary>
        public const short appVersionCode = 146;
        /// <summary>
        /// Shown version text, for example Major 1, Minor 4, Patch 6 gives "1.4.6"; only
        /// appVersionCode is compared with the server.
        /// </summary>
        public static readonly string appVersionString = string.Format("{0}.{1}.{2}",
            ThisAssembly.Git.SemVer.Major, ThisAssembly.Git.SemVer.Minor, ThisAssembly.Git.SemVer.Patch);
        /// <summary>
        /// Recomputed on every welcome; once true, Send drops every outgoing packet, including the
        /// join and the pings.
        /// </summary>
        public static bool appBuildExpired = false;
        public static string appBuildExpiredMessage = "服务器要求更新的客户端版本，请更新后使用。";
        public static string appBuildExpiredLink = "http://www.chatvendor.example/ChannelChat/Download.html";

        /// <summary>
        /// 服务器地址和端口，由宿主设置
        /// </summary>
        public static string serverAddress = "127.0.0.1";
        public static int serverPort = 30201;
        /// <summary>
        /// Wait after a drop or a failed connect before the next attempt.
        /// </summary>
        private const int reconnectMillis = 2000;
        /// <summary>
        /// Interval between pings, checked by the receive loop.
        /// </summary>
        private const int pingMillis = 5000;

        public static MainData mainData = new MainData();
        /// <summary>
        /// Managed id of the socket thread, set only after the thread has started.
        /// </summary>
        public static int threadId = 0;

        /// <summary>
        /// 等待主页面取走显示的消息，使用时锁住
        /// </summary>
        public static List<TextMessage> textMessages = new List<TextMessage>();

        /// <summary>
        /// Live connection, or null while disconnected; Send reads it only under sendLock.
        /// </summary>
        private static Socket socket;
        private static readonly object sendLock = new object();
        /// <summary>
        /// Number of the last chat message received. It goes into each join so the server replays
        /// only newer kept messages, and ClearChannel resets it to 0 so the next join asks for all
        /// of them.
        /// </summary>
        private static short messageNumberLast = 0;
        /// <summary>
        /// Set by SendCreateChannel and cleared by the first channel info that names a different
        /// channel.
        /// </summary>
        private static bool channelRequested = false;
        private static long pingCount = 0;

        public static void PreferencesRetrieve()
        {
            var properties = Application.Current.Properties;
            var channelInfo = mainData.ChannelInfo;
            // Missing keys fall back to defaults, so a first run joins channel 0; a stored value
            // of another type makes the cast throw.
            channelInfo.Nickname = properties.TryGetValue("Nickname", out object nickname) ? (string)nickname : "网友";
            channelInfo.ChannelNumber = properties.TryGetValue("ChannelNumber", out object channelNumber) ? (int)channelNumber : 0;
            channelInfo.CustomChannelNumber = properties.TryGetValue("CustomChannelNumber", out object customChannelNumber) ? (int)customChannelNumber : 0;
        }

        public static void PreferencesSave()
        {
            var properties = Application.Current.Properties;
            var channelInfo = mainData.ChannelInfo;
            properties["Nickname"] = channelInfo.Nickname;
            properties["ChannelNumber"] = channelInfo.ChannelNumber;
            properties["CustomChannelNumber"] = channelInfo.CustomChannelNumber;
            // The save task is not awaited, so the method returns before the write finishes.
            Application.Current.SavePropertiesAsync();
        }

        public static void StartSocketThread()
        {
            // A background thread does not keep the process alive once the app exits.
            var thread = new Thread(SocketThread) { IsBackground = true };
            thread.Start();
            threadId = thread.ManagedThreadId;
        }

        private static void SocketThread()
        {
            while (true)
            {
                // A fresh Socket is made on each pass because a closed one cannot connect again.
                var newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    newSocket.Connect(serverAddress, serverPort);
                    // The socket is published only after Connect succeeds, so until then Send
                    // finds null and drops packets.
                    socket = newSocket;
                    AddToTextMessagesForSystem("已连接服务器");
                    ReceiveLoop(newSocket);
                }
                catch (Exception)
                {
                }
                // Clearing and closing under sendLock lets a Send already in progress finish
                // first, and later Sends see null.
                lock (sendLock)
                {
                    socket = null;
                    newSocket.Close();
                }
                // A failed Connect also reaches this line, so each failed attempt queues one more
                // notice, about every 2 s.
                AddToTextMessagesForSystem("与服务器的连接断开，稍后重新连接");
                Thread.Sleep(reconnectMillis);
            }
        }

        private static void ReceiveLoop(Socket connection)
        {
            var buffer = new PacketBuffer();
            // Up to 5000 bytes are read per Receive; PacketBuffer keeps partial packets across
            // reads.
            var receiveBuffer = new byte[5000];
            var pingWatch = Stopwatch.StartNew();
            while (true)
            {
                // Waits at most 100 ms (100,000 µs) for data, so the ping timer is checked even
                // when nothing arrives. A closed peer also reports readable, and Receive then
                // returns 0.
                if (connection.Poll(100 * 1000, SelectMode.SelectRead))
                {
                    int received = connection.Receive(receiveBuffer);
                    if (received == 0)
                    {
                        return;
                    }
                    buffer.PushData(receiveBuffer, received);

                    bool streamError = false;
                    byte[] data;
                    // All complete packets are handled before the error flag is checked; bytes of
                    // an unfinished packet stay in the buffer.
                    while ((data = buffer.PopOneLogicPacket(ref streamError)) != null)
                    {
                        OnReceivedData(data);
                    }
                    if (streamError)
                    {
                        return;
                    }
                }
                if (pingWatch.ElapsedMilliseconds >= pingMillis)
                {
                    pingWatch.Restart();
                    // The counter is incremented before sending, so the first ping carries 1.
                    Send(AppSignal.CS_APP_PING, new PAK_CS_APP_PING { PingCount = ++pingCount });
                }
            }
        }

        private static void OnReceivedData(byte[] data)
        {
            // Signals not listed here are ignored; SC_APP_PING needs no handling.
            switch ((AppSignal)PacketCoder.DecodeSignal(data))
            {
                case AppSignal.SC_APP_WELCOME:
                    var welcome = new PAK_SC_APP_WELCOME();
                    PacketCoder.DecodePacket(data, welcome);
                    appBuildExpired = welcome.VersionCode > appVersionCode;
                    // The join is sent on every connection. After a reconnect with
                    // messageNumberLast 42, only kept messages numbered above 42 come back.
                    SendJoinChannel();
                    break;

                case AppSignal.SC_CHANNEL_INFO:
                    var info = new PAK_SC_CHANNEL_INFO();
                    PacketCoder.DecodePacket(data, info);
                    // ChannelInfo is bound to the page, so it is changed on the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var channelInfo = mainData.ChannelInfo;
                        //申请随机频道后，第一个别的频道号就是分到的频道
                        if (channelRequested && info.ChannelNumber != channelInfo.ChannelNumber)
                        {
                            channelRequested = false;
                            // Example: while in 123456 after a create request, info for 654321
                            // arrives and 654321 becomes the custom channel.
                            channelInfo.CustomChannelNumber = info.ChannelNumber;
                        }
                        channelInfo.ChannelNumber = info.ChannelNumber;
                        channelInfo.ChaterCount = info.ChaterCount;
                    });
                    break;

                case AppSignal.SC_CHAT_MESSAGE:
                    var chat = new PAK_SC_CHAT_MESSAGE();
                    PacketCoder.DecodePacket(data, chat);
                    messageNumberLast = chat.Number;
                    AddToTextMessages(new TextMessage
                    {
                        Number = chat.Number,
                        Nickname = chat.Nickname,
                        Message = MyAes.AESDecrypt(chat.Message, MyAes.password, MyAes.iv),
                        IsSystemMessage = chat.IsSystemMessage,
                        Ip = chat.Ip,
                        Time = DateTime.Now,
                        TimeString = chat.TimeString,
                        TextColor = chat.IsSystemMessage ? Color.OrangeRed : Color.Black,
                    });
                    break;

                case AppSignal.SC_MESSAGE_CLEAR:
                    ClearChannel();
                    break;

                case AppSignal.SC_APP_PING:
                    break;
            }
        }

        private static void AddToTextMessages(TextMessage textMessage)
        {
            lock (textMessages)
            {
                textMessages.Add(textMessage);
            }
        }

        public static void AddToTextMessagesForSystem(string text)
        {
            AddToTextMessages(new TextMessage
            {
                Nickname = "系统",
                Message = text,
                IsSystemMessage = true,
                Ip = "",
                Time = DateTime.Now,
                TimeString = DateTime.Now.ToString("HH:mm:ss"),
                TextColor = Color.OrangeRed,
            });
        }

        /// <summary>
        /// 让主页面清空消息列表，并从头接收频道的消息
        /// </summary>
        public static void ClearChannel()
        {
            messageNumberLast = 0;
            // The ClearFlag entry sits in the same queue as the messages, so the page clears in
            // order before later messages arrive.
            AddToTextMessages(new TextMessage { ClearFlag = true });
        }

        public static void SendChatMessage(string text, bool isSystemMessage)
        {
            Send(AppSignal.CS_CHAT_MESSAGE, new PAK_CS_CHAT_MESSAGE
            {
                Nickname = mainData.ChannelInfo.Nickname,
                Message = MyAes.AESEncrypt(text, MyAes.password, MyAes.iv),
                IsSystemMessage = isSystemMessage,
            });
        }

        public static void SendJoinChannel()
        {
            // Reads ChannelInfo at call time, so setting ChannelNumber first chooses the channel
            // joined.
            Send(AppSignal.CS_JOIN_CHANNEL, new PAK_CS_JOIN_CHANNEL
            {
                ChannelNumber = mainData.ChannelInfo.ChannelNumber,
                MessageNumberLast = messageNumberLast,
                Nickname = mainData.ChannelInfo.Nickname,
            });
        }

        public static void SendCreateChannel()
        {
            // Set before sending so the channel info that answers the request finds it set.
            channelRequested = true;
            Send(AppSignal.CS_CREATE_CHANNEL, new PAK_CS_CREATE_CHANNEL());
        }

        /// <summary>
        /// 加上4字节长度头发出去；版本过低时不再与服务器交互
        /// </summary>
        private static void Send<T>(AppSignal signal, T packet)
        {
            if (appBuildExpired)
            {
                return;
            }
            byte[] data = PacketCoder.EncodeSignalAndPacket(signal, packet);
            byte[] sendBuffer = new byte[data.Length + 4];
            // The 4-byte length counts only the encoded data, in machine byte order. A 10-byte
            // packet gives a 14-byte buffer starting 0A 00 00 00 on a little-endian machine.
            BitConverter.GetBytes(data.Length).CopyTo(sendBuffer, 0);
            data.CopyTo(sendBuffer, 4);
            lock (sendLock)
            {
                try
                {
                    // With no connection the packet is silently dropped.
                    socket?.Send(sendBuffer);
                }
                catch (Exception)
                {
                    //断线由接收线程发现并重新连接
                }
            }
        }
    }
}

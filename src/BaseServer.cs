/*
 * Runs a polled, single-threaded TCP server. ServiceStart opens the listening socket and a
 * 1000-slot session table, and ServiceStop closes everything. Between them, ServiceTick is called
 * repeatedly to accept connections, read bytes, split and dispatch packets, and reap dead
 * sessions. Nothing blocks, because every socket check is a Poll with zero timeout. Concrete
 * servers supply sessions through NewSession and get data through the session callbacks.
 */
using System;
using System.Net;
using System.Net.Sockets;

abstract class BaseServer
{
    public IServerShell serverShell;
    private Socket listenSocket;
    /// <summary>
    /// Fixed table of session slots; a null entry is a free slot, and its index is the number
    /// written in the log lines.
    /// </summary>
    private BaseSession[] sessionArray;

    public void ServiceStart(int port)
    {
        serverShell.Log("监听端口 {0}", port);
        listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listenSocket.Bind(new IPEndPoint(IPAddress.Any, port));
        // Binds all IPv4 interfaces with a backlog of 10; ServiceStart must run before ServiceTick
        // or ServiceStop, which use listenSocket and sessionArray without null checks.
        listenSocket.Listen(10);

        sessionArray = new BaseSession[1000];
    }

    public void ServiceStop()
    {
        serverShell.Log("程序退出");
        // Sockets are closed directly rather than through BaseSession.Close, so OnClose is not
        // called here.
        foreach (var s in sessionArray)
        {
            if (s != null && s.connection != null)
            {
                s.connection.Close();
            }
        }
        listenSocket.Close();
    }

    /// <summary>
    /// 每次循环执行这个方法，它会尝试让各个会话去处理消息队列
    /// 该函数的本意是，尽量在一次循环内，搞定需要响应的时间
    /// 如果处理了1毫秒还不完，尽快返回执行其他操作
    /// runMillis，就是：这次执行用了多久
    /// </summary>
    public void ServiceTick(long runMillis)
    {
        // 1. 首先处理连入

        if (listenSocket.Poll(0, SelectMode.SelectRead))
        {
            // At most one connection is accepted per tick; further pending ones wait for later
            // ticks.
            Socket newLink = listenSocket.Accept();

            BaseSession newSes = null;
            for (int i = 0; i < sessionArray.Length; i++)
            {
                if (sessionArray[i] == null)
                {
                    serverShell.Log("客户端连入 Ses({0}) {1}", i, newLink.RemoteEndPoint.ToString());
                    newSes = NewSession();
                    newSes.connection = newLink;
                    newSes.OnOpen();
                    sessionArray[i] = newSes;
                    break;
                }
            }
            // All 1000 slots are taken, so the new connection is closed at once.
            if (newSes == null)
            {
                newLink.Close();
            }
        }
        foreach (var ses in sessionArray)
        {
            if (ses != null && ses.connection != null)
            {
                Socket socket = ses.connection;
                byte[] bBuffer;

                if (socket.Poll(0, SelectMode.SelectRead))
                {
                    bBuffer = new byte[5000];
                    int availN = 0;

                    try
                    {
                        // Reads at most 5000 bytes per session per tick; anything left stays in
                        // the socket and is read on a later tick.
                        availN = socket.Receive(bBuffer);
                    }
                    catch (Exception)
                    {
                        // A failed receive skips this session for the whole tick, including packet
                        // parsing.
                        continue;
                    }
                    //从阻塞的Receive中返回时，availN可能异常为0

                    //不管怎么样，只要有数据收到就要丢进去给下边处理
                    if (availN > 0)
                    {
                        ses.buffer.PushData(bBuffer, availN);
                    }
                }

                //如果最终检查发现，来消息了!
                bBuffer = null;
                // Drains every complete packet now in the buffer, so one read carrying several
                // packets dispatches all of them.
                while (true)
                {
                    // Reset on each pass because PopOneLogicPacket only ever sets the flag.
                    bool streamErr = false;

                    bBuffer = ses.buffer.PopOneLogicPacket(ref streamErr);

                    //本次检查会一直找到，没有惊喜为止
                    //如果数据流出错，把会话让她停掉
                    if (streamErr)
                    {
                        ses.Close();
                        break;
                    }
                    else if (bBuffer != null)
                    {
                        ses.OnReceivedData(bBuffer);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        // Reaping pass: a slot is freed when its session was already closed (connection null), or
        // when the socket polls readable yet has no bytes available, which is how a peer's
        // shutdown shows up.
        for (int i = 0; i < sessionArray.Length; i++)
        {
            if (sessionArray[i] != null)
            {
                if (sessionArray[i].connection == null)
                {
                    sessionArray[i] = null;
                }
                else if (sessionArray[i].connection.Poll(0, SelectMode.SelectRead) && sessionArray[i].connection.Available == 0)
                {
                    serverShell.Log("客户端断开 Ses({0}) {1}", i, sessionArray[i].connection.RemoteEndPoint.ToString());
                    sessionArray[i].Close();
                    sessionArray[i] = null;
                }
            }
        }
    }

    protected abstract BaseSession NewSession();
}

/*
 * Base for one client connection: it holds the socket and the receive buffer that BaseServer
 * fills, frames outgoing payloads with a length prefix, and tears the connection down through
 * Close, which notifies the subclass via OnClose.
 */
using System;
using System.Net.Sockets;
using System.Text;

abstract class BaseSession
{
    public Socket connection;
    public PacketBuffer buffer = new PacketBuffer();

    /// <summary>
    /// 这个方法仅仅会在客户端连入时执行
    /// </summary>
    public abstract void OnOpen();

    /// <summary>
    /// 这个方法仅仅会在客户端断开时执行
    /// </summary>
    public abstract void OnClose();

    public abstract void OnReceivedData(byte[] data);

    /// <summary>
    /// 要求发送一个既定格式的包
    /// </summary>
    /// <param name="data"></param>
    public void SendData(byte[] data)
    {
        if (connection == null)
        {
            return;
        }

        // The frame is a 4-byte length in machine byte order followed by the payload, the layout
        // PacketBuffer.PopOneLogicPacket parses; a 6-byte payload becomes 10 bytes starting with
        // the length 6.
        byte[] sendBuffer = new byte[data.Length + 4];
        byte[] lengthBuffer = BitConverter.GetBytes(data.Length);

        //先把长度那4个字节抄上
        Array.Copy(lengthBuffer, sendBuffer, lengthBuffer.Length);
        //在把数据抄上去
        System.Diagnostics.Trace.Assert(data != null);
        System.Diagnostics.Trace.Assert(sendBuffer != null);
        System.Diagnostics.Trace.Assert(data.Length != 0);
        Array.Copy(data, 0, sendBuffer, lengthBuffer.Length, data.Length);

        try
        {
            connection.Send(sendBuffer);
        }
        catch (Exception)
        {
            Close();
        }
    }

    /// <summary>
    /// 关闭连接
    /// </summary>
    public void Close()
    {
        // Needs connection to be set; BaseServer treats the null left here as the signal to free
        // the slot.
        connection.Close();
        connection = null;
        OnClose();
    }
}

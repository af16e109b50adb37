/*
 * Accumulates raw received bytes and cuts them into length-prefixed packets. PushData appends at
 * the end, and PopOneLogicPacket removes one complete packet from the front and shifts the
 * remainder down. Once an overflow or an invalid length is seen, the stream is treated as broken.
 */
using System;

class PacketBuffer
{
    /// <summary>
    /// 缓冲区，用来从底层不定长的接收，或者产生，数据
    /// 并等待逻辑层的一次性读取
    /// </summary>
    private byte[] bufferData = new byte[1024 * 100];

    private int bufferDataLength = 0;

    /// <summary>
    /// Set by PushData and never cleared here, so every later pop reports a stream error.
    /// </summary>
    private bool bufferOverflowed = false;

    /// <summary>
    /// 将收到的数据放到缓冲区底部
    /// </summary>
    /// <param name="data">要放到缓冲区底部的数据</param>
    /// <param name="dataLength">要放到缓冲区底部的数据长度 可能小于数据的实际长度</param>
    public void PushData(byte[] data, int dataLength)
    {
        //缓冲区放不下，数据流已无法继续解析
        if (dataLength < 0 || dataLength > data.Length || dataLength > bufferData.Length - bufferDataLength)
        {
            bufferOverflowed = true;
            return;
        }
        Array.Copy(data, 0, bufferData, bufferDataLength, dataLength);
        bufferDataLength += dataLength;
    }

    /// <summary>
    /// 从缓冲区剥离出一个回合！
    /// </summary>
    /// <returns></returns>
    public byte[] PopOneLogicPacket(ref bool streamError)
    {
        byte[] newData = null;

        if (bufferOverflowed)
        {
            streamError = true;
            return null;
        }

        //长度头还没收全，等下次补上来的
        if (bufferDataLength < 4)
        {
            return null;
        }

        // Read in machine byte order, matching BitConverter.GetBytes in SendData; lengths above
        // 102396, the buffer size less the header, can never fit and count as errors.
        var length = BitConverter.ToInt32(bufferData, 0);

        // 有可能收到错误数据，如果数据非法，依然返回空包等到下次更好的数据，但是，数据流出现错误，严重！
        if(length < 0 || length > bufferData.Length - 4)
        {
            streamError = true;
            return null;
        }

        //有可能收到了一个不完整的包，那么不返回数据包，等下次补上来的
        if (bufferDataLength - 4 >= length)
        {
            newData = new byte[length];
            Array.Copy(bufferData, 4, newData, 0, length);

            //新数组复制到缓冲区中，剥掉一个数据包
            int newDataLength = bufferDataLength - (4 + length);
            // For example, with 10 bytes held and a length of 4, the 4-byte body is returned, the
            // 2 leftover bytes move to offset 0, and the held length becomes 2.
            Array.Copy(bufferData, 4 + length, bufferData, 0, newDataLength);

            //更新缓冲区的长度
            bufferDataLength -= 4 + length;
        }

        //首先弹出长度头，我们肯定要拿到一个完整的逻辑包才返回
        
        return newData;
    }
}

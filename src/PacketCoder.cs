/*
 * Reflection-based serializer. EncodeSignalAndPacket writes a 2-byte signal followed by each
 * public property of the packet. DecodeSignal reads the signal back, and DecodePacket reads the
 * same property layout into an existing object. Both sides walk GetProperties in the same order,
 * so the property list of a packet class defines its wire format.
 */
using System;
using System.Text;

static class PacketCoder
{
    public static byte[] EncodeSignalAndPacket<T>(AppSignal signal, T packet)
    {
        // Starts at 2000 bytes and grows only to the exact size a field needs.
        byte[] pakCode = new byte[2000];//编码中的数据包

        byte[] newBuffer;
        byte[] fieldBuffer;

        //把信号加上
        fieldBuffer = BitConverter.GetBytes((Int16)signal);
        Array.Copy(fieldBuffer, pakCode, fieldBuffer.Length);

        //用一个指针往后添加数据
        int headPoint = fieldBuffer.Length;

        //通过反射获取属性信息
        System.Reflection.PropertyInfo[] ps = packet.GetType().GetProperties();
        foreach (var p in ps)
        {
            object value = p.GetValue(packet);

            if (value.GetType() == typeof(Boolean))
            {
                fieldBuffer = BitConverter.GetBytes((Boolean)value);
            }

            else if (value.GetType() == typeof(Int16))
            {
                fieldBuffer = BitConverter.GetBytes((Int16)value);
            }

            else if (value.GetType() == typeof(Int32))
            {
                fieldBuffer = BitConverter.GetBytes((Int32)value);
            }

            else if (value.GetType() == typeof(Int64))
            {
                fieldBuffer = BitConverter.GetBytes((Int64)value);
            }

            else if (value.GetType() == typeof(String))
            {
                var stringBytes = Encoding.UTF8.GetBytes((String)value);
                // The extra byte stays zero and marks the end of the string for DecodePacket.
                fieldBuffer = new byte[stringBytes.Length + 1];
                Array.Copy(stringBytes, fieldBuffer, stringBytes.Length);
            }

            else if (value.GetType() == typeof(DateTime))
            {
                fieldBuffer = BitConverter.GetBytes(((DateTime)value).Ticks);
            }

            if (headPoint + fieldBuffer.Length > pakCode.Length)
            {
                Array.Resize(ref pakCode, headPoint + fieldBuffer.Length);
            }
            Array.Copy(fieldBuffer, 0, pakCode, headPoint, fieldBuffer.Length);
            headPoint += fieldBuffer.Length;
        }
        // Trims to the bytes written; for example, PAK_CS_APP_PING gives 2 signal bytes plus 8 for
        // PingCount, 10 bytes in all.
        newBuffer = new byte[headPoint];
        Array.Copy(pakCode, newBuffer, headPoint);
        return newBuffer;
    }



    public static Int16 DecodeSignal(byte[] data)
    {
        // Reads the first 2 bytes, the signal written by EncodeSignalAndPacket.
        return BitConverter.ToInt16(data, 0);
    }

    /// <summary>
    /// 只解出数据包体和属性，必须确保数据包合法，特别是，如果数据包是字符串，长度必须足够，并且是以ZERO结尾
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="data"></param>
    /// <param name="packet"></param>
    public static void DecodePacket<T>(byte[] data, T packet)
    {
        //一个新的指针往后读
        int headPoint = 2;

        //通过反射获取属性信息
        System.Reflection.PropertyInfo[] ps = packet.GetType().GetProperties();
        foreach (var p in ps)
        {
            // The field type is taken from the property's current value in packet, and a null
            // value is read as a string, so string properties must still be null when the packet
            // is passed in.
            Object value = p.GetValue(packet);

            if (value == null)
            {
                int stringLength = 0;//计算字符串的长度
                // Scans to the zero terminator; for example, bytes 'a', 'b', 0 after the signal
                // give "ab" and move headPoint from 2 to 5.
                for (int i = 0; data[headPoint + i] != 0; i++)
                {
                    stringLength++;
                }
                String s = Encoding.UTF8.GetString(data, headPoint, stringLength);
                headPoint += stringLength + 1;
                p.SetValue(packet, s);
            }
            else if (value.GetType() == typeof(Boolean))
            {
                Boolean fieldValue = BitConverter.ToBoolean(data, headPoint);
                headPoint += 1;
                p.SetValue(packet, fieldValue);
            }
            else if (value.GetType() == typeof(Int16))
            {
                Int16 fieldValue = BitConverter.ToInt16(data, headPoint);
                headPoint += 2;
                p.SetValue(packet, fieldValue);
            }
            else if (value.GetType() == typeof(Int32))
            {
                Int32 fieldValue = BitConverter.ToInt32(data, headPoint);
                headPoint += 4;
                p.SetValue(packet, fieldValue);
            }
            else if (value.GetType() == typeof(Int64))
            {
                Int64 fieldValue = BitConverter.ToInt64(data, headPoint);
                headPoint += 8;
                p.SetValue(packet, fieldValue);
            }
            else if (value.GetType() == typeof(DateTime))
            {
                Int64 ticks = BitConverter.ToInt64(data, headPoint);
                headPoint += 8;

                p.SetValue(packet, new DateTime(ticks));
            }
        }
    }

}

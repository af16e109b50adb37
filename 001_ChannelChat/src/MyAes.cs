using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public class MyAes
{
    public static string password = "YOUR_AES_KEY_16B";
    public static string iv = "1234567890123456";

    public static void Test()
    {
        AESDecrypt(AESEncrypt("abcdefghigklmnopqrstuvwxyz0123456789", password, iv), password, iv);
    }

    public static string AESEncrypt(string text, string password, string iv)
    {
        RijndaelManaged rijndaelManaged = new RijndaelManaged
        {
            Mode = CipherMode.CBC,
            Padding = PaddingMode.PKCS7,
            KeySize = 128,
            BlockSize = 128
        };
        byte[] bytes = Encoding.UTF8.GetBytes(password);
        Array.Resize(ref bytes, 16);
        rijndaelManaged.Key = bytes;
        rijndaelManaged.GenerateIV();
        byte[] bytes2 = rijndaelManaged.IV;
        ICryptoTransform cryptoTransform = rijndaelManaged.CreateEncryptor();
        byte[] bytes3 = Encoding.UTF8.GetBytes(text);
        byte[] inArray = cryptoTransform.TransformFinalBlock(bytes3, 0, bytes3.Length);
        return Convert.ToBase64String(bytes2.Concat(inArray).ToArray());
    }

    public static string AESDecrypt(string text, string password, string iv)
    {
        RijndaelManaged rijndaelManaged = new RijndaelManaged();
        rijndaelManaged.Mode = CipherMode.CBC;
        rijndaelManaged.Padding = PaddingMode.PKCS7;
        rijndaelManaged.KeySize = 128;
        rijndaelManaged.BlockSize = 128;
        try
        {
            byte[] array = Convert.FromBase64String(text);
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            byte[] array2 = new byte[16];
            int num = bytes.Length;
            if (num > array2.Length)
            {
                num = array2.Length;
            }
            Array.Copy(bytes, array2, num);
            rijndaelManaged.Key = array2;
            byte[] bytes2 = new byte[16];
            Array.Copy(array, bytes2, bytes2.Length);
            rijndaelManaged.IV = bytes2;
            ICryptoTransform cryptoTransform = rijndaelManaged.CreateDecryptor();
            byte[] bytes3 = cryptoTransform.TransformFinalBlock(array, bytes2.Length, array.Length - bytes2.Length);
            return Encoding.UTF8.GetString(bytes3);
        }
        catch (Exception)
        {
        }
        return "[无法解密的正文]";
    }
}

/*
 * AES-128 in CBC mode with PKCS7 padding over UTF-8 text. AESEncrypt returns Base64 of a random IV
 * followed by the ciphertext, and AESDecrypt splits that layout back apart.
 */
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
        // Round-trips a sample string with the static key and IV values.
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
        byte[] key = Encoding.UTF8.GetBytes(password);
        // The key is the password's UTF-8 bytes cut or zero-padded to 16 bytes; for example, a
        // 10-byte password gets 6 zero bytes appended. AESDecrypt builds the same key.
        Array.Resize(ref key, 16);
        rijndaelManaged.Key = key;
        // A fresh IV is generated per call and carried in the output, so encrypting the same text
        // twice gives different results.
        rijndaelManaged.GenerateIV();
        byte[] ivBytes = rijndaelManaged.IV;
        ICryptoTransform cryptoTransform = rijndaelManaged.CreateEncryptor();
        byte[] textBytes = Encoding.UTF8.GetBytes(text);
        byte[] cipherBytes = cryptoTransform.TransformFinalBlock(textBytes, 0, textBytes.Length);
        return Convert.ToBase64String(ivBytes.Concat(cipherBytes).ToArray());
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
            byte[] ivAndCipherBytes = Convert.FromBase64String(text);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            byte[] key = new byte[16];
            int keyLength = passwordBytes.Length;
            if (keyLength > key.Length)
            {
                keyLength = key.Length;
            }
            Array.Copy(passwordBytes, key, keyLength);
            rijndaelManaged.Key = key;
            byte[] ivBytes = new byte[16];
            // The first 16 decoded bytes are the IV; the rest is ciphertext.
            Array.Copy(ivAndCipherBytes, ivBytes, ivBytes.Length);
            rijndaelManaged.IV = ivBytes;
            ICryptoTransform cryptoTransform = rijndaelManaged.CreateDecryptor();
            byte[] textBytes = cryptoTransform.TransformFinalBlock(ivAndCipherBytes, ivBytes.Length, ivAndCipherBytes.Length - ivBytes.Length);
            return Encoding.UTF8.GetString(textBytes);
        }
        catch (Exception)
        {
        }
        // Any failure (bad Base64, input shorter than the IV, wrong key or bad padding) yields
        // this fixed placeholder text instead of an exception.
        return "[无法解密的正文]";
    }
}

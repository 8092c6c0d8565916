/*
 * Encrypts strings with DES in CBC mode with zero padding and writes the ciphertext as uppercase
 * hexadecimal; decryption turns such hex back into text. Text is encoded as UTF-8 and key strings
 * as ASCII, and each key or IV must give exactly 8 bytes for DES. Encryption uses either the
 * static Key and IV or a caller key as both key and IV, while both decrypt overloads use one key
 * string as both.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Selvoza.MiChat.Util
{
    public class DES
    {
        /// <summary>
        /// Defaults for the one-argument overloads; a string that is not 8 ASCII characters makes
        /// setting DES.Key or DES.IV throw.
        /// </summary>
        public static string Key = "CHANGEME";
        public static string IV = "CHANGEME";
        public static String EncryptStr(string str)
        {  
            //实例化加/解密类对象
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            //定义字符串转换为字节数组时所用的编码
            //指定加密的密钥上面已变量方式定义为常量
            DES.Mode = System.Security.Cryptography.CipherMode.CBC;
            // Zero padding fills the last block with 0 bytes, so "abc" is 3 UTF-8 bytes padded to
            // 8, giving 16 hex characters.
            DES.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            byte[] strBytes = UTF8Encoding.UTF8.GetBytes(str);
            DES.Key = ASCIIEncoding.ASCII.GetBytes(Key);
            DES.IV = ASCIIEncoding.ASCII.GetBytes(IV);
            //实例化内存流对象
            //使用内存流实例化加密流对象
            MemoryStream ms = new MemoryStream();
            CryptoStream encStream = new CryptoStream(ms, DES.CreateEncryptor(), CryptoStreamMode.Write);
            //向加密流中写入数据
            encStream.Write(strBytes, 0, strBytes.Length);
            //刷新加密流
            encStream.FlushFinalBlock();
            //返回加密后的字符串
            StringBuilder sb = new StringBuilder();
            foreach (byte b in ms.ToArray())
            {
                // Writes two uppercase hex digits per byte, so the output is twice as long as the
                // ciphertext.
                sb.AppendFormat("{0:X2}", b);
            }
            encStream.Dispose();
            ms.Dispose();
            return sb.ToString();
        }

        public static String EncryptStr(string str,string Encryptkey)
        {
            //实例化加/解密类对象
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            //定义字符串转换为字节数组时所用的编码
            DES.Mode = System.Security.Cryptography.CipherMode.CBC;
            DES.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            byte[] strBytes = UTF8Encoding.UTF8.GetBytes(str);
            DES.Key = ASCIIEncoding.ASCII.GetBytes(Encryptkey);
            // The same string serves as both key and IV.
            DES.IV = ASCIIEncoding.ASCII.GetBytes(Encryptkey);
            //实例化内存流对象
            //使用内存流实例化加密流对象
            MemoryStream ms = new MemoryStream();
            CryptoStream encStream = new CryptoStream(ms, DES.CreateEncryptor(), CryptoStreamMode.Write);
            //向加密流中写入数据
            encStream.Write(strBytes, 0, strBytes.Length);
            //刷新加密流
            encStream.FlushFinalBlock();
            //返回加密后的字符串
            StringBuilder sb = new StringBuilder();
            foreach (byte b in ms.ToArray())
            {
                sb.AppendFormat("{0:X2}", b);
            }
            encStream.Dispose();
            ms.Dispose();
            return sb.ToString();
        }

        public static String DecryptStr(string str)
        {
            // Delegates with Key as both key and IV, so the IV field plays no part in decryption.
            return DecryptStr(str, Key);
        }

        /// <summary>
        /// 解密方法
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static String DecryptStr(string str,string Encryptkey)
        {
            //实例化加/解密类对象
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            DES.Mode = System.Security.Cryptography.CipherMode.CBC;
            DES.Padding = System.Security.Cryptography.PaddingMode.Zeros;  
            //使用自定义的方法将字符串转换为字节数组,因为加密后的数据为字节类型的
            byte[] strBytes = new byte[str.Length / 2];
            for (int i = 0; i < str.Length / 2; i++)
            {
                strBytes[i] = (Byte)Convert.ToInt32(str.Substring(i * 2, 2), 16);
            }
            DES.Key = ASCIIEncoding.ASCII.GetBytes(Encryptkey);
            DES.IV = ASCIIEncoding.ASCII.GetBytes(Encryptkey);
            //实例化流对象
            MemoryStream ms = new MemoryStream();
            // Zero padding is not removed during decryption, so the result is decoded as UTF-8 and
            // its trailing '\0' characters are trimmed, which also drops any that the original
            // text ended with.
            CryptoStream encStream = new CryptoStream(ms, DES.CreateDecryptor(), CryptoStreamMode.Write);
            //向解密流中写入数据
            //字符串加密后为一个字节数组
            encStream.Write(strBytes, 0, strBytes.Length);
            //刷新解密流
            encStream.FlushFinalBlock();
            //返回解密后的字符串
            byte[] returnBtye = ms.ToArray();
            //去掉加密时补齐8字节的零
            return System.Text.Encoding.UTF8.GetString(returnBtye).TrimEnd('\0');
        }
    }
}

/*
 * Base64-decodes a string, XORs each byte with a key that depends on its position, and reads the
 * result as UTF-8; null or empty input returns an empty string.
 */
using System;
using System.Text;
namespace ALNOTIX
{
    // 关键字符串的极简异或+base64 解码。
    // 密钥 = 90 + i%7。
    internal static class Obf
    {
        internal static string D(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Input that is not valid Base64 throws FormatException here.
            byte[] raw = Convert.FromBase64String(value);
            for (int i = 0; i < raw.Length; i++)
                raw[i] = (byte)(raw[i] ^ (byte)(90 + i %7));
            return Encoding.UTF8.GetString(raw);
        }
    }
}

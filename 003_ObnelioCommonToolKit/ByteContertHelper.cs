/*
 * Turns hex text, with or without a 0x prefix, into bytes; JsonHelper.ConvertObject calls it for
 * byte[] targets given 0x text.
 */
using System;

namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// 字节转换工具类
    /// </summary>
    public static class ByteContertHelper
    {
        /// <summary>
        /// 十六进制字符串（如 0x0A0B）转换为字节数组
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            hex = (hex ?? string.Empty).Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);
            // An odd digit count is padded on the left, so 0xA0B reads as 0A 0B instead of failing
            // on a lone last digit.
            if (hex.Length % 2 == 1)
                hex = "0" + hex;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}

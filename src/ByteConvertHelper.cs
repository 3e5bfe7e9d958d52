/*
 * Converts values to byte arrays by their runtime type and turns UTF-8 bytes back into text. Only
 * the string case has an inverse here; numbers, bools and chars come out of BitConverter in the
 * machine's byte order, and images are encoded as PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace ByteConverHelper
{
    /// <summary>
    /// Turns values into the bytes Bytes编号表 and the database keep, and text back out of them.
    /// </summary>
    public static class ByteConvertHelper
    {
        /// <summary>
        /// Takes ints without boxing and gives the same bytes as the object overload's int case;
        /// 258 on a little-endian machine becomes 02 01 00 00.
        /// </summary>
        public static byte[] ToBytes(int 值)
        {
            return BitConverter.GetBytes(值);
        }

        /// <summary>
        /// byte[] as it is, text as UTF-8, numbers through BitConverter, an image as PNG.
        /// </summary>
        public static byte[] ToBytes(object 值)
        {
            switch (值)
            {
                // The caller's own array is returned, not a copy.
                case byte[] b: return b;
                case string s: return Encoding.UTF8.GetBytes(s);
                case Image 图片:
                    using (var ms = new MemoryStream())
                    {
                        图片.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                case byte b: return new[] { b };
                case int i: return BitConverter.GetBytes(i);
                case long l: return BitConverter.GetBytes(l);
                case short s: return BitConverter.GetBytes(s);
                case uint u: return BitConverter.GetBytes(u);
                case ulong u: return BitConverter.GetBytes(u);
                case ushort u: return BitConverter.GetBytes(u);
                case float f: return BitConverter.GetBytes(f);
                case double d: return BitConverter.GetBytes(d);
                case bool b: return BitConverter.GetBytes(b);
                case char c: return BitConverter.GetBytes(c);
                // A null matches none of the type patterns and lands here, and its type prints as
                // empty text.
                default: throw new NotSupportedException("不能转换为字节: " + 值?.GetType());
            }
        }

        public static string ToString(byte[] 值)
        {
            return Encoding.UTF8.GetString(值);
        }
    }
}

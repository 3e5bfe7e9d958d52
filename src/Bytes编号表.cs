/*
 * Assigns an integer number to each distinct byte value: the static list 主, loaded from SQLite on
 * first use, is scanned for a match, and a miss appends and inserts a new row. New numbers a value
 * by the list count after adding it, and Tostring reads 主[编号 - 1], so a number is its list
 * position plus one.
 */
using System.Collections.Generic;
using ByteConverHelper;
using SQLite;

namespace 数据库
{
    public class Bytes编号表
    {
        public static List<Bytes编号表> 主;
        static Bytes编号表()
        {
            主 = 数据基础功能.SQLite.恢复ListAll<Bytes编号表>(null);
        }
        public static string Tostring(int 编号)
        {
            return ByteConvertHelper.ToString(主[编号 - 1].值);
        }
        public static int 取编号(object 值)
        {
            return 取编号(ByteConvertHelper.ToBytes(值));
        }
        /// <summary>
        /// Matches only 4-byte values, read as an int in machine byte order.
        /// </summary>
        public static unsafe int 取编号(int 值)
        {
            foreach (var b in 主)
            {
                if (b.值.Length == 4)
                    fixed (byte* d = &b.值[0])
                        if (*(int*)d == 值) return b.编号;
            }
            return New(ByteConvertHelper.ToBytes(值)).编号;
        }

        public static int 取编号(byte[] 值)
        {
            var a = 主.Find(x => 基础功能.等于(x.值,值));
            if (a == null)
            {
                a = New(值);
            }
            return a.编号;
        }

        private static Bytes编号表 New(byte[] 值)
        {
            Bytes编号表 a = new Bytes编号表 { 值 = 值 };
            主.Add(a);
            a.编号 = 主.Count;
            数据基础功能.SQLite.Insert(a);
            return a;
        }
        [PrimaryKey]
        public int 编号 { get; set; }
        public byte[] 值 { get; set; }
    }
}

/*
 * Walks through the library once and prints each result: opens the work folder and database,
 * writes 商品 rows both directly and through 异步添加, calls 结束 and polls Run执行线程结束 every 50 ms before
 * listing them, then round-trips a bitmap through 缓存图片, numbers two strings with Bytes编号表 and
 * makes a backup.
 */
using System;
using System.Drawing;
using System.Linq;
using 数据库;

namespace 示例
{
    /// <summary>
    /// Gets 编号, an auto-increment primary key, from 存储类型.
    /// </summary>
    public class 商品 : SQLiteHelper.存储类型
    {
        public string 名称 { get; set; }
        public double 价格 { get; set; }
    }

    static class Program
    {
        static void Main()
        {
            默认.提醒 = 默认.提示 = s => Console.WriteLine("提示: " + s);
            默认.初始化工作文件夹();
            Console.WriteLine("工作文件夹: " + 默认.工作文件夹);
            默认.打开数据库();
            Console.WriteLine("数据库: " + 默认.路径);

            默认.CreateTables<商品>();
            foreach (var 名称 in new[] { "苹果", "梨" }) 默认.保存(new 商品 { 名称 = 名称, 价格 = 3.5 });
            默认.异步添加(new[] { new 商品 { 名称 = "桃", 价格 = 6 }, new 商品 { 名称 = "枣", 价格 = 8 } });
            默认.结束();
            while (!默认.Run执行线程结束) System.Threading.Thread.Sleep(50);
            Console.WriteLine("全部商品: " + string.Join(", ", 默认.ToListAll<商品>().Select(p => p.编号 + ":" + p.名称)));
            Console.WriteLine("查找 桃: 价格 " + 默认.查找<商品>("名称", "桃").价格);

            var 图 = new Bitmap(4, 4);
            图.SetPixel(0, 0, Color.Red);
            缓存图片.Set("标志", 图);
            var 读回 = (Bitmap)缓存图片.Get("标志");
            Console.WriteLine("缓存图片: " + 读回.Width + "x" + 读回.Height + ", 左上 " + 读回.GetPixel(0, 0).Name);

            int 甲 = Bytes编号表.取编号("收款"), 乙 = Bytes编号表.取编号("退款");
            Console.WriteLine("编号: 收款=" + 甲 + ", 退款=" + 乙 + ", " + 乙 + " 是 " + Bytes编号表.Tostring(乙));

            Console.WriteLine("备份: " + 默认.立即备份数据库());
        }
    }
}

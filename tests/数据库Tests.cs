/*
 * Exercises the database helpers end to end on fresh folders under the temp directory. Most tests
 * open a new database through 打开新数据库 and then share static state with one another, such as the 提示s
 * list, the open connections and the background queues. Tests that need static state to start
 * afresh, like silent mode and Bytes编号表, run their body in a new AppDomain and pass the folder and
 * results across with SetData and GetData. A few reach private static fields by reflection to hold
 * back or clear internal state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SQLite;
using Xunit;
using 数据库;

namespace 数据库.Tests
{
    /// <summary>
    /// 编号 comes from 存储类型; 临时 carries [Ignore], so it is left out of the columns, as the last test
    /// checks.
    /// </summary>
    public class 记录 : SQLiteHelper.存储类型
    {
        public string 名称 { get; set; }
        public int 数量 { get; set; }
        [Ignore]
        public string 临时 { get; set; }
    }

    public class 另一记录 : SQLiteHelper.存储类型
    {
        public string 备注 { get; set; }
    }

    public class 数据库Tests
    {
        /// <summary>
        /// Collects messages from both hooks; it is static, so it grows across every test in the
        /// class.
        /// </summary>
        static readonly List<string> 提示s = new List<string>();

        static string 新文件夹()
        {
            // A GUID in N format keeps each folder unique, so tests never see each other's files.
            var 文件夹 = Path.Combine(Path.GetTempPath(), "数据库测试", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(文件夹);
            return 文件夹;
        }

        /// <summary>A fresh work folder with its database open and the 记录 table made.</summary>
        static void 打开新数据库()
        {
            默认.提醒 = 默认.提示 = 提示s.Add;
            默认.工作文件夹 = 新文件夹();
            默认.设置工作文件夹(默认.工作文件夹);
            默认.打开数据库();
            默认.CreateTables<记录>();
        }

        static int 行数(string 表) => 默认.To<int>("select count(*) from " + 表);

        /// <summary>A new AppDomain, so that static state (silent mode, Bytes编号表) starts afresh.</summary>
        static AppDomain 新域(string 文件夹)
        {
            var 域 = AppDomain.CreateDomain(Guid.NewGuid().ToString(), null, AppDomain.CurrentDomain.SetupInformation);
            域.SetData("文件夹", 文件夹);
            return 域;
        }

        static string 域文件夹 => (string)AppDomain.CurrentDomain.GetData("文件夹");

        [Fact]
        public void 工作文件夹_注册项指向存在的文件夹时保留()
        {
            var 文件夹 = 新文件夹();
            // A registry value that points at an existing folder; the test expects it to be kept
            // and made the current directory.
            基础功能.写注册项值("RALVANEX", "工作文件夹", 文件夹);
            默认.初始化工作文件夹();
            Assert.Equal(文件夹, 默认.工作文件夹);
            Assert.Equal(文件夹, Directory.GetCurrentDirectory());
        }

        [Fact]
        public void 工作文件夹_无可用注册项时选默认文件夹并搬数据()
        {
            默认.提醒 = 默认.提示 = 提示s.Add;
            // Points the registry at a folder that was never created, so the stored value can't be
            // used.
            基础功能.写注册项值("RALVANEX", "工作文件夹", Path.Combine(新文件夹(), "已删除"));
            // An older folder under ApplicationData with a cache file and a data file; afterwards
            // the cache must be empty and the data file must sit in the new work folder.
            var 旧 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\收款语音播报\";
            var 缓存 = Path.Combine(旧, @"用于程序加速(可删除)\语音");
            Directory.CreateDirectory(缓存);
            File.WriteAllText(Path.Combine(缓存, "一.wav"), "声");
            var 数据 = Guid.NewGuid() + ".txt";
            File.WriteAllText(Path.Combine(旧, 数据), "记录");

            默认.初始化工作文件夹();

            Assert.Equal(默认.Get默认工作目录(), 默认.工作文件夹);
            Assert.Empty(Directory.GetFileSystemEntries(缓存));
            Assert.Equal("记录", File.ReadAllText(Path.Combine(默认.工作文件夹, 数据)));
            Assert.Equal(默认.工作文件夹, 基础功能.读注册项值("RALVANEX", "工作文件夹"));
            Assert.Equal(Path.GetFullPath(默认.工作文件夹).TrimEnd('\\', '/'), Directory.GetCurrentDirectory().TrimEnd('\\', '/'));
        }

        [Fact]
        public void 打开数据库_建文件夹和文件()
        {
            打开新数据库();
            Assert.True(Directory.Exists(Path.Combine(默认.工作文件夹, "数据库")));
            Assert.True(File.Exists(默认.路径));
            Assert.Equal(1, 默认.To<int>("select 1"));
            Assert.Equal(1, 默认.次要.ExecuteScalar<int>("select 1"));
        }

        [Fact]
        public void 打开数据库_最后一次失败时抛出()
        {
            var 提示 = new List<string>();
            默认.提示 = 提示.Add;
            默认.工作文件夹 = 新文件夹();
            // A folder where the database file should be: it can never be opened.
            Directory.CreateDirectory(Path.Combine(默认.工作文件夹, "数据库") + @"\数据库.sqlite");
            Assert.Throws<SQLiteException>(() => 默认.打开数据库());
            // The test expects four messages through 提示 before SQLiteException reaches the caller.
            Assert.Equal(4, 提示.Count);
        }

        [Fact]
        public void 写入()
        {
            打开新数据库();
            var 甲 = new 记录 { 名称 = "甲" };
            默认.保存(甲);
            // A nonzero 编号 shows the new row's key was written back to the object.
            Assert.NotEqual(0, 甲.编号);
            甲.名称 = "甲二";
            默认.保存(甲);
            默认.添加(new 记录 { 名称 = "乙" });
            默认.Add(new 记录 { 名称 = "丙" });
            var 批 = new[] { new 记录 { 名称 = "丁" }, new 记录 { 名称 = "戊" } };
            Assert.Equal(2, 默认.InsertAll(批));
            Assert.Equal(2, 默认.TryInsertAll(new object[] { new 记录 { 名称 = "己" }, new 另一记录 { 备注 = "新表" } }));
            // Six 记录 rows (甲 saved twice counts once, then 乙, 丙, 丁, 戊, 己) plus one 另一记录 row whose
            // table is created on the way.
            Assert.Equal(7, 行数("记录") + 行数("另一记录"));

            批[0].数量 = 1;
            默认.更新(批[0]);
            批[1].数量 = 2;
            默认.Update((object)批[1]);
            Assert.Equal(2, 默认.UpdateAll(批));
            Assert.Equal(1, 默认.Set(甲, "数量", 9));
            Assert.Equal(9, 甲.数量);
            Assert.Equal(1, 默认.Update("记录", "名称", "乙", "数量", 5));
            // 甲 matches its row and 庚's key 1000 matches none, so the 2 is one update plus one
            // insert.
            Assert.Equal(2, 默认.保存All(new[] { 甲, new 记录 { 名称 = "庚", 编号 = 1000 } }));

            var 行 = 默认.ToListAll<记录>().ToDictionary(r => r.名称, r => r.数量);
            Assert.Equal(new[] { "甲二", "乙", "丙", "丁", "戊", "己", "庚" }, 行.Keys);
            // 甲二 holds 9 from Set, 乙 holds 5, 丁 and 戊 hold 1 and 2 from the updates, and the rest
            // hold 0.
            Assert.Equal(new[] { 9, 5, 0, 1, 2, 0, 0 }, 行.Values);
        }

        [Fact]
        public void 保存数据_无匹配行时添加_有则更新()
        {
            打开新数据库();
            var a = new 记录 { 编号 = 42, 名称 = "新" };
            // Key 42 has no row yet, so the first call inserts; the second finds the row and
            // updates it, leaving one row.
            Assert.Equal(1, 默认.保存数据(a));
            a.名称 = "改";
            Assert.Equal(1, 默认.保存数据(a));
            Assert.Equal("改", Assert.Single(默认.ToListAll<记录>()).名称);
        }

        [Fact]
        public void 删除与建表()
        {
            打开新数据库();
            var 行 = Enumerable.Range(0, 4).Select(i => new 记录 { 名称 = "行" + i }).ToList();
            默认.InsertAll(行);
            // DeleteRange sums Delete over the first two rows; 行[3] goes through 删除 and the table
            // ends empty before all four are reinserted.
            Assert.Equal(2, 默认.DeleteRange(行.Take(2)));
            Assert.Equal(1, 默认.Delete(行[2]));
            默认.删除(行[3]);
            Assert.Equal(0, 行数("记录"));
            默认.InsertAll(行);
            Assert.Equal(4, 默认.DeleteAll<记录>());

            默认.删除表<记录>();
            // ValidateSQL only prepares the statement, and preparing against a dropped table
            // fails, so false here means the table is gone.
            Assert.False(默认.ValidateSQL("select * from 记录"));
            默认.CreateTables<记录>();
            默认.删除表("记录");
            Assert.False(默认.ValidateSQL("select * from 记录"));
            默认.CreateTables<记录>();
            默认.删除表(typeof(记录));
            Assert.False(默认.ValidateSQL("select * from 记录"));
        }

        [Fact]
        public void 读取()
        {
            打开新数据库();
            默认.InsertAll(new[] { new 记录 { 名称 = "甲", 数量 = 1 }, new 记录 { 名称 = "乙'", 数量 = 2 } });

            Assert.Equal(2, 默认.ToListAll<记录>().Count);
            Assert.Equal("乙'", Assert.Single(默认.ToList<记录>("select * from 记录 where 数量 > 1")).名称);
            Assert.Equal("甲", Assert.Single(默认.ToListSql<记录>("select * from 记录 where 数量 = 1")).名称);
            Assert.IsType<记录>(Assert.Single(默认.ToListSql(typeof(记录), "select * from 记录 where 数量 = 1")));
            Assert.Equal(2, 默认.Find<记录>("select * from 记录 where 数量 = 2").数量);
            Assert.Null(默认.Find<记录>("select * from 记录 where 数量 = 3"));
            // The quote inside 乙' must survive the lookup by column and value.
            Assert.Equal(2, 默认.查找<记录>("名称", "乙'").数量);
            // Here a bare condition is passed instead of a column and a value.
            Assert.Equal("甲", 默认.查找<记录>("数量 = 1").名称);
            Assert.Equal("乙'", ((记录)默认.查找(typeof(记录), "数量 = 2")).名称);
            Assert.Null(默认.查找(typeof(记录), "数量 = 3"));
            Assert.Equal("乙'", 默认.sqlTo<记录>(typeof(记录), "select * from 记录 where 数量 = 2").名称);
            // The sum comes back as a 64-bit integer, hence 3L.
            Assert.Equal(3L, 默认.To<long>("select sum(数量) from 记录"));
            Assert.Equal(1, 默认.Execute("update 记录 set 数量 = ? where 名称 = ?", 7, "甲"));
            Assert.Equal(1, 默认.Execute("delete from 记录 where 数量 = 7"));
            Assert.True(默认.ValidateSQL("select 名称 from 记录"));
            Assert.False(默认.ValidateSQL("select 无此列 from 记录"));
            Assert.False(默认.ValidateSQL("selec 1"));
        }

        [Fact]
        public void 读取_缺表时建表并填入缺省对象()
        {
            打开新数据库();
            var 行 = 默认.恢复ListAll<另一记录>(() => new object[] { new 另一记录 { 备注 = "缺省" } });
            Assert.Equal("缺省", Assert.Single(行).备注);
            // The table now exists, so CreateTables returns 0 and the second initializer's object
            // is never inserted.
            Assert.Single(默认.恢复ListAll<另一记录>(() => new object[] { new 另一记录 { 备注 = "不再填" } }));

            默认.删除表<另一记录>();
            var 再建 = 默认.Query(typeof(另一记录), "select * from 另一记录", () => new object[] { new 另一记录 { 备注 = "再建" } });
            Assert.Equal("再建", ((另一记录)Assert.Single(再建)).备注);
            默认.删除表<另一记录>();
            Assert.Empty(默认.Query(typeof(另一记录), "select * from 另一记录"));
            Assert.True(默认.ValidateSQL("select 备注 from 另一记录"));
        }

        [Fact]
        public void 后台保存_先添加后更新_每项一次_结束时写完()
        {
            打开新数据库();
            // Holding the add queue's lock keeps the saver back until everything is queued.
            var 待添加 = typeof(默认).GetField("需要添加List", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var 甲 = new 记录 { 名称 = "甲" };
            lock (待添加)
            {
                默认.异步添加(甲);
                // The same object queued twice must still yield one row, and the later 异步保存 must
                // reach it after its insert, giving 甲 a 数量 of 1.
                默认.异步添加(甲);
                默认.异步添加(new List<记录> { new 记录 { 名称 = "乙" }, new 记录 { 名称 = "丙" } });
                甲.数量 = 1;
                默认.异步保存(甲);
                默认.异步保存(new[] { new 记录 { 名称 = "丁" } });
            }
            // Waits up to 30 seconds for the background work to report finished once the lock is
            // released.
            Assert.True(SpinWait.SpinUntil(() => 默认.Run执行线程结束, TimeSpan.FromSeconds(30)));
            var 行 = 默认.ToListAll<记录>();
            Assert.Equal(new[] { "甲", "乙", "丙", "丁" }, 行.Select(r => r.名称));
            Assert.Equal(1, 行[0].数量);

            lock (待添加)
            {
                默认.异步添加(new 记录 { 名称 = "戊" });
                // Monitor locks are reentrant, so 结束 on this thread can take the queue lock the
                // test still holds; the count of 5 expects 戊 to be written before 结束 returns.
                默认.结束();
                Assert.Equal(5, 行数("记录"));
            }
        }

        [Fact]
        public void 静默状态_丢弃新项_拒绝新连接_关闭全部连接()
        {
            var 域 = 新域(新文件夹());
            域.DoCallBack(() =>
            {
                默认.提醒 = 默认.提示 = s => { };
                默认.工作文件夹 = 域文件夹;
                默认.设置工作文件夹(域文件夹);
                默认.打开数据库();
                默认.CreateTables<记录>();
                var 基础 = 数据基础功能.SQLite;
                默认.进入母盘清理静默状态(TimeSpan.FromSeconds(10));
                // Both calls come after silence, and the final count of 0 shows neither row was
                // written.
                默认.异步添加(new 记录 { 名称 = "静默后" });
                默认.异步保存(new[] { new 记录 { 名称 = "静默后" } });
                bool 拒绝 = false;
                try { new SQLiteHelper(Path.Combine(域文件夹, "新.sqlite"), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create); }
                catch (InvalidOperationException) { 拒绝 = true; }
                AppDomain.CurrentDomain.SetData("路径", 默认.路径);
                // The five flags: finished, new connection refused, and all three handles closed.
                AppDomain.CurrentDomain.SetData("结果", new[] { 默认.Run执行线程结束, 拒绝,
                    SQLiteHelper.主.Handle == null, 默认.次要.Handle == null, 基础.Handle == null });
            });
            Assert.Equal(new[] { true, true, true, true, true }, (bool[])域.GetData("结果"));
            var 路径 = (string)域.GetData("路径");
            AppDomain.Unload(域);
            // After unloading, a plain connection reads the file to confirm it was left with no
            // rows.
            using (var c = new SQLiteConnection(路径))
                Assert.Equal(0, c.ExecuteScalar<int>("select count(*) from 记录"));
        }

        [Fact]
        public void 备份与维护()
        {
            打开新数据库();
            默认.保存(new 记录 { 名称 = "甲" });
            var 副本 = Path.Combine(默认.工作文件夹, "副本.sqlite");
            // 副本 goes where the caller says, outside the 备份 folder.
            var 备份们 = new[] { 默认.备份(), 默认.Backup(副本), 默认.立即备份数据库() };
            Assert.Equal(副本, 备份们[1]);
            默认.备份数据库(null);
            // The test expects 备份, 立即备份数据库 and 备份数据库 each to add one file to 备份.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(Path.GetDirectoryName(默认.路径), "备份")).Length);
            foreach (var 文件 in 备份们)
                using (var c = new SQLiteConnection(文件))
                    Assert.Equal("甲", c.ExecuteScalar<string>("select 名称 from 记录"));

            默认.清理();
            默认.Close();
            Assert.Null(SQLiteHelper.主.Handle);
            默认.删除数据库文件();
            Assert.False(File.Exists(默认.路径));
        }

        [Fact]
        public void 缓存图片_存入_读回_内存副本没了也从库里读()
        {
            打开新数据库();
            var 名 = "图" + Guid.NewGuid();
            var 图 = new Bitmap(3, 2);
            缓存图片.Set(名, 图);
            Assert.True(缓存图片.Contains(名));
            Assert.Same(图, 缓存图片.Get(名));
            var 新图 = new Bitmap(3, 2);
            新图.SetPixel(1, 1, Color.Blue);
            缓存图片.Set(名, 新图);

            ((IDictionary)typeof(缓存图片).GetField("keyValues", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // Clearing the in-memory dictionary leaves only the stored copy.
            Assert.False(缓存图片.Contains(名));
            var 读回 = (Bitmap)缓存图片.Get(名);
            // The blue pixel proves the second Set replaced the stored image, and Contains then
            // turns true because Get refilled memory.
            Assert.Equal(Color.Blue.ToArgb(), 读回.GetPixel(1, 1).ToArgb());
            Assert.True(缓存图片.Contains(名));
            Assert.Null(缓存图片.Get("无此图"));
        }

        [Fact]
        public void 缓存图片_缺表时Get建表并返回null()
        {
            打开新数据库();
            Assert.Empty(默认.次要.GetTableInfo("缓存图片"));
            Assert.Null(缓存图片.Get("无此图" + Guid.NewGuid()));
            // Get alone is expected to create the table in 次要.
            Assert.NotEmpty(默认.次要.GetTableInfo("缓存图片"));
        }

        [Fact]
        public void 字节值编号_从1起_同值同号_存在库里()
        {
            var 文件夹 = 新文件夹();
            var 域 = 新域(文件夹);
            域.DoCallBack(() =>
            {
                // Sets the current directory to the domain's folder, where the numbers are
                // expected to be kept.
                Directory.SetCurrentDirectory(域文件夹);
                AppDomain.CurrentDomain.SetData("结果", new[] {
                    Bytes编号表.取编号("甲"), Bytes编号表.取编号("乙"), Bytes编号表.取编号((object)"甲"),
                    Bytes编号表.取编号(258), Bytes编号表.取编号(BitConverter.GetBytes(258)), Bytes编号表.取编号((object)258) });
            });
            // Equal values share a number whatever their form: the string and the boxed string
            // give 1, and int 258, its BitConverter bytes and boxed 258 all give 3.
            Assert.Equal(new[] { 1, 2, 1, 3, 3, 3 }, (int[])域.GetData("结果"));
            AppDomain.Unload(域);

            // A second domain over the same folder starts with fresh statics, so remembering 乙 as
            // 2 and giving 丙 4 shows the numbers came from storage.
            域 = 新域(文件夹);
            域.DoCallBack(() =>
            {
                Directory.SetCurrentDirectory(域文件夹);
                AppDomain.CurrentDomain.SetData("结果", Bytes编号表.Tostring(2) + Bytes编号表.取编号("丙"));
            });
            Assert.Equal("乙4", 域.GetData("结果"));
            AppDomain.Unload(域);
        }

        [Fact]
        public void 变化记录_一次保存_每项一次()
        {
            var db = 数据基础功能.SQLite;
            db.CreateTables<记录>();
            var 旧 = new 记录 { 名称 = "旧" };
            db.Insert(旧);
            旧.名称 = "改";
            数据基础功能.添加保存(旧);
            数据基础功能.添加保存(旧);
            Assert.Single(数据基础功能.主需要保存变化记录s);
            var 新 = new 记录 { 名称 = "新" };
            数据基础功能.主需要添加变化记录s.Add(新);
            // One 保存 must empty both lists and write both the update and the insert.
            数据基础功能.保存();

            Assert.Empty(数据基础功能.主需要添加变化记录s);
            Assert.Empty(数据基础功能.主需要保存变化记录s);
            Assert.Equal("改", db.Find<记录>(旧.编号).名称);
            Assert.Equal("新", db.Find<记录>(新.编号).名称);
        }

        [Fact]
        public void 属性与主键_只有int主键算Key_跳过Ignore()
        {
            var 记录的 = 数据基础功能.GetPropertiesNadkey(typeof(记录));
            // The key 编号 is reported apart from the listed properties, and the Ignore property 临时
            // is skipped.
            Assert.Equal("编号", 记录的.Key.Name);
            Assert.Equal(new[] { "名称", "数量" }, 记录的.Select(p => p.Name));
            var 图片的 = 数据基础功能.GetPropertiesNadkey(typeof(缓存图片));
            Assert.Null(图片的.Key);
            Assert.Equal(new[] { "name", "image" }, 图片的.Select(p => p.Name));
        }
    }
}

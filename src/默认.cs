/*
 * Static entry point to the database: it chooses and records the working folder, points native DLL
 * loading at a bitness-specific folder, opens the main database with retries, and forwards most
 * reads and writes to SQLiteHelper.主. Writes can also be queued: 异步添加 and 异步保存 fill two lists and
 * start at most one background thread, 保存工作进行时, which drains them through 执行保存. 进入母盘清理静默状态 sets a
 * flag that makes every queueing path return early, empties the lists, waits for that thread and
 * closes connections. 初始化工作文件夹 must run before 打开数据库, which builds its path from 工作文件夹.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace 数据库
{
    public static class 默认
    {

        /// <summary>
        /// Pending inserts and updates; each list is also its own lock object.
        /// </summary>
        static List<object> 需要添加List = new List<object>(5);
        static List<object> 需要保存List = new List<object>(5);
        static readonly object 保存线程锁 = new object();
        /// <summary>
        /// The running background save thread, or null; written only under 保存线程锁.
        /// </summary>
        private static volatile Thread 保存工作进行时Thread;
        /// <summary>
        /// 0 normally and 1 once quiet mode begins; CompareExchange(ref x, 0, 0) serves as an
        /// atomic read, and no code here sets it back to 0.
        /// </summary>
        private static int 已进入母盘清理静默状态;
        public static string 工作文件夹;
        public delegate void 提醒函数(string 内容);
        /// <summary>
        /// 提醒 and 提示 are invoked without a null check by 初始化工作文件夹, 复制软件数据 and 打开数据库, so they must
        /// be assigned before those run.
        /// </summary>
        public static 提醒函数 提醒;
        public static 提醒函数 提示;
        public static string 路径;

        /// <summary>
        /// Win32 SetDllDirectory adds one folder to the search path used when native DLLs are
        /// loaded later.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "SetDllDirectory")]
        public static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Only on runtime 4 or later: a 64-bit process uses 程序文件\x64, and a 32-bit one uses x86,
        /// except that when 基础功能.盘 returns true and x86 is missing or empty it uses Any. Example:
        /// 32-bit, 盘 true, empty x86 folder gives 程序文件\Any.
        /// </summary>
        static void 适配CPU平台(string 工作文件夹)
        {
            if (Environment.Version.Major >= 4)
            {
                if (IntPtr.Size != 8)
                {
                    if (!基础功能.盘(工作文件夹))
                    {
                        SetDllDirectory(工作文件夹 + @"\程序文件\x86");
                    }
                    else
                    {
                        var di= new DirectoryInfo(工作文件夹+@"\程序文件\x86");
                        if (di.Exists && di.GetFiles().Length>0)
                        {

                            SetDllDirectory(工作文件夹 + @"\程序文件\x86");
                        }
                        else
                        {
                            SetDllDirectory(工作文件夹 + @"\程序文件\Any");
                        }
                    }
                }
                else
                {
                    SetDllDirectory(工作文件夹 + @"\程序文件\x64");
                }
            }
        }


        /// <summary>
        /// Returns the first 收款数据 folder that can be created and written on a ready fixed drive,
        /// with a trailing backslash, trying C last; returns an empty string when none works.
        /// Example: fixed drives C and D, with D writable, gives D:\收款数据\.
        /// </summary>
        public static string Get默认工作目录()
        {
            var 可用盘 = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToList(); // 可写盘列表 
            foreach (var 盘 in 可用盘)
            {
                if (盘.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase)) continue;
                var testDir = Path.Combine(盘.Name, "收款数据");
                try
                {
                    if (TestDirectoryWritable(testDir)) return testDir + @"\";
                }
                catch { }
            }
            // C is reached only when every other drive failed; TestDirectoryWritable catches its
            // own errors, so no try is needed here.
            var C盘 = 可用盘.FirstOrDefault(disk => disk.Name.StartsWith("C",StringComparison.OrdinalIgnoreCase));
            if (C盘 != null)
            {
                var testDir = Path.Combine(C盘.Name, "收款数据");
                if (TestDirectoryWritable(testDir)) return testDir + @"\";
            }


            return string.Empty;

        }
        /// <summary>
        /// Proves write access by creating the folder if needed, then writing and deleting
        /// test.tmp; any exception yields false.
        /// </summary>
        static bool TestDirectoryWritable(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var testFile = Path.Combine(dir, "test.tmp");
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the voice cache and installer folders under the given data folder; any failure is
        /// ignored.
        /// </summary>
        public static void 清理缓存(string 数据文件夹)
        {
            try
            {
                基础功能.批量删除文件夹其中(Path.Combine(数据文件夹, @"用于程序加速(可删除)\语音"));
                基础功能.清空文件夹尽可能(Path.Combine(数据文件夹, "安装包"));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A registry value naming an existing folder is kept as is. Otherwise a default is chosen:
        /// when none is found it falls back to the AppData folder without touching the registry,
        /// and a copy failure also falls back. The finally block applies whichever folder results,
        /// on early returns too.
        /// </summary>
        public static void 初始化工作文件夹()
        {


            try
            {
                try
                {
                    工作文件夹 = 基础功能.读注册项值("RALVANEX", "工作文件夹");
                    if (Directory.Exists(工作文件夹)) return;
                }
                catch (Exception)
                {

                }//设置查找默认路径
                string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\收款语音播报\";
                提醒("正在更改数据文件夹");
                工作文件夹 = Get默认工作目录();
                if (工作文件夹 == string.Empty)
                {
                    工作文件夹 = oldPath;
                    return;
                }
                提示("数据文件夹要更改到：" + 工作文件夹);
                // Old data is copied only when that folder exists and differs; its caches are
                // emptied first so they are not copied.
                if (Directory.Exists(oldPath) && 工作文件夹 != oldPath)
                {
                    清理缓存(oldPath);
                    try
                    {
                        复制软件数据(oldPath, 工作文件夹, true);
                    }
                    catch (Exception)
                    {
                        提醒("数据复制失败");
                        // The registry keeps its previous value, so the next start repeats the
                        // search.
                        工作文件夹 = oldPath;
                        return;
                    }
                }

                // Recorded only after the copy succeeded, so later starts return at the first
                // check.
                基础功能.写注册项值("RALVANEX", "工作文件夹", 工作文件夹);

            }
            finally
            {
                设置工作文件夹(工作文件夹);
            }
        }
        /// <summary>
        /// Changes the process current directory, which 数据基础功能 reads when its static constructor
        /// runs, so that class must be first used after this call for its file to land here.
        /// </summary>
        public static void 设置工作文件夹(string 文件夹路径)
        {
            if (string.IsNullOrEmpty(文件夹路径)) return;
            if (!Directory.Exists(文件夹路径)) Directory.CreateDirectory(文件夹路径);
            Directory.SetCurrentDirectory(文件夹路径);
            适配CPU平台(文件夹路径);
        }
        /// <summary>
        /// 工作文件夹 must be set first; Path.Combine throws on a null folder.
        /// </summary>
        public static void 打开数据库()
        {

            string 数据库文件夹 = Path.Combine(工作文件夹, "数据库");
            Directory.CreateDirectory(数据库文件夹);
            // Tries to open up to five times and waits 0, 2, 4 and 6 seconds after each of the
            // first four failures. Missing, wrong-bitness or wrong-entry-point native libraries are
            // rethrown at once, because a retry cannot help there.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    路径 = 数据库文件夹 + @"\数据库.sqlite";
                    SQLiteHelper.打开(数据库文件夹, 路径);
                    break;
                }
                catch (EntryPointNotFoundException)
                {
                    throw;
                }
                catch (DllNotFoundException)
                {
                    throw;
                }
                catch (BadImageFormatException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Other errors are reported and retried; the fifth failure is rethrown.
                    if (i >= 4) throw;
                    提示.Invoke(ex.Message);
                }
                Thread.Sleep(2000 * i);
            }

        }

        /// <summary>
        /// The secondary connection, used by 缓存图片 for its table.
        /// </summary>
        public static SQLiteHelper 次要 { get => SQLiteHelper.次要; }

        public static string 备份()
        {
            return SQLiteHelper.主.备份();
        }


        /// <summary>
        /// Flushes the queues on the calling thread; it may overlap a running background thread,
        /// but each call takes its own snapshot under the list locks, so each queued entry is taken
        /// once.
        /// </summary>
        public static void 结束()
        {
            执行保存();
        }
        public static void 异步添加(object data)
        {
            添加(data, 需要添加List);
        }

        public static void 异步添加<T>(IEnumerable<T> data)
        {
            添加(data, 需要添加List);
        }

        public static void 异步保存<T>(IEnumerable<T> data)
        {
            添加(data, 需要保存List);
        }

        public static void 异步保存(object data)
        {
            添加(data, 需要保存List);


        }
        /// <summary>
        /// Adds every item without checking for duplicates. The flag is checked again inside the
        /// lock because quiet mode sets it before clearing under this same lock: an add either
        /// lands before the clear and is discarded, or sees the flag and stops.
        /// </summary>
        static void 添加<T>(IEnumerable<T> data, List<object> list)
        {
            if (Interlocked.CompareExchange(ref 已进入母盘清理静默状态, 0, 0) != 0) return;
            lock (list)
            {
                if (Interlocked.CompareExchange(ref 已进入母盘清理静默状态, 0, 0) != 0) return;
                foreach (var i in data)
                {
                    list.Add(i);
                }
            }

            Run执行线程();
        }
        /// <summary>
        /// Skips an object already queued (List.Contains, so by Equals) and starts the thread only
        /// when something was added.
        /// </summary>
        static void 添加(object data, List<object> list)
        {
            if (Interlocked.CompareExchange(ref 已进入母盘清理静默状态, 0, 0) != 0) return;
            lock (list)
                if (!list.Contains(data))
                {
                    if (Interlocked.CompareExchange(ref 已进入母盘清理静默状态, 0, 0) != 0) return;
                    list.Add(data);
                    Run执行线程();
                }
        }

        /// <summary>
        /// Check and start happen under one lock, so at most one background thread exists; none
        /// starts in quiet mode.
        /// </summary>
        private static void Run执行线程()
        {
            lock (保存线程锁)
            {
                if (保存工作进行时Thread != null || Interlocked.CompareExchange(ref 已进入母盘清理静默状态, 0, 0) != 0) return;
                保存工作进行时Thread = new Thread(保存工作进行时);
                保存工作进行时Thread.Start();
            }
        }

        /// <summary>
        /// True when no background save thread is registered.
        /// </summary>
        public static bool Run执行线程结束
        {
            get { return 保存工作进行时Thread == null; }
        }
        /// <summary>
        /// Keeps flushing until both queues are empty, so items added while a batch is being
        /// written are still saved. The thread slot is cleared on exit so that the next add can
        /// start a new thread; an item added just before that is picked up by a new thread
        /// started here. A failure is reported through 提示, and what is left waits for the next add.
        /// </summary>
        public static void 保存工作进行时()
        {
            bool 失败 = false;
            try
            {
                // The counts are read without a lock; they are read again once the slot is cleared.
                while ((需要添加List.Count > 0) || (需要保存List.Count > 0))
                {
                    基础功能.CPU.等待CPU空闲();
                    执行保存();
                }
            }
            catch (Exception ex)
            {
                失败 = true;
                提示?.Invoke(ex.Message);
            }
            lock (保存线程锁)
                保存工作进行时Thread = null;
            if (!失败 && ((需要添加List.Count > 0) || (需要保存List.Count > 0))) Run执行线程();
        }
        /// <summary>
        /// Order matters: the flag stops new queueing, connection creation is blocked, queued work
        /// is discarded, then the running thread is joined unless this is that thread. A negative
        /// wait is raised to zero, which makes Join return at once. On timeout TimeoutException is
        /// thrown and the close step is skipped.
        /// </summary>
        public static void 进入母盘清理静默状态(TimeSpan 最长等待时间)
        {
            if (最长等待时间 < TimeSpan.Zero) 最长等待时间 = TimeSpan.Zero;
            Interlocked.Exchange(ref 已进入母盘清理静默状态, 1);
            SQLiteHelper.禁止创建新连接();
            lock (需要添加List) 需要添加List.Clear();
            lock (需要保存List) 需要保存List.Clear();


            Thread 线程;
            lock (保存线程锁) 线程 = 保存工作进行时Thread;
            // Clearing the lists does not stop a batch the thread already snapshotted, so it is
            // awaited here.
            if (线程 != null && !ReferenceEquals(线程, Thread.CurrentThread) && !线程.Join(最长等待时间)) throw new TimeoutException("等待数据库后台保存线程结束超时");
            SQLiteHelper.关闭全部连接并保持静默();
        }

        /// <summary>
        /// Each list is copied and cleared under its lock, so writing happens outside the lock and
        /// adders are not blocked. Inserts go first; if they throw, the update list is left queued.
        /// </summary>
        private static void 执行保存()
        {
            object[] 待添加;
            lock (需要添加List)
            {
                待添加 = 需要添加List.ToArray();
                需要添加List.Clear();
            }
            if (待添加.Length != 0) TryInsertAll(待添加);
            object[] 待保存;
            lock (需要保存List)
            {
                待保存 = 需要保存List.ToArray();
                需要保存List.Clear();
            }
            if (待保存.Length != 0) 保存All(待保存);
        }

        public static int 添加(object data)
        {
            return SQLiteHelper.主.Insert(data);
        }
        public static int InsertAll(System.Collections.IEnumerable objects)
        {
            return SQLiteHelper.主.InsertAll(objects);
        }
        public static int Add(object data)
        {
            return 添加(data);
        }


        public static int TryInsertAll(System.Collections.IEnumerable objects)
        {
            return SQLiteHelper.主.TryInsertAll(objects);
        }

        public static int Set(object 对象, string 字段, object val)
        {
            return SQLiteHelper.主.Update(对象, 字段, val);
        }

        public static int Update(string 表名, String key字段名, Object key字段值, String 要改的字段名, Object val)
        {
            return SQLiteHelper.主.Update(表名, 要改的字段名, key字段名, key字段值, val);
        }

        public static int Update(object data)
        {
            return SQLiteHelper.主.Update(data);
        }

        public static int UpdateAll(System.Collections.IEnumerable objects)
        {
            return SQLiteHelper.主.UpdateAll(objects);
        }

        public static int 保存All(System.Collections.IEnumerable objects)
        {
            return SQLiteHelper.主.保存All(objects);
        }
        /// <summary>
        /// 编号 0 marks an object never stored, so it is inserted; any other value updates.
        /// </summary>
        public static int 保存(SQLiteHelper.存储类型 o)
        {
            if (o.编号 == 0) return Add(o);
            else return Update(o);
        }

        /// <summary>
        /// 如果不存在就添加
        /// </summary>
        /// <param name="selectedObject"></param>
        /// <returns></returns>
        public static int 保存数据(object selectedObject)
        {
            // Relies on Update returning the affected row count: 0 means no matching row, so the
            // object is inserted.
            int i = Update(selectedObject);
            if (i == 0) i = Add(selectedObject);
            return i;
        }


        public static int DeleteRange<T>(IEnumerable<T> objects)
        {
            return SQLiteHelper.主.DeleteRange<T>(objects);
        }

        public static int Delete(object obj)
        {
            return SQLiteHelper.主.Delete(obj);
        }

        public static int DeleteAll<T>()
        {
            return SQLiteHelper.主.DeleteAll<T>();
        }

        public static int 删除表(string n)
        {
            return SQLiteHelper.主.删除表(n);
        }

        public static int 删除表<T>()
        {
            return SQLiteHelper.主.删除表<T>();
        }

        public static void Close()
        {
            SQLiteHelper.主.Close();
        }

        public static string Backup(string destFileName)
        {
            return SQLiteHelper.主.Backup(destFileName);
        }

        public static void 删除数据库文件()
        {
            SQLiteHelper.主.删除数据main库文件();
        }


        public static List<T> ToListAll<T>() where T : new()
        {
            return SQLiteHelper.主.ToListAll<T>();
        }
        public static List<T> 恢复ListAll<T>(Func<IEnumerable<object>> 缺省初始化) where T : new()
        {
            return SQLiteHelper.主.恢复ListAll<T>(缺省初始化);
        }
        public static T To<T>(string sql)
        {
            return SQLiteHelper.主.To<T>(sql);
        }

        public static int CreateTables<T>()
        {
            return SQLiteHelper.主.CreateTables<T>();
        }

        public static int Execute(string sql)
        {
            return SQLiteHelper.主.Execute(sql);
        }

        public static int Execute(string sql, params object[] args)
        {
            return SQLiteHelper.主.Execute(sql, args);
        }

        public static List<T> ToListSql<T>(string sql) where T : new()
        {
            return SQLiteHelper.主.ToListSql<T>(sql);
        }


        public static List<object> ToListSql(Type tp, string sql)
        {
            return SQLiteHelper.主.ToListSql(tp, sql);
        }

        public static bool ValidateSQL(string sql)
        {
            return SQLiteHelper.主.ValidateSQL(sql);
        }


        public static List<T> ToList<T>(string sql) where T : new()
        {
            return SQLiteHelper.主.ToList<T>(sql);
        }

        public static T Find<T>(string sql) where T : class, new()
        {
            return SQLiteHelper.主.Find<T>(sql);
        }

        public static IEnumerable<object> Query(Type tp, string sqlText, Func<IEnumerable<object>> 缺省初始化 = null)
        {
            return SQLiteHelper.主.Query(tp, sqlText, 缺省初始化);
        }
        /// <summary>
        /// Quotes the value as an SQL string literal, doubling single quotes. Example: ("name",
        /// "a'b") gives name ='a''b', and a null value gives name =''.
        /// </summary>
        public static T 查找<T>(string 属性名称, String 条件值) where T : class,new() => 查找<T>(属性名称 + " ='" + 条件值?.Replace("'", "''") + "'");


        /// <summary>
        /// 条件 goes into the SQL unchanged; the table name is T's simple type name, and limit 0,1
        /// keeps only the first row.
        /// </summary>
        public static T 查找<T>(string 条件) where T : class, new()
        {
            return Find<T>("select * from " + typeof(T).Name + " where " + 条件 + " limit 0,1");
        }

        /// <summary>
        /// Same query for a runtime type; FirstOrDefault gives null when nothing matches.
        /// </summary>
        public static object 查找(Type tp, string 条件)
        {
            return Query(tp, "select * from " + tp.Name + " where " + 条件 + " limit 0,1").FirstOrDefault();
        }

        public static T sqlTo<T>(Type tp, string sql, Func<IEnumerable<object>> 缺省初始化 = null)
        {
            return SQLiteHelper.主.sqlTo<T>(tp, sql, 缺省初始化);
        }

        public static void 删除表(Type 类型)
        {
            SQLiteHelper.主.删除表(类型);
        }
        /// <summary>
        /// 比较耗时
        /// </summary>
        public static void 清理()
        {
            // Any VACUUM failure is ignored.
            try
            {
                Execute("VACUUM");
            }
            catch (Exception)
            { }
        }

        public static void 备份数据库(object obj)
        {
            SQLiteHelper.主.备份数据库();
        }

        public static string 立即备份数据库()
        {
            return SQLiteHelper.主.立即备份数据库();
        }

        public static int 更新(object obj)
        {
            return Update(obj);
        }
        /// <summary>
        /// Copies the whole folder through 基础功能.CopyDirectory, reporting before and after via 提醒;
        /// an exception skips the completion message.
        /// </summary>
        public static void 复制软件数据(String SourcePath, String 目的地Path, bool 覆盖数据)
        {
            提醒("正在复制数据,请稍后...");
            基础功能.CopyDirectory(SourcePath, 目的地Path, 覆盖数据);
            提醒("数据复制完成");
        }
        public static void 删除(Object 收款记录)
        {
            SQLiteHelper.主.Delete(收款记录);
        }

    }
}

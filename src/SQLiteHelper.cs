using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ByteConverHelper;
using SQLite;

namespace 数据库
{
    /// <summary>
    /// A sqlite-net connection with the helpers 默认, 缓存图片, 数据基础功能 and Bytes编号表 call.
    /// Every instance is tracked so that silent mode can close them all.
    /// </summary>
    public class SQLiteHelper : SQLiteConnection
    {
        public static SQLiteHelper 主;
        public static SQLiteHelper 次要;
        static readonly List<SQLiteHelper> 全部连接 = new List<SQLiteHelper>();
        static volatile bool 已禁止创建新连接;

        public class 存储类型
        {
            [PrimaryKey, AutoIncrement]
            public int 编号 { get; set; }
        }

        public SQLiteHelper(string 路径, SQLiteOpenFlags 方式) : base(可创建(路径), 方式)
        {
            lock (全部连接) 全部连接.Add(this);
        }

        static string 可创建(string 路径)
        {
            return 已禁止创建新连接 ? throw new InvalidOperationException("已禁止创建新连接") : 路径;
        }

        /// <summary>
        /// Opens 主 at 路径 and 次要 in 文件夹, creating the files.
        /// </summary>
        public static void 打开(string 文件夹, string 路径)
        {
            主 = new SQLiteHelper(路径, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create);
            次要 = new SQLiteHelper(Path.Combine(文件夹, "次要.sqlite"), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create);
        }

        public static void 禁止创建新连接()
        {
            已禁止创建新连接 = true;
        }

        public static void 关闭全部连接并保持静默()
        {
            SQLiteHelper[] 连接;
            lock (全部连接) 连接 = 全部连接.ToArray();
            foreach (var c in 连接) c.Close();
        }

        protected override void Dispose(bool disposing)
        {
            lock (全部连接) 全部连接.Remove(this);
            base.Dispose(disposing);
        }

        static string 引(string 名称)
        {
            return "\"" + 名称.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// An image, which sqlite-net can't bind, goes in as its bytes.
        /// </summary>
        static object 可存值(object 值)
        {
            return 值 is Image ? ByteConvertHelper.ToBytes(值) : 值;
        }

        static string 列类型(Type 类型)
        {
            类型 = Nullable.GetUnderlyingType(类型) ?? 类型;
            if (类型 == typeof(string)) return "text";
            if (类型 == typeof(float) || 类型 == typeof(double) || 类型 == typeof(decimal)) return "real";
            if (类型.IsPrimitive || 类型.IsEnum || 类型 == typeof(DateTime)) return "integer";
            return "blob";
        }

        public new int Execute(string query, params object[] args)
        {
            return base.Execute(query, args.Select(可存值).ToArray());
        }

        /// <summary>
        /// Inserts the object, creating its table first when it is missing.
        /// </summary>
        public int Add(object 对象)
        {
            var 类型 = 对象.GetType();
            CreateTables(类型);
            var 属性 = 数据基础功能.GetPropertiesNadkey(类型);
            int n = Execute($"insert into {引(类型.Name)} ({string.Join(", ", 属性.Select(p => 引(p.Name)))}) values ({string.Join(", ", 属性.Select(p => "?"))})",
                属性.Select(p => p.GetValue(对象)).ToArray());
            属性.Set对象号(对象, (int)SQLite3.LastInsertRowid(Handle));
            return n;
        }

        /// <summary>
        /// Inserts objects of mixed types, creating each missing table on the way.
        /// </summary>
        public int TryInsertAll(IEnumerable 对象s)
        {
            var 列表 = 对象s.Cast<object>().ToList();
            foreach (var 类型 in 列表.Select(o => o.GetType()).Distinct()) CreateTables(类型);
            return InsertAll(列表);
        }

        /// <summary>
        /// Updates each object and inserts those that no row matched.
        /// </summary>
        public int 保存All(IEnumerable 对象s)
        {
            int n = 0;
            RunInTransaction(() =>
            {
                foreach (var o in 对象s)
                {
                    int i = Update(o);
                    n += i != 0 ? i : Insert(o);
                }
            });
            return n;
        }

        /// <summary>
        /// Sets the property on the object and writes that one column of its row.
        /// </summary>
        public int Update(object 对象, string 字段, object val)
        {
            var 映射 = GetMapping(对象.GetType());
            var 列 = 映射.FindColumnWithPropertyName(字段);
            列.SetValue(对象, val);
            return Execute($"update {引(映射.TableName)} set {引(列.Name)} = ? where {引(映射.PK.Name)} = ?", val, 映射.PK.GetValue(对象));
        }

        public int Update(string 表名, string 要改的字段名, string key字段名, object key字段值, object val)
        {
            return Execute($"update {引(表名)} set {引(要改的字段名)} = ? where {引(key字段名)} = ?", val, key字段值);
        }

        public int DeleteRange<T>(IEnumerable<T> 对象s)
        {
            return 对象s.Sum(o => Delete(o));
        }

        public int CreateTables<T>()
        {
            return CreateTables(typeof(T));
        }

        /// <summary>
        /// Creates the type's table when it is missing: a column for each writable public property,
        /// the int primary key as the row id. Returns 1 when it was created.
        /// </summary>
        public int CreateTables(Type 类型)
        {
            if (GetTableInfo(类型.Name).Count > 0) return 0;
            var 属性 = 数据基础功能.GetPropertiesNadkey(类型);
            var 列 = 属性.Select(p => 引(p.Name) + " " + 列类型(p.PropertyType));
            if (属性.Key != null) 列 = new[] { 引(属性.Key.Name) + " integer primary key" }.Concat(列);
            base.Execute($"create table {引(类型.Name)} ({string.Join(", ", 列)})");
            return 1;
        }

        public int 删除表(string 表名)
        {
            return base.Execute("drop table if exists " + 引(表名));
        }

        public int 删除表<T>()
        {
            return 删除表(typeof(T));
        }

        public int 删除表(Type 类型)
        {
            return 删除表(类型.Name);
        }

        public List<T> ToListAll<T>() where T : new()
        {
            return Table<T>().ToList();
        }

        /// <summary>
        /// All rows. A missing table is created and filled with 缺省初始化's objects.
        /// </summary>
        public List<T> 恢复ListAll<T>(Func<IEnumerable<object>> 缺省初始化) where T : new()
        {
            return Query(typeof(T), "select * from " + 引(typeof(T).Name), 缺省初始化).Cast<T>().ToList();
        }

        public List<T> ToList<T>(string sql) where T : new()
        {
            return Query<T>(sql);
        }

        public List<T> ToListSql<T>(string sql) where T : new()
        {
            return Query<T>(sql);
        }

        public List<object> ToListSql(Type 类型, string sql)
        {
            return Query(GetMapping(类型), sql);
        }

        public T Find<T>(string sql) where T : class, new()
        {
            return FindWithQuery<T>(sql);
        }

        /// <summary>
        /// The rows as that type. A missing table is created and filled with 缺省初始化's objects first.
        /// </summary>
        public IEnumerable<object> Query(Type 类型, string sql, Func<IEnumerable<object>> 缺省初始化 = null)
        {
            if (CreateTables(类型) == 1 && 缺省初始化 != null) InsertAll(缺省初始化());
            return Query(GetMapping(类型), sql);
        }

        public T sqlTo<T>(Type 类型, string sql, Func<IEnumerable<object>> 缺省初始化 = null)
        {
            return Query(类型, sql, 缺省初始化).Cast<T>().FirstOrDefault();
        }

        public T To<T>(string sql)
        {
            return ExecuteScalar<T>(sql);
        }

        /// <summary>
        /// 值列 of the first row whose key column holds key值; an image is read back from its bytes.
        /// </summary>
        public T 查找值<T>(string 表名, string key列, object key值, string 值列)
        {
            var sql = $"select {引(值列)} from {引(表名)} where {引(key列)} = ? limit 1";
            if (!typeof(Image).IsAssignableFrom(typeof(T))) return ExecuteScalar<T>(sql, key值);
            var 字节 = ExecuteScalar<byte[]>(sql, key值);
            return 字节 == null ? default(T) : (T)(object)Image.FromStream(new MemoryStream(字节));
        }

        /// <summary>
        /// Whether the statement compiles against this database; it is prepared, not run.
        /// </summary>
        public bool ValidateSQL(string sql)
        {
            try
            {
                SQLite3.Finalize(SQLite3.Prepare2(Handle, sql));
                return true;
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        public string Backup(string 文件)
        {
            base.Backup(文件);
            return 文件;
        }

        /// <summary>
        /// A copy now, in the 备份 folder beside the database file, named by date and time.
        /// </summary>
        public string 立即备份数据库()
        {
            var 文件夹 = Path.Combine(Path.GetDirectoryName(DatabasePath), "备份");
            Directory.CreateDirectory(文件夹);
            return Backup(Path.Combine(文件夹, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".sqlite"));
        }

        public string 备份()
        {
            return 立即备份数据库();
        }

        public string 备份数据库()
        {
            return 立即备份数据库();
        }

        /// <summary>
        /// Closes the connection and deletes its database file.
        /// </summary>
        public void 删除数据main库文件()
        {
            Close();
            File.Delete(DatabasePath);
        }
    }
}

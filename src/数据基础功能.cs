/*
 * Owns a shared SQLiteHelper, created by the static constructor on a file in a 数据库 folder under
 * the current directory, plus two pending lists of objects, one for insert and one for update.
 * 添加保存 queues an object for update at most once. 保存 swaps each list for an empty one before
 * writing it, inserts first, so objects queued during a write wait for the next call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SQLite;

namespace 数据库
{
    public class 数据基础功能
    {
        public class PropertiesNadKey : List<PropertyInfo>
        {
            public PropertyInfo Key;

            public PropertiesNadKey(int capacity) : base(capacity)
            {

            }
            /// <summary>
            /// Does nothing when the type had no int primary key.
            /// </summary>
            internal void Set对象号(object o, int 对象号)
            {
                if (Key != null) Key.SetValue(o, 对象号, null);
            }
        }
        public static SQLiteHelper SQLite;
        public static List<object> 主需要保存变化记录s;
        public static List<object> 主需要添加变化记录s;


        static 数据基础功能()
        {
            主需要保存变化记录s = new List<object>();
            主需要添加变化记录s = new List<object>();
            var dir = System.IO.Path.Combine(
                System.IO.Directory.GetCurrentDirectory(), @"数据库");
            System.IO.Directory.CreateDirectory(dir);
            SQLite = new SQLiteHelper(dir + @"\收钱快报数据库.sqlite", SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create);
        }

        /// <summary>
        /// An int property marked PrimaryKey goes into Key instead of the list, and a later one
        /// replaces an earlier one; a PrimaryKey of another type is handled like any column.
        /// Properties marked Ignore, or lacking a getter or setter, are left out.
        /// </summary>
        public static PropertiesNadKey GetPropertiesNadkey(Type type)
        {
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var keyProperties = new PropertiesNadKey(properties.Length);


            foreach (PropertyInfo property in properties)
            {
                if (property.PropertyType == typeof(int) && property.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Length != 0)
                {
                    keyProperties.Key = property;
                    continue;
                }
                if (property.GetCustomAttributes(typeof(IgnoreAttribute), true).Length != 0)
                {
                    continue;
                }

                if (property.CanWrite && property.CanRead) keyProperties.Add(property);
            }
            return keyProperties;
        }



        public static void 添加保存(object o)
        {
            if (!主需要保存变化记录s.Contains(o)) 主需要保存变化记录s.Add(o);


        }

        public static void 保存()
        {
            var 待写 = 主需要添加变化记录s;
            主需要添加变化记录s = new List<object>();
            SQLite.InsertAll(待写);
            待写 = 主需要保存变化记录s;
            主需要保存变化记录s = new List<object>();
            SQLite.UpdateAll(待写);
        }
    }
}

/*
 * Caches images by name in a static dictionary backed by the 缓存图片 table of the secondary
 * connection 默认.次要. Get answers from the dictionary, or else reads the image column and caches any
 * non-null result. Set stores into the dictionary, then tries an SQL update and falls back to
 * adding a row. When an error message mentions a missing table or column, the table is created;
 * Set then retries its update, while Get returns null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SQLite;

namespace 数据库
{
    public class 缓存图片
    {
        static Dictionary<string, Image> keyValues = new Dictionary<string, Image>(10);
        [PrimaryKey]
        public string name { get; set; }

        public Image image { get; set; }
        public static bool Contains(string name)
        {
            return keyValues.ContainsKey(name);
        }

        /// <summary>
        /// Only an update touching exactly one row ends here; zero rows, another error, or a name
        /// not yet in memory leads to the insert, which is skipped for a null image.
        /// </summary>
        public static void Set(string name, Image image)
        {
            if (keyValues.ContainsKey(name))
            {
                keyValues[name] = image;

                string sql = "update \"缓存图片\" set image= ? where name = ?";
                try
                {
                    if (默认.次要.Execute(sql, image, name) == 1) return;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("no such") || ex.Message.Contains("no column"))
                    {
                        默认.次要.CreateTables(typeof(缓存图片));
                        if (默认.次要.Execute(sql, image, name) == 1) return;
                    }
                }
            }
            else
            {
                keyValues.Add(name, image);
            }
            if (image != null) 默认.次要.Add(new 缓存图片 { name = name, image = image });


        }

        public static Image Get(string name)
        {
            Image image;
            if (keyValues.TryGetValue(name, out image)) return image;


            try
            {
                image = 默认.次要.查找值<Image>("缓存图片", "name", name, "image");
                if (image == null) return null;
                keyValues.Add(name, image);
                return image;
            }
            catch (Exception ex)
            {

                if (ex.Message.Contains("no such") || ex.Message.Contains("no column"))
                {
                    默认.次要.CreateTables(typeof(缓存图片));
                }
                return null;
            }
        }
    }
}

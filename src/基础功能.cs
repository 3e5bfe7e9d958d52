using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace 数据库
{
    public static class 基础功能
    {
        public static bool 等于(byte[] a, byte[] b)
        {
            return a.Length == b.Length && a.SequenceEqual(b);
        }

        /// <summary>
        /// Whether the folder's drive (its path root) is there and ready.
        /// </summary>
        public static bool 盘(string 文件夹)
        {
            var 根 = Path.GetPathRoot(文件夹);
            return !string.IsNullOrEmpty(根) && DriveInfo.GetDrives().Any(d => d.IsReady && string.Equals(d.Name, 根, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Deletes all that is inside the folder and keeps the folder; a missing folder is no error.
        /// </summary>
        public static void 批量删除文件夹其中(string 文件夹)
        {
            删除其中(文件夹, false);
        }

        /// <summary>
        /// Like 批量删除文件夹其中, but an entry that can't be deleted is left and the rest still go.
        /// </summary>
        public static void 清空文件夹尽可能(string 文件夹)
        {
            删除其中(文件夹, true);
        }

        static void 删除其中(string 文件夹, bool 尽可能)
        {
            if (!Directory.Exists(文件夹)) return;
            foreach (var 项 in new DirectoryInfo(文件夹).GetFileSystemInfos())
            {
                try
                {
                    if (项 is DirectoryInfo 子) 子.Delete(true);
                    else 项.Delete();
                }
                catch (Exception) when (尽可能)
                {
                }
            }
        }

        /// <summary>
        /// A string value under HKEY_CURRENT_USER\Software\项; null when it isn't there.
        /// </summary>
        public static string 读注册项值(string 项, string 名称)
        {
            using (var 键 = Registry.CurrentUser.OpenSubKey(@"Software\" + 项))
                return 键?.GetValue(名称) as string;
        }

        public static void 写注册项值(string 项, string 名称, string 值)
        {
            using (var 键 = Registry.CurrentUser.CreateSubKey(@"Software\" + 项))
                键.SetValue(名称, 值);
        }

        /// <summary>
        /// Copies the folder with all its subfolders; a file that exists is overwritten only when 覆盖.
        /// </summary>
        public static void CopyDirectory(string 源, string 目的地, bool 覆盖)
        {
            Directory.CreateDirectory(目的地);
            foreach (var 文件 in Directory.GetFiles(源))
            {
                var 目标 = Path.Combine(目的地, Path.GetFileName(文件));
                if (覆盖 || !File.Exists(目标)) File.Copy(文件, 目标, true);
            }
            foreach (var 子 in Directory.GetDirectories(源))
                CopyDirectory(子, Path.Combine(目的地, Path.GetFileName(子)), 覆盖);
        }

        public static class CPU
        {
            static PerformanceCounter 计数器;

            /// <summary>
            /// Waits while the machine's total CPU use is high, sampling four times a second, and
            /// returns once it drops or after three seconds in all.
            /// </summary>
            public static void 等待CPU空闲()
            {
                if (计数器 == null)
                {
                    计数器 = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    计数器.NextValue();
                }
                for (int i = 0; i < 12 && 计数器.NextValue() > 80; i++) Thread.Sleep(250);
            }
        }
    }
}

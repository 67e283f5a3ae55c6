/*
 * Uninstalls in two processes. Run, started from the installed uninstall exe, checks that the
 * folder is an install, asks for confirmation and refuses while the app runs from it. It then
 * starts a temp copy of itself with the folder as a second argument and returns at once. In that
 * copy, Run goes to Finish, which calls Remove and reports the outcome. Remove first deletes the
 * uninstall exe, retrying while it is locked, then shortcuts, an empty Start Menu folder, the
 * registry key and the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FengchaoSetup
{
    // uninstall.exe /uninstall: undoes what Installer.Run made. A running exe can't delete itself on Windows,
    // so the removal is handed to a copy in the temp folder: uninstall.exe /uninstall FOLDER.
    internal static class Uninstaller
    {
        public static int Run(string[] args)
        {
            // A second argument, the folder after "/uninstall", marks the temp copy.
            if (args.Length > 1) return Finish(args[1]);

            string dir = Path.GetDirectoryName(Product.SelfPath);
            if (!Paths.IsOurInstall(dir))
            {
                MessageBox.Show("没有找到闪信 · 蜂巢的安装：" + dir, Product.Name);
                return 1;
            }
            if (MessageBox.Show("确定要卸载 闪信 · 蜂巢 吗？", Product.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;
            if (Paths.AppRunningFrom(dir))
            {
                MessageBox.Show("闪信 · 蜂巢 正在运行，请先退出软件再卸载", Product.Name);
                return 1;
            }

            // Eight hex characters of a GUID give each copy its own name.
            string copy = Path.Combine(Path.GetTempPath(), "fengchao-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            File.Copy(Product.SelfPath, copy);
            Process.Start(new ProcessStartInfo(copy, "/uninstall \"" + dir + "\"") { UseShellExecute = false });
            return 0;
        }

        // In the temp copy: removes once uninstall.exe has exited, and tells the result.
        private static int Finish(string dir)
        {
            try
            {
                Remove(dir);
            }
            catch (Exception e)
            {
                MessageBox.Show("卸载没有完成：" + e.Message, Product.Name);
                return 1;
            }
            MessageBox.Show("闪信 · 蜂巢 已卸载", Product.Name);
            return 0;
        }

        public static void Remove(string dir)
        {
            // Checked first because the folder is deleted recursively at the end.
            if (!Paths.IsOurInstall(dir)) throw new InvalidOperationException("没有找到闪信 · 蜂巢的安装：" + dir);
            // uninstall.exe can be deleted once the process started from it has exited.
            string self = Path.Combine(dir, Product.UninstallExe);
            // Up to 60 failed attempts are retried at 500 ms each, about 30 seconds. A 61st
            // failure escapes to the caller, and nothing else has been removed by then.
            for (int attempt = 0; File.Exists(self); attempt++)
            {
                try
                {
                    File.Delete(self);
                }
                catch (Exception) when (attempt < 60)
                {
                    Thread.Sleep(500);
                }
            }
            string menu = Product.StartMenuDir();
            foreach (string link in new[] { Product.DesktopLink(), Path.Combine(menu, Product.Name + ".lnk"), Path.Combine(menu, "卸载" + Product.Name + ".lnk") })
            {
                if (File.Exists(link)) File.Delete(link);
            }
            // The Start Menu folder is removed only when nothing else is left in it.
            if (Directory.Exists(menu) && Directory.GetFileSystemEntries(menu).Length == 0) Directory.Delete(menu);
            // false makes a missing key no error, so uninstalling an unregistered folder still
            // works.
            Registry.CurrentUser.DeleteSubKeyTree(Product.UninstallKey, false);
            Directory.Delete(dir, true);
        }
    }
}

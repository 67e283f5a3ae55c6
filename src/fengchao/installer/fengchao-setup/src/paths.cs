using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FengchaoSetup
{
    internal static class Paths
    {
        // The chosen directory is the install *folder*: the user gives the
        // parent (e.g. D:\) and we create a 闪信 · 蜂巢 folder in it,
        // so every component lives in one dedicated place.
        public static string Normalize(string dir)
        {
            dir = (dir ?? "").Trim().Trim('"');
            if (dir.Length == 0) return "";
            try
            {
                dir = Path.GetFullPath(dir);
                // A root keeps its backslash: "D:\" stays "D:\", while "D:\Apps\" becomes
                // "D:\Apps".
                if (dir != Path.GetPathRoot(dir)) dir = dir.TrimEnd('\\');
            }
            catch
            {
                return dir;
            }
            // The product folder is appended only once, so normalizing again leaves the path
            // unchanged: "D:\" gives "D:\闪信 · 蜂巢" both times.
            if (!Path.GetFileName(dir).Equals(Product.Name, StringComparison.OrdinalIgnoreCase))
                dir = Path.Combine(dir, Product.Name);
            return dir;
        }

        // A folder counts as ours when our desktop app lives in it — then
        // installing over it is an upgrade, not an overwrite of unrelated files.
        public static bool IsOurInstall(string dir)
        {
            return File.Exists(Path.Combine(dir, Product.ExeName))
                && File.Exists(Path.Combine(dir, "resources", "app.asar"));
        }

        // Empty string when the directory can be used; otherwise the reason.
        public static string Check(string dir, out long freeBytes, out bool upgrade)
        {
            freeBytes = 0;
            upgrade = false;

            if (!Environment.Is64BitOperatingSystem) return "闪信 · 蜂巢需要 64 位 Windows";
            if (dir.Length == 0 || !Path.IsPathRooted(dir)) return "请选择安装目录";
            if (dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return "安装目录包含无效字符";

            string root = Path.GetPathRoot(dir);
            DriveInfo drive;
            try
            {
                drive = new DriveInfo(root);
            }
            catch
            {
                return "安装目录所在磁盘不可用";
            }
            if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable))
                return "请选择本机硬盘上的目录";

            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (windows.Length > 0 && dir.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) return "不能安装到系统目录";

            freeBytes = drive.AvailableFreeSpace;
            // 700 MB is 734,003,200 bytes.
            if (freeBytes < 700L * 1024 * 1024) return "磁盘空间不足，至少需要 700 MB";

            // A non-empty folder is accepted only when it holds our own app, and then it counts as
            // an upgrade.
            if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0)
            {
                if (!IsOurInstall(dir)) return "该目录里已有其他文件，请换一个目录";
                upgrade = true;
            }

            // Walk up to an existing ancestor and prove we can create files there
            // before promising the user a destination.
            string probe = dir;
            while (probe != null && !Directory.Exists(probe)) probe = Path.GetDirectoryName(probe);
            if (probe == null) return "安装目录无效";

            try
            {
                // A random name never touches an existing file, and the file is deleted straight
                // after writing.
                string test = Path.Combine(probe, ".fengchao-write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(test, "ok");
                File.Delete(test);
            }
            catch
            {
                return "该目录没有写入权限，请换一个目录（无需管理员权限的目录，如 D:\\闪信 · 蜂巢）";
            }

            return "";
        }

        // Where the previous installation lives, so rerunning the installer
        // upgrades it in place instead of creating a second copy.
        public static string DefaultInstallDir()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Product.UninstallKey))
            {
                if (key != null)
                {
                    string location = key.GetValue("InstallLocation") as string;
                    // If the registry points at a folder that no longer holds the app, the default
                    // folder is used instead.
                    if (!string.IsNullOrEmpty(location) && IsOurInstall(location))
                        return location;
                }
            }
            return Product.DefaultDir();
        }

        public static string PickDirectory(IWin32Window owner, string current)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择安装位置（会在所选目录下建立“" + Product.Name + "”文件夹）";
                dialog.ShowNewFolderButton = true;
                string dir = Normalize(current);
                // The dialog opens at the parent, because the picked folder is normalized again
                // and gets the product folder appended.
                string parent = dir.Length > 0 && dir.IndexOfAny(Path.GetInvalidPathChars()) < 0 ? Path.GetDirectoryName(dir) : null;
                if (parent != null && Directory.Exists(parent)) dialog.SelectedPath = parent;
                return dialog.ShowDialog(owner) == DialogResult.OK ? Normalize(dialog.SelectedPath) : "";
            }
        }

        // True when one of our processes is running — from the installing directory.
        public static bool AppRunningFrom(string dir)
        {
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Product.ExeName)))
            {
                try
                {
                    // The trailing separator stops "D:\App" from matching a process under
                    // "D:\App2\".
                    if (p.MainModule.FileName.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch
                {
                    // A process whose module path can't be read counts as running from dir.
                    return true;
                }
            }
            return false;
        }
    }
}

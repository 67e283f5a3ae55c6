/*
 * Selects one of three modes from the command line: uninstall, a headless install driven by
 * switches, or the interactive setup window. Product holds the fixed names, registry key and
 * per-user paths that the path checks, installer and uninstaller share. TLS 1.2 is set
 * process-wide before any mode runs. The silent path parses its switches, normalizes the target
 * folder, starts an Installer, waits for it, then turns the final state JSON into the exit code.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace FengchaoSetup
{
    internal static class Product
    {
        public const string Name = "闪信 · 蜂巢";
        public const string ExeName = Name + ".exe";
        public const string ManifestUrl = "https://update.fengchao.example/fengchao/latest.json";
        public const string DownloadHost = "update.fengchao.example";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Fengchao";
        public const string UninstallExe = "uninstall.exe";

        /// <summary>
        /// Path of the entry assembly, which is the running setup executable.
        /// </summary>
        public static string SelfPath
        {
            get { return System.Reflection.Assembly.GetEntryAssembly().Location; }
        }

        // The install folder always ends in "闪信 · 蜂巢" — the user picks the
        // parent directory, we create that folder beneath it.
        public static string DefaultDir()
        {
            // Per-user default location under LocalApplicationData\Programs.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Programs", Name);
        }

        public static string StartMenuDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name);
        }

        public static string DesktopLink()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                Name + ".lnk");
        }
    }

    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Only the first argument picks the mode, compared case-insensitively, so "/SILENT"
            // also works; the other flags may appear anywhere.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (mode == "/uninstall") return Uninstaller.Run(args);
            if (mode == "/silent") return Silent(args);

            // One installer at a time.
            bool first;
            // The mutex starts out owned. A second interactive instance gets first == false and
            // exits with 0. The uninstall and silent modes return before this point, so the mutex
            // never blocks them.
            using (new Mutex(true, "FengchaoSetup", out first))
            {
                if (!first) return 0;

                bool preview = HasFlag(args, "/preview");
                bool native = HasFlag(args, "/native");
                if (!native) Browser.EnableModernEngine();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm(preview, native));
            }
            return 0;
        }

        static bool HasFlag(string[] args, string flag)
        {
            foreach (string a in args)
            {
                if (a.Equals(flag, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Headless install:
        //   fengchao-setup.exe /silent [/dir:PATH] [/manifest:URL] [/log:FILE] [/portable]
        // Writes the installer's state JSON to FILE when it finishes.
        static int Silent(string[] args)
        {
            string dir = Product.DefaultDir();
            string manifest = Product.ManifestUrl;
            string log = null;
            bool portable = false;
            foreach (string a in args)
            {
                // The value is whatever follows the prefix, so "/dir:D:\Apps" gives "D:\Apps". A
                // later repeat overrides an earlier one, and unknown arguments are ignored.
                if (a.StartsWith("/dir:", StringComparison.OrdinalIgnoreCase))
                    dir = a.Substring(5);
                else if (a.StartsWith("/manifest:", StringComparison.OrdinalIgnoreCase))
                    manifest = a.Substring(10);
                else if (a.StartsWith("/log:", StringComparison.OrdinalIgnoreCase))
                    log = a.Substring(5);
                else if (a.Equals("/portable", StringComparison.OrdinalIgnoreCase))
                    portable = true;
            }

            Installer installer = new Installer(manifest);
            // Normalize appends the product folder, so "/dir:D:\" installs into D:\ plus Name;
            // /portable passes false for all three options.
            string err = installer.Start(Paths.Normalize(dir), !portable, !portable, !portable);
            // A non-empty err means Start refused, so there is nothing to wait for.
            if (err.Length == 0) installer.Wait();

            string state = err.Length > 0
                ? "{\"phase\":\"error\",\"message\":" + Json.Str(err) + "}"
                : installer.StateJson();
            // The log is UTF-8 without a byte-order mark.
            if (log != null) File.WriteAllText(log, state, new System.Text.UTF8Encoding(false));
            // Returns 0 only when the state reports phase "done"; the error JSON and every other
            // phase return 1.
            return state.Contains("\"phase\":\"done\"") ? 0 : 1;
        }
    }
}

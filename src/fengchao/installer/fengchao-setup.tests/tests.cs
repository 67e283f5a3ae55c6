/*
 * Drives the installer end to end against a loopback Server: through the in-process Installer,
 * through the built exe in silent mode, and through the setup window. Tests run one at a time
 * because they share the Cache folder, the current user's registry and shortcut locations. Each
 * install goes into a fresh temp folder, and Foreign builds a folder that already holds an
 * unrelated file so refusal paths can be checked. Outcomes are read from the installer's JSON
 * state: its phase and message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FengchaoSetup
{
    public class Tests
    {
        /// <summary>
        /// Before an install, tests place partial or complete downloads here, named by package
        /// digest. The request log then shows whether the installer resumed from them or reused
        /// them.
        /// </summary>
        private static readonly string Cache = Path.Combine(Path.GetTempPath(), "fengchao-setup");

        private static string NewFolder()
        {
            // A GUID in the name keeps each test's folder distinct, so no install meets another's
            // leftovers.
            var dir = Path.Combine(Path.GetTempPath(), "fengchao-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Makes the normalized install folder under a new parent and puts one file of its own in
        /// it. Tests pass the parent and then check that this single file is all that remains.
        /// </summary>
        private static string Foreign()
        {
            var parent = NewFolder();
            Directory.CreateDirectory(Paths.Normalize(parent));
            File.WriteAllText(Path.Combine(Paths.Normalize(parent), "notes.txt"), "mine");
            return parent;
        }

        /// <summary>
        /// Arguments after the folder are desktop shortcut, Start Menu entry and registration,
        /// matching SetupForm.Action. An empty result from Start means the install was accepted.
        /// Wait blocks until it finishes, so the returned state is final.
        /// </summary>
        private static Dictionary<string, object> Install(string manifest, string dir, bool register = false)
        {
            var installer = new Installer(manifest);
            Assert.Equal("", installer.Start(Paths.Normalize(dir), false, false, register));
            installer.Wait();
            return Json.Parse(installer.StateJson());
        }

        /// <summary>
        /// Starts the installer assembly as its own process with /silent. The state is written to
        /// the log file, and the exit code is 0 on success and 1 on refusal.
        /// </summary>
        private static int Silent(string dir, string manifest, string log)
        {
            var exe = typeof(Installer).Assembly.Location;
            var args = "/silent \"/dir:" + dir + "\" \"/manifest:" + manifest + "\" \"/log:" + log + "\" /portable";
            using (var process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void SilentInstallsAndRefusesAForeignFolder()
        {
            using (var server = new Server())
            {
                var manifest = server.Publish("1.0.0", Server.App("1.0.0"));
                var dir = NewFolder();
                var log = Path.Combine(dir, "log.json");
                Assert.Equal(0, Silent(dir, manifest, log));
                Assert.Equal("done", Json.Parse(File.ReadAllText(log))["phase"]);
                Assert.True(Paths.IsOurInstall(Paths.Normalize(dir)));
                Assert.True(File.Exists(Path.Combine(Paths.Normalize(dir), Product.UninstallExe)));

                // The same manifest is reused for the second run, so the only difference is the
                // foreign folder, which must be refused and left untouched.
                var foreign = Foreign();
                Assert.Equal(1, Silent(foreign, manifest, log));
                var state = Json.Parse(File.ReadAllText(log));
                Assert.Equal("error", state["phase"]);
                Assert.Equal("该目录里已有其他文件，请换一个目录", state["message"]);
                Assert.Single(Directory.GetFileSystemEntries(Paths.Normalize(foreign)));
            }
        }

        [Fact]
        public void ManifestRulesRefuseWhatIsNotOfficial()
        {
            // A manifest URL that is not the loopback server is refused before anything is
            // fetched.
            Assert.Equal("安装地址无效", Install("https://update.vendor.example/fengchao/latest.json", NewFolder())["message"]);
            // Each case replaces one manifest field with a value that must be refused, paired with
            // the message expected for it.
            var cases = new[]
            {
                new object[] { "version", "1.0", "最新版本信息无效" },
                new object[] { "sha256", "not-a-digest", "安装包校验信息无效" },
                new object[] { "url", "https://update.vendor.example/1.0.0.zip", "安装包地址不是官方更新站点" },
                new object[] { "bytes", 0, "安装包大小无效" },
            };
            using (var server = new Server())
            {
                foreach (var c in cases)
                {
                    var state = Install(server.Publish("1.0.0", Server.App("1.0.0"), c[0], c[1]), NewFolder());
                    Assert.Equal("error", state["phase"]);
                    Assert.Equal(c[2], state["message"]);
                }
            }
        }

        [Fact]
        public void DownloadResumesReusesAndRejectsAWrongChecksum()
        {
            Directory.CreateDirectory(Cache);
            using (var server = new Server())
            {
                var package = Server.App("1.0.0");
                var manifest = server.Publish("1.0.0", package);
                // Leaving the first 100 bytes as .partial should make the installer ask for
                // "bytes=100-", which the Server answers with 206 and the rest of the package.
                File.WriteAllBytes(Path.Combine(Cache, Server.Sha256(package) + ".zip.partial"), package.Take(100).ToArray());
                Assert.Equal("done", Install(manifest, NewFolder())["phase"]);
                Assert.Contains("/1.0.0.zip bytes=100-", server.Requests);

                package = Server.App("1.0.1");
                manifest = server.Publish("1.0.1", package);
                // A complete .zip already cached under its digest should be used without any
                // request for the package.
                File.WriteAllBytes(Path.Combine(Cache, Server.Sha256(package) + ".zip"), package);
                Assert.Equal("done", Install(manifest, NewFolder())["phase"]);
                Assert.DoesNotContain(server.Requests, r => r.StartsWith("/1.0.1.zip"));

                // The digest of a different package makes verification fail. The assertion below
                // checks that no .partial stays cached under that name.
                var wrong = Server.Sha256(Server.App("1.0.2"));
                var state = Install(server.Publish("1.0.2", Server.App("1.0.2"), "sha256", wrong), NewFolder());
                Assert.Equal("error", state["phase"]);
                Assert.StartsWith("安装包校验失败", (string)state["message"]);
                Assert.False(File.Exists(Path.Combine(Cache, wrong + ".zip.partial")));
            }
        }

        [Fact]
        public void ExtractionKeepsEveryEntryInsideTheFolder()
        {
            // The first entry lies outside the versioned root and the second climbs out through
            // "../..". Both must be refused and leave the parent folder empty.
            var cases = new Dictionary<string, string>
            {
                { "other/readme.txt", "安装包结构不正确" },
                { "闪信 · 蜂巢-v1.0.0/../../escaped.txt", "安装包包含越界路径" },
            };
            using (var server = new Server())
            {
                foreach (var c in cases)
                {
                    var parent = NewFolder();
                    var state = Install(server.Publish("1.0.0", Server.App("1.0.0", c.Key)), parent);
                    Assert.Equal("error", state["phase"]);
                    Assert.Equal(c.Value, state["message"]);
                    Assert.Empty(Directory.GetFileSystemEntries(parent));
                }
            }
        }

        [Fact]
        public void UpgradeReplacesTheFolderInPlace()
        {
            using (var server = new Server())
            {
                var parent = NewFolder();
                Assert.Equal("done", Install(server.Publish("1.0.0", Server.App("1.0.0")), parent)["phase"]);
                long free;
                bool upgrade;
                // After the first install, Check on the same folder gives no refusal reason and
                // marks it as an upgrade.
                Assert.Equal("", Paths.Check(Paths.Normalize(parent), out free, out upgrade));
                Assert.True(upgrade);

                Assert.Equal("done", Install(server.Publish("1.1.0", Server.App("1.1.0")), parent)["phase"]);
                // App writes the version at the start of each entry, so this shows the exe now
                // comes from 1.1.0.
                Assert.StartsWith("1.1.0 ", File.ReadAllText(Path.Combine(Paths.Normalize(parent), Product.ExeName)));
                // The parent holds only the install folder, so no copy of the old version is left
                // beside it.
                Assert.Equal(new[] { Paths.Normalize(parent) }, Directory.GetFileSystemEntries(parent));
            }
        }

        [Fact]
        public void UninstallRemovesTheRegisteredInstall()
        {
            using (var server = new Server())
            {
                var dir = Paths.Normalize(NewFolder());
                // Registration is on here, so afterwards DefaultInstallDir returns this folder and
                // the uninstall registry key exists.
                Assert.Equal("done", Install(server.Publish("1.0.0", Server.App("1.0.0")), dir, true)["phase"]);
                Assert.Equal(dir, Paths.DefaultInstallDir());

                // A folder that is not an install is refused with an exception before anything is
                // deleted.
                Assert.Throws<InvalidOperationException>(() => Uninstaller.Remove(Paths.Normalize(Foreign())));
                Uninstaller.Remove(dir);
                Assert.False(Directory.Exists(dir));
                Assert.Null(Registry.CurrentUser.OpenSubKey(Product.UninstallKey));
            }
        }

        [Fact]
        public void WindowShowsTheFolderCheckAndPreviewOffersNoInstall()
        {
            var foreign = Foreign();
            using (var form = new SetupForm(false, true))
            {
                form.Show();
                // Setting the text runs SetFolder through TextChanged, and clicking the accept
                // button runs Action with the foreign folder.
                form.Controls.OfType<TextBox>().Single().Text = foreign;
                ((Button)form.AcceptButton).PerformClick();
                Application.DoEvents();
                // The refusal shows twice: as the folder check in checkLabel and as the notice
                // from installer.Start in statusLabel.
                Assert.Equal(2, form.Controls.OfType<Label>().Count(l => l.Text == "该目录里已有其他文件，请换一个目录"));
                Assert.Single(Directory.GetFileSystemEntries(Paths.Normalize(foreign)));

                // Browse with an empty folder opens the dialog (closed here) instead of failing.
                form.Controls.OfType<TextBox>().Single().Text = "";
                // This is a WinForms timer, so Tick runs on the UI thread inside the folder
                // dialog's modal loop and closes every form except the setup window.
                var close = new Timer { Interval = 300 };
                close.Tick += delegate { foreach (var dialog in Application.OpenForms.OfType<Form>().Where(f => f != form).ToList()) dialog.Close(); };
                close.Start();
                form.Controls.OfType<Button>().Single(b => b.Text == "浏览…").PerformClick();
                close.Stop();
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "请选择安装目录");
            }
            // The second form is a preview: its title carries the preview mark and the action
            // button is hidden.
            using (var form = new SetupForm(true, true))
            {
                form.Show();
                Assert.Contains("预览", form.Text);
                Assert.False(((Button)form.AcceptButton).Visible);
            }
        }
    }
}

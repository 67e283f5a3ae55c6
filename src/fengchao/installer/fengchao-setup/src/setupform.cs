/*
 * Builds the installer window either from native WinForms controls or from an embedded HTML page
 * in a WebBrowser, and routes both through SetFolder, SetOptions, Browse and Action. SetFolder and
 * Action update the form's fields and call Render, which merges them into the installer's JSON
 * state. Render then passes that view to the page's show script or writes it into the native
 * controls. While an install runs, a 300 ms timer keeps calling Render until the installer is no
 * longer busy. Closing during an install asks first, then cancels and waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FengchaoSetup
{
    // The installer window. Both faces, the native controls and the web page, call the same actions below and
    // show the same view: the chosen folder, its check, and the installer's polled state.
    internal class SetupForm : Form
    {
        /// <summary>
        /// In preview, Action does nothing and Render hides the action button.
        /// </summary>
        private readonly bool preview;
        private readonly Installer installer = new Installer(Product.ManifestUrl);
        private readonly Timer timer = new Timer();
        /// <summary>
        /// folder is the raw text as typed; it is normalized only for Check and Start. notice holds
        /// a refusal returned by installer.Start, replaces the status message, and is cleared when
        /// the folder changes.
        /// </summary>
        private string folder = "", check = "", notice = "";
        private bool desktop = true, startMenu = true;

        private WebBrowser web;
        private TextBox folderBox;
        private Button browseButton, actionButton;
        private Label checkLabel, statusLabel;
        private CheckBox desktopBox, startMenuBox;
        private ProgressBar bar;

        public SetupForm(bool preview, bool native)
        {
            this.preview = preview;
            Text = "安装 " + Product.Name + (preview ? "（预览）" : "");
            ClientSize = new Size(520, 300);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            timer.Interval = 300;
            timer.Tick += delegate { Render(); };
            FormClosing += OnClosing;
            if (native) BuildNative();
            else BuildWeb();
            // Called after the controls exist so Render can fill them. For the web face Document
            // is still null here, so the page is filled later from DocumentCompleted.
            SetFolder(Paths.DefaultInstallDir());
        }

        private void BuildNative()
        {
            Controls.Add(new Label { Text = "安装位置", Bounds = new Rectangle(20, 20, 480, 20) });
            folderBox = new TextBox { Bounds = new Rectangle(20, 44, 390, 24) };
            folderBox.TextChanged += delegate { SetFolder(folderBox.Text); };
            browseButton = new Button { Text = "浏览…", Bounds = new Rectangle(420, 43, 80, 26) };
            browseButton.Click += delegate { Browse(); };
            checkLabel = new Label { Bounds = new Rectangle(20, 74, 480, 36) };
            desktopBox = new CheckBox { Text = "创建桌面快捷方式", Checked = true, Bounds = new Rectangle(20, 114, 240, 24) };
            startMenuBox = new CheckBox { Text = "添加到开始菜单", Checked = true, Bounds = new Rectangle(260, 114, 240, 24) };
            desktopBox.CheckedChanged += delegate { SetOptions(desktopBox.Checked, startMenuBox.Checked); };
            startMenuBox.CheckedChanged += delegate { SetOptions(desktopBox.Checked, startMenuBox.Checked); };
            bar = new ProgressBar { Maximum = 1000, Bounds = new Rectangle(20, 150, 480, 20) };
            statusLabel = new Label { Bounds = new Rectangle(20, 176, 480, 60) };
            actionButton = new Button { Bounds = new Rectangle(380, 250, 120, 32) };
            actionButton.Click += delegate { Action(); };
            AcceptButton = actionButton;
            Controls.AddRange(new Control[] { folderBox, browseButton, checkLabel, desktopBox, startMenuBox, bar, statusLabel, actionButton });
        }

        private void BuildWeb()
        {
            web = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true, IsWebBrowserContextMenuEnabled = false, AllowWebBrowserDrop = false };
            web.ObjectForScripting = new SetupPage(this);
            web.DocumentCompleted += delegate { Render(); };
            web.DocumentStream = GetType().Assembly.GetManifestResourceStream("setup.html");
            Controls.Add(web);
        }

        // The actions, shared by both faces.
        internal void SetFolder(string value)
        {
            // Both branches below leave check non-empty, so after the first call this only skips
            // repeats. It ends the loop where Render sets folderBox.Text and TextChanged calls
            // back with the same value.
            if (value == folder && check.Length > 0) return;
            folder = value;
            long free;
            bool upgrade;
            string reason = Paths.Check(Paths.Normalize(folder), out free, out upgrade);
            check = reason.Length > 0 ? reason
                : "将安装到 " + Paths.Normalize(folder) + "，可用空间 " + (free / 1073741824.0).ToString("0.0") + " GB" + (upgrade ? "，将升级已安装的版本" : "");
            notice = "";
            Render();
        }

        internal void SetOptions(bool desktop, bool startMenu)
        {
            this.desktop = desktop;
            this.startMenu = startMenu;
        }

        internal void Browse()
        {
            string picked = Paths.PickDirectory(this, folder);
            // An empty result, as from a cancelled dialog, leaves the folder unchanged.
            if (picked.Length > 0) SetFolder(picked);
        }

        // Install, cancel, retry or run: what the one button means follows the installer's phase.
        internal void Action()
        {
            // The order matters: a running install is cancelled, a finished one launches the
            // installed exe and closes the window, and only otherwise is a new install started.
            if (preview) return;
            if (installer.Busy)
            {
                installer.Cancel();
                return;
            }
            if (installer.InstalledExe.Length > 0)
            {
                Process.Start(installer.InstalledExe);
                Close();
                return;
            }
            notice = installer.Start(Paths.Normalize(folder), desktop, startMenu, true);
            // An empty notice means Start accepted the install, so polling begins. A refusal is
            // just shown.
            if (notice.Length == 0) timer.Start();
            Render();
        }

        private void Render()
        {
            // The state carries phase, message, received, total and speed; the view fields below
            // are added to the same dictionary.
            Dictionary<string, object> view = Json.Parse(installer.StateJson());
            string phase = (string)view["phase"];
            long received = Convert.ToInt64(view["received"]), total = Convert.ToInt64(view["total"]);
            bool busy = installer.Busy;
            // Stopping here, after the finished state has been read, lets the last tick still show
            // the final phase.
            if (!busy) timer.Stop();
            string status = notice.Length > 0 ? notice : (string)view["message"];
            if (phase == "downloading" && total > 0)
                status += "  " + Megabytes(received) + " / " + Megabytes(total) + "，" + Megabytes(Convert.ToInt64(view["speed"])) + "/s";
            view["folder"] = folder;
            view["check"] = check;
            view["status"] = status;
            view["busy"] = busy;
            view["preview"] = preview;
            view["button"] = busy ? "取消" : phase == "done" ? "运行 " + Product.Name : phase == "error" ? "重试" : "安装";

            if (web != null)
            {
                // The web face gets the whole view as one JSON string for its show function. Until
                // the page has loaded, nothing is sent.
                if (web.Document != null) web.Document.InvokeScript("show", new object[] { Json.Of(view) });
                return;
            }
            if (folderBox.Text != folder) folderBox.Text = folder;
            // The folder and options are locked while busy, so they cannot change under a running
            // install.
            folderBox.Enabled = browseButton.Enabled = desktopBox.Enabled = startMenuBox.Enabled = !busy;
            checkLabel.Text = check;
            statusLabel.Text = status;
            // The bar runs from 0 to 1000; Math.Min keeps it at 1000 if more than total arrives.
            // For 250 of 1000 bytes, it shows 250.
            bar.Value = total > 0 ? (int)(Math.Min(received, total) * 1000 / total) : 0;
            actionButton.Text = (string)view["button"];
            actionButton.Visible = !preview;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Closing when idle goes through with no question.
            if (!installer.Busy) return;
            if (MessageBox.Show(this, "正在安装，确定要取消并退出吗？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            installer.Cancel();
            // Waiting after Cancel makes sure the installer has stopped before the window goes
            // away.
            installer.Wait();
        }

        private static string Megabytes(long bytes)
        {
            // 1048576 bytes gives "1.0 MB".
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }
    }

    // window.external of the web face.
    [ComVisible(true)]
    public class SetupPage
    {
        private readonly SetupForm form;

        internal SetupPage(SetupForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// Each method only forwards to the form, so the page triggers exactly the same code as the
        /// native controls.
        /// </summary>
        public void SetFolder(string folder) { form.SetFolder(folder); }
        public void SetOptions(bool desktop, bool startMenu) { form.SetOptions(desktop, startMenu); }
        public void Browse() { form.Browse(); }
        public void Action() { form.Action(); }
    }
}

/*
 * Runs an install on a background thread. The manifest is fetched and validated, then the package
 * is downloaded with resume and retry into a temp folder named by its digest and checked against
 * that digest. It is extracted into a sibling staging directory and swapped into the target
 * directory, followed by shortcuts, a copy of the running setup executable as uninstaller, and a
 * per-user uninstall registry entry. The fields the UI reads sit behind one lock, and StateJson
 * snapshots them as JSON. Cancel only raises a flag that the download and extraction loops check,
 * and Start clears it, so a Cancel before Start is forgotten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;

namespace FengchaoSetup
{
    // The installation chain, independent of the window: fetch and verify the latest package (resuming any
    // partial download), promote it into the install directory, then create the shortcuts and the uninstall
    // registration. Progress is snapshotted for the UI to poll.
    internal class Installer
    {
        private readonly string manifestUrl;
        /// <summary>
        /// Guards phase, message, version, received, total, speed and installedExe, so a poll from
        /// the UI thread never sees a phase paired with another phase's message.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Volatile so the worker thread sees the write from Cancel without taking the lock.
        /// </summary>
        private volatile bool cancelled;
        private Thread worker;

        /// <summary>
        /// Values used are idle, manifest, downloading, verifying, extracting, finishing, done,
        /// cancelled and error; Busy treats the five middle ones as running.
        /// </summary>
        private string phase = "idle";
        private string message = "";
        private string version = "";
        /// <summary>
        /// During download these count package bytes, but Extract reuses Progress with uncompressed
        /// entry sizes; speed is bytes per second over the last window and is not reset when
        /// extraction starts.
        /// </summary>
        private long received, total, speed;

        public Installer(string manifestUrl)
        {
            this.manifestUrl = manifestUrl;
        }

        /// <summary>
        /// Idle, done, cancelled and error all read as not busy, so Start can be called again to
        /// retry after a failure.
        /// </summary>
        public bool Busy
        {
            get
            {
                lock (gate)
                {
                    return phase == "manifest" || phase == "downloading" || phase == "verifying" ||
                           phase == "extracting" || phase == "finishing";
                }
            }
        }

        /// <summary>
        /// Stays empty until the run reaches done, so a non-empty value means the install
        /// succeeded.
        /// </summary>
        private string installedExe = "";

        // Where the program ended up.
        public string InstalledExe
        {
            get { lock (gate) { return installedExe; } }
        }

        private void Set(string nextPhase, string nextMessage)
        {
            lock (gate) { phase = nextPhase; message = nextMessage; }
        }

        private void Progress(long done, long all)
        {
            lock (gate) { received = done; total = all; }
        }

        public string StateJson()
        {
            lock (gate)
            {
                // Strings go through Json.Str for escaping; the three counters are written as bare
                // numbers.
                return "{\"phase\":" + Json.Str(phase) + ",\"message\":" + Json.Str(message) + ",\"version\":" + Json.Str(version) +
                       ",\"received\":" + received + ",\"total\":" + total + ",\"speed\":" + speed + "}";
            }
        }

        // Starts in the background. The error returned here is about what cannot start at all; everything that
        // happens afterwards travels through the state.
        public string Start(string dir, bool desktop, bool startMenu, bool register)
        {
            // These checks run on the caller's thread, so a refused start returns its message at
            // once and leaves the polled state untouched.
            if (Busy) return "正在安装，请稍候";
            long free;
            bool upgrade;
            var problem = Paths.Check(dir, out free, out upgrade);
            if (problem.Length > 0) return problem;
            if (Paths.AppRunningFrom(dir)) return "闪信 · 蜂巢 正在运行，请先退出软件再安装";

            cancelled = false;
            // Counters are zeroed together with the phase so a poll never shows numbers left over
            // from an earlier run.
            lock (gate) { phase = "manifest"; message = "正在连接更新服务器…"; received = 0; total = 0; speed = 0; }
            worker = new Thread(delegate() { Run(dir, desktop, startMenu, register); });
            // A background thread does not keep the process alive once the window's foreground
            // threads end.
            worker.IsBackground = true;
            worker.Start();
            return "";
        }

        public void Cancel()
        {
            cancelled = true;
        }

        public void Wait()
        {
            // Returns immediately if Start never launched a worker; otherwise blocks until Run,
            // including its finally cleanup, has finished.
            if (worker != null) worker.Join();
        }

        private void Run(string dir, bool desktop, bool startMenu, bool register)
        {
            string staging = null;
            try
            {
                // Casting without checks relies on LoadManifest having validated version, url,
                // sha256 and bytes; lowercasing the digest matches the lowercase hex that Sha256
                // produces.
                var manifest = LoadManifest();
                var available = (string)manifest["version"];
                var url = (string)manifest["url"];
                var expected = ((string)manifest["sha256"]).ToLowerInvariant();
                var bytes = Convert.ToInt64(manifest["bytes"]);
                lock (gate) { version = available; }

                var package = Download(url, expected, bytes);

                // Extract beside the destination so the final move is a rename on the same volume.
                Set("extracting", "正在安装文件…");
                // For dir C:\Apps\X this gives something like C:\Apps\X.installing-3f9a0c12, in
                // the same parent as dir, with eight GUID hex digits to avoid clashes.
                staging = dir + ".installing-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The prefix is the versioned top folder, e.g. "Name-v1.2.3/", and Extract rejects
                // any entry outside it.
                Extract(package, Product.Name + "-v" + available + "/", staging);
                // The staged copy is checked before Replace touches the existing installation.
                if (!Paths.IsOurInstall(staging)) throw new InvalidDataException("安装包缺少主程序");

                Set("finishing", "正在完成安装…");
                Replace(staging, dir);

                var exe = Path.Combine(dir, Product.ExeName);
                // The running setup executable is copied in, overwriting any older copy, and both
                // the uninstall shortcut and the registry entry launch it with /uninstall.
                File.Copy(Product.SelfPath, Path.Combine(dir, Product.UninstallExe), true);

                if (desktop) Shortcut(Product.DesktopLink(), exe, dir, "闪信 · 蜂巢 自动运行管理系统");
                if (startMenu)
                {
                    Directory.CreateDirectory(Product.StartMenuDir());
                    Shortcut(Path.Combine(Product.StartMenuDir(), Product.Name + ".lnk"), exe, dir, "闪信 · 蜂巢 自动运行管理系统");
                    Shortcut(Path.Combine(Product.StartMenuDir(), "卸载" + Product.Name + ".lnk"), Path.Combine(dir, Product.UninstallExe), dir, "卸载闪信 · 蜂巢", "/uninstall");
                }
                if (register) Register(dir, available, bytes);

                // The cached package is removed only on success; after a failure it remains so the
                // next run can reuse or resume it.
                try { File.Delete(package); } catch { }
                lock (gate) { installedExe = exe; }
                Set("done", "安装完成");
            }
            catch (Exception error)
            {
                // OperationCanceledException from the loops lands here too, but the flag, not the
                // exception type, picks the outcome, so any failure after Cancel is reported as
                // cancelled.
                Set(cancelled ? "cancelled" : "error", cancelled ? "已取消安装" : Friendly(error));
            }
            finally
            {
                // Staging still exists only when the run stopped before Replace moved it; a failed
                // delete overwrites the outcome set above with an error.
                if (staging != null && Directory.Exists(staging))
                {
                    try { Directory.Delete(staging, true); }
                    catch (Exception cleanupError) { Set("error", "安装临时文件清理失败：" + cleanupError.Message); }
                }
            }
        }

        private static string Friendly(Exception error)
        {
            // The exception's own text is appended to each hint; InvalidDataException reaches the
            // last line, so the validation messages thrown in this class are shown to the user
            // verbatim.
            if (error is WebException) return "网络连接失败，请检查网络后点“重试”（已下载的部分会接着下载）：" + error.Message;
            if (error is UnauthorizedAccessException) return "没有写入权限，请换一个安装目录：" + error.Message;
            if (error is IOException) return "文件写入失败（可能被占用或磁盘已满）：" + error.Message;
            return error.Message;
        }

        private Dictionary<string, object> LoadManifest()
        {
            var uri = new Uri(manifestUrl);
            // Plain http is accepted only for a loopback manifest; anything else must be https on
            // Product.DownloadHost.
            var loopback = uri.Scheme == "http" && uri.IsLoopback;
            if (!loopback && !(uri.Scheme == "https" && uri.Host == Product.DownloadHost)) throw new InvalidDataException("安装地址无效");

            string body;
            using (var client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers[HttpRequestHeader.UserAgent] = "Fengchao-Setup";
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                body = client.DownloadString(uri);
            }
            var doc = Json.Parse(body);
            var available = doc.ContainsKey("version") ? doc["version"] as string : null;
            var packageUrl = doc.ContainsKey("url") ? doc["url"] as string : null;
            var digest = doc.ContainsKey("sha256") ? doc["sha256"] as string : null;
            // A version must be three dotted numbers such as 1.12.0; the 64-hex-digit digest check
            // also keeps the digest usable as the cache file name in Download.
            if (available == null || !Regex.IsMatch(available, @"^\d+\.\d+\.\d+$")) throw new InvalidDataException("最新版本信息无效");
            if (digest == null || !Regex.IsMatch(digest, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("安装包校验信息无效");
            Uri packageUri;
            if (packageUrl == null || !Uri.TryCreate(packageUrl, UriKind.Absolute, out packageUri)) throw new InvalidDataException("安装包地址无效");
            // The package may use loopback http only when the manifest itself came over loopback
            // http.
            var packageLoopback = packageUri.Scheme == "http" && packageUri.IsLoopback && loopback;
            if (!packageLoopback && !(packageUri.Scheme == "https" && packageUri.Host == Product.DownloadHost)) throw new InvalidDataException("安装包地址不是官方更新站点");
            // Convert.ToInt64 throws on a non-numeric value, and zero or negative sizes are
            // refused.
            if (!doc.ContainsKey("bytes") || Convert.ToInt64(doc["bytes"]) <= 0) throw new InvalidDataException("安装包大小无效");
            return doc;
        }

        // A package already downloaded by a previous run is verified and reused; a partial download is resumed.
        private string Download(string url, string sha, long bytes)
        {
            // Naming the cache file by digest means a different package gets a different file,
            // while a rerun for the same package finds its earlier download.
            var directory = Path.Combine(Path.GetTempPath(), "fengchao-setup");
            Directory.CreateDirectory(directory);
            var final = Path.Combine(directory, sha + ".zip");
            var partial = final + ".partial";

            if (File.Exists(final))
            {
                Set("verifying", "正在校验安装包…");
                // A cached file whose hash no longer matches is deleted and fetched again from
                // scratch.
                if (Sha256(final) == sha)
                {
                    Progress(bytes, bytes);
                    return final;
                }
                File.Delete(final);
            }

            Set("downloading", "正在下载");
            // Counts consecutive failed attempts; a DownloadFrom that returns normally resets it.
            var failures = 0;
            while (true)
            {
                if (cancelled) throw new OperationCanceledException();
                // Each pass resumes from whatever length the partial file has reached.
                var have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                // A partial file longer than the manifest size cannot be resumed and is discarded.
                if (have > bytes) { File.Delete(partial); have = 0; }
                // Only an exact size match ends the loop; a connection that closes early makes
                // DownloadFrom return short, and the loop simply resumes.
                if (have == bytes) break;
                try
                {
                    DownloadFrom(url, partial, have, bytes);
                    failures = 0;
                }
                catch (WebException)
                {
                    if (cancelled) throw new OperationCanceledException();
                    // The eighth consecutive failure propagates; earlier ones wait 1500 ms times
                    // the count, i.e. 1.5 s, 3 s and so on up to 10.5 s after the seventh.
                    if (++failures >= 8) throw;
                    Set("downloading", "网络波动，正在重新连接…");
                    Thread.Sleep(Math.Min(15000, 1500 * failures));
                    Set("downloading", "正在下载");
                }
                catch (IOException)
                {
                    if (cancelled) throw new OperationCanceledException();
                    if (++failures >= 8) throw;
                    Thread.Sleep(Math.Min(15000, 1500 * failures));
                }
            }

            Set("verifying", "正在校验安装包…");
            // On a mismatch the partial file is deleted, so a retry downloads from byte zero.
            if (Sha256(partial) != sha)
            {
                File.Delete(partial);
                throw new InvalidDataException("安装包校验失败（文件不完整或被篡改），请点“重试”重新下载");
            }
            // The rename happens only after verification, and a reused file is hashed again anyway
            // before being trusted for extraction.
            File.Move(partial, final);
            return final;
        }

        private void DownloadFrom(string url, string partial, long have, long bytes)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "Fengchao-Setup";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 60000;
            request.AutomaticDecompression = DecompressionMethods.None;
            // Asks the server for the bytes from offset have to the end.
            if (have > 0) request.AddRange(have);

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var resumed = response.StatusCode == HttpStatusCode.PartialContent;
                // A server that ignores the range answers 200 with the whole file, so the file is
                // recreated and counting restarts at zero.
                if (have > 0 && !resumed) have = 0;
                using (var source = response.GetResponseStream())
                using (var target = new FileStream(partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    var tick = Environment.TickCount;
                    long windowBytes = 0, totalBytes = have;
                    Progress(totalBytes, bytes);
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (cancelled) throw new OperationCanceledException();
                        target.Write(buffer, 0, read);
                        totalBytes += read;
                        windowBytes += read;
                        // The chunk is written before this check, so the file can exceed the
                        // expected size; the next attempt deletes it.
                        if (totalBytes > bytes) throw new InvalidDataException("安装包大小与版本信息不符");

                        var elapsed = Environment.TickCount - tick;
                        if (elapsed >= 800)
                        {
                            // For example 4,000,000 bytes in an 850 ms window gives 4,705,882
                            // bytes per second; the window then restarts.
                            lock (gate) { speed = windowBytes * 1000 / Math.Max(1, elapsed); }
                            tick = Environment.TickCount;
                            windowBytes = 0;
                        }
                        Progress(totalBytes, bytes);
                    }
                }
            }
        }

        private static string Sha256(string file)
        {
            using (var hash = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        // Everything inside the package is inside the prefix, and every destination is confirmed to stay within
        // the target: a crafted entry cannot write outside the directory it was meant to fill.
        private void Extract(string zip, string prefix, string staging)
        {
            var root = Path.GetFullPath(staging);
            Directory.CreateDirectory(root);
            using (var archive = ZipFile.OpenRead(zip))
            {
                long all = 0;
                // Progress here is in uncompressed bytes, summed over all entries before any is
                // written.
                foreach (var entry in archive.Entries) all += entry.Length;
                Progress(0, all);

                long done = 0;
                foreach (var entry in archive.Entries)
                {
                    if (cancelled) throw new OperationCanceledException();
                    var name = entry.FullName.Replace('\\', '/');
                    // Names are normalised to forward slashes first; the prefix's own directory
                    // entry leaves an empty relative path and is skipped.
                    if (!name.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("安装包结构不正确");
                    var relative = name.Substring(prefix.Length);
                    if (relative.Length == 0) continue;
                    var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // GetFullPath resolves ".." first, and appending the separator stops a sibling
                    // such as "X.installing-1234evil" from passing as inside root.
                    if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装包包含越界路径");
                    // Zip directory entries end in a slash and only need the directory created.
                    if (name.EndsWith("/")) { Directory.CreateDirectory(target); continue; }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                    done += entry.Length;
                    Progress(done, all);
                }
            }
        }

        // Moves staging into place. Nothing is deleted until the new installation is confirmed in position, so a
        // failure at the last step restores the previous installation instead of leaving the directory mixed.
        private static void Replace(string staging, string dir)
        {
            // The parent must exist for Directory.Move to place staging at a fresh path.
            Directory.CreateDirectory(Path.GetDirectoryName(dir));
            string previous = null;
            if (Directory.Exists(dir))
            {
                // Checked again because the program may have been started since Start ran its own
                // check.
                if (Paths.AppRunningFrom(dir))
                    throw new IOException("闪信 · 蜂巢 正在运行，请先退出软件再安装");
                previous = dir + ".old-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The old installation is renamed aside, not deleted, so it can be moved back.
                Directory.Move(dir, previous);
            }
            try
            {
                Directory.Move(staging, dir);
            }
            catch
            {
                // Puts the previous installation back; staging is then removed by the finally in
                // Run.
                if (previous != null) Directory.Move(previous, dir);
                throw;
            }
            if (previous != null) Directory.Delete(previous, true);
        }

        private static void Shortcut(string link, string target, string workingDirectory, string description, string arguments = "")
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            // WScript.Shell is created through its ProgID and driven late-bound through dynamic.
            dynamic shell = Activator.CreateInstance(type);
            try
            {
                dynamic item = shell.CreateShortcut(link);
                item.TargetPath = target;
                item.Arguments = arguments;
                item.WorkingDirectory = workingDirectory;
                item.Description = description;
                // The icon always comes from the main executable in the working directory, even
                // for the uninstall shortcut.
                item.IconLocation = Path.Combine(workingDirectory, Product.ExeName) + ",0";
                item.Save();
                // The COM objects are released explicitly instead of waiting for finalisation.
                Marshal.FinalReleaseComObject(item);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        // Recorded for the current account, so writing it needs no elevation.
        private static void Register(string dir, string version, long bytes)
        {
            // CreateSubKey opens the key if it already exists, so reinstalling overwrites the
            // earlier values.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Product.UninstallKey))
            {
                key.SetValue("DisplayName", Product.Name);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "闪信 · 蜂巢");
                key.SetValue("DisplayIcon", Path.Combine(dir, Product.ExeName) + ",0");
                key.SetValue("InstallLocation", dir);
                key.SetValue("UninstallString", "\"" + Path.Combine(dir, Product.UninstallExe) + "\" /uninstall");
                key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // Estimated in KB as three times the package size: 50,000,000 bytes gives
                // 150,000,000 / 1024 = 146,484; capped so the value fits the DWORD.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes * 3 / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                // Local date in yyyyMMdd form, as the uninstall list expects.
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }
    }
}

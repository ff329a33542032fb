/*
 * Locates or provisions an aria2c executable and drives downloads through it, with the pure .NET
 * HTTP downloader as a fallback. EnsureAria2 picks a tools folder, which is a ValriNo folder on
 * the Windows system drive root or else workspace\tools. It then tries an existing copy there, an
 * embedded resource, the app folder and PATH, and finally a release zip fetched from GitHub.
 * Download runs aria2c with two argument sets in turn, parses its console lines into
 * DownloadProgressInfo, and judges success by exit code plus the file on disk and its .aria2
 * control file. DownloadWithPause and DownloadResilient wrap Download in pause-aware retry loops,
 * and the resilient one switches to InternalHttpDownloader once aria2 fails or a .kmresume marker
 * exists.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ValriNo.Core
{
    /// <summary>
    /// aria2 多线程下载。
    /// 查找顺序: 工作区 tools\aria2c.exe -> 环境变量 PATH -> 自动下载。
    /// </summary>
    public static class Aria2Downloader
    {
        /// <summary>
        /// Returns the first existing aria2c.exe, searching the base folder's tools subfolder, then
        /// the base folder itself, then each PATH entry in order, or null when none is found.
        /// </summary>
        public static string FindAria2()
        {
            // 1) exe 目录下的 tools 子目录及 exe 同目录
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = { Path.Combine(exeDir, "tools", "aria2c.exe"), Path.Combine(exeDir, "aria2c.exe") };
            foreach (string p in candidates) if (File.Exists(p)) return p;

            // 2) 环境变量 PATH
            string path = Environment.GetEnvironmentVariable("PATH");
            if (path != null)
            {
                // PATH is split on ';' and empty entries are skipped. Quotes around an entry are
                // stripped, and an entry that makes Path.Combine or File.Exists throw is passed
                // over instead of ending the search.
                foreach (string d in path.Split(';'))
                {
                    if (d.Length == 0) continue;
                    try
                    {
                        string p = Path.Combine(d.Trim('"'), "aria2c.exe");
                        if (File.Exists(p)) return p;
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a usable aria2c path or throws, and log may be null. The order means a copy in
        /// the tools folder or an embedded resource wins over one found next to the executable or
        /// on PATH, and the network is used only when all of those are absent.
        /// </summary>
        public static string EnsureAria2(string workspace, Action<string> log)
        {
            // 工具解压到 系统盘\ValriNo\tools（隐藏），不可用时使用 workspace\tools
            string toolsDir = Path.Combine(workspace, "tools");
            // If the system-drive folder cannot be created, the exception is swallowed and
            // toolsDir stays workspace\tools.
            try
            {
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                if (root != null)
                {
                    string sysTools = Path.Combine(root, "ValriNo", "tools");
                    Directory.CreateDirectory(sysTools);
                    toolsDir = sysTools;
                }
            }
            catch { }
            // HideToolsFolder does nothing while the folder does not exist yet, which is why it is
            // called again after each successful provisioning step.
            HideToolsFolder(toolsDir);
            string exe = Path.Combine(toolsDir, "aria2c.exe");
            if (File.Exists(exe)) return exe;

            // 内置资源自动解压
            string extracted;
            if (TryExtractEmbedded(toolsDir, out extracted))
            {
                HideToolsFolder(toolsDir);
                if (log != null) log("已从内置资源解压 aria2: " + extracted);
                return extracted;
            }

            string found = FindAria2();
            if (found != null) { if (log != null) log("使用系统 aria2: " + found); return found; }

            if (log != null) log("未找到 aria2c, 正在自动下载 ...");
            // The zip and its extracted tree are kept under toolsDir as aria2.zip and the aria2
            // subfolder.
            string url = "https://github.com/aria2/aria2/releases/download/release-1.37.0/aria2-1.37.0-win-64bit-build1.zip";
            string zip = Path.Combine(toolsDir, "aria2.zip");
            string ext = Path.Combine(toolsDir, "aria2");
            try
            {
                Directory.CreateDirectory(toolsDir);
                using (WebClient wc = new WebClient()) { wc.Headers.Add("User-Agent", "Mozilla/5.0"); wc.DownloadFile(url, zip); }
                ZipExtractor.ExtractTo(zip, ext);
                // No layout inside the archive is assumed. The extracted tree is searched
                // recursively, and the first aria2c.exe found is copied over toolsDir\aria2c.exe,
                // replacing any existing file.
                var hits = Directory.GetFiles(ext, "aria2c.exe", SearchOption.AllDirectories);
                if (hits.Length == 0) throw new Exception("解压后未找到 aria2c.exe");
                File.Copy(hits[0], exe, true);
                HideToolsFolder(toolsDir);
                if (log != null) log("aria2 已就绪: " + exe);
                return exe;
            }
            catch (Exception ex)
            {
                // Any failure in download, extraction or copy is rethrown as one exception. Its
                // message carries the original message and the folder where a manually placed copy
                // will be found on the next call.
                throw new Exception("自动下载 aria2 失败: " + ex.Message + "\r\n" +
                    "请手动下载 aria2 并放置 aria2c.exe 到: " + toolsDir + "\r\n" +
                    "下载地址: https://github.com/aria2/aria2/releases");
            }
        }

        /// <summary>
        /// Adds Hidden and System to the tools folder. It does the same to the parent only when
        /// that parent is named ValriNo (case-insensitive), so a workspace\tools folder leaves the
        /// workspace itself unchanged. Normal is cleared first because it cannot be combined with
        /// other attributes, and all errors are ignored.
        /// </summary>
        private static void HideToolsFolder(string toolsDir)
        {
            try
            {
                var di = new System.IO.DirectoryInfo(toolsDir);
                if (di.Exists)
                    di.Attributes = (di.Attributes & ~FileAttributes.Normal) | FileAttributes.Hidden | FileAttributes.System;
                if (di.Parent != null && di.Parent.Name.Equals("ValriNo", StringComparison.OrdinalIgnoreCase))
                    di.Parent.Attributes = (di.Parent.Attributes & ~FileAttributes.Normal) | FileAttributes.Hidden | FileAttributes.System;
            }
            catch { }
        }

        /// <summary>
        /// Copies the first manifest resource whose name ends with aria2c.exe to destDir\aria2c.exe
        /// in 80 KB chunks and reports that path. Returns false with exePath null when no such
        /// resource exists, its stream is null, or any step throws.
        /// </summary>
        public static bool TryExtractEmbedded(string destDir, out string exePath)
        {
            exePath = null;
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                string[] names = asm.GetManifestResourceNames();
                foreach (string n in names)
                {
                    if (n.EndsWith("aria2c.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var rs = asm.GetManifestResourceStream(n))
                        {
                            if (rs == null) return false;
                            Directory.CreateDirectory(destDir);
                            string dst = Path.Combine(destDir, "aria2c.exe");
                            using (var fs = File.Create(dst))
                            {
                                byte[] buf = new byte[81920];
                                int rd;
                                while ((rd = rs.Read(buf, 0, buf.Length)) > 0)
                                    fs.Write(buf, 0, rd);
                            }
                            exePath = dst;
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 可暂停/断点续传的下载。aria2 -c 断点续传，临时文件持久化。
        /// </summary>
        public static bool DownloadWithPause(string url, string dir, string outFile, string aria2Exe,
            Action<DownloadProgressInfo> progress, Func<bool> isPaused)
        {
            // isPaused is invoked unconditionally, so callers must pass one. A failure seen while
            // paused loops back to the wait without using a try. After the fourth counted failure
            // the method gives up, with waits of 2 s, 4 s and 6 s between attempts.
            int tries = 0;
            while (true)
            {
                while (isPaused()) System.Threading.Thread.Sleep(250);
                bool ok = Download(url, dir, outFile, aria2Exe, progress, isPaused);
                if (ok) return true;
                if (isPaused()) continue; // 暂停导致退出，等待恢复
                tries++;
                if (tries > 3) return false;
                System.Threading.Thread.Sleep(2000 * tries);
            }
        }

        /// <summary>
        /// 暂停感知下载（百分比+状态文本回调）。
        /// </summary>
        public static bool DownloadWithPause(string url, string dir, string outFile, string aria2Exe,
            Action<double, string> progress, Func<bool> isPaused)
        {
            // Adapts the percent-and-text callback to the DownloadProgressInfo overload, and a
            // null progress is tolerated inside the lambda.
            return DownloadWithPause(url, dir, outFile, aria2Exe, pi =>
            {
                if (progress != null) progress(pi.Percent, pi.StatusText);
            }, isPaused);
        }

        /// <summary>弹性下载：优先 aria2c；失败/无 aria2 → 纯 .NET HTTP 续传下载</summary>
        public static bool DownloadResilient(string url, string dir, string outFile, string aria2Exe,
            Action<DownloadProgressInfo> progress, Func<bool> isPaused)
        {
            // Native mode is forced from the start when there is no aria2 executable, and once set
            // it stays set for the rest of the loop.
            bool forceNative = string.IsNullOrEmpty(aria2Exe) || !File.Exists(aria2Exe);
            int tries = 0;
            string outPath = Path.Combine(dir, outFile);
            while (true)
            {
                while (isPaused()) System.Threading.Thread.Sleep(250);
                // 已有原生 .kmresume 续传标记 → 强制走原生续传，绝不让 aria2 重下覆盖
                if (File.Exists(outPath + ".kmresume")) forceNative = true;

                bool ok;
                if (!forceNative)
                {
                    ok = Download(url, dir, outFile, aria2Exe, progress, isPaused);
                    if (ok)
                    {
                        try { File.Delete(outPath + ".aria2err.txt"); } catch { }
                        return true;
                    }
                    if (isPaused != null && isPaused.Invoke()) continue; // 暂停导致失败，继续等待
                    // aria2 失败且非暂停 → 切换内置下载接续
                    try { File.Delete(outPath + ".aria2"); } catch { } // aria2 部分文件丢弃, 另启 native 续传
                    // Deleting the .aria2 control file first means InternalHttpDownloader, finding
                    // no .kmresume marker, resumes from the length of the partial output file.
                    forceNative = true;
                }

                if (isPaused != null && isPaused.Invoke()) continue;

                string err;
                // A pause during the native download returns false, and the following check sends
                // the loop back to the pause wait instead of counting a failure.
                ok = InternalHttpDownloader.Download(url, outPath, progress, isPaused, out err);
                if (ok)
                {
                    try { File.Delete(outPath + ".aria2err.txt"); } catch { }
                    return true;
                }
                if (isPaused.Invoke()) continue;

                // Only native failures count toward the limit, and four counted failures end the
                // loop. aria2 runs at most once per call, because forceNative is never reset to
                // false.
                tries++;
                if (tries > 3) return false;
                System.Threading.Thread.Sleep(2000 * tries);
            }
        }

        /// <summary>
        /// Runs aria2c once per argument set until one succeeds, and returns false if the pause
        /// check trips or every attempt fails. The last failure's details go to outFile +
        /// .aria2err.txt, which is deleted on success.
        /// </summary>
        public static bool Download(string url, string dir, string outFile, string aria2Exe,
            Action<DownloadProgressInfo> progress, Func<bool> isPaused = null)
        {
            Directory.CreateDirectory(dir);
            string outPath = Path.Combine(dir, outFile);
            string errLog = outPath + ".aria2err.txt";
            string marker = outPath + ".aria2"; // aria2 分块文件；存在说明下载未完整
            // --continue=true 续传 + 覆盖 + 超时/重试设置
            string baseArgs = "-x 16 -s 16 -k 1M --file-allocation=none --auto-file-renaming=false --allow-overwrite=true " +
                             "--continue=true --always-resume=true --auto-save-interval=1 " +
                             "--console-log-level=warn --summary-interval=1 " +
                             "--timeout=30 --connect-timeout=15 --max-tries=5 --retry-wait=3 " +
                             "--user-agent=\"Mozilla/5.0 (Windows NT 10.0; Win64; x64) ValriNo/1.0\" " +
                             "-d \"{0}\" -o \"{1}\" \"{2}\"";
            // 尝试序列：先 16x16 多源（速度快），失败回退无代理
            string[] attempts = new string[]
            {
                string.Format(baseArgs, dir, outFile, url),                                  // 16x16 多源 + 续传（先赌速度）
                string.Format(baseArgs + " --all-proxy= --no-proxy=*", dir, outFile, url)    // 无代理 + 续传（代理故障兜底）
            };
            // Speed and ETA are matched separately because they follow the size field and may be
            // missing from a given line.
            var reDl = new Regex(@"DL:([\d.]+)([KMG])i?B");
            var reEta = new Regex(@"ETA:(\S+)");

            // 进度解析：[#abc 1.3MiB/80MiB(1%) CN:16 DL:2.5MiB ETA:30s]
            var re = new Regex(@"([\d.]+)([KMG])i?B/([\d.]+)([KMG])i?B\((\d+)%\)");
            // Each line matching the size/percent pattern yields one progress event. For example,
            // '1.3MiB/80MiB(1%) CN:16 DL:2.5MiB' gives Percent 1, BytesDone 1363148, BytesTotal
            // 83886080 and SpeedBps 2621440. Sizes in plain bytes do not match, since a K, M or G
            // unit is required, and lines matching neither pattern send nothing.
            Action<string> cb = line =>
            {
                if (progress == null) return;
                DownloadProgressInfo pi = new DownloadProgressInfo();
                var m = re.Match(line);
                if (m.Success)
                {
                    double pct;
                    // A failed parse leaves pct at 0.
                    double.TryParse(m.Groups[5].Value, out pct);
                    pi.Percent = pct;
                    pi.BytesDone = (long)ParseSize(m.Groups[1].Value, m.Groups[2].Value);
                    pi.BytesTotal = (long)ParseSize(m.Groups[3].Value, m.Groups[4].Value);
                    var mDl = reDl.Match(line);
                    if (mDl.Success) pi.SpeedBps = ParseSize(mDl.Groups[1].Value, mDl.Groups[2].Value);
                    var mEta = reEta.Match(line);
                    // The ETA capture runs to the next whitespace and so includes the closing
                    // bracket, which is why it is trimmed.
                    if (mEta.Success) pi.EtaText = mEta.Groups[1].Value.TrimEnd(']').Trim();
                    progress(pi);
                    return;
                }
                // 无 [#] 进度行（小文件单连接跳过块分配、完成时）也识别完成行，让 100% 能正常发出
                if (line.IndexOf("download completed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    pi.Percent = 100;
                    pi.StatusText = "下载完成";
                    try
                    {
                        // The completion line carries no sizes, so both byte counts come from the
                        // file on disk and keep their defaults if the file is absent.
                        var fi = new System.IO.FileInfo(outPath);
                        if (fi.Exists) { pi.BytesDone = fi.Length; pi.BytesTotal = fi.Length; }
                    }
                    catch { }
                    progress(pi);
                }
            };

            ProcResult pr = null;
            foreach (string args in attempts)
            {
                if (isPaused != null && isPaused()) return false;
                try
                {
                    // If starting the process throws, the reason is written to errLog and the next
                    // argument set is tried.
                    pr = ProcessRunner.Run(aria2Exe, args, cb, 0, 936);
                }
                catch (Exception ex) { try { System.IO.File.WriteAllText(errLog, "URL: " + url + "\r\n启动 aria2 失败: " + ex.Message, Encoding.UTF8); } catch { } continue; }

                // aria2 退出后等待 .aria2 标记文件消失（最多 2s），再以磁盘文件判断是否完成。
                if (isPaused != null && isPaused()) return false;
                // Polls up to 20 times at 100 ms intervals. If the marker is still present
                // afterwards, the check below fails.
                for (int i = 0; i < 20; i++)
                {
                    if (!File.Exists(marker)) break;
                    System.Threading.Thread.Sleep(100);
                }

                // Success requires exit code 0, an existing non-empty output file and no remaining
                // .aria2 control file.
                bool ok = pr.ExitCode == 0 && File.Exists(outPath) && new FileInfo(outPath).Length > 0 && !File.Exists(marker);
                if (ok)
                {
                    try { File.Delete(errLog); } catch { }
                    return true;
                }
                // 保存失败日志，便于诊断
                try { File.WriteAllText(errLog, "URL: " + url + "\r\n参数: " + args + "\r\n退出码: " + pr.ExitCode
                    + "\r\n文件大小: " + (File.Exists(outPath) ? new FileInfo(outPath).Length.ToString() : "不存在")
                    + "\r\n--- aria2 输出(尾部) ---\r\n" + TailText(pr.OutputText, 4000), Encoding.UTF8); } catch { }
            }
            return false;
        }

        /// <summary>
        /// Keeps at most the last maxLen characters, so 10000 characters of output with maxLen 4000
        /// keep characters 6000 onward. Null or empty output becomes a placeholder text.
        /// </summary>
        private static string TailText(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s)) return "(无输出)";
            return s.Length <= maxLen ? s : s.Substring(s.Length - maxLen);
        }

        /// <summary>
        /// Works the same as the DownloadWithPause adapter but never checks for a pause.
        /// </summary>
        public static bool Download(string url, string dir, string outFile, string aria2Exe, Action<double, string> progress)
        {
            return Download(url, dir, outFile, aria2Exe, pi =>
            {
                if (progress != null) progress(pi.Percent, pi.StatusText);
            }, null);
        }

        /// <summary>
        /// Converts a number with a K, M or G unit to bytes using binary multiples, so 2.5 with M
        /// gives 2621440. Any other unit returns the number unchanged, an unparsable number gives
        /// 0, and parsing follows the current culture.
        /// </summary>
        private static double ParseSize(string num, string unit)
        {
            double v;
            if (!double.TryParse(num, out v)) return 0;
            switch (unit)
            {
                case "K": return v * 1024;
                case "M": return v * 1024 * 1024;
                case "G": return v * 1024 * 1024 * 1024;
                default: return v;
            }
        }
    }
}

/*
 * Helpers for building a bootable USB stick. They find boot files (bootmgr, BOOTNXT, boot.sdi) on
 * the running Windows install, write files into target partitions, hide the boot partition's
 * contents, decide whether a file already on disk can be reused, and download resources while
 * keeping the window responsive. The write helpers reset every ancestor directory to plain
 * Directory attributes, so HideBootPartitionFinally has to run after the last write to a boot
 * partition. Both download paths, FetchUsbResources and EnsureUsbPe10, block their caller in a
 * loop that calls Application.DoEvents, so the wait form's text set through SetMain keeps
 * repainting. Shared form state includes _downloadDir, _config and the one-shot flag
 * _usbAllReadySaid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO.Compression;
using System.Threading;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Walks the tree recursively and adds Hidden and System to the root, to every subdirectory
        /// and to every file, except a file named exactly UsbBootWarnFileName. Each step swallows
        /// its own exceptions, so one failing entry never stops the rest and the caller gets no
        /// signal; a missing or unreadable root simply does nothing.
        /// </summary>
        private static void HideAllFilesUnder(string root)
        {
            try
            {
                // 目录自己也要藏。
                try
                {
                    // The root keeps its existing attributes and only gains the two flags;
                    // subdirectories below have their attributes replaced outright.
                    FileAttributes rd = File.GetAttributes(root);
                    File.SetAttributes(root, rd | FileAttributes.Hidden | FileAttributes.System);
                }
                catch { }
                foreach (string dir in Directory.GetDirectories(root))
                {
                    // This replaces the directory's attributes, so flags such as ReadOnly or
                    // Archive are dropped. The recursive call then ORs the flags in again,
                    // treating the directory as its own root.
                    try { File.SetAttributes(dir, FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory); } catch { }
                    try { HideAllFilesUnder(dir); } catch { }
                }
                foreach (string f in Directory.GetFiles(root))
                {
                    try
                    {
                        // The comparison is ordinal and case-sensitive, so a file whose name
                        // differs from the warning file only in letter case still gets hidden.
                        if (string.Equals(Path.GetFileName(f), UsbBootWarnFileName, StringComparison.Ordinal)) continue; // 这一条留可见
                    }
                    catch { }
                    try { File.SetAttributes(f, FileAttributes.Hidden | FileAttributes.System); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// 引导分区最后再隐藏一次。之后若还往引导分区里写文件
        /// (<see cref="CopyOverwriteInto"/> 会去掉只读/隐藏属性), 不再藏一遍就会露出来。
        /// 失败只记日志, 不弄挂流程。
        /// </summary>
        private void HideBootPartitionFinally(string root, List<string> errs, string which)
        {
            // A null or empty root returns without logging anything and without adding to errs.
            if (string.IsNullOrEmpty(root)) return;
            try
            {
                HideAllFilesUnder(root); // 已经内置了递归 + 目录自己也藏
                AppendDiag("引导分区隐藏(" + which + "): 已完成最后一次隐藏 -> " + root);

                // 最后再自己校验一遍, 数一数还有几项没藏住。
                try
                {
                    // The self-check looks only at the root's direct files and subdirectories, not
                    // deeper levels. It counts every entry still lacking Hidden and keeps the
                    // first such name for the log; with two visible files, for example, left is 2
                    // and the log names the first one found.
                    int left = 0;
                    string firstLeft = "";
                    foreach (string f in Directory.GetFiles(root))
                    {
                        string nm = Path.GetFileName(f);
                        if (string.Equals(nm, UsbBootWarnFileName, StringComparison.Ordinal)) continue; // 这一条应当可见
                        FileAttributes a = File.GetAttributes(f);
                        if ((a & FileAttributes.Hidden) == 0) { left++; if (firstLeft.Length == 0) firstLeft = nm; }
                    }
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        FileAttributes a = File.GetAttributes(dir);
                        if ((a & FileAttributes.Hidden) == 0) { left++; if (firstLeft.Length == 0) firstLeft = Path.GetFileName(dir); }
                    }
                    AppendDiag("引导分区隐藏(" + which + "): 自检剩余可见项 = " + left
                        + (left > 0 ? " (第一项 " + firstLeft + ")" : ""));
                    // Only one extra pass is made, and its outcome is not re-counted.
                    if (left > 0)
                    {
                        HideAllFilesUnder(root);
                        AppendDiag("引导分区隐藏(" + which + "): 已补做一次隐藏");
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // errs may be null; in that case the failure only goes to the diagnostic log.
                if (errs != null) errs.Add("引导分区文件隐藏(" + which + ")失败: " + ex.Message);
                AppendDiag("!! 引导分区隐藏(" + which + ")异常: " + ex.Message);
            }
        }

        // 覆盖复制一个文件(目标已存在时), 避开「目标文件已存在/只读」导致复制失败的问题。
        private static void CopyOverwriteInto(string src, string dst)
        {
            // Precondition: the source must exist. This IOException and File.Copy below are the
            // only failures this method lets reach the caller.
            if (string.IsNullOrEmpty(src) || !File.Exists(src))
            {
                throw new IOException("源文件不存在: " + src);
            }

            // 写入前把各级上级目录的隐藏/只读等属性清掉。
            try
            {
                // Walks upward from the destination's folder to the drive root, resetting every
                // ancestor to plain Directory so Hidden, System or ReadOnly on a parent cannot
                // block the write. This is why anything hidden earlier on that path becomes
                // visible again. The walk stops when GetParent returns null at the root or throws.
                string pdir = Path.GetDirectoryName(dst);
                while (!string.IsNullOrEmpty(pdir))
                {
                    try
                    {
                        FileAttributes pa = File.GetAttributes(pdir);
                        // The comparison is exact, so a directory carrying Directory|Archive is
                        // reset as well.
                        if (pa != FileAttributes.Directory)
                        {
                            File.SetAttributes(pdir, FileAttributes.Directory);
                        }
                    }
                    catch { }
                    DirectoryInfo pi = null;
                    try { pi = Directory.GetParent(pdir); } catch { }
                    if (pi == null) break;
                    pdir = pi.FullName;
                }
            }
            catch { }

            // The attributes go to Normal first because File.Delete fails on a read-only file.
            if (File.Exists(dst))
            {
                try { File.SetAttributes(dst, FileAttributes.Normal); } catch { }
                try { File.Delete(dst); } catch { }
            }

            // 再清一次目标文件和 .tmp 残留。
            foreach (string p in new string[] { dst + ".tmp", dst })
            {
                // This second pass removes a leftover ".tmp" sibling and retries deleting dst in
                // case the first attempt failed. Errors are still swallowed, so if dst survives,
                // the overwrite flag on File.Copy is the last chance.
                try
                {
                    if (File.Exists(p))
                    {
                        File.SetAttributes(p, FileAttributes.Normal);
                        File.Delete(p);
                    }
                }
                catch { }
            }

            // Exceptions from the copy itself propagate to the caller.
            File.Copy(src, dst, true);

            // 清掉可能带过去的只读标记。
            try
            {
                FileAttributes na = File.GetAttributes(dst);
                // Only ReadOnly is cleared; any other attribute carried over from the source
                // stays.
                if ((na & FileAttributes.ReadOnly) != 0) File.SetAttributes(dst, na & ~FileAttributes.ReadOnly);
            }
            catch { }
        }

        // ---------------- 从系统取引导文件 ----------------
        // 1) bootmgr: 按系统盘根目录、Windows\Boot\PCAT、Windows\Boot\DVD\PCAT、ISO 根目录的顺序找,
        //    体积过小的跳过。
        private static string ResolveSystemBootmgr(string isoRoot, Action<string> log)
        {
            // The drive root of the Windows folder, e.g. "C:\" when Windows lives in "C:\Windows".
            // The candidates below are built from it.
            string winRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // An empty isoRoot yields an empty candidate, which the loop skips, so the ISO is
            // consulted only when given and only after the three system locations.
            string[] candidates = new string[] {
                Path.Combine(winRoot, "bootmgr"),
                Path.Combine(winRoot, "Windows", "Boot", "PCAT", "bootmgr"),
                Path.Combine(winRoot, "Windows", "Boot", "DVD", "PCAT", "bootmgr"),
                string.IsNullOrEmpty(isoRoot) ? "" : Path.Combine(isoRoot, "bootmgr"),
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                string p = candidates[i];
                if (string.IsNullOrEmpty(p)) continue;
                try
                {
                    if (!File.Exists(p)) { if (log != null) log("bootmgr 候选不存在: " + p); continue; }
                    long len = new FileInfo(p).Length;
                    // The floor is 100 KiB (102400 bytes). A 50000-byte bootmgr is logged and
                    // skipped, and the next candidate is tried.
                    if (len < 100 * 1024L) { if (log != null) log("!! bootmgr 候选体积异常(" + len + " 字节), 跳过: " + p); continue; }
                    if (log != null) log("bootmgr 取自: " + p + " (" + len + " 字节)");
                    // The first candidate that exists and passes the size floor wins; later ones
                    // are not checked.
                    return p;
                }
                catch (Exception ex) { if (log != null) log("!! bootmgr 候选检查失败: " + p + " -> " + ex.Message); }
            }
            // An empty string means nothing usable was found; callers must check for it. log may
            // be null in every resolver here.
            if (log != null) log("!! 找不到任何可用的系统 bootmgr(试过: " + string.Join(" ; ", candidates) + ")");
            return "";
        }

        // 2) BOOTNXT: 按系统盘根目录和 Windows\Boot 下的候选找, 体积为 0 或超过 64KB 的跳过。
        private static string ResolveSystemBootNxt(Action<string> log)
        {
            // Unlike the other resolvers, two candidates are built from the Windows folder itself,
            // e.g. C:\Windows\Boot\PCAT\bootnxt, and only the first from the drive root.
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string winRoot = "";
            try { winRoot = Path.GetPathRoot(winDir); } catch { }
            string[] candidates = new string[] {
                string.IsNullOrEmpty(winRoot) ? "" : Path.Combine(winRoot, "BOOTNXT"),
                Path.Combine(winDir, "Boot", "PCAT", "bootnxt"),
                Path.Combine(winDir, "Boot", "PCAT", "BOOTNXT"),
                Path.Combine(winDir, "Boot", "DVD", "PCAT", "bootnxt"),
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    // Missing candidates are skipped silently here, whereas the bootmgr and
                    // boot.sdi resolvers log each one.
                    if (candidates[i].Length == 0 || !File.Exists(candidates[i])) continue;
                    long len = new FileInfo(candidates[i]).Length;
                    // The accepted size is 1 to 65536 bytes. An empty file or a 70000-byte file is
                    // skipped.
                    if (len <= 0 || len > 64 * 1024) { if (log != null) log("BOOTNXT 候选体积异常(" + len + " 字节), 跳过: " + candidates[i]); continue; }
                    if (log != null) log("BOOTNXT 取自: " + candidates[i] + " (" + len + " 字节)");
                    return candidates[i];
                }
                catch (Exception ex) { if (log != null) log("!! BOOTNXT 候选检查失败: " + candidates[i] + " -> " + ex.Message); }
            }
            if (log != null) log("!! 找不到任何可用的系统 BOOTNXT(试过: " + string.Join(" ; ", candidates) + ")");
            return "";
        }

        // 3) boot.sdi: 同样按系统盘找, 小于 512KB 的跳过。
        private static string ResolveSystemSdi(Action<string> log)
        {
            // Same search pattern as for bootmgr, with no ISO fallback and four system locations
            // tried in order.
            string winRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            string[] candidates = new string[] {
                Path.Combine(winRoot, "boot", "boot.sdi"),
                Path.Combine(winRoot, "Windows", "Boot", "PCAT", "boot.sdi"),
                Path.Combine(winRoot, "Windows", "Boot", "DVD", "PCAT", "boot.sdi"),
                Path.Combine(winRoot, "Windows", "Boot", "boot.sdi"),
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    if (!File.Exists(candidates[i])) { if (log != null) log("boot.sdi 候选不存在: " + candidates[i]); continue; }
                    long len = new FileInfo(candidates[i]).Length;
                    // The floor is 512 KiB (524288 bytes); anything smaller is treated as
                    // unusable.
                    if (len < 512 * 1024) { if (log != null) log("!! boot.sdi 候选体积异常(" + len + " 字节), 跳过: " + candidates[i]); continue; }
                    if (log != null) log("boot.sdi 取自: " + candidates[i] + " (" + len + " 字节)");
                    return candidates[i];
                }
                catch (Exception ex) { if (log != null) log("!! boot.sdi 候选检查失败: " + candidates[i] + " -> " + ex.Message); }
            }
            if (log != null) log("!! 找不到任何可用的系统 boot.sdi(试过: " + string.Join(" ; ", candidates) + ")");
            return "";
        }

        // 覆盖写入一段字节。
        private static void WriteBytesOverwrite(string dst, byte[] data)
        {
            // Empty or null data is rejected before anything is touched, so an existing dst is
            // never deleted for an empty write.
            if (data == null || data.Length == 0) throw new IOException("内容为空: " + dst);
            try
            {
                // Same ancestor-attribute reset as in CopyOverwriteInto, with the same effect of
                // unhiding parent folders.
                string pdir = Path.GetDirectoryName(dst);
                while (!string.IsNullOrEmpty(pdir))
                {
                    try
                    {
                        FileAttributes pa = File.GetAttributes(pdir);
                        if (pa != FileAttributes.Directory) File.SetAttributes(pdir, FileAttributes.Directory);
                    }
                    catch { }
                    DirectoryInfo pi = null;
                    try { pi = Directory.GetParent(pdir); } catch { }
                    if (pi == null) break;
                    pdir = pi.FullName;
                }
            }
            catch { }
            // Deletion failures are swallowed; if dst survives, WriteAllBytes either overwrites it
            // or throws to the caller.
            foreach (string p in new string[] { dst, dst + ".tmp" })
            {
                try { if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); } } catch { }
            }
            File.WriteAllBytes(dst, data);
            try { FileAttributes na = File.GetAttributes(dst); if ((na & FileAttributes.ReadOnly) != 0) File.SetAttributes(dst, na & ~FileAttributes.ReadOnly); } catch { }
        }

        /// <summary>
        /// Path.GetFileName drops any directory part, e.g. "..\..\x.wim" becomes "x.wim". A name
        /// ending in a separator yields an empty result, so the fallback is returned.
        /// </summary>
        private static string SafeOsName(string name, string fallback)
        {
            if (string.IsNullOrEmpty(name)) return fallback;
            string b = Path.GetFileName(name); // 防路径穿越
            if (string.IsNullOrEmpty(b) || b.Length == 0) return fallback;
            return b;
        }

        /// <summary>
        /// Reads the leading run of digits and dots as a number, then picks a binary multiplier
        /// from the first letters of the rest. For example "1.5 GB" gives 1.5 × 1073741824 =
        /// 1610612736. A bare "8" has no unit and counts as GB (8589934592), and text that does not
        /// start with a digit or dot gives 0.
        /// </summary>
        private static long ParseSizeBytes(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            s = s.Trim();
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            if (i == 0) return 0;
            double n;
            if (!double.TryParse(s.Substring(0, i), out n)) return 0;
            string u = s.Substring(i).Trim().ToUpperInvariant();
            double f;
            if (u.StartsWith("TB") || u.StartsWith("T")) f = 1024.0 * 1024 * 1024 * 1024;
            else if (u.StartsWith("GB") || u.StartsWith("G")) f = 1024.0 * 1024 * 1024;
            else if (u.StartsWith("MB") || u.StartsWith("M")) f = 1024.0 * 1024;
            else if (u.StartsWith("KB") || u.StartsWith("K")) f = 1024.0;
            else if (u.StartsWith("B")) f = 1.0;
            else f = 1.0 * 1024 * 1024 * 1024; // 默认按 GB 算
            // The cast truncates any fractional byte.
            return (long)(n * f);
        }

        /// <summary>
        /// This is a size-only check with a 100 MiB threshold (104857600 bytes); the content is
        /// never read, and any exception counts as unusable.
        /// </summary>
        private static bool PeWimLooksUsable(string wim)
        {
            try
            {
                if (string.IsNullOrEmpty(wim) || !File.Exists(wim)) return false;
                // 100MB 当门槛。
                return new FileInfo(wim).Length >= 100L * 1024 * 1024;
            }
            catch { return false; }
        }

        // 弱效验 wim: 不整个读, 只看文件头的魔术 'MSWIM'
        private static bool FileLooksLikeWim(string path)
        {
            // Applies the same 100 MiB floor, then reads 8 bytes and compares the first five with
            // the ASCII letters M, S, W, I, M. A file shorter than 8 bytes, or any read error,
            // gives false.
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                FileInfo fi = new FileInfo(path);
                if (fi.Length < 100L * 1024 * 1024) return false;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read))
                {
                    byte[] head = new byte[8];
                    int r = fs.Read(head, 0, 8);
                    return r == 8 && head[0] == (byte)'M' && head[1] == (byte)'S' && head[2] == (byte)'W'
                        && head[3] == (byte)'I' && head[4] == (byte)'M';
                }
            }
            catch { return false; }
        }

        // 复用一份已落盘的文件之前先效验 ——
        // 不能只看「文件存在就行」(那样半截/下坏的文件会被当作正常值用下去)。
        // 平台下发了 MD5 就按 MD5 效验; 没下发再看登记的大小
        // (sizeText 或 <文件>.size); 两个都没有时, wim 文件再看文件头结构。
        // 效验不通过就返回 false 让上层重新下。
        private bool EnsureVerifiedLocal(string path, string card, string md5, string sizeText,
                                          MainForm.RoundWaitForm wait, out string why)
        {
            // Checks run in a fixed order: existence, a 1 MiB floor, then MD5 if given, else a
            // recorded size, else a WIM header check. The first check that applies decides the
            // outcome; why explains it, and the diagnostic log records it.
            why = "";
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { why = "文件不存在"; return false; }

            long local = 0;
            try { local = new FileInfo(path).Length; } catch { }
            // 不足 1MB 的视为半截或写失败。
            if (local < 1L * 1024 * 1024) { why = "体积过小(" + local + " 字节), 视为不完整"; return false; }

            // The MD5 is trimmed and upper-cased; a whitespace-only value counts as absent and
            // falls through to the size check.
            string want = md5 == null ? "" : md5.Trim().ToUpperInvariant();
            string cardLabel = string.IsNullOrEmpty(card) ? "文件" : card;
            try
            {
                if (want.Length > 0)
                {
                    // 按 OrdinalIgnoreCase 比较十六进制串。
                    if (wait != null) { try { wait.SetMain("正在效验" + cardLabel + "..."); } catch { } }
                    string have = "";
                    // A failed hash gives an empty string, which can never match a non-empty
                    // expected value. When an MD5 is given, a mismatch is final; there is no
                    // fallback to size.
                    try { have = Md5Helper.Compute(path, null); } catch { have = ""; }
                    if (string.Equals(have, want, StringComparison.OrdinalIgnoreCase))
                    {
                        why = "MD5 与平台登记值一致";
                        AppendDiag("效验(复用前): " + path + " MD5=" + have + " 与平台一致 -> 跳过下载");
                        return true;
                    }
                    why = "MD5 不一致(本地 " + (have.Length > 0 ? have : "算不出") + " / 平台 " + want + ")";
                    AppendDiag("效验(复用前): " + path + " " + why + " -> 不复用, 重新下载");
                    return false;
                }
                // 平台没下发 MD5 -> 退而求其次看登记的大小
                long wantSize = ParseExactByteSize(sizeText);
                if (wantSize <= 0)
                {
                    try
                    {
                        string side = path + ".size";
                        if (File.Exists(side))
                        {
                            long v;
                            if (long.TryParse(File.ReadAllText(side).Trim(), out v) && v > 0) wantSize = v;
                        }
                    }
                    catch { }
                }
                if (wantSize > 0)
                {
                    if (wantSize == local)
                    {
                        why = "平台未下发 MD5, 大小与记录一致(" + local + " 字节)";
                        AppendDiag("效验(复用前): " + path + " " + why + " -> 跳过下载");
                        return true;
                    }
                    why = "平台未下发 MD5, 且大小不符(本地 " + local + " / 记录 " + wantSize + ")";
                    AppendDiag("效验(复用前): " + path + " " + why + " -> 不复用, 重新下载");
                    return false;
                }
                // 没 MD5 也没大小记录: 连最基本的结构都拼不上的 wim 拿来就是砖。
                if (path.EndsWith(".wim", StringComparison.OrdinalIgnoreCase) && FileLooksLikeWim(path))
                {
                    why = "平台未下发 MD5, WIM 结构自检通过";
                    AppendDiag("效验(复用前): " + path + " " + why + " -> 跳过下载");
                    return true;
                }
                why = "平台未下发 MD5, 也没有可比对的大小记录 -> 不复用";
                AppendDiag("效验(复用前): " + path + " " + why);
                return false;
            }
            catch (Exception ex)
            {
                // Any exception during the checks means the file is not reused.
                why = "效验异常: " + ex.Message;
                AppendDiag("!! 效验(复用前)异常 " + path + ": " + ex.Message);
                return false;
            }
        }

        // 把大小文字解析成和文件长度可比的精确字节数。
        // 看不出精确值(冒号后面不是纯数字, 如「约 105GB」)就返回 0 ——
        // 宁可不挡, 也不能让一个估算值把本来没问题的文件当成损坏判掉。
        private static long ParseExactByteSize(string sizeText)
        {
            // Keeps only the text after the last ASCII colon, removes commas and spaces, and
            // demands pure digits. For example "Size: 4,294,967,296" gives 4294967296, while "约
            // 105GB" gives 0, and so does a value too large for long, because TryParse fails.
            if (string.IsNullOrEmpty(sizeText)) return 0;
            string s = sizeText.Trim();
            int colon = s.LastIndexOf(':');
            if (colon >= 0) s = s.Substring(colon + 1);
            s = s.Replace(",", "").Replace(" ", "").Trim();
            if (s.Length == 0) return 0;
            for (int i = 0; i < s.Length; i++)
                if (s[i] < '0' || s[i] > '9') return 0;
            long v;
            if (!long.TryParse(s, out v)) return 0;
            return v;
        }

        // ---------------- 制作 U 盘启动盘(纯自动化) ----------------
        // 下载目录: 就是工作空间。
        private string UsbDownloadDir()
        {
            // A non-empty _downloadDir wins. Otherwise a fixed default folder is returned; this
            // method does not create it.
            if (_downloadDir.Length > 0) return _downloadDir;
            return @"D:\KMOS"; // 没设置就用默认目录
        }

        // 给状态栏用的资源名称。
        private static string UsbResLabel(string key, string card)
        {
            // Keys match case-insensitively. An unknown or null key falls back to the card text,
            // then to a generic label.
            if (key != null)
            {
                if (string.Equals(key, "km7pe", StringComparison.OrdinalIgnoreCase)) return "7PE文件";
                if (string.Equals(key, "km10pe", StringComparison.OrdinalIgnoreCase)) return "10PE文件";
                if (string.Equals(key, "pesoft", StringComparison.OrdinalIgnoreCase)) return "PE增强包";
            }
            if (!string.IsNullOrEmpty(card)) return card;
            return "文件";
        }

        private static string ReadyLabel(string label)
        {
            return "相关文件 准备就绪";
        }

        private static bool LooksVerifySuccess(string st)
        {
            // Any text containing "校验成功" counts as success even if "失败" also appears. Otherwise
            // "成功" must be present and "失败" absent, so "成功 3 / 失败 1" is not a success.
            if (string.IsNullOrEmpty(st)) return false;
            if (st.IndexOf("校验成功", StringComparison.Ordinal) >= 0) return true;
            return st.IndexOf("成功", StringComparison.Ordinal) >= 0 && st.IndexOf("失败", StringComparison.Ordinal) < 0;
        }

        // 「附属文件全部就绪」提示只出一次。
        private void AddStagedHint(StagingFetcher f, RoundWaitForm wait)
        {
            // The hint needs a non-empty fetcher with nothing pending. The flag is set before
            // SetMainFromDownload, so the hint is attempted only once while _usbAllReadySaid stays
            // true, even if that call throws.
            if (f == null || wait == null) return;
            if (f.Count <= 0 || f.PendingCount() != 0) return;
            if (_usbAllReadySaid) return;
            _usbAllReadySaid = true;
            try { wait.SetMainFromDownload("即将制作完成，请耐心等待"); } catch { }
            AppendDiag("附属文件全部就绪 -> 第二行提示「即将制作完成，请耐心等待」");
        }

        // 把一批附属资源交给 StagingFetcher 下载。
        // 进度只显示在等待窗的状态文字里(wait.SetMain), 不弹窗, 也不动主界面按钮。
        private Dictionary<string, StagedResult> FetchUsbResources(List<StagingSpec> specs,
            string dir, RoundWaitForm wait, string prefix)
        {
            // Keys are case-insensitive. For null or empty specs an empty dictionary is returned
            // and no fetcher is created.
            Dictionary<string, StagedResult> got = new Dictionary<string, StagedResult>(StringComparer.OrdinalIgnoreCase);
            if (specs == null || specs.Count == 0) return got;

            // The status callback checks in a fixed order: failure words first, then "校验", then
            // "就绪" or "成功", else download percentage. A status containing both "校验" and "失败" is
            // therefore shown as a failure.
            StagingFetcher fetcher = new StagingFetcher(_config, dir,
                new Action<string>(s => AppendDiag("STAGE-B " + s)),
                new Action<string, string, int, long, string>((key, card, pct, speed, status) =>
                {
                    if (wait == null) return;
                    // Speed is appended only when positive, so a stalled item shows just its
                    // percentage.
                    string sp = speed > 0 ? "  速度 " + FormatSpeed(speed) : "";
                    string stl = status ?? "";
                    string label = UsbResLabel(key, card);

                    // 失败判定: 状态文字里带失败/✗/不完整/错误。
                    bool failed = stl.IndexOf("失败", StringComparison.Ordinal) >= 0 ||
                                 stl.IndexOf("✗", StringComparison.Ordinal) >= 0 ||
                                 stl.IndexOf("不完整", StringComparison.Ordinal) >= 0 ||
                                 stl.IndexOf("错误", StringComparison.Ordinal) >= 0;

                    if (failed)
                    {
                        wait.SetMain(prefix + ": " + label + " 下载失败(该项将被跳过)");
                        return;
                    }
                    if (stl.IndexOf("校验", StringComparison.Ordinal) >= 0)
                    {
                        wait.SetMain("正在效验" + label + " " + pct + "%");
                    }
                    else if (stl.IndexOf("就绪", StringComparison.Ordinal) >= 0 || stl.IndexOf("成功", StringComparison.Ordinal) >= 0)
                    {
                        wait.SetMain(label + "效验通过, 准备下一个...");
                    }
                    else
                    {
                        wait.SetMain("正在下载" + label + " " + pct + "%" + sp);
                    }
                }));

            foreach (StagingSpec s in specs) fetcher.Add(s);
            // After Start, this thread polls Running, pumping messages every 40 ms so the wait
            // form repaints; the caller stays blocked until the whole batch ends.
            fetcher.Start();

            // 等批次下完, 期间刷新 wait 的状态文字。
            while (fetcher.Running > 0)
            {
                try { Application.DoEvents(); } catch { }
                try { Thread.Sleep(40); } catch { }
            }
            // Results are read only after Wait returns, once Running has already reached zero.
            fetcher.Wait();

            // 逐 key 收集结果(Get(key) 没结果也不崩)。
            foreach (StagingSpec s in specs)
            {
                // Specs with no result are left out of the dictionary, so callers must treat a
                // missing key as not obtained. With duplicate keys, the later result overwrites
                // the earlier one.
                StagedResult r = fetcher.Get(s.Key);
                if (r != null) got[s.Key] = r;
            }
            AppendDiag(prefix + ": 串行下载结束, 共 " + specs.Count + " 项, 未取得 " + fetcher.PendingCount() + " 项");
            return got;
        }

        // 返回 10PE wim 的完整路径; 拿不到就返回空串(调用方记日志继续, 缺这一项不当成致命错误)。
        private string EnsureUsbPe10(RoundWaitForm wait)
        {
            // The download directory is created if needed; failure is ignored and surfaces later
            // through the engine or the file lookup.
            string dir = UsbDownloadDir();
            // 直接交给下载引擎: 它自己会效验, 效验通过就跳过下载, 不通过就重下。
            try { Directory.CreateDirectory(dir); } catch { }

            // This check only chooses the log line; the download engine itself decides whether the
            // existing file is reused after verifying it.
            string had = FindPeWimInDownloadDir();
            if (PeWimLooksUsable(had))                                         // 体积级: 100MB
                AppendDiag("U盘制作: 下载目录已有 10PE " + had + ", 交给下载引擎先效验(通过则跳过下载)");
            else
                AppendDiag("U盘制作: 下载目录没有可用的 10PE, 开始下载");

            InstallEngine dl = new InstallEngine();
            dl.WorkspaceOverride = dir;
            // Only the 10PE entry is fetched, and whole-run percentage callbacks are discarded;
            // per-item progress drives the wait text instead.
            dl.PeKey = "km10pe";                  // 制 U 盘固定带 10PE
            dl.Log = s => AppendDiag("DL " + s);
            dl.Progress = pct => { };             // 静默
            // 进度写进等待窗的状态文字(wait.SetMain), 不弹窗
            string lastText = "";
            // An item status containing "校验" switches the text to verifying; anything else shows
            // download percent and speed.
            dl.ItemProgress = ip =>
            {
                if (ip == null) return;
                if ((ip.StatusText ?? "").IndexOf("校验", StringComparison.Ordinal) >= 0) lastText = "正在效验10PE文件  " + (int)ip.Percent + "%";
                else lastText = "正在下载10PE文件  " + (int)ip.Percent + "%    " + FormatSpeed(ip.SpeedBps);
                try { if (wait != null) wait.SetMain(lastText); } catch { }
            };

            // 后台线程: 下载/复用跑在独立线程上, 不卡 UI。
            string tGot = "";
            Exception tEx = null;
            // The worker writes tGot or tEx. Both are read only after the polling loop sees that
            // the thread has ended.
            Thread t = new Thread(delegate()
            {
                try
                {
                    dl.RunPeOnly(_config);        // 只下这一条(带效验)
                    tGot = dl.PeWimPath;
                }
                catch (Exception x) { tEx = x; }
            });
            t.IsBackground = true;
            t.Start();

            // Blocks this method, but keeps the message loop running every 40 ms so the SetMain
            // text keeps updating.
            while (t.IsAlive)                     // UI 线程别断, 免得状态文字刷新不动
            {
                try { Application.DoEvents(); } catch { }
                try { Thread.Sleep(40); } catch { }
            }

            // An engine exception is logged and returns an empty string; no fallback lookup is
            // tried in that case.
            if (tEx != null) { AppendDiag("!! 10PE 下载异常: " + tEx.Message); return ""; }
            AppendDiag("U盘制作: 10PE 下载/复用结果 " + (tGot ?? "(空)"));
            // The engine's path is accepted only if it passes the 100 MiB size check.
            if (PeWimLooksUsable(tGot)) return tGot;

            // 引擎没给出可用路径: 先按配置里的文件名找, 再按名字挑选。
            try
            {
                // Falls back to the configured filename inside the download folder. GetFileName
                // drops any directory part from that name before it is combined.
                PeEntry pe = (_config != null && _config.PeEntries.ContainsKey("km10pe")) ? _config.PeEntries["km10pe"] : null;
                if (pe != null && pe.Filename != null && pe.Filename.Trim().Length > 0)
                {
                    string byName = Path.Combine(dir, Path.GetFileName(pe.Filename.Trim()));
                    if (PeWimLooksUsable(byName))
                    {
                        AppendDiag("U盘制作: 10PE 按配置文件名确认 -> " + byName);
                        return byName;
                    }
                    AppendDiag("!! 10PE: 配置文件名 " + byName + " 不可用, 退回按名字挑选");
                }
            }
            catch { }
            // Last fallback: pick by name pattern from the folder; a result below 100 MiB counts
            // as nothing.
            string picked = FindPeWimInDownloadDir();
            if (!PeWimLooksUsable(picked)) return "";
            return picked;
        }

        // 等某一项下载就绪: 已就绪直接返回; 后台仍在下载就一边刷新状态一边等。
        private StagedResult WaitStagedReady(StagingFetcher f, string key, RoundWaitForm wait)
        {
            // Returns null when the fetcher or key is missing or the fetcher has no entry for the
            // key; otherwise it returns the result object it got.
            if (f == null || string.IsNullOrEmpty(key)) return null;

            StagedResult r = f.Get(key);
            if (r == null) return null;

            // 已经拿到的, 立即返回。
            if (r.Ok)
            {
                AppendDiag("复制前检查: " + key + " 已就绪(无需等待) -> " + r.LocalPath);
                return r;
            }

            // 没拿到(正在下载 / 批次还没结束)。只在没结束前等; 结束后不等。
            if (f.Running <= 0)
            {
                AppendDiag("复制前检查: " + key + " 未取得(后台已结束)");
                return r; // .Ok == false
            }

            AppendDiag("复制前检查: " + key + " 还没下完, 等它(其余项继续下载)");
            // The loop re-reads Ok on the same object fetched once above. It ends as soon as that
            // is true or nothing is running, polling every 300 ms while pumping messages.
            while (!r.Ok && f.Running > 0)
            {
                if (wait != null)
                {
                    try
                    {
                        // The key "os" gets its own message; other keys show how many items are
                        // still pending.
                        string msg = string.Equals(key, "os", StringComparison.OrdinalIgnoreCase)
                            ? "正在等待系统文件下载完成(继续复制到U盘)..."
                            : "正在等待下载完成(继续复制到U盘, 剩余 " + f.PendingCount() + " 项)...";
                        wait.SetMainFromDownload(msg);
                    }
                    catch { }
                }
                try { Application.DoEvents(); } catch { }
                try { Thread.Sleep(300); } catch { }
            }
            AppendDiag("复制前检查: " + key + " -> " + (r.Ok ? "就绪 " + r.LocalPath : "未取得"));
            return r;
        }

        // 在下载目录里挑一个最像「10PE wim」的文件。
        // 排除 7PE; 名字里带 km10pe64 / pe64 的优先, 其次是带 km / pe 的。
        private string FindPeWimInDownloadDir()
        {
            // Searches only the folder's top level for *.wim. Names containing "7pe" are dropped
            // first; names with "pe64" form the preferred group, and names with "km" or "pe" form
            // the fallback group; anything else is ignored. For example "km7pe.wim" is skipped,
            // "km10pe64.wim" is preferred over "kmpe.wim", and "kmos.wim" lands in the fallback
            // group.
            try
            {
                string dir = UsbDownloadDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    // A missing folder returns an empty string, as does any exception below.
                    AppendDiag("U盘制作: 下载目录不存在 " + dir + " -> 视为没有 PE");
                    return "";
                }
                string[] all = Directory.GetFiles(dir, "*.wim", System.IO.SearchOption.TopDirectoryOnly);
                List<string> with64 = new List<string>();
                List<string> others = new List<string>();
                foreach (string p in all)
                {
                    string lower = Path.GetFileName(p).ToLowerInvariant();
                    if (lower.Contains("7pe")) continue;          // 7PE 不要
                    if (lower.Contains("km10pe64") || lower.Contains("pe64")) with64.Add(p);
                    else if (lower.Contains("km") || lower.Contains("pe")) others.Add(p);
                }
                string got;
                if (with64.Count > 0) got = PickBestWim(with64.ToArray());
                else if (others.Count > 0) got = PickBestWim(others.ToArray());
                else got = "";
                AppendDiag("U盘制作: 在下载目录 " + dir + " 找 PE -> " + (got.Length > 0 ? got : "(没找到)"));
                return got;
            }
            catch (Exception ex) { AppendDiag("!! 在下载目录找 PE 异常: " + ex.Message); return ""; }
        }
    }
}

/*
 * Prepares a removable disk to boot a WinPE image from a RAM disk. It builds BCD stores with
 * bcdedit, wipes and repartitions the disk through diskpart on a worker thread, and copies files
 * and directory trees with percentage progress. It also hides or restores volume drive letters and
 * installs boot-menu fonts, language files and resources. PreparePerPeBootMgr ties these together:
 * for each PE folder it copies bootmgr, builds that folder's own BCD store, then copies menu
 * resources from the local Windows install and from an embedded zip. Most helpers report problems
 * through AppendDiag rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using System.Linq;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        // 现代引导(BCD/BOOTMGR)
        private static string BuildUsbBcd(string bcdPath, char bootL)
        {
            // Builds a new BCD store at bcdPath that boots \sources\kmPE.wim through winload.efi.
            // It returns "" on success; otherwise it returns an error text or whatever the BcdStep
            // calls left in sb. Any old file is deleted first so that /createstore starts from
            // scratch. A failed delete is ignored and shows up as a createstore failure.
            try { File.Delete(bcdPath); } catch {}
            var sb = new StringBuilder();
            // Only a failed createstore aborts at once, because every later command targets this
            // file.
            var cr = Core.ProcessRunner.Run("bcdedit.exe", "/createstore \"" + bcdPath + "\"", null, 0, 936);
            if (cr.ExitCode != 0) return "创建BCD存储失败: " + (cr.OutputText==null?"":cr.OutputText.Trim());
            // Every command in this method is prefixed with /store, so it edits only this file and
            // not the running system's BCD.
            string s = "/store \"" + bcdPath + "\" ";
            BcdStep(s + "/create {bootmgr} /d \"Windows Boot Manager\"", sb);
            BcdStep(s + "/set {bootmgr} locale zh-CN", sb);
            BcdStep(s + "/set {bootmgr} nointegritychecks Yes", sb);
            // The ramdisk options object tells the loader to find boot.sdi on the boot device. The
            // osloader entry below refers to this object by the {ramdiskoptions} name.
            BcdStep(s + "/create {ramdiskoptions} /d \"Ramdisk options\"", sb);
            BcdStep(s + "/set {ramdiskoptions} ramdisksdidevice boot", sb);
            BcdStep(s + "/set {ramdiskoptions} ramdisksdipath \\boot\\boot.sdi", sb);
            // The loader entry is created outside BcdStep because its output holds the new entry's
            // GUID, which every /set below needs.
            var cr2 = Core.ProcessRunner.Run("bcdedit.exe", s+"/create /d \"快马PE急救系统\" /application osloader", null, 0, 936);
            if (cr2.ExitCode != 0) { sb.Append("创建PE启动项失败: ").Append(cr2.OutputText==null?"":cr2.OutputText.Trim()); return sb.ToString(); }
            string guid = ParseBcdGuid(cr2.OutputText==null?"":cr2.OutputText);
            // An empty GUID means ParseBcdGuid found no identifier in the output, so no entry can
            // be configured.
            if (guid.Length==0) return "创建PE启动项失败(未取到GUID)";
            // [boot] is the partition bootmgr was loaded from, so the WIM path is relative to the
            // USB partition and not to a fixed drive letter.
            string dev = "ramdisk=[boot]\\sources\\kmPE.wim,{ramdiskoptions}";
            BcdStep(s+"/set "+guid+" device \""+dev+"\"", sb);
            BcdStep(s+"/set "+guid+" osdevice \""+dev+"\"", sb);
            BcdStep(s+"/set "+guid+" path \\windows\\system32\\boot\\winload.efi", sb);
            BcdStep(s+"/set "+guid+" systemroot \\Windows", sb);
            BcdStep(s+"/set "+guid+" winpe on", sb);
            BcdStep(s+"/set "+guid+" detecthal on", sb);
            BcdStep(s+"/set "+guid+" nointegritychecks Yes", sb);
            BcdStep(s+"/set "+guid+" bootlog Yes", sb);
            // A timeout of 0, together with making the entry first and default, boots the PE
            // straight away without showing a menu.
            BcdStep(s+"/set {bootmgr} timeout 0", sb);
            BcdStep(s+"/set {bootmgr} displayorder "+guid+" /addfirst", sb);
            BcdStep(s+"/set {bootmgr} default "+guid, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Needs a checked target and refuses the system disk. After the user confirms, it runs
        /// diskpart on a background thread. This method blocks, pumping messages, until the wait
        /// form is closed.
        /// </summary>
        private void InitSelectedUsb()
        {
            int disk; char _l;
            if (!SelectedTarget(out _l, out disk)) { MessageBox.Show("请先在列表中勾选一个U盘/移动硬盘。", "初始化U盘", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (IsSystemDisk(disk)) { MessageBox.Show("禁止对系统盘操作!", "初始化U盘", MessageBoxButtons.OK, MessageBoxIcon.Stop); return; }
            // The confirm box is the only prompt before the selected disk is erased.
            bool ok = KmConfirmBox.Confirm(this, "初始化U盘", null, "所选盘符将被格式化清空，重要资料请提前保存！", null, "开始制作", "取消");
            if (!ok) return;
            var wait = new RoundWaitForm(this, "正在初始化U盘中，请等待...");
            wait.Show();
            // The worker thread sets msg and ok2 on every path, including the exception path. The
            // lambda at the end shows them to the user.
            var th = new Thread(() =>
            {
                string msg; bool ok2;
                try
                {
                    wait.SetMain("正在清空并重建分区(NTFS)...");
                    // DiskpartScript(disk, "") produces the script lines, and
                    // RunDiskpartLinesQuiet runs them and returns the exit code and output.
                    var r = RunDiskpartLinesQuiet(DiskpartScript(disk, ""), "初始化U盘");
                    string o = r.OutputText ?? "";
                    if (r.ExitCode != 0)
                    {
                        // 失败→检查环境→再试一次(同样收敛)
                        AppendDiag("!! 初始化U盘首次尝试失败(退出码 " + r.ExitCode + "), 输出: " + o.Trim());
                        wait.SetMain("正在检查制作环境中");
                        // 兼容模式不写 convert mbr
                        var sl = DiskpartScript(disk, "");
                        // The retry uses the same script without the "convert mbr" line. Both
                        // attempts' outputs are kept so the final error message shows each one.
                        sl.Remove("convert mbr");
                        r = RunDiskpartLinesQuiet(sl, "初始化U盘(兼容重试)");
                        if (r.ExitCode != 0) { string o2 = r.OutputText ?? ""; ok2 = false; msg = "初始化失败!\r\n\r\n【第1次尝试输出】\r\n" + o + "\r\n【第2次尝试(兼容模式)输出】\r\n" + o2; wait.SetMain("初始化失败"); }
                        else { ok2 = true; msg = "初始化完成! 磁盘" + disk + " 已重建为单个NTFS分区。"; wait.SetMain("初始化完成!"); }
                    }
                    else { ok2 = true; msg = "初始化完成! 磁盘" + disk + " 已重建为单个NTFS分区。"; wait.SetMain("初始化完成!"); }
                }
                catch (Exception ex) { ok2 = false; msg = "初始化失败: " + ex.Message; wait.SetMain("初始化失败"); }
                // The final UI work runs through InvokeUi. Closing the wait form here is what ends
                // the pumping loop in the calling method; the drive list is then rescanned and the
                // content area repainted.
                InvokeUi((MethodInvoker)(() => { MessageBox.Show(msg, "初始化U盘", MessageBoxButtons.OK, ok2 ? MessageBoxIcon.Information : MessageBoxIcon.Error); try { wait.Close(); } catch {} ScanUsbDrives(); Invalidate(RcContent); }));
            });
            th.IsBackground = true; th.Start();
            // Application.DoEvents keeps the form responsive while this method waits. The 50 ms
            // sleep stops the loop from spinning the CPU.
            while (!wait.IsDisposed && wait.Visible) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            try { wait.Dispose(); } catch {}
        }

        // ------- 文件级复制 -------
        private static void CopyFileWithProgress(string src, string dst, Action<long, long> onProgress)
        {
            // This overload copies without a flush callback.
            CopyFileWithProgress(src, dst, onProgress, null);
        }
        /// <summary>
        /// Copies src to dst in 1 MB chunks. After each chunk it reports cumulative bytes against
        /// the source length. An empty source triggers no progress call. Exceptions from opening,
        /// reading or writing reach the caller.
        /// </summary>
        private static void CopyFileWithProgress(string src, string dst, Action<long, long> onProgress, Action onFlush)
        {
            // 1MB 缓冲顺序拷贝。
            using (var s = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var d = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                long total = s.Length; long done = 0; var buf = new byte[1024 * 1024]; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) { d.Write(buf, 0, n); done += n; if (onProgress != null) onProgress(done, total); }
                // onFlush runs once, after the last write and before the device flush. Its
                // exceptions are swallowed so they cannot fail the copy.
                try { if (onFlush != null) onFlush(); } catch {}
                // Flush(true) asks the OS to write the data through to the device, not just into
                // the cache. This matters before a removable drive is ejected, so a failure fails the copy.
                d.Flush(true);
            }
        }
        /// <summary>
        /// Works in two passes. First it walks the tree with a stack to collect every file and the
        /// total byte count; then it copies each file to the same relative path under dstRoot. It
        /// returns "" on success, or the error text for the first file that fails to copy, and it
        /// stops there.
        /// </summary>
        private static string CopyDirWithProgress(string srcRoot, string dstRoot, Action<int, string> onProg)
        {
            try
            {
                var files = new List<string>();
                long total = 0;
                var stack = new Stack<string>();
                stack.Push(srcRoot);
                while (stack.Count > 0)
                {
                    var dir = stack.Pop();
                    // Directories that cannot be listed are skipped silently. Their files are
                    // neither counted nor copied.
                    string[] subs; try { subs = Directory.GetDirectories(dir); } catch { subs = new string[0]; }
                    foreach (var sdd in subs) stack.Push(sdd);
                    string[] fs; try { fs = Directory.GetFiles(dir); } catch { fs = new string[0]; }
                    foreach (var f in fs) { files.Add(f); try { total += new FileInfo(f).Length; } catch {} }
                }
                // If the tree holds only zero-length files or nothing readable, the result is an
                // error and no copy is attempted.
                if (total <= 0) return "镜像内容为空(未发现可复制文件)";
                long doneBase = 0; int lastPct = -1;
                foreach (var f in files)
                {
                    Action<long, long> prog = null;
                    string name = Path.GetFileName(f);
                    // The relative path comes from stripping the srcRoot prefix. For example,
                    // srcRoot "X:\img" and file "X:\img\boot\a.sdi" give "boot\a.sdi".
                    var rel = f.Substring(srcRoot.Length).TrimStart('\\');
                    var dst = Path.Combine(dstRoot, rel);
                    try { Directory.CreateDirectory(Path.GetDirectoryName(dst)); } catch {}
                    // The length is read before the copy. It advances doneBase afterwards, so the
                    // next file's progress starts at the right offset.
                    long len = 0; try { len = new FileInfo(f).Length; } catch {}
                    // The closure reads doneBase and lastPct each time it is called. Because files
                    // are copied one after another, doneBase always holds the bytes of the files
                    // already finished.
                    prog = delegate(long d, long fl)
                    {
                        long done = doneBase + d;
                        // Progress is in percent. For example, with total 400 MB and done 100 MB,
                        // pct is 25.
                        int pct = total <= 0 ? 0 : (int)(done * 100 / total);
                        // A percentage is reported only when it is higher than the last one, so
                        // onProg gets at most one call per percent value during copying.
                        if (pct > lastPct) { if (onProg != null) onProg(pct, name); lastPct = pct; }
                    };
                    try { CopyFileWithProgress(f, dst, prog); } catch (Exception ex) { return "复制 " + name + " 失败: " + ex.Message; }
                    doneBase += len;
                }
                // A final call at 100 with an empty name marks completion, even if the last chunk
                // rounded down.
                if (onProg != null) onProg(100, "");
                return "";
            }
            catch (Exception ex) { return "解压镜像失败: " + ex.Message; }
        }

        /// <summary>
        /// Delegates to Core.VolumeOps.SetLabel and returns its result unchanged.
        /// </summary>
        private static bool SetVolumeLabel(char letter, string label)
        {
            return Core.VolumeOps.SetLabel(letter, label);
        }

        /// <summary>
        /// Adds the Hidden and System attributes and keeps the existing ones. Device-namespace
        /// paths (\\?\ and \\.\) go through the Win32 calls directly; other paths use the managed
        /// File API. Nothing is thrown; failures are logged through AppendDiag.
        /// </summary>
        private void HideFileAndMarkSystem(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                uint fa;
                if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
                {
                    // GetFileAttributesW returns uint.MaxValue (INVALID_FILE_ATTRIBUTES) on
                    // failure. The Win32 error is logged and the attributes are left unchanged.
                    fa = GetFileAttributesW(path);
                    if (fa == uint.MaxValue) { AppendDiag("设隐藏属性: 取不到属性(" + path + "), 错误 " + Marshal.GetLastWin32Error()); return; }
                    // 0x2 and 0x4 are the Win32 hidden and system attribute bits, ORed into the
                    // current value.
                    if (!SetFileAttributesW(path, fa | 0x2 | 0x4)) AppendDiag("设隐藏属性失败(" + path + "), 错误 " + Marshal.GetLastWin32Error());
                    return;
                }
                // A missing path is skipped without a log entry. File.Exists is false for
                // directories, so this branch marks files only.
                if (!File.Exists(path)) return;
                FileAttributes a = File.GetAttributes(path);
                File.SetAttributes(path, a | FileAttributes.Hidden | FileAttributes.System);
            }
            catch (Exception ex) { AppendDiag("设隐藏属性失败(" + path + "): " + ex.Message); }
        }

        /// <summary>
        /// A status is suppressed when it is in the UsbHiddenStatus collection or starts with the
        /// tool-copy prefix. Null or empty is never suppressed here.
        /// </summary>
        private static bool IsUsbHiddenStatus(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (UsbHiddenStatus.Contains(s)) return true;
            if (s.StartsWith("正在复制工具 Gongju", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Sends a status line to the wait form unless there is no form or the text is one of the
        /// suppressed statuses.
        /// </summary>
        private static void WaitSay(RoundWaitForm wait, string s)
        {
            if (wait == null || IsUsbHiddenStatus(s)) return;
            wait.SetMain(s);
        }

        /// <summary>
        /// Removes the drive-letter mount point for letter. It returns true when the letter is 0,
        /// meaning there is nothing to hide. DeleteVolumeMountPointW gets five tries with 0, 200,
        /// 400, 800 and 1200 ms pauses, about 2.6 s of waiting in all. Then mountvol /d is the last
        /// resort.
        /// </summary>
        private bool HideVolumeLetterMounted(char letter)
        {
            if (letter == 0) return true;
            string mp = char.ToUpperInvariant(letter) + @":\";
            int[] delays = { 0, 200, 400, 800, 1200 };
            for (int attempt = 0; attempt < delays.Length; attempt++)
            {
                if (delays[attempt] > 0) { try { Thread.Sleep(delays[attempt]); } catch {} }
                try
                {
                    // A success is logged only when it needed a retry, so the usual first-try
                    // success leaves no log noise.
                    if (DeleteVolumeMountPointW(mp)) { if (attempt > 0) AppendDiag("撤盘符(" + mp + "): 第 " + (attempt + 1) + " 次尝试成功"); return true; }
                    AppendDiag("撤盘符(" + mp + "): 第 " + (attempt + 1) + " 次失败, 错误 " + Marshal.GetLastWin32Error());
                }
                catch (Exception ex) { AppendDiag("撤盘符(" + mp + ") 异常: " + ex.Message); }
            }
            try
            {
                var pr = Core.ProcessRunner.Run("mountvol.exe", char.ToUpperInvariant(letter) + ": /d", null, 0, 936);
                if (pr.ExitCode == 0) { AppendDiag("撤盘符(" + mp + "): DeleteVolumeMountPoint 反复失败, 已用 mountvol /d 撤掉"); return true; }
                AppendDiag("撤盘符(" + mp + "): mountvol /d 也失败, 退出码 " + pr.ExitCode + " 输出 " + (pr.OutputText == null ? "" : pr.OutputText.Trim()));
            }
            catch (Exception ex) { AppendDiag("撤盘符(" + mp + "): mountvol 异常 " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Only checks whether the drive root is reachable. Nothing is mounted, so the result is
        /// false when the letter is 0 or the volume has no letter.
        /// </summary>
        private bool ShowVolumeLetter(char letter)
        {
            try
            {
                if (letter == 0) return false;
                string mp = letter + @":\";
                if (Directory.Exists(mp)) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Mounts volumeName at letter with SetVolumeMountPointW when the root is not already
        /// reachable. The API expects a volume GUID path ending in a backslash. Success requires
        /// both the API call and a reachable root afterwards.
        /// </summary>
        private bool ShowVolumeLetter(char letter, string volumeName)
        {
            try
            {
                if (letter == 0 || string.IsNullOrEmpty(volumeName)) return false;
                string mp = letter + @":\";
                if (Directory.Exists(mp)) return true;
                try { Directory.CreateDirectory(mp); } catch {}
                bool ok = SetVolumeMountPointW(mp, volumeName);
                AppendDiag("还原盘符: " + mp + " <- " + volumeName + " : " + (ok ? "成功" : "失败(错误 " + Marshal.GetLastWin32Error() + ")"));
                return ok && Directory.Exists(mp);
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries three ways in turn: the SDK mount-point removal with its own retries, then
        /// mountvol /d, then a diskpart script. The first one that succeeds returns true.
        /// </summary>
        private bool HideVolumeLetter(char letter)
        {
            // 先用 SDK 撤挂载点 (免 diskpart 定位分区卷)。
            if (HideVolumeLetterMounted(letter)) return true;
            try
            {
                // 再用 mountvol /d 撤挂载点。
                var pr = Core.ProcessRunner.Run("mountvol.exe", letter + ": /d", null, 0, 936);
                if (pr.ExitCode == 0) return true;
            }
            catch {}
            // 最后才走 diskpart remove letter。
            try
            {
                var lines = new List<string>();
                lines.Add("select volume " + letter);
                lines.Add("remove letter=" + letter);
                lines.Add("exit");
                // The script goes into a fixed temp file name that each call overwrites. ASCII is
                // enough because the script holds only commands and a drive letter.
                string tmp = Path.Combine(Path.GetTempPath(), "km_hidevol.txt");
                try { File.WriteAllLines(tmp, lines.ToArray(), Encoding.ASCII); } catch {}
                var pr = Core.ProcessRunner.Run("diskpart.exe", "/s \"" + tmp + "\"", null, 0, 936);
                return pr.ExitCode == 0;
            }
            catch { return false; }
        }
        // 引导菜单资源: 字体 + zh-CN/en-US + *.mui + Resources(bootres.dll)。
        // 逐个覆盖, 提示缺了哪个 PE 菜单会显示为 ?。
        private void CopyBootMenuResources(string bootRoot, string sysRoot)
        {
            // Runs four stages, each in its own try, so one failure does not skip the rest: fonts,
            // language files, bootres resources, then the embedded zip. The counters are passed by
            // ref into the last stage, so the final log line totals local and embedded files.
            if (string.IsNullOrEmpty(bootRoot)) return;
            bootRoot = bootRoot.TrimEnd('\\');
            string lc = bootRoot.Replace("/", "\\").ToLowerInvariant();
            // The UEFI side is detected by the lowercased path containing efi\microsoft\boot.
            // "X:\EFI\Microsoft\Boot" counts as UEFI, while "X:\boot" or "X:\PE\10A" count as the
            // BIOS side.
            bool isUefiKind = lc.IndexOf("efi\\microsoft\\boot") >= 0;
            AppendDiag("引导菜单资源: 目标 " + bootRoot + " (" + (isUefiKind ? "UEFI 侧" : "BIOS 侧") + ")");

            // ---- 1) 字体: 找哪里有就复制到 bootRoot\Fonts ----
            int fontN = 0; int muiN = 0; int resN = 0;
            try
            {
                // Candidate font folders are tried in this order. The first folder that yields at
                // least one copied file is used, and the search stops there.
                var fontCand = new string[] {
                    Path.Combine(sysRoot, "boot", "Fonts"),
                    Path.Combine(sysRoot, "boot", "fonts"),
                    Path.Combine(sysRoot, "Windows", "Boot", "Fonts"),
                    Path.Combine(sysRoot, "Windows", "Boot", "DVD", "EFI", "Boot", "Fonts"),
                    Path.Combine(sysRoot, "Windows", "Boot", "DVD", "PCAT", "Fonts"),
                };
                string dstFonts = bootRoot + "\\Fonts";
                foreach (var ff in fontCand)
                {
                    if (!Directory.Exists(ff)) continue;
                    try { Directory.CreateDirectory(dstFonts); } catch {}
                    foreach (var f in Directory.GetFiles(ff))
                    {
                        try { CopyOverwriteInto(f, Path.Combine(dstFonts, Path.GetFileName(f))); fontN++; } catch {}
                    }
                    if (fontN > 0) { AppendDiag("引导菜单资源: 字体 " + fontN + " 个 <- " + ff); break; }
                }
                if (fontN == 0) AppendDiag("!! 引导菜单资源: 找不到字体目录(试过 " + string.Join(" ; ", fontCand) + "), 菜单中文可能显示为 ? 或方框");
            }
            catch (Exception ex) { AppendDiag("!! 引导菜单资源: 复制字体异常: " + ex.Message); }

            // ---- 2) zh-CN + en-US + 所有 *.mui 到 bootRoot\<lang> 和 bootRoot 根 ----
            try
            {
                // UEFI targets take language folders from Windows\Boot\EFI, and BIOS targets from
                // the boot folder at the system root.
                string langSrcRoot = isUefiKind
                    ? Path.Combine(sysRoot, "Windows", "Boot", "EFI")
                    : Path.Combine(sysRoot, "boot");
                foreach (var lp in new string[] { "zh-CN", "en-US" })
                {
                    string srcLang = Path.Combine(langSrcRoot, lp);
                    if (!Directory.Exists(srcLang)) continue;
                    string dstLang = Path.Combine(bootRoot, lp);
                    try { Directory.CreateDirectory(dstLang); } catch {}
                    foreach (var f in Directory.GetFiles(srcLang))
                    {
                        string fn = Path.GetFileName(f);
                        // Each language file is copied both into its language subfolder and into
                        // bootRoot itself. muiN counts only the subfolder copies and counts every
                        // file, not just .mui files.
                        try { CopyOverwriteInto(f, Path.Combine(dstLang, fn)); muiN++; } catch {}
                        try { CopyOverwriteInto(f, Path.Combine(bootRoot, fn)); } catch {}
                    }
                }
                if (isUefiKind)
                {
                    string srcWin = Path.Combine(sysRoot, "Windows", "Boot", "EFI");
                    if (Directory.Exists(srcWin))
                    {
                        foreach (var lp in new string[] { "zh-CN", "en-US" })
                        {
                            string s = Path.Combine(srcWin, lp);
                            if (!Directory.Exists(s)) continue;
                            string d = Path.Combine(bootRoot, lp);
                            try { Directory.CreateDirectory(d); } catch {}
                            foreach (var f in Directory.GetFiles(s))
                            {
                                try { CopyOverwriteInto(f, Path.Combine(d, Path.GetFileName(f))); } catch {}
                            }
                        }
                    }
                }
                AppendDiag("引导菜单资源: 语言资源 " + muiN + " 个 -> " + bootRoot + "\\{zh-CN,en-US} + 根目录");
            }
            catch (Exception ex) { AppendDiag("!! 引导菜单资源: 复制语言资源异常: " + ex.Message); }

            // ---- 3) Resources (Bootres.dll + *.mui)  ----
            // UEFI 侧优先取 DVD\EFI\Boot\Resources, 没有再退回 boot\Resources。
            try
            {
                // UEFI targets prefer the DVD EFI Resources folder. If the preferred folder is
                // missing, both kinds fall back to boot\Resources.
                string m = isUefiKind
                    ? Path.Combine(sysRoot, "Windows", "Boot", "DVD", "EFI", "Boot", "Resources")
                    : Path.Combine(sysRoot, "boot", "Resources");
                if (!Directory.Exists(m))
                {
                    m = Path.Combine(sysRoot, "boot", "Resources");
                }
                if (Directory.Exists(m))
                {
                    string d = bootRoot + "\\Resources";
                    try { Directory.CreateDirectory(d); } catch {}
                    foreach (var f in Directory.GetFiles(m))
                    {
                        try { CopyOverwriteInto(f, Path.Combine(d, Path.GetFileName(f))); resN++; } catch {}
                    }
                    // The zh-CN subfolder holds localized resource files. They go into
                    // Resources\zh-CN and are added to the same resN count.
                    string m2 = Path.Combine(m, "zh-CN");
                    if (Directory.Exists(m2))
                    {
                        string d2 = d + "\\zh-CN";
                        try { Directory.CreateDirectory(d2); } catch {}
                        foreach (var f in Directory.GetFiles(m2))
                        {
                            try { CopyOverwriteInto(f, Path.Combine(d2, Path.GetFileName(f))); resN++; } catch {}
                        }
                    }
                    AppendDiag("引导菜单资源: 外观资源 " + resN + " 个 <- " + m);
                }
                else
                {
                    AppendDiag("!! 引导菜单资源: 找不到 bootres.dll 目录(试过 " + Path.Combine(sysRoot, "boot", "Resources") + ")");
                }
            }
            catch (Exception ex) { AppendDiag("!! 引导菜单资源: 复制外观资源异常: " + ex.Message); }

            // ---- 4) 内嵌资源: 不依赖 C 盘, 保证换机也有菜单字体/语言/外壳 ----
            try { ExtractEmbeddedMenuResources(bootRoot, ref fontN, ref muiN, ref resN); }
            catch (Exception ex) { AppendDiag("!! 引导菜单资源: 解内嵌资源异常: " + ex.Message); }

            // The totals include the embedded-zip files added by the stage above.
            AppendDiag("引导菜单资源: 完成 -> " + bootRoot + " (字体 " + fontN + ", 语言 " + muiN + ", 外观 " + resN + ")");
        }

        // 从本程序内嵌资源 BootMenuRes.zip 解出菜单文件, 保证换机也有中文字体/语言/外壳。
        private void ExtractEmbeddedMenuResources(string destRoot, ref int fontN, ref int muiN, ref int resN)
        {
            // Reads the BootMenuRes.zip manifest resource fully into memory, then writes each zip
            // entry under destRoot. A missing resource is logged and the method returns without
            // writing anything. A failure on one entry is logged, and the loop moves on to the
            // next entry.
            if (string.IsNullOrEmpty(destRoot)) return;
            byte[] all = null;
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (Stream rs = asm.GetManifestResourceStream("BootMenuRes.zip"))
                {
                    if (rs == null) { AppendDiag("引导菜单资源: 未找到内嵌资源 BootMenuRes.zip"); return; }
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                    // until the buffer is full or the stream returns 0.
                    all = new byte[rs.Length];
                    int off = 0;
                    while (off < all.Length)
                    {
                        int rd = rs.Read(all, off, all.Length - off);
                        if (rd <= 0) break;
                        off += rd;
                    }
                }
            }
            catch (Exception ex) { AppendDiag("!! 引导菜单资源: 读内嵌资源失败: " + ex.Message); return; }
            if (all == null || all.Length == 0) return;
            int wrote = 0;
            try
            {
                using (var ms = new MemoryStream(all))
                using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
                {
                    foreach (var ent in zip.Entries)
                    {
                        // Zip entry names use forward slashes. They are converted so that the
                        // prefix checks and Path.Combine see Windows separators.
                        string fn = (ent.FullName ?? "").Replace('/', '\\');
                        if (fn.Length == 0) continue;
                        if (fn.EndsWith("\\")) continue; // zip 里虽然不该有, 防一下
                        string target;
                        // A "boot\" prefix is stripped: "boot\Fonts\a.ttf" lands at
                        // destRoot\Fonts\a.ttf. Names with no known prefix keep their full path
                        // under destRoot.
                        if (fn.StartsWith("boot\\", StringComparison.OrdinalIgnoreCase))
                        {
                            target = Path.Combine(destRoot, fn.Substring(5));
                        }
                        else if (fn.StartsWith("efi\\", StringComparison.OrdinalIgnoreCase))
                        {
                            // destRoot 已在 EFI 目录下就直接放, 否则放到 destRoot\EFI\Microsoft\Boot\ 下。
                            string lo = destRoot.Replace("/", "\\");
                            // The test needs "\EFI\" with a backslash on both sides. For destRoot
                            // "X:\EFI\Microsoft\Boot", "efi\zh-CN\a.mui" lands at
                            // X:\EFI\Microsoft\Boot\zh-CN\a.mui; for destRoot "X:\PE\10A" it lands
                            // at X:\PE\10A\EFI\Microsoft\Boot\zh-CN\a.mui.
                            bool espRooted = lo.IndexOf("\\EFI\\", StringComparison.OrdinalIgnoreCase) >= 0;
                            target = espRooted
                                ? Path.Combine(destRoot, fn.Substring(4))
                                : Path.Combine(destRoot, "EFI", "Microsoft", "Boot", fn.Substring(4));
                        }
                        else
                        {
                            target = Path.Combine(destRoot, fn);
                        }
                        try
                        {
                            string dir = Path.GetDirectoryName(target);
                            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                            using (Stream es = ent.Open())
                            using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                es.CopyTo(fs);
                            }
                            // Counters follow the entry path: a \fonts\ folder means a font,
                            // \resources or bootres.dll means a resource, and .mui means a
                            // language file. Other files count only toward wrote.
                            wrote++;
                            string lc = fn.ToLowerInvariant();
                            if (lc.IndexOf("\\fonts\\") >= 0) fontN++;
                            else if (lc.IndexOf("\\resources") >= 0 || lc.EndsWith("bootres.dll")) resN++;
                            else if (lc.EndsWith(".mui")) muiN++;
                        }
                        catch (Exception ex) { AppendDiag("!! 引导菜单资源: 写 " + target + " 失败: " + ex.Message); }
                    }
                }
                AppendDiag("引导菜单资源: 已从内嵌资源写入 " + wrote + " 个文件 -> " + destRoot + "(不依赖本机 C 盘)");
            }
            catch (Exception ex) { AppendDiag("!! 引导菜单资源: 解包内嵌资源失败: " + ex.Message); }
        }

        // 旧名, 转到 CopyBootMenuResources。
        private void CopyUefiMenuResources(string uefiBootDir, string sysRoot)
        {
            // Forwards to CopyBootMenuResources unchanged. UEFI or BIOS handling is still decided
            // from the path.
            CopyBootMenuResources(uefiBootDir, sysRoot);
        }

        private static string ResolveSysRootForMenu()
        {
            // Gives the root of the Windows folder's drive, such as "C:\", and falls back to "C:\"
            // if the lookup throws.
            try { return Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); }
            catch { return "C:\\"; }
        }

        private static string BuildUsbBcdForPe(string bcdPath, string wimRel, string desc)
        {
            // Works like BuildUsbBcd but takes the WIM path and menu text as parameters. It points
            // the loader at winload.exe and leaves out the nointegritychecks and bootlog settings.
            // It returns "" or an error text in the same way.
            try { File.Delete(bcdPath); } catch {}
            var sb = new StringBuilder();
            var cr = Core.ProcessRunner.Run("bcdedit.exe", "/createstore \"" + bcdPath + "\"", null, 0, 936);
            if (cr.ExitCode != 0) return "创建BCD存储失败: " + (cr.OutputText==null?"":cr.OutputText.Trim());
            string s = "/store \"" + bcdPath + "\" ";
            BcdStep(s + "/create {bootmgr} /d \"Windows Boot Manager\"", sb);
            BcdStep(s + "/set {bootmgr} locale zh-CN", sb);
            BcdStep(s + "/create {ramdiskoptions} /d \"Ramdisk options\"", sb);
            BcdStep(s + "/set {ramdiskoptions} ramdisksdidevice boot", sb);
            BcdStep(s + "/set {ramdiskoptions} ramdisksdipath \\boot\\boot.sdi", sb);
            var cr2 = Core.ProcessRunner.Run("bcdedit.exe", s+"/create /d \"" + desc + "\" /application osloader", null, 0, 936);
            if (cr2.ExitCode != 0) { sb.Append("创建PE启动项失败: ").Append(cr2.OutputText==null?"":cr2.OutputText.Trim()); return sb.ToString(); }
            string guid = ParseBcdGuid(cr2.OutputText==null?"":cr2.OutputText);
            if (guid.Length==0) return "创建PE启动项失败(未取到GUID)";
            // For example, wimRel "sources\kmPE.wim" gives
            // "ramdisk=[boot]\sources\kmPE.wim,{ramdiskoptions}", so callers pass the path without
            // the [boot] prefix.
            string dev = "ramdisk=[boot]\\" + wimRel + ",{ramdiskoptions}";
            BcdStep(s+"/set "+guid+" device \"" + dev + "\"", sb);
            BcdStep(s+"/set "+guid+" osdevice \"" + dev + "\"", sb);
            BcdStep(s+"/set "+guid+" path \\windows\\system32\\boot\\winload.exe", sb);
            BcdStep(s+"/set "+guid+" systemroot \\Windows", sb);
            BcdStep(s+"/set "+guid+" winpe on", sb);
            BcdStep(s+"/set "+guid+" detecthal on", sb);
            BcdStep(s+"/set {bootmgr} timeout 0", sb);
            BcdStep(s+"/set {bootmgr} displayorder "+guid+" /addfirst", sb);
            BcdStep(s+"/set {bootmgr} default "+guid, sb);
            return sb.ToString();
        }

        // 10PE / 7PE 各自独立的直接引导项 bootmgr+自己的 BCD。
        // 每个 PE 自己的 BCD store(只描述这一个启动项, 互不串)。
        // 10: PE\10A\BCD + bootmgr, device=[boot]\sources\kmPE.wim
        // 7 : PE\7A\BCD  + bootmgr, device 由 KmUsbMbrBoot.WimRelPath("7A") 给出
        private void PreparePerPeBootMgr(string bRoot, List<string> errs)
        {
            // Creates PE\10A and PE\7A under bRoot, each holding a bootmgr copy, its own BCD and
            // its own menu resources. bRoot is joined by plain concatenation, so it must end with
            // a backslash: "X:\" gives "X:\PE\10A".
            try
            {
                // An empty result means no bootmgr was found. The method then returns after
                // logging and adds nothing to errs.
                string srcBootmgr = ResolveSystemBootmgr("", AppendDiag);
                if (srcBootmgr.Length == 0)
                {
                    AppendDiag("!! 每PE引导: 本机找不到 bootmgr, 两个 PE 的直接引导项将不可用");
                    return;
                }
                string d10 = bRoot + "PE\\10A";
                string d7 = bRoot + "PE\\7A";
                try { Directory.CreateDirectory(d10); } catch {}
                try { Directory.CreateDirectory(d7); } catch {}

                // A failed bootmgr copy throws into the outer catch, which skips every later step
                // and records the error in errs.
                CopyOverwriteInto(srcBootmgr, d10 + "\\bootmgr");
                CopyOverwriteInto(srcBootmgr, d7 + "\\bootmgr");

                // rel = "sources\kmPE.wim"(BuildUsbBcdForPe 会自动加 "[boot]\")。
                string rel10 = "sources\\kmPE.wim";
                // A failed BCD build is only logged and is not added to errs. The 7PE store is
                // still attempted.
                string err10 = BuildUsbBcdForPe(d10 + "\\BCD", rel10, "galsavo 10PE");
                if (err10.Length > 0) AppendDiag("!! 每PE引导: 10PE 的 BCD 失败: " + err10);
                else AppendDiag("每PE引导: 10PE -> PE\\10A (BCD 指向 " + rel10 + ", timeout 0)");

                string rel7 = Core.KmUsbMbrBoot.WimRelPath("7A");
                string err7 = BuildUsbBcdForPe(d7 + "\\BCD", rel7, "galsavo 7PE");
                if (err7.Length > 0) AppendDiag("!! 每PE引导: 7PE 的 BCD 失败: " + err7);
                else AppendDiag("每PE引导: 7PE -> PE\\7A (BCD 指向 " + rel7 + ", timeout 0)");

                // 每个 PE 自己的引导菜单资源(字体/语言/bootmgr自己的外观, 各装一份)。
                try { CopyBootMenuResources(d10, ResolveSysRootForMenu()); } catch {}
                // These folders do not contain efi\microsoft\boot, so they are handled as the BIOS
                // side. Any embedded efi\ entries are written under each folder's own
                // EFI\Microsoft\Boot subfolder.
                try { CopyBootMenuResources(d7, ResolveSysRootForMenu()); } catch {}
            }
            catch (Exception ex)
            {
                // errs may be null, in which case the failure is only logged.
                if (errs != null) errs.Add("准备每PE引导失败: " + ex.Message);
                AppendDiag("!! 每PE引导异常: " + ex.Message);
            }
        }
    }


}

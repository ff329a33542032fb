/*
 * Handles the USB boot-media side of the main form: wrapping up a "make USB" run, finding and
 * hiding the PE boot partition, upgrading a USB stick in place, unpacking the bundled 7za.exe,
 * building a bootable PE ISO and copying an ISO onto a drive. LosslessUpgradeUsb checks the
 * selection and the PE image, then hands the disk work to a background thread. That thread mounts
 * the boot partition through MountBootPartition, overwrites the PE and boot files, removes the
 * letter again and passes its result dialog back to the UI thread. The _usbMaking flag blocks a
 * second run while one is active. BuildBootIso stages its files in a temp folder, turns them into
 * an ISO through IMAPI2 and reports failures through GenIsoLastErr, while ExtractIsoNative mounts
 * an ISO and copies its contents.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        // ============================================================
        //  一键制作U盘 / 无损升级
        // ============================================================

        // 按配置决定是否显示反馈
        private bool FeedbackVisible()
        {
            // The catch makes any exception while reading the config count as "hidden", so callers
            // always get a plain bool.
            try
            {
                // 配置尚未加载(设为 null)或被置 false 时都不提示
                if (_config == null) return false;
                return _config.ShowFeedback;
            }
            catch { return false; }
        }

        // 统一的制作结束收尾: 先把等待/进度弹窗改成"完成", 再重扫一次U盘
        private void FinishUsbFlow(RoundWaitForm wait, string okHeadline, string okBody,
            string failBody, int errCount)
        {
            // 把等待窗改成"完成"并立刻刷新
            try
            {
                // A null wait form is allowed, and then only the rescan below runs.
                if (wait != null)
                {
                    // The error count picks the headline: with errCount 0 the form shows the plain
                    // "done" text, and with errCount 2 it shows the "some steps failed" text.
                    wait.SetMain(errCount == 0 ? "制作完成!" : "制作完成(部分步骤失败)");
                    wait.SetMainFromDownload("制作完成，感谢您的使用！");
                }
            }
            catch { }
            // 弹"成功/失败"窗前先重扫一次U盘, 保证 drives 此刻就是真实盘符,
            // 关闭结果框回到页面就直接有结果
            try
            {
                // The rescan runs on the UI thread through InvokeUi, and _usbFresh is set only
                // when ScanUsbDrives returns without throwing.
                MethodInvoker scanAct = delegate
                {
                    try { ScanUsbDrives(); _usbFresh = true; }
                    catch (Exception ex) { AppendDiag("!! 完成后重扫U盘失败: " + ex.Message); }
                };
                InvokeUi(scanAct);
            }
            catch { }
        }
        /// <summary>
        /// Shows the success or failure alert on the UI thread, and then always closes the wait
        /// form and returns to page 4, even when the alert throws.
        /// </summary>
        private void ShowUsbDoneDialog(RoundWaitForm wait, string okHeadline, string okBody,
            string failBody, int errCount)
        {
            try
            {
                MethodInvoker showDoneAct = delegate
                {
                    try
                    {
                        try
                        {
                            // With no errors the alert gets the headline and body, and otherwise
                            // it shows only failBody.
                            if (errCount == 0) KmConfirmBox.Alert(this, "一键制作U盘", okHeadline, okBody);
                            else KmConfirmBox.Alert(this, "一键制作U盘", failBody);
                        }
                        catch (Exception diagEx) { AppendDiag("!! 制作完成弹窗异常: " + diagEx.Message); }
                    }
                    finally
                    {
                        // Closing the wait form here ends the message-pump loop in the caller, if
                        // one is waiting on it.
                        try { if (wait != null) wait.Close(); } catch { }
                        // Each step has its own try, so a failed page switch still lets the final
                        // diagnostic line run.
                        try { SetPage(4); Invalidate(RcContent); } catch { }
                        AppendDiag("制作流程结束: 已关闭等待窗并切回U盘装机页(page=4)");
                    }
                };
                InvokeUi(showDoneAct);
            }
            catch { }
        }

        // 收尾: 静默地把 PE 引导分区的盘符隐藏
        private void HideBootLetterQuietly(RoundWaitForm wait, char bootLetter, List<string> errs)
        {
            // A zero letter means nothing was mounted, so there is nothing to hide and no error is
            // recorded.
            if (bootLetter == 0) return;
            try { if (wait != null) wait.SetMain("正在进行最后的优化中"); } catch { }
            // HideVolumeLetterMounted is tried first and HideVolumeLetter is the fallback, and an
            // exception from the fallback counts as a failure.
            bool hidden = HideVolumeLetterMounted(bootLetter);
            if (!hidden)
            {
                try { hidden = HideVolumeLetter(bootLetter); } catch { hidden = false; }
            }
            // A failure does not throw: it adds a message to errs, and only when errs is not null.
            if (hidden) AppendDiag("引导盘盘符已隐藏: " + bootLetter + ":");
            else if (errs != null) errs.Add("隐藏引导盘盘符失败(盘符仍会显示; 可在资源管理器里手动移除该盘符)");
        }

        // 给 PE 引导分区临时挂一个盘符, 用于拷 PE.
        // 依次对分区 1..12 用 diskpart 分配盘符, 含 boot\boot.sdi 的即为引导分区, 返回其盘符;
        // 不是的分区再把盘符摘掉。失败时返回 0, 原因写入 err; 返回的是裸盘符(没有":")
        private char MountBootPartition(int disk, out string err)
        {
            err = "";
            // Only one free letter is taken, and it is reused for each candidate partition in
            // turn.
            string avail = PickFreeLetters(1);
            if (avail.Length == 0) { err = "没有可用盘符来挂载引导分区"; return '\0'; }
            char freeLetter = avail[0];
            // This pairs with RestoreAutoRun in the finally block, so autoplay comes back on every
            // exit path, including the early return of a found letter.
            SuppressAutoRunForDiskOps("定位引导分区");
            try
            {
                // Partitions are tried from 1 to 12 in order, and the first one holding
                // boot\boot.sdi wins, so a later matching partition is never looked at.
                for (int part = 1; part <= 12; part++)
                {
                    // 处理一个候选分区
                    ProcResult pr = RunDiskpartLines(new List<string> {
                        "rescan",
                        "select disk " + disk,
                        "select partition " + part,
                        "assign letter=" + freeLetter,
                        "exit"
                    });
                    // A nonzero exit code means diskpart could not select or assign that
                    // partition, for example because it does not exist, and the loop moves on.
                    if (pr.ExitCode == 0)
                    {
                        // 等待一瞬让系统把盘符建立
                        System.Threading.Thread.Sleep(300);
                        bool hasBoot = false;
                        // An exception while checking the file counts as "not the boot partition".
                        try { hasBoot = File.Exists(freeLetter + ":\\boot\\boot.sdi"); } catch { hasBoot = false; }
                        if (hasBoot)
                        {
                            // The letter stays assigned on return, so the caller must remove it
                            // afterwards; LosslessUpgradeUsb does this in its finally block.
                            return freeLetter;
                        }
                        // 当前候选不对(没有 boot.sdi), 隐藏它并重新判断下一分区
                        HideVolumeLetter(freeLetter);
                    }
                    // part 若不存在, 此处命令返回非 0: 换下一个继续试
                }
            }
            finally
            {
                // 恢复自动播放
                RestoreAutoRun();
            }
            // This point is reached only after all 12 candidates have failed.
            err = "未找到PE引导分区(请确认该U盘由本软件\"一键制作/初始化\"过)";
            return '\0';
        }

        /// <summary>
        /// Upgrades the PE image and boot files on the selected stick without repartitioning, and
        /// blocks the caller until the result dialog has closed the wait form.
        /// </summary>
        private void LosslessUpgradeUsb()
        {
            // This re-entry guard works together with the flag set before the worker starts and
            // cleared at the end of this method.
            if (_usbMaking) { AppendDiag("!! 已在制作/升级U盘中, 忽略这次重复进入"); return; }
            int disk;
            char _sel;
            // Only the disk number is used, and the selected drive letter is ignored.
            if (!SelectedTarget(out _sel, out disk))
            {
                MessageBox.Show("请先在列表中勾选一个U盘/移动硬盘。", "无损升级", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (IsSystemDisk(disk)) { MessageBox.Show("禁止对系统盘操作!", "无损升级", MessageBoxButtons.OK, MessageBoxIcon.Stop); return; }
            // 优先用下载目录里已有的 PE, 否则即时下载
            string wim = FindPeWimInDownloadDir();
            // A download happens only when the image in the download folder is missing or
            // unusable, and the result is checked again before going on.
            if (!PeWimLooksUsable(wim)) wim = DownloadPeForUsb();
            if (!PeWimLooksUsable(wim)) { MessageBox.Show("PE 镜像不可用(下载或校验未完成)。\r\n请检查网络后重试。", "无损升级", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            bool go = KmConfirmBox.Confirm(this, "无损升级", null,
                "只更新U盘的PE与引导文件，不会格式化、不会删除U盘里的现有数据。",
                null, "开始升级", "取消");
            if (!go) return;

            // The flag is set only after every check and the confirm dialog have passed, so an
            // early return never leaves it stuck on.
            _usbMaking = true; // 升级中, 防重复触发
            RoundWaitForm wait = new RoundWaitForm(this, "正在无损升级PE中，请等待...");
            wait.Show();
            // The worker thread does all the disk and file work, and it updates the wait form
            // directly through SetMain.
            Thread worker = new Thread(delegate()
            {
                bool ok = false; string msg = "";
                // The mounted letter is declared outside the try so the finally block can remove
                // it whatever path the upgrade takes.
                char mounted = '\0';
                try
                {
                    wait.SetMain("正在定位并挂载PE引导分区...");
                    string mountErr; mounted = MountBootPartition(disk, out mountErr);
                    // When the mount fails, mountErr holds the reason, and it becomes the failure
                    // message.
                    if (mounted == 0) { msg = mountErr; }
                    else
                    {
                        // L is the mounted root without a backslash, for example "F:", so every
                        // target path below adds its own "\\".
                        string L = mounted + ":";
                        List<string> fails = new List<string>();
                        // 升级: 仅替换PE镜像与引导文件, 不动用户数据/分区
                        wait.SetMain("正在更新PE镜像...");
                        {
                            // lastPct2 keeps the text from being redrawn for the same percentage.
                            // For example, d=300 and t=1200 give 25, and t=0 counts as 100.
                            int lastPct2 = -1;
                            try { CopyFileWithProgress(wim, L + "\\sources\\kmPE.wim", delegate(long d, long t) { int pct = (int)(t > 0 ? d * 100 / t : 100); if (pct != lastPct2) { lastPct2 = pct; wait.SetMain("正在更新PE镜像 " + pct + "%"); } }); } catch (Exception rx) { fails.Add("更新PE镜像失败: " + rx.Message); }
                        }
                        wait.SetMain("正在更新引导文件...");
                        // sysDrive is the root of the Windows volume with its backslash, for
                        // example "C:\\", which is what Path.Combine below needs.
                        string sysDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                        // 系统里找不到可用的 boot.sdi 时不覆盖旧的, 直接给明确提示
                        try
                        {
                            // An empty result means no usable boot.sdi was found, and the old file
                            // on the stick is left in place.
                            string sdiSrc = ResolveSystemSdi(delegate(string dl) { AppendDiag(dl); });
                            if (sdiSrc.Length == 0) fails.Add("boot.sdi失败: 系统里找不到可用的 boot.sdi");
                            else CopyOverwriteInto(sdiSrc, L + "\\boot\\boot.sdi");
                        }
                        catch (Exception sdiEx) { fails.Add("boot.sdi失败: " + sdiEx.Message); }
                        try {
                            // Same rule as boot.sdi: an empty source records a failure and leaves
                            // the existing bootmgr alone.
                            string bmSrc = ResolveSystemBootmgr("", delegate(string dl) { AppendDiag(dl); });
                            if (bmSrc.Length == 0) fails.Add("bootmgr失败: 系统里找不到可用的 bootmgr");
                            else CopyOverwriteInto(bmSrc, L + "\\bootmgr"); }
                        catch (Exception e) { fails.Add("bootmgr失败: " + e.Message); }
                        // The same bootmgfw.efi is copied under two names, as the fallback loader
                        // and as the Microsoft path, and each copy records its own failure.
                        string efi = Path.Combine(sysDrive, "Windows\\Boot\\EFI\\bootmgfw.efi");
                        try { File.Copy(efi, L + "\\EFI\\Boot\\bootx64.efi", true); } catch (Exception e) { fails.Add("EFI引导失败: " + e.Message); }
                        try { File.Copy(efi, L + "\\EFI\\Microsoft\\Boot\\bootmgfw.efi", true); } catch (Exception e) { fails.Add("EFI引导文件失败: " + e.Message); }
                        // 32 位 UEFI 引导: 64 位机器不需要(固件只取它自己匹配的那份), 32 位机器才需要
                        // 来源依次为 系统分区根、Windows\Boot\EFI、Windows\Boot\DVD\EFI、boot 目录; 都没有就跳过
                        try {
                            // The candidates are checked in this order and the first that exists
                            // and passes the size check is used.
                            string[] ia32Cand = {
                                Path.Combine(sysDrive, "EFI\\Boot\\bootia32.efi"),
                                Path.Combine(sysDrive, "Windows\\Boot\\EFI\\bootia32.efi"),
                                Path.Combine(sysDrive, "Windows\\Boot\\DVD\\EFI\\bootia32.efi"),
                                Path.Combine(sysDrive, "boot\\bootia32.efi")
                            };
                            string ia32Src = "";
                            for (int ji = 0; ji < ia32Cand.Length; ji++) {
                                try {
                                    if (!File.Exists(ia32Cand[ji])) continue;
                                    // Files smaller than 262144 bytes are skipped, and an
                                    // exception on one candidate just moves on to the next.
                                    if (new FileInfo(ia32Cand[ji]).Length < 262144) continue; // <256KB 的不会是真实的引导文件
                                    ia32Src = ia32Cand[ji]; break;
                                } catch { }
                            }
                            if (ia32Src.Length == 0) AppendDiag("32位UEFI: 本机没有 bootia32.efi, 跳过(仅影响 32 位 UEFI 老机器)");
                            else { File.Copy(ia32Src, L + "\\EFI\\Boot\\bootia32.efi", true); AppendDiag("32位UEFI: 已放入 bootia32.efi <- " + ia32Src); }
                        } catch (Exception oldEx) { AppendDiag("!! 32位UEFI引导复制异常(不影响 64 位): " + oldEx.Message); }
                        // A failure here is logged only and is not added to the failure list, so
                        // it does not change the overall result.
                        try { CopyUefiMenuResources(L + "\\EFI\\Microsoft\\Boot", sysDrive); } catch (Exception e) { AppendDiag("!! UEFI菜单资源复制异常(不影响启动): " + e.Message); }
                        // 把 bootmgr 与 PE 镜像设为隐藏+系统属性
                        try { File.SetAttributes(L + "\\bootmgr", FileAttributes.Hidden | FileAttributes.System); } catch { }
                        try { File.SetAttributes(L + "\\sources\\kmPE.wim", FileAttributes.Hidden | FileAttributes.System); } catch { }
                        // Success requires that every step recorded in fails succeeded, and the
                        // failure texts are joined one per line for the dialog.
                        ok = fails.Count == 0; msg = ok ? "" : string.Join("\r\n", fails.ToArray());
                        wait.SetMain(ok ? "无损升级完成!" : "无损升级(部分失败)");
                    }
                }
                catch (Exception ex) { msg = ex.Message; wait.SetMain("无损升级失败"); }
                finally
                {
                    // 把临时挂上的引导盘符摘除
                    try { if (mounted != 0) HideVolumeLetter(mounted); } catch { }
                }
                // The message is built on the worker thread. An empty msg on failure falls back to
                // "unknown error", and the file name shown is the image actually used.
                string msg2 = ok ? "无损升级完成!\r\nU盘数据与分区保持不变, PE已更新为:\r\n" + Path.GetFileName(wim) + "\r\n引导分区仍为隐藏状态。" : "无损升级失败:\r\n" + (msg.Length > 0 ? msg : "未知错误");
                try
                {
                    // The message box blocks first, and closing the wait form afterwards lets the
                    // loop below exit; the USB rescan then refreshes the page.
                    MethodInvoker showResultAct = delegate
                    {
                        MessageBox.Show(msg2, "无损升级", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                        try { wait.Close(); } catch { }
                        // 重扫一次U盘, 保证页面上的 drives 是刚扫到的真实盘符
                        ScanUsbDrives();
                        Invalidate(RcContent);
                    };
                    InvokeUi(showResultAct);
                }
                catch { }
            });
            // As a background thread, the worker does not keep the process alive if the app exits
            // mid-upgrade.
            worker.IsBackground = true; worker.Start();
            // The UI thread pumps messages every 50 ms until the wait form is closed or disposed,
            // so the window stays responsive while this method keeps blocking.
            while (!wait.IsDisposed && wait.Visible) { Application.DoEvents(); Thread.Sleep(50); }
            try { wait.Dispose(); } catch { }
            // The flag is cleared only after the wait form has gone, which is after the result
            // dialog has been closed.
            _usbMaking = false;
        }

        // 把内置的 7za.exe 释放到 %LOCALAPPDATA%\ValriNo\bin, 已存在就直接复用
        private static string EnsureSevenZip()
        {
            // Any exception, like a missing resource, ends with an empty string, which callers
            // treat as "not available".
            try
            {
                // The per-user local data folder is used, and CreateDirectory does nothing if the
                // folder already exists.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriNo", "bin");
                Directory.CreateDirectory(dir);
                string dst = Path.Combine(dir, "7za.exe");
                // An existing file is reused without being checked; it is only ever written whole,
                // through a temp file that is renamed once complete.
                if (File.Exists(dst)) return dst;
                // The embedded resource is looked up by the exact name "7za.exe", and a null
                // stream falls through to the empty result.
                Assembly a = Assembly.GetExecutingAssembly();
                using (Stream s = a.GetManifestResourceStream("7za.exe"))
                {
                    if (s != null)
                    {
                        // Writing to ".tmp" and then moving it means the final name only ever
                        // appears once its contents are complete.
                        using (FileStream fs = File.Create(dst + ".tmp"))
                        { byte[] bb = new byte[8192]; int r; while ((r = s.Read(bb, 0, bb.Length)) > 0) fs.Write(bb, 0, r); }
                        File.Move(dst + ".tmp", dst);
                        return dst;
                    }
                }
            }
            catch { }
            return "";
        }

        // 生成PE启动ISO: 在临时目录组装 kmPE.wim + bootmgr + boot/boot.sdi + EFI 引导文件,
        // 再用系统自带的 IMAPI2 写成 ISO; 失败原因写入 GenIsoLastErr
        private static bool BuildBootIso(string targetPath, Action<string> status, Action<int> progress = null)
        {
            // tmpDir is declared before the try so the finally block can delete whatever was
            // created, and the empty starting value skips deletion if creation never ran.
            string tmpDir = "";
            try
            {
                // An empty path or a file that no longer exists fails early with a set error
                // message.
                string wimSrc = FindPeWim();
                if (wimSrc.Length == 0 || File.Exists(wimSrc) == false)
                {
                    GenIsoLastErr = "未找到PE镜像(请先下载PE)"; return false;
                }
                long wimSize = 0;
                // The size estimate is used only for the progress bar. If the file cannot be
                // measured it falls back to 512L << 20, which is 536870912 bytes.
                try { wimSize = new FileInfo(wimSrc).Length + 25165824; } catch { wimSize = 512L << 20; }
                // A new GUID folder name keeps runs that happen at the same time from sharing
                // staging files.
                tmpDir = Path.Combine(Path.GetTempPath(), "km_iso_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(tmpDir, "sources"));
                Directory.CreateDirectory(Path.Combine(tmpDir, "boot"));
                Directory.CreateDirectory(Path.Combine(tmpDir, "EFI", "Boot"));
                Directory.CreateDirectory(Path.Combine(tmpDir, "EFI", "Microsoft", "Boot"));
                // Progress moves through fixed steps of 2, 5 and 8 while the files are staged, and
                // the ISO write fills 10 to 97.
                if (status != null) status("组装文件");
                if (progress != null) progress(2);
                File.Copy(wimSrc, Path.Combine(tmpDir, "sources", "kmPE.wim"), true);
                if (progress != null) progress(5);
                // ISO顶层放 本机 bootmgr/boot.sdi/EFI, 不依赖任何外部预置引导资源
                string sysDrv = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                // A null logger is passed, and an empty path from either resolver stops the build
                // with its own GenIsoLastErr text.
                string bootSdi = ResolveSystemSdi(null);
                string bootBm = ResolveSystemBootmgr("", null);
                if (bootSdi.Length == 0) { GenIsoLastErr = "系统里找不到可用的 boot.sdi(无法生成ISO)"; return false; }
                if (bootBm.Length == 0) { GenIsoLastErr = "系统里找不到可用的 bootmgr(无法生成ISO)"; return false; }
                File.Copy(bootSdi, Path.Combine(tmpDir, "boot", "boot.sdi"), true);
                File.Copy(bootBm, Path.Combine(tmpDir, "bootmgr"), true);
                string bootEfi = Path.Combine(sysDrv, "Windows\\Boot\\EFI\\bootmgfw.efi");
                File.Copy(bootEfi, Path.Combine(tmpDir, "EFI", "Boot", "bootx64.efi"), true);
                File.Copy(bootEfi, Path.Combine(tmpDir, "EFI", "Microsoft", "Boot", "bootmgfw.efi"), true);
                if (progress != null) progress(8);
                if (status != null) status("写入镜像");
                // 用 IMAPI2 生成 ISO 镜像
                Type t = Type.GetTypeFromProgID("IMAPI2FS.MsftFileSystemImage");
                if (t == null) { GenIsoLastErr = "系统缺少 IMAPI2(无法生成ISO)"; return false; }
                object img = Activator.CreateInstance(t);
                t.InvokeMember("FileSystemsToCreate", BindingFlags.SetProperty, null, img, new object[] { 5 });
                t.InvokeMember("VolumeName", BindingFlags.SetProperty, null, img, new object[] { "KM_PE" });
                t.InvokeMember("FreeMediaBlocks", BindingFlags.SetProperty, null, img, new object[] { 8000000L });
                object root = t.InvokeMember("Root", BindingFlags.GetProperty, null, img, null);
                // 放文件
                root.GetType().InvokeMember("AddTree", BindingFlags.InvokeMethod, null, root, new object[] { tmpDir, false });
                object res = t.InvokeMember("CreateResultImage", BindingFlags.InvokeMethod, null, img, null);
                object stream = res.GetType().InvokeMember("ImageStream", BindingFlags.GetProperty, null, res, null);
                // The image stream is read through the IsoIStream interface, which gives back an
                // HRESULT and a byte count for each call.
                IsoIStream ist = (IsoIStream)stream;
                // A 1 MiB buffer is used for each Read, and each chunk is written straight to the
                // target file.
                byte[] buf = new byte[1024 * 1024];
                long total = 0;
                using (FileStream fs = File.Create(targetPath))
                {
                    while (true)
                    {
                        uint readCount;
                        int hr = ist.Read(buf, (uint)buf.Length, out readCount);
                        // S_FALSE (1) comes with the last, short chunk, so the bytes read are
                        // written before a nonzero HRESULT ends the loop; a zero-byte read ends it too.
                        if (readCount == 0) break;
                        fs.Write(buf, 0, (int)readCount);
                        total += readCount;
                        if (hr != 0) break;
                        if (progress != null)
                        {
                            // The bytes written are mapped onto 10 to 96 of the size estimate and
                            // capped at 97. For example, half of wimSize gives 10 + 43 = 53, and
                            // an ISO larger than the estimate stays at 97.
                            int p = 10 + (int)(total * 86 / Math.Max(1L, wimSize));
                            if (p > 97) p = 97;
                            progress(p);
                        }
                    }
                }
                // Releasing the image objects lets IMAPI2 close the temp tree's files before it is deleted.
                foreach (object o in new object[] { stream, res, root, img }) Marshal.ReleaseComObject(o);
                // 99 is reported only after the COM objects are released, and the return value
                // still rests on the file check below.
                if (progress != null) progress(99);
                // Success also requires that the target file exists and is not empty, not just
                // that the stream was read without an exception.
                return File.Exists(targetPath) && new FileInfo(targetPath).Length > 0;
            }
            catch (Exception ex)
            {
                // 取 IMAPI2 原始 COM 异常的真实 Message + HRESULT(用于定位"哪个COM方法失败了")
                Exception real = ex;
                while (real is TargetInvocationException && real.InnerException != null) real = real.InnerException;
                // The loop unwraps reflection wrappers so the message shown comes from the inner
                // COM exception, with ErrorCode printed as eight hex digits.
                COMException com = real as COMException;
                GenIsoLastErr = com != null ? real.Message + " (HRESULT: 0x" + com.ErrorCode.ToString("X8") + ")" : real.Message;
                return false;
            }
            finally
            {
                // The staging folder is removed on success and on failure alike, and errors while
                // deleting it are swallowed.
                try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            }
        }

        // 挂载 ISO 并把其内容原样复制到目标盘根目录, 复制进度映射到 onProg;
        // 成功返回空串, 否则返回错误说明
        private static string ExtractIsoNative(string iso, char targetLetter, Action<int, string> onProg = null)
        {
            // Returns an empty string on success and otherwise a readable error text, and any
            // exception is turned into that text too.
            try {
                string mp = "";
                // A zero letter means mounting failed. mp then carries the detail, which is added
                // in brackets only when it is not empty.
                char isoLetter = ValriNo.Core.VirtualDisk.AttachIso(iso, 9000, out mp);
                if (isoLetter == 0) { if (mp == null) mp = ""; return "解压ISO失败(无法挂载镜像)" + (mp.Length > 0 ? "(" + mp + ")" : ""); }
                string src = isoLetter + ":\\";
                string dst = targetLetter + ":\\";
                // CopyDirWithProgress returns an empty string on success and passes its progress
                // through onProg.
                string err = CopyDirWithProgress(src, dst, onProg);
                string detachErr;
                // The ISO is detached before the copy error is checked, so it does not stay
                // mounted after a failed copy.
                ValriNo.Core.VirtualDisk.DetachIso(iso, out detachErr);
                // A copy error is returned first, and after a clean copy the result also depends
                // on bootmgr being present at the target root.
                if (err.Length > 0) return err;
                // 复制完检查一下 bootmgr 是否到位
                return File.Exists(dst + "bootmgr") ? "" : "解压ISO失败(未找到bootmgr, 镜像不完整?)";
            } catch (Exception ex) { return "解压ISO失败: " + ex.Message; }
        }
    }
}

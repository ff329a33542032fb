/*
 * Builds a bootable USB drive from the main form. It downloads or reuses a verified PE image, then
 * prepares the chosen disk through InstallEngine on a worker thread while a RoundWaitForm shows
 * captions. DownloadPeForUsb and MakeLmtUsb share the _usbMaking flag: MakeLmtUsb refuses to start
 * while it is set, and each path clears it when it ends. Finished runs go through
 * PresentUsbMakeResult on the UI thread, and the KM_USB_DONEUI self-test drives that same method
 * from a timer. LmtPrepareOnDisk, BuildLmtDataSpecs and LmtUsbCopyStage form a prepare, fetch and
 * copy chain: the 10PE is staged first and must succeed, 7PE and the enhancement pack are staged
 * if possible, other resources download in parallel through a StagingFetcher, and each finished
 * item is copied to the data drive letter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App {
    public partial class MainForm : Form {
        // 取联网最新 PE(10PE) 并下载/续传/校验为本地 wim，返回本地路径(失败返回空串)
        private string DownloadPeForUsb() {
            // Every failure path, including the early configuration check, leaves result empty, so
            // callers only need to test for an empty string.
            string result = "";
            RoundWaitForm wait = null;
            try {
                // The finally block clears this flag on every exit, including the early return
                // when the configuration is missing.
                _usbMaking = true; // 制作中，防重复触发

                // 进度弹窗(WinForms线程)
                wait = new RoundWaitForm(this, "正在效验PE文件...");
                // With progress and hint suppressed, the main caption is the only thing the user
                // sees change during the download.
                RoundWaitForm.SuppressProgress(wait);
                try { wait.SetHint(UsbHintPreparing); } catch { }
                RoundWaitForm.SuppressHint(wait);
                // DoEvents right after Show lets the form paint before the engine is configured
                // and the worker starts.
                wait.Show(); Application.DoEvents();
                var dl = new InstallEngine();
                // Without OsEntries there is no download address, so the method gives up here; the
                // finally block still closes the wait form.
                if (_config == null || _config.OsEntries == null) {
                    AppendDiag("!! PE 下载: 系统配置未加载成功, 拿不到下载地址");
                    return "";
                }
                // Downloads go to UsbDownloadDir, the same directory MakeLmtUsb later sets as its
                // engine workspace.
                dl.WorkspaceOverride = UsbDownloadDir();
                dl.PeKey = "km10pe";
                dl.Log = new Action<string>(s => AppendDiag("DL " + s));
                // The overall percentage is discarded, because the caption is driven by the
                // per-item callback below.
                dl.Progress = new Action<int>(p => { });
                // 下载/校验阶段，UI 进度直接读 ItemProgress
                dl.ItemProgress = new Action<ItemProgressInfo>(ip => {
                    if (ip == null) return;
                    string st = ip.StatusText ?? "";
                    // Any status containing the verification word selects the verification
                    // caption, whatever else the text says.
                    if (st.IndexOf("校验", StringComparison.Ordinal) >= 0) {
                        wait.SetMain("正在效验PE文件  " + (int)ip.Percent + "%");
                    } else {
                        wait.SetMain("正在下载PE文件  " + (int)ip.Percent + "%    " + FormatSpeed(ip.SpeedBps));
                    }
                });
                // 下载放在工作线程，UI 线程循环泵消息等待其结束
                string tGot = ""; Exception tEx = null;
                // RunPeOnly runs off the UI thread. Its result path and any exception are stored
                // in locals, which are read only after the thread has ended.
                var th = new System.Threading.Thread(() => {
                    try { dl.RunPeOnly(_config); tGot = dl.PeWimPath; }
                    catch (Exception ex) { tEx = ex; }
                });
                th.IsBackground = true; th.Start();
                // The UI thread pumps messages every 40 ms so the wait form stays live, but the
                // method still does not return until the download thread finishes.
                while (th.IsAlive) {
                    try { Application.DoEvents(); } catch { }
                    try { System.Threading.Thread.Sleep(40); } catch { }
                }
                // Rethrowing here sends a worker failure into the catch below, which logs the
                // message and returns an empty path.
                if (tEx != null) throw tEx;
                result = tGot;
                AppendDiag("PE 下载结果: " + (result ?? "(空)"));
            } catch (Exception ex) {
                AppendDiag("!! PE 下载异常: " + ex.Message);
                result = "";
            } finally {
                // Close and Dispose are guarded separately, so a failure in one still lets the
                // other run and the flag reset.
                try { if (wait != null) wait.Close(); } catch { }
                try { if (wait != null) wait.Dispose(); } catch { }
                _usbMaking = false;
            }
            // A null PeWimPath from the engine is normalised to an empty string.
            return result ?? "";
        }

        /// <summary>
        /// This method returns at once; all work runs on a background thread. While preparing, err
        /// holds the staging directory path. After that, an empty err means success and any other
        /// text is the failure message passed to PresentUsbMakeResult.
        /// </summary>
        private void MakeLmtUsb(int disk, OsEntry selSys) {
            // This guard stops re-entry. A second call while a make or download is running only
            // logs a line; the flag is cleared again only in the BeginInvoke callback at the end.
            if (_usbMaking) { AppendDiag("!! 已在制作U盘中, 忽略这次重复进入"); return; }
            _usbMaking = true; // 制作中,忽略再次触发

            // The wait form is created on the calling thread. The worker updates its captions, and
            // PresentUsbMakeResult closes it.
            var wait = new RoundWaitForm(this, "正在制作U盘...");
            RoundWaitForm.SuppressProgress(wait);
            try { wait.SetHint("请勿拔出U盘"); } catch { }
            RoundWaitForm.SuppressHint(wait);
            RoundWaitForm.SuppressParens(wait);
            wait.Show();

            var t = new System.Threading.Thread(() => {
                string err = "";
                string peLocal = null;
                try {
                    // The argument string is used only in the log line, along with the selected
                    // image name, or "-" when nothing is selected.
                    string args = "-mode lmt -config \"" + (_config != null ? _config.RaiseUrl : "") + "\"";
                    AppendDiag("args(制作): " + args + " [osSel=" + (selSys != null && selSys.SelectedAggregate != null ? selSys.SelectedAggregate.ImageName : "-") + "]");
                    // The engine runs in "lmt" mode with an empty config path and targets the
                    // given disk. Its workspace is redirected to the same directory
                    // DownloadPeForUsb fills.
                    var eng = new InstallEngine();
                    eng.CfgPath = "";
                    eng.Mode = "lmt";
                    eng.Disk = disk;
                    eng.Log = new Action<string>(s => AppendDiag("制作L: " + s));
                    eng.LogEmpty = new Action(() => { });
                    eng.Progress = new Action<int>(p => { });
                    eng.WorkspaceOverride = UsbDownloadDir();
                    // If the result carries no PE path, the existing PeWimPath is kept. When an
                    // EFI path exists, the diagnostic file goes to the root of its drive:
                    // "E:\efi\boot\" is trimmed to "E:\efi\boot", whose root is "E:\". Errors here
                    // are swallowed.
                    eng.Ready += r => {
                        PeWimPath = r.PeWimPath ?? PeWimPath;
                        AppendDiag("Ready: finalPathEfi=" + (r.FinalPathEfi ?? "-") + " finalPath=" + (r.FinalPath ?? "-") + " lmtEfiWimPath=" + PeWimPath);
                        try {
                            if (!string.IsNullOrEmpty(r.FinalPathEfi)) {
                                var efi = Path.GetPathRoot(r.FinalPathEfi.TrimEnd('\\'));
                                if (!string.IsNullOrEmpty(efi)) WriteLmtDiagFile(efi);
                            }
                        } catch { }
                    };
                    // All of preparation depends on finding a local ISO. Without one, err gets the
                    // "PE not found" message and only the failure branch runs.
                    eng.SelectedIsoLocalPath = FindLocalIso();

                    if (!string.IsNullOrEmpty(eng.SelectedIsoLocalPath)) {
                        try {
                            // The staging directory path comes from CreateStaging and is created
                            // explicitly before anything is written to it.
                            var st = eng.CreateStaging(null);
                            Directory.CreateDirectory(st);
                            // The PE file name comes from the selected ISO file name, or
                            // InstallEngine.LmtPeFnDefault when that is empty.
                            string peFn = !string.IsNullOrEmpty(eng.SelectedIsoFileName) ? eng.SelectedIsoFileName : InstallEngine.LmtPeFnDefault;
                            // Local PE lookup order: the workspace data subfolder first (falling
                            // back to the current directory when WorkspaceRoot is null), then
                            // PeDownloadDir, then every CandidateDirs entry; the first existing file
                            // wins.
                            string[] peCandLocal = { Path.Combine(Path.Combine(eng.WorkspaceRoot ?? Environment.CurrentDirectory, InstallEngine.CanonicalDataSubdir), peFn), Path.Combine(eng.PeDownloadDir, peFn) };
                            for (int ci = 0; ci < peCandLocal.Length; ci++) { if (File.Exists(peCandLocal[ci])) { peLocal = peCandLocal[ci]; break; } }
                            if (peLocal == null) try { foreach (var ch in eng.CandidateDirs()) { var cand = Path.Combine(ch, peFn); if (File.Exists(cand)) { peLocal = cand; break; } } } catch { }
                            // Setting KM_LMT_FORCE_PREP to exactly "1" forces a resync, even when
                            // a local PE passes the MD5 cache check.
                            bool forceReget = string.Equals(Environment.GetEnvironmentVariable("KM_LMT_FORCE_PREP"), "1", StringComparison.Ordinal);
                            // On the reuse path ensureFn stays null, so the later SyncPeToStaging
                            // calls and the mounted-PE marker step receive null.
                            Func<string, Dictionary<string, string>, string, bool> ensureFn = null;
                            // Reuse path: err is set to the staging directory, which the later
                            // checks treat as successful preparation.
                            if (!forceReget && !string.IsNullOrEmpty(peLocal) && InstallEngine.TryMd5Cache(peLocal)) {
                                err = st; AppendDiag("制作: 复用本地已效验 PE(" + peLocal + ")");
                            } else {
                                // The ensure function reports to the wait form. If SyncPeToStaging
                                // throws, err falls back to an empty staging directory so the
                                // retry loop below still runs.
                                ensureFn = KmPeCheck.MakeEnsureFunc(this, LmtStageProgress(wait), eng, AppendDiag);
                                try { wait.SetMain("正在同步PE文件..."); } catch { }
                                try { err = eng.SyncPeToStaging(selSys, ensureFn); }
                                catch (Exception ex) { AppendDiag("!! PE 校验 异常(将交由后续重试): " + ex.Message); err = eng.CreateStaging(null); }
                            }
                            string mountedPeFile = "";
                            // Mount directories are searched only when a staging directory exists
                            // and no local PE was found. Each directory is checked for the classic
                            // file before the AB file, and the first hit stops the search.
                            if (err != null && err.Length > 0 && Directory.Exists(err) && string.IsNullOrEmpty(peLocal)) {
                                try {
                                    foreach (var hpath in eng.PeMountDirs()) {
                                        var ti = Path.Combine(hpath, InstallEngine.LmtPeClassicFile);
                                        if (File.Exists(ti)) { mountedPeFile = ti; break; }
                                        var ti2 = Path.Combine(hpath, InstallEngine.LmtPeAbFile);
                                        if (File.Exists(ti2)) { mountedPeFile = ti2; break; }
                                    }
                                } catch { }
                            }
                            // A PE counts as present when the staging directory exists and either
                            // staged PE file is in it, the local PE file exists, or a mounted PE
                            // was found. File.Exists(null) is false, so a null peLocal just fails
                            // that test.
                            bool localExists = err != null && err.Length > 0 && Directory.Exists(err) && (File.Exists(InstallEngine.LmtPeStg(err)) || File.Exists(InstallEngine.LmtPeAbStg(err)) || File.Exists(peLocal) || mountedPeFile.Length > 0);
                            bool noNetwork = false;
                            // The sync is tried up to twice, and each failure writes an "ann="
                            // status. After the second failure, the mount directories are searched
                            // for two named wims. Every pass that does not continue leaves through
                            // the break at the end.
                            if (!localExists) {
                                bool wasRetry = false;
                                while (true) {
                                    try { wait.SetMain("文件下载有问题，换个人工试试, 正在同步..."); } catch { }
                                    err = eng.SyncPeToStaging(selSys, ensureFn);
                                    localExists = err != null && err.Length > 0 && Directory.Exists(err) && (File.Exists(InstallEngine.LmtPeStg(err)) || File.Exists(InstallEngine.LmtPeAbStg(err)) || File.Exists(peLocal) || (mountedPeFile != null && mountedPeFile.Length > 0));
                                    if (!localExists) {
                                        try {
                                            // The annotation adds the mounted file's name without
                                            // its extension, so a mounted "abc.wim" gives
                                            // "未通过,abc".
                                            string ann = mountedPeFile.Length > 0 ? "未通过," + Path.GetFileNameWithoutExtension(mountedPeFile) : "未通过";
                                            eng.WriteStatusTxt("ann=" + ann);
                                        } catch { }
                                        // Only the first failure sets wasRetry and continues, so
                                        // SyncPeToStaging runs exactly one more time.
                                        if (!wasRetry) { wasRetry = true; AppendDiag("★091 PE 校验重试(" + (mountedPeFile.Length > 0 ? "标记=" + Path.GetFileNameWithoutExtension(mountedPeFile) : "下载未通过") + ") 再试一次..."); continue; }
                                        try { wait.SetMain("正在同步PE文件..."); } catch { }
                                        string[] pefNames = { "km7PE32.WIM", "km10PE64.wim" };
                                        bool mountedPeFound = false, matchFound = false;
                                        // For each of the two names, the search stops at the first
                                        // mount directory that holds it. Both names can match, and
                                        // each match gets its own .mlogin file; with a null
                                        // ensureFn that file's text is empty.
                                        foreach (var pn in pefNames) {
                                            foreach (var hpath in eng.PeMountDirs()) {
                                                var pf = Path.Combine(hpath, pn);
                                                if (File.Exists(pf)) {
                                                    mountedPeFound = true;
                                                    string ensureText = ""; try { if (ensureFn != null) ensureText = ensureFn(pn, null, null).ToString(); } catch { }
                                                    InstallEngine.WriteUtf8BomAtomic(Path.Combine(Path.GetDirectoryName(pf), pn + ".mlogin"), ensureText);
                                                    AppendDiag("PE 挂载得到(保留不删除): " + pf);
                                                    matchFound = true;
                                                    break;
                                                }
                                            }
                                        }
                                        // noNetwork is true only when neither name was found in
                                        // any mount directory. Its only effect is the log line
                                        // below.
                                        noNetwork = !mountedPeFound && !matchFound;
                                    }
                                    break;
                                }
                            }
                            AppendDiag("★091 PE夹节合区: 本地有PE=" + (localExists ? "是" : "否") + (noNetwork ? " 无网络" : ""));
                        } catch (Exception ex) {
                            // Any exception during preparation becomes error text. That text is
                            // not a directory, so the check below sends the run to the failure
                            // message.
                            err = "制作前准备异常: " + ex.Message;
                        }
                    } else err = "制作前准备: 未取得 PE 文件(10PE 已下载但本地未找到 .wim)。";

                    // Preparation succeeded when err names the staging directory; each branch below
                    // clears it before going on, so an empty err again means success.
                    if (err.Length > 0 && Directory.Exists(err)) {
                        // cancelled stays false unless PrepareUsbDrive throws with a cancel
                        // message, which suppresses both the error and the post-processing block.
                        bool cancelled = false;
                        InstallResult r = null;
                        if (err != null && err.Length > 0 && Directory.Exists(err)) {
                            // If either staged PE file is already in the staging directory, the
                            // result is built straight from the staging path and PrepareUsbDrive
                            // is skipped.
                            if (File.Exists(InstallEngine.LmtPeStg(err)) || File.Exists(InstallEngine.LmtPeAbStg(err))) {
                                r = new InstallResult(); r.FinalPathEfi = err; eng.StagingEfi = err; err = "";
                            } else {
                                try { wait.SetMain("正在同步PE文件..."); } catch { }
                                // The cancel button is hidden before the drive is prepared, and
                                // the hint timer shows "U盘准备完成".
                                wait.HideUsbCancelButton();
                                try { wait.SetMain("正在同步PE文件..."); } catch { }
                                wait.WriteStatusTextTimed("U盘准备完成");
                                try {
                                    Directory.CreateDirectory(err);
                                } catch { }
                                // Here the diagnostic file goes to the root of the workspace
                                // drive, or of the current directory when WorkspaceRoot is null.
                                WriteLmtDiagFile(Path.GetPathRoot(eng.WorkspaceRoot ?? Environment.CurrentDirectory) ?? "");
                                // err is cleared first, so only a non-cancel exception from
                                // PrepareUsbDrive can set it again.
                                err = "";
                                try {
                                    r = eng.PrepareUsbDrive(disk);
                                } catch (Exception ex) {
                                    string ir = ex.Message ?? "";
                                    // Cancellation is recognised only from the message text: "取消",
                                    // or "cancel" in any case. A cancelled run keeps err empty.
                                    cancelled = (ir.IndexOf("取消", StringComparison.Ordinal) >= 0
                                        || ir.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0);
                                    if (!cancelled) {
                                        AppendDiag("!! 制作U盘异常: " + ir);
                                        err = ex.Message;
                                    }
                                }
                            }
                        } else if (err.Length == 0) {
                            cancelled = true;
                        }

                        // The staging directory prefers StagingEfi, then FinalPathEfi, then
                        // FinalPath. The data target prefers FinalPath over the EFI path, so a
                        // null FinalPath with FinalPathEfi "E:\" gives "E:\".
                        if (err.Length == 0 && !cancelled) {
                            AppendDiag("Result: " + (r == null ? "NULL" : ("finalPath=" + (r.FinalPath ?? "") + " finalPathEfi=" + (r.FinalPathEfi ?? ""))));
                            var data = new List<string[]>();
                            string stageDir = eng.StagingEfi ?? r.FinalPathEfi ?? r.FinalPath ?? "";
                            string efi = r.FinalPathEfi ?? r.FinalPath ?? "";
                            string data2 = !string.IsNullOrEmpty(r.FinalPath) ? r.FinalPath : efi;
                            // The scan result from KmPeCheck.Run goes into WriteCanonicalDat with
                            // an empty data list and peLocal. A non-empty return means the EFI
                            // area was seeded, which switches the caption to the merge notice.
                            InstallEngine.LmtPeScan pre = KmPeCheck.Run(this, data2, stageDir, _config, eng, txt => { try { wait.SetMain(txt); } catch { } }, AppendDiag);
                            string c = WriteCanonicalDat(eng, data2, pre
                                , data, peLocal, "");
                            bool isEfiSeeded = !string.IsNullOrEmpty(c);
                            if (isEfiSeeded) try { wait.SetMain("合并环境...非PE系统保存会中断PE进程，下次重启才生效"); } catch { }
                        }
                    } else err = "制作前资源获取失败/已取消 (" + err + ")。";
                } catch (Exception ex) {
                    // Any exception not caught earlier becomes err, with a fixed message when
                    // Message is null.
                    err = ex.Message ?? "制作异常";
                }

                // The log line and the diagnostic file are written on the worker thread before the
                // result is handed to the UI.
                AppendDiag("制作: err=" + (err.Length == 0 ? "OK" : err) + " peWim=" + (PeWimPath ?? "-"));
                WriteLmtDiagFile(_config != null ? _config.RaiseUrl : "");

                // BeginInvoke moves the result display onto the UI thread. The flag is cleared
                // both here and inside PresentUsbMakeResult.
                BeginInvoke(new Action(() => {
                    _usbMaking = false;
                    PresentUsbMakeResult(wait, err);
                }));
            });
            // As a background thread, the worker does not keep the process alive if the form
            // closes.
            t.IsBackground = true; t.Start();
        }

        // 写盘完成后的 U盘制作结果展示(既给真制作完了调用，也供 KM_USB_DONEUI 自测走同一代码)
        //   err 为空=成功，否则按失败关闭等待窗并提示
        private void PresentUsbMakeResult(RoundWaitForm wait, string err) {
            // Clearing the flag here means the self-test path, which never sets it, goes through
            // the same reset.
            _usbMaking = false;
            // On success the final captions are set and DoEvents runs before the modal alert, so
            // the wait form shows them behind the box; the form closes only after the alert
            // returns. On failure the form closes first and the alert follows.
            if (string.IsNullOrEmpty(err)) {
                try { wait.SetMainFromDownload("期待您的使用。"); } catch { }
                try { wait.SetMain("快马U盘启动制作"); } catch { }
                try { wait.SetGroupCenterOverride(324); } catch { }
                try { Application.DoEvents(); } catch { }
                KmConfirmBox.Alert(this, "一键制作U盘",
                    "U盘制作完成，期待您的使用", null);
                try { wait.Hide(); } catch { }
                try { wait.Close(); } catch { }
            } else {
                try { wait.Hide(); } catch { }
                try { wait.Close(); } catch { }
                try { Application.DoEvents(); } catch { }
                KmConfirmBox.Alert(this, "一键制作U盘",
                    "U盘制作失败:\r\n" + err, null);
            }
            // Both outcomes end on page 4, then refresh the local PE state and repaint the content
            // rectangle.
            try { SetPage(4); } catch { }
            try { RefreshLocalPeState(); } catch { }
            try { Invalidate(RcContent); } catch { }
        }

        // 自测: 环境变量 KM_USB_DONEUI = 任意值 / fail 时弹出等待窗，2 秒后走成功 / 失败的结果展示(不碰磁盘)
        private void RunUsbDoneUiSelfTest() {
            try {
                // If the variable is unset or empty, nothing happens. The value "fail", in any
                // case, simulates a failure; any other value simulates success.
                string mode = Environment.GetEnvironmentVariable("KM_USB_DONEUI");
                if (string.IsNullOrEmpty(mode)) return;
                var wait = new RoundWaitForm(this, "正在制作U盘...");
                RoundWaitForm.SuppressProgress(wait);
                try { wait.SetHint("请勿拔出U盘"); } catch { }
                RoundWaitForm.SuppressHint(wait);
                RoundWaitForm.SuppressParens(wait);
                wait.Show();
                // A fixed caption stands in for real write progress, so the result screen can be
                // shown without touching a disk.
                try { wait.SetMain("正在写入U盘 63%"); } catch { }
                bool fail = string.Equals(mode, "fail", StringComparison.OrdinalIgnoreCase);
                // A WinForms Timer ticks on the UI thread, so PresentUsbMakeResult runs there
                // after 2000 ms. The first tick stops and disposes the timer, so it fires only
                // once.
                var t = new System.Windows.Forms.Timer();
                t.Interval = 2000;
                t.Tick += (x, e) => {
                    try { t.Stop(); t.Dispose(); } catch { }
                    try { PresentUsbMakeResult(wait, fail ? "自测(模拟): 制作步骤失败" : ""); }
                    catch (Exception ex) { AppendDiag("!! 自测(KM_USB_DONEUI)收尾异常: " + ex.Message); }
                };
                t.Start();
                AppendDiag("自测(KM_USB_DONEUI=" + mode + "): 已启动制作完成界面演示(不碰磁盘)");
            } catch (Exception ex) { AppendDiag("!! 自测(KM_USB_DONEUI)异常: " + ex.Message); }
        }

        // 制作前准备: 10PE(必需)、7PE 与 PE增强包(可缺)，并启动驱动/工具/系统的并行下载
        //  返回空串=成功，否则为错误说明
        private string LmtPrepareOnDisk(RoundWaitForm wait, OsEntry selSys,
                                            string root, string stageDir, List<string[]> dataFiles,
                                            out StagingFetcher fetchB, out List<StagingSpec> specsB) {
            // Both out values start as null, so any return before the parallel fetch starts hands
            // back a null fetcher, which LmtUsbCopyStage treats as nothing to copy.
            fetchB = null; specsB = null;
            try {
                bool forceReget = string.Equals(Environment.GetEnvironmentVariable("KM_LMT_FORCE_PREP"), "1", StringComparison.Ordinal);

                // ---- 10PE ----
                string localPe10 = FindLocalPeFile("km10PE64.wim");
                // If no local 10PE is found, the file already on the target at efi\boot\10PE64.wim
                // is used as the local candidate.
                if (localPe10.Length == 0) {
                    string direct10 = Path.Combine(root, "efi\\boot\\10PE64.wim");
                    if (File.Exists(direct10)) localPe10 = direct10;
                }
                try { wait.SetMain("正在准备 10PE(首次使用需下载约 700MB)..."); } catch { }
                string local10, err10;
                // EnsurePeIso returns the PE path, which is empty on failure, and reports the UEFI
                // wim through local10 and the reason through err10.
                string p10 = ValriNo.Core.LmtPrep.EnsurePeIso(root, stageDir, _config, "km10pe",
                    "10PE文件", "km10PE64.wim", "iso10", "winpe_x64.wim", "10PEx64.iso",
                    localPe10, forceReget, new Action<string>(AppendDiag), LmtStageProgress(wait), out local10, out err10);
                // 10PE is required: an empty result aborts preparation with the reason in err10,
                // while 7PE and the PE enhancement pack below only log when missing.
                if (p10.Length == 0)
                    return "10PE 准备失败: " + err10 + "\r\n请检查网络后重试。";
                // Each dataFiles entry is a triple of source path, relative destination and target
                // area. local10 is added only if the file exists.
                if (!string.IsNullOrEmpty(local10) && File.Exists(local10))
                    dataFiles.Add(new string[] { local10, "boot\\10PE64.wim", "efi" });
                AppendDiag("LMT准备: 10PE = " + p10);
                AppendDiag("LMT准备: UEFI wim = " + local10);

                // ---- 7PE(未就绪不阻断制作) ----
                string localPe7 = FindLocalPeFile("km7PE32.WIM");
                try { wait.SetMain("正在准备 7PE(首次使用需下载约 180MB)..."); } catch { }
                string local7, err7;
                // 7PE follows the same steps as 10PE but has no fallback to the target drive. Only
                // p7 is checked, and a failure is just logged.
                string p7 = ValriNo.Core.LmtPrep.EnsurePeIso(root, stageDir, _config, "km7pe",
                    "7PE文件", "km7PE32.WIM", "iso7", "winpe.wim", "7PEx64.iso",
                    localPe7, forceReget, new Action<string>(AppendDiag), LmtStageProgress(wait), out local7, out err7);
                if (p7.Length == 0)
                    AppendDiag("!! LMT准备: 7PE 未就绪(不阻断制作): " + err7);

                // PE增强包随U盘一次备齐
                if (_config != null && _config.PeEntries.ContainsKey("pesoft")) {
                    try { wait.SetMain("正在准备 PE增强包..."); } catch { }
                    var pesoftSpecs = new List<StagingSpec>();
                    // The enhancement pack is described by a spec whose key, config key and file
                    // name are all fixed.
                    var ps = new StagingSpec();
                    ps.Key = "pesoft"; ps.Card = "PE增强包"; ps.ConfigKey = "pesoft";
                    ps.FileName = "pesoft.dat";
                    string localPs = FindLocalPeFile("pesoft.dat");
                    string usePsFail = "";
                    // A local pesoft.dat is reused only when EnsureVerifiedLocal accepts it
                    // against the configured MD5 and size. Otherwise LocalPath stays unset and
                    // FetchUsbResources must obtain the file.
                    if (localPs.Length > 0) {
                        var peItem = _config.PeEntries["pesoft"];
                        if (EnsureVerifiedLocal(localPs, ps.Card,
                                (peItem.Links != null ? peItem.Links.Md5 : ""), peItem.Size, wait, out usePsFail))
                            ps.LocalPath = localPs;
                    }
                    pesoftSpecs.Add(ps);
                    // The fetch result is looked up by the "pesoft" key. A missing or failed entry
                    // only logs, with the note when there is one.
                    var psFetch = FetchUsbResources(pesoftSpecs, stageDir, wait, "制作前准备");
                    StagedResult psr = null;
                    psFetch.TryGetValue("pesoft", out psr);
                    if (psr != null && psr.Ok) {
                        dataFiles.Add(new string[] { psr.LocalPath, "pesoft.dat", "efi" });
                        AppendDiag("LMT准备: PE增强包 就绪 -> " + psr.LocalPath);
                    } else {
                        AppendDiag("!! LMT准备: PE增强包 未取得(继续制作)" +
                            (psr != null && psr.Note != null && psr.Note.Length > 0 ? ": " + psr.Note : ""));
                    }
                }

                // ---- 驱动/工具/系统: 后台并行下载 ----
                specsB = BuildLmtDataSpecs(selSys);
                // A parallel fetcher is created and started only when there are specs. It is
                // returned through the out parameters so items can be copied after the disk is
                // written.
                if (specsB.Count > 0) {
                    fetchB = new StagingFetcher(_config, stageDir, new Action<string>(AppendDiag), LmtParallelProgress(wait));
                    foreach (var sp in specsB) fetchB.Add(sp);
                    fetchB.Start();
                    AppendDiag("LMT准备: 已启动并行下载 " + specsB.Count + " 项(驱动/工具/系统)");
                }

                // The wait form is switched to its write stage before the method reports success
                // with an empty string.
                try { wait.BeginWriteStage(); } catch { }
                return "";
            } catch (Exception ex) {
                // Any exception ends preparation with a message, leaving the out values as they
                // were when it was thrown.
                return "制作前准备异常: " + ex.Message;
            }
        }

        // StagingFetcher.ProgressFn(key, card, pct, speedBps, status)
        private Action<string, string, int, long, string> LmtParallelProgress(RoundWaitForm wait) {
            // Captions are chosen by testing the status text in a fixed order. Failure comes
            // first, so "校验失败" shows as a failure and not as verification. Labels come from
            // UsbResLabel and are written through SetMainFromDownload.
            return (key, card, pct, speed, status) => {
                if (wait == null) return;
                try {
                    // The speed suffix is shown only when the reported speed is positive.
                    string sp = speed > 0 ? ("  速度 " + FormatSpeed(speed)) : "";
                    string st = status ?? "";
                    string lab = UsbResLabel(key, card);
                    if (st.IndexOf("失败", StringComparison.Ordinal) >= 0 || st.IndexOf("✗", StringComparison.Ordinal) >= 0) {
                        wait.SetMainFromDownload(lab + "下载失败: " + st);
                    } else if (st.IndexOf("校验", StringComparison.Ordinal) >= 0) {
                        wait.SetMainFromDownload("正在校验" + lab + " " + pct + "%");
                    } else if (st.IndexOf("就绪", StringComparison.Ordinal) >= 0) {
                        wait.SetMainFromDownload(lab + " 准备就绪");
                    } else {
                        wait.SetMainFromDownload(lab + "下载中 " + pct + "%" + sp);
                    }
                } catch { }
            };
        }

        // U盘写好后: 等并行下载逐项就绪，依次复制到数据区(dataL 盘符)；取不到的跳过
        private string LmtUsbCopyStage(RoundWaitForm wait, StagingFetcher fetch, List<StagingSpec> specs, char dataL) {
            // With no fetcher, no specs or no data drive letter the method returns at once. On
            // every path it returns an empty string.
            if (fetch == null || specs == null || specs.Count == 0) return "";
            if (dataL == '\0') return "";
            try { wait.SetMain("U盘已经制作成功，等待其他文件下载"); } catch { }
            var done = new List<string>();
            // Each round copies at most one ready item, in spec order. A failed copy is logged and
            // the item is still marked done, so it is never retried.
            int rounds = 0;
            while (true) {
                rounds++;
                // The round counter caps the loop at 86400 iterations, even if items never become
                // ready.
                if (rounds > 86400) break;
                StagingSpec next = null;
                StagedResult nextRes = null;
                foreach (var sp in specs) {
                    if (done.Contains(sp.Key)) continue;
                    var res = fetch.Get(sp.Key);
                    if (res != null && res.Ok) { next = sp; nextRes = res; break; }
                }
                if (next != null) {
                    string fileName = next.FileName;
                    if (string.IsNullOrEmpty(fileName)) {
                        try { fileName = Path.GetFileName(nextRes.LocalPath); } catch { }
                    }
                    // Only the OS image goes into a subfolder. With drive 'F' and install.wim the
                    // destination is "F:\系统镜像\install.wim"; other files go to the drive root.
                    string sub = string.Equals(next.Key, "os", StringComparison.OrdinalIgnoreCase) ? "系统镜像\\" : "";
                    string who = UsbResLabel(next.Key, next.Card);
                    try {
                        if (sub.Length > 0) {
                            try { Directory.CreateDirectory(dataL + ":\\" + sub); } catch { }
                        }
                        try { wait.SetMain("正在复制 " + who + " 到U盘..."); } catch { }
                        string src = nextRes.LocalPath;
                        string dst = dataL + ":\\" + sub + fileName;
                        CopyFileWithProgress(src, dst,
                            new Action<long, long>((copied, total) => {
                                // A total of zero is treated as complete, so the caption shows
                                // 100%.
                                double frac = total > 0 ? (double)copied / total : 1d;
                                try { wait.SetMain("正在复制 " + who + " " + (int)(frac * 100d) + "%"); } catch { }
                            }),
                            new Action(() => {
                                try { wait.SetMain("正在写入U盘(请勿拔出)..."); } catch { }
                            }));
                        AppendDiag("LMT制作: " + who + " 已复制到U盘(" + dataL + ":\\" + sub + fileName + ")");
                    } catch (Exception ex) {
                        AppendDiag("!! LMT制作: 复制 " + next.Card + " 失败: " + ex.Message);
                    }
                    done.Add(next.Key);
                } else {
                    // The loop ends once every spec is done. When the fetcher has stopped running,
                    // each unfinished spec without an Ok result is logged and marked done. If
                    // specs still remain, the loop continues so that results which turned Ok
                    // meanwhile are copied.
                    if (done.Count >= specs.Count) break;
                    bool running = false;
                    try { running = fetch.Running > 0; } catch { }
                    if (!running) {
                        foreach (var sp in specs) {
                            if (done.Contains(sp.Key)) continue;
                            var res = fetch.Get(sp.Key);
                            if (res == null || !res.Ok) {
                                AppendDiag("!! LMT制作: " + sp.Card + " 未取得(跳过复制)" +
                                    (res != null && res.Note != null && res.Note.Length > 0 ? ": " + res.Note : ""));
                                done.Add(sp.Key);
                            }
                        }
                        if (done.Count < specs.Count) continue;
                        break;
                    }
                    try { wait.SetMain("U盘已经制作成功，等待其他文件下载"); } catch { }
                    int pending = 0;
                    // When nothing is pending, the caption says downloads are finished and items
                    // are waiting to be copied.
                    try { pending = fetch.PendingCount(); } catch { }
                    if (pending == 0) {
                        try { wait.SetMainFromDownload("相关文件已下载完成，等待复制"); } catch { }
                    }
                    // The 700 ms sleep happens only while waiting; after a copy the next round
                    // starts at once.
                    System.Threading.Thread.Sleep(700);
                }
            }
            return "";
        }

        // 准备阶段(单项下载)的进度回调: 直接改主文案
        private Action<string, string, int, long, string> LmtStageProgress(RoundWaitForm wait) {
            // Uses the same status-word order as LmtParallelProgress, but shows the card name
            // directly and writes through SetMain.
            return (key, card, pct, speed, status) => {
                if (wait == null) return;
                try {
                    string sp = speed > 0 ? ("  速度 " + FormatSpeed(speed)) : "";
                    string st = status ?? "";
                    if (st.IndexOf("失败", StringComparison.Ordinal) >= 0 || st.IndexOf("✗", StringComparison.Ordinal) >= 0) {
                        wait.SetMain(card + " 下载失败: " + st);
                    } else if (st.IndexOf("校验", StringComparison.Ordinal) >= 0) {
                        wait.SetMain("正在校验" + card + " " + pct + "%");
                    } else if (st.IndexOf("就绪", StringComparison.Ordinal) >= 0) {
                        wait.SetMain(card + " 准备就绪");
                    } else {
                        wait.SetMain(card + " 正在下载 " + pct + "%" + sp);
                    }
                } catch { }
            };
        }

        // 数据区资源清单: 网卡驱动、标记为U盘用的工具、所选系统镜像；本地已校验的直接复用
        private List<StagingSpec> BuildLmtDataSpecs(OsEntry selSys) {
            var specs = new List<StagingSpec>();
            try {
                // netUsb starts true, but net stays null when there is no "netdrv" entry. So the
                // driver spec is added only when that entry exists and its Usb flag is set.
                bool netUsb = true;
                PeEntry net = null;
                if (_config != null && _config.PeEntries.ContainsKey("netdrv")) {
                    net = _config.PeEntries["netdrv"];
                    netUsb = net.Usb;
                }
                if (net != null && netUsb) {
                    var nd = new StagingSpec();
                    nd.Key = "netdrv"; nd.Card = "网卡驱动"; nd.ConfigKey = "netdrv";
                    // The driver falls back to "netdrv.exe" when the configured file name is
                    // empty.
                    nd.FileName = !string.IsNullOrEmpty(net.Filename) ? net.Filename : "netdrv.exe";
                    string localNd = FindLocalPeFile(nd.FileName);
                    string ndFail = "";
                    // A local file is reused only after EnsureVerifiedLocal passes; no wait form
                    // is passed for this check.
                    if (localNd.Length > 0 &&
                        EnsureVerifiedLocal(localNd, nd.Card, (net.Links != null ? net.Links.Md5 : ""), net.Size, null, out ndFail))
                        nd.LocalPath = localNd;
                    specs.Add(nd);
                }

                if (_config != null) {
                    // Only tools with the Usb flag are added, under the key "tool:" plus the
                    // tool's Id. An unnamed tool at index i is named by position, so the third
                    // tool becomes "工具3" with file "Gongju3.exe".
                    for (int i = 0; i < _config.Tools.Count; i++) {
                        ToolEntry tool = _config.Tools[i];
                        if (tool == null || !tool.Usb) continue;
                        bool hasName = !string.IsNullOrEmpty(tool.Filename);
                        var ts = new StagingSpec();
                        ts.Key = "tool:" + tool.Id;
                        ts.Card = hasName ? tool.Filename : "工具" + (i + 1);
                        // Only tool specs carry Links directly. Their local check passes null for
                        // size, so only the MD5 is checked.
                        ts.Links = tool.Links;
                        ts.FileName = hasName ? tool.Filename : "Gongju" + (i + 1) + ".exe";
                        string localTool = FindLocalPeFile(ts.FileName);
                        string toolFail = "";
                        if (localTool.Length > 0 &&
                            EnsureVerifiedLocal(localTool, ts.Card, (tool.Links != null ? tool.Links.Md5 : ""), null, null, out toolFail))
                            ts.LocalPath = localTool;
                        specs.Add(ts);
                    }
                }

                // The OS spec takes its file name from SafeOsName, falling back to "install.wim".
                // Errors in the local lookup are ignored and the spec is still added.
                if (selSys != null) {
                    var os = new StagingSpec();
                    os.Key = "os"; os.Card = "系统镜像"; os.Os = selSys;
                    os.FileName = SafeOsName(selSys.Filename, "install.wim");
                    try {
                        string localOs = FindLocalOsFile(selSys.Filename);
                        string osFail = "";
                        if (localOs.Length > 0 &&
                            EnsureVerifiedLocal(localOs, os.Card, (selSys.Links != null ? selSys.Links.Md5 : ""), selSys.Size, null, out osFail))
                            os.LocalPath = localOs;
                    } catch { }
                    specs.Add(os);
                }
            } catch (Exception ex) {
                // An exception logs a line and returns whatever specs were built before it.
                AppendDiag("!! LMT准备: 构建数据区资源清单异常(不阻断): " + ex.Message);
            }
            return specs;
        }
    }
}

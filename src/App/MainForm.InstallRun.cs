/*
 * Runs the full-install and PE-only downloads from the form. Each start ends any previous engine
 * thread that is still alive, resets the shared progress fields, builds a new InstallEngine whose
 * callbacks post to the UI thread through InvokeUi, and runs it on a background thread. When a run
 * finishes with auto-reboot on, ShowPeConfirm sets up the PE boot entry off the UI thread. After
 * BitLockerGatePassed allows it, ShowPeConfirm sets _rebootInProgress so OnFormClosing lets the
 * form close before the reboot. The BitLocker members share _blReport, _blTimer, _blPolling and
 * _blDoneNotified: a detected need to decrypt, or a declined gate, starts a 5-second UI timer that
 * queries off-thread until decryption is no longer needed. AbortInstall sets _paused and _aborting
 * and kills the current child process, but it leaves the engine thread for the next start to end.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using ValriNo.Core;
using Bl = ValriNo.App.BitLockerHelper;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs a full install of entry on page 2. The _progValues slots are used as follows: 0
        /// speed, 1 downloaded bytes, 2 total bytes, 3 working directory, 4 percent or state word,
        /// 5 system drive name.
        /// </summary>
        private void StartInstall(OsEntry entry)
        {
            // 防重入兜底: 若上一轮引擎尚未收尾(暂停/卡住), 这里先中止并短暂收割,
            // 避免两个引擎线程并发下载。
            try
            {
                // A thread still alive here can be one left behind by AbortInstall, which does not
                // end the thread. Setting _paused and _aborting first makes its completion and
                // error paths return quietly. The child process is then killed, the thread aborted
                // and given up to 1.5 s to end.
                if (_engineThread != null && _engineThread.IsAlive)
                {
                    AppendDiag("启动新任务: 先清掉上一个引擎线程(暂停中/未结束), 防止两个引擎同时下载");
                    _paused = true;
                    _aborting = true;
                    try { ValriNo.Core.ProcessRunner.KillCurrent(); } catch { }
                    try { _engineThread.Abort(); } catch { }
                    try { _engineThread.Join(1500); } catch { }
                    AppendDiag("启动新任务: 旧引擎线程已结束=" + (_engineThread == null || !_engineThread.IsAlive));
                }
            }
            catch (Exception reEx) { AppendDiag("!! 清理旧引擎线程异常(忽略): " + reEx.Message); }

            SetPage(2); // 进度页

            // The flags are reset only after the old thread has been handled, because that thread
            // checks _aborting to skip its completion and error handling.
            _engineDone = false; _aborting = false; _verifying = false; _paused = false;
            _progPct = 0; _warnText = ""; _infoText = "正在搜集信息..."; _etaText = "";
            for (int i = 0; i < _progValues.Length; i++) _progValues[i] = "";
            // Column 3 shows the chosen download directory, or the fixed default when none is set,
            // until the engine logs its real working directory.
            _progValues[3] = (_downloadDir.Length > 0 ? _downloadDir : "D:\\KMOS");
            _progValues[5] = SysDriveName(); _progValues[4] = "0%";
            Invalidate();

            _engine = new ValriNo.Core.InstallEngine();
            // Engine callbacks run on the engine thread, so each one posts its field updates
            // through InvokeUi. A null warning clears the banner.
            _engine.SpaceWarning = delegate(string t) { InvokeUi(new MethodInvoker(delegate {
                _warnText = (t != null ? t : "");
                InvalidateDyn(); })); };
            _engine.WorkspaceOverride = _downloadDir;
            _engine.SystemTitle = entry.Title;
            _engine.InjectAgent = true;

            _engine.Log = delegate(string s)
            {
                // 诊断: 写入日志, 界面只更新工作目录
                AppendDiag("LOG " + s);
                InvokeUi(new MethodInvoker(delegate {
                    bool changed = false;
                    // Example: for a log line "工作目录: E:\Work (…)", the index moves past the
                    // five-character marker and the rest is trimmed. The text before the first
                    // space, "E:\Work", becomes column 3, and a redraw is requested only when it
                    // differs.
                    if (s.IndexOf("工作目录:", StringComparison.Ordinal) >= 0)
                    {
                        int k = s.IndexOf("工作目录:") + 5;
                        string d = s.Substring(k).Trim();
                        int sp = d.IndexOf(' ');
                        string dir = (sp > 0 ? d.Substring(0, sp) : d);
                        if (dir != _progValues[3]) { _progValues[3] = dir; changed = true; }
                    }
                    if (changed) InvalidateDyn();
                })); };
            // 进度单调不减, 永不回退
            _engine.Progress = delegate(int pct) { InvokeUi(new MethodInvoker(delegate {
                // Example: a late report of 40 arriving after 55 leaves the bar at 55.
                _progPct = Math.Max(_progPct, pct);
                InvalidateDyn(); })); };
            // 每项文件进度回调: 在「进度」列显示已下载量/速度/预计剩余时间
            _engine.ItemProgress = delegate(ValriNo.Core.ItemProgressInfo ip)
            {
                // Per-item reports set the bar percent and text columns directly. A status
                // containing the verify marker sets _verifying and the verifying word, and a ready
                // marker shows the ready word. Otherwise column 4 is the truncated percent, so
                // 37.8 shows as "37%".
                InvokeUi(new MethodInvoker(delegate {
                    if (ip.Name.Length > 0) _activeTaskName = ip.Name;
                    _verifying = (ip.StatusText.IndexOf("校验", StringComparison.Ordinal) >= 0);
                    _progPct = (int)ip.Percent;
                    _progValues[0] = FormatSpeed(ip.SpeedBps);
                    _progValues[1] = FormatBytes(ip.DoneBytes);
                    // A total of zero or less leaves the size column empty instead of showing a
                    // zero size.
                    _progValues[2] = (ip.TotalBytes > 0 ? FormatBytes(ip.TotalBytes) : "");
                    _etaText = ip.EtaText;
                    string st = ip.StatusText; _infoText = st;
                    if (st.IndexOf("校验", StringComparison.Ordinal) >= 0) _progValues[4] = "校验中";
                    else if (st.IndexOf("就绪", StringComparison.Ordinal) >= 0) _progValues[4] = "已就绪";
                    else _progValues[4] = (int)ip.Percent + "%";
                    InvalidateDyn();
                })); };
            // The engine reads _paused through this delegate; AbortInstall and the restart cleanup
            // are what set it to true.
            _engine.IsPaused = delegate() { return _paused; };

            _engine.EnableAdmin = _optMsdn[0];
            _engine.DownloadDriver = _optCommon[0];
            _engine.BackupDrivers = _optCommon[1];
            _engine.DownloadEnhance = _optCommon[2];   // 默认开启
            _engine.WipeOtherDisks = _optMsdn[2];
            _engine.UnattendAsUser = _optMsdn[3];
            _engine.InjectNvmeUsb3 = _optCommon[3];
            // This must run before the lines below read _optMore. The check array is cloned so
            // that toggling options in the UI after the start does not change the engine's copy.
            SyncOptMoreWithMsdn();
            _engine.OptMaster = _optMore;
            _engine.OptChecks = (bool[])_optMoreCheck.Clone();
            _engine.OptPowerPlan = _optMorePowerPlan;
            _engine.PeKey = PeKeys[ResolvePeIndex()];
            _engine.CurrentIndex = entry.Index;

            AppendDiag("== 开始安装系统: " + entry.Title + "  (下载目录: " + _downloadDir + ")");
            // The engine runs off the UI thread so the message loop keeps painting progress.
            // IsBackground lets the process exit without joining it.
            _engineThread = new Thread(delegate() {
                // _aborting is checked after Run returns so that a run the user left through
                // AbortInstall is not marked done. The completion fields are written from this
                // thread; the repaint, plus the PE prompt when _autoReboot is on, is posted to the
                // UI thread.
                try { _engine.Run(_config, entry); if (_aborting) return; _engineDone = true; _verifying = false; _progPct = 100; _infoText = "安装完成"; _progValues[4] = "已就绪";
                    MethodInvoker ph = delegate { Invalidate(); if (_autoReboot) { ShowPeConfirm(); } };
                    InvokeUi(ph);
                } catch (Exception ex) { _engineDone = false; _verifying = false;
                    if (_aborting) return;  // 用户返回重选: 引擎被主动中断, 不报错、不跳回
                    // A real failure is logged with the full exception and shown in a dialog, and
                    // the form then returns to home page 0.
                    AppendDiag("!! 安装失败: " + ex);
                    InvokeUi(new MethodInvoker(delegate {
                        _progValues[4] = "失败: " + ex.Message; _infoText = "安装失败";
                        Invalidate();
                        MessageBox.Show(this, "安装失败: " + ex.Message, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        SetPage(0);
                    })); }
            });
            _engineThread.IsBackground = true;
            _engineThread.Start();
        }

        /// <summary>只下载安装PE环境: 直接进度页, 不生成安装计划不改引导, 完成后若开启自动重启则让用户选择是否进入PE。</summary>
        private void StartPeOnly()
        {
            // 重选流程: 清掉旧的自动安装计划
            ClearAutoInstallPlans();
            // 同 StartInstall: 先中止上一轮仍存活(暂停中)的引擎线程, 防止两个引擎同时下载
            if (_engineThread != null && _engineThread.IsAlive)
            { _paused = true; _aborting = true; try { ValriNo.Core.ProcessRunner.KillCurrent(); } catch { } try { _engineThread.Abort(); } catch { } try { _engineThread.Join(1500); } catch { } }
            // PE-only runs use page 3, which AbortInstall maps back to the home page instead of
            // the option page.
            SetPage(3); // 只下载PE的进度页

            // This is the same reset as StartInstall. The engine below gets no install options,
            // title or entry index, since RunPeOnly takes only _config.
            _engineDone = false; _aborting = false; _verifying = false; _paused = false;
            _progPct = 0; _warnText = ""; _infoText = "正在搜集信息..."; _etaText = "";
            for (int i = 0; i < _progValues.Length; i++) _progValues[i] = "";
            _progValues[3] = (_downloadDir.Length > 0 ? _downloadDir : "D:\\KMOS");
            _progValues[5] = SysDriveName(); _progValues[4] = "0%";
            Invalidate();

            _engine = new ValriNo.Core.InstallEngine();
            _engine.SpaceWarning = delegate(string t) { InvokeUi(new MethodInvoker(delegate {
                _warnText = (t != null ? t : "");
                InvalidateDyn(); })); };
            _engine.WorkspaceOverride = _downloadDir;
            _engine.PeKey = PeKeys[ResolvePeIndex()];

            AppendDiag("== 开始下载PE: " + PeKeys[ResolvePeIndex()] + "  (下载目录: " + _downloadDir + ")");
            _engine.Log = delegate(string s)
            {
                AppendDiag("LOG " + s);
                InvokeUi(new MethodInvoker(delegate {
                    bool changed = false;
                    if (s.IndexOf("工作目录:", StringComparison.Ordinal) >= 0)
                    {
                        int k = s.IndexOf("工作目录:") + 5;
                        string d = s.Substring(k).Trim();
                        int sp = d.IndexOf(' ');
                        string dir = (sp > 0 ? d.Substring(0, sp) : d);
                        if (dir != _progValues[3]) { _progValues[3] = dir; changed = true; }
                    }
                    if (changed) InvalidateDyn();
                })); };
            // Unlike StartInstall, this page repaints the whole form with Invalidate on each
            // report instead of calling InvalidateDyn.
            _engine.Progress = delegate(int pct) { InvokeUi(new MethodInvoker(delegate {
                _progPct = Math.Max(_progPct, pct);
                Invalidate(); })); };
            _engine.ItemProgress = delegate(ValriNo.Core.ItemProgressInfo ip)
            {
                InvokeUi(new MethodInvoker(delegate {
                    if (ip.Name.Length > 0) _activeTaskName = ip.Name;
                    _verifying = (ip.StatusText.IndexOf("校验", StringComparison.Ordinal) >= 0);
                    _progPct = (int)ip.Percent;
                    _progValues[0] = FormatSpeed(ip.SpeedBps);
                    _progValues[1] = FormatBytes(ip.DoneBytes);
                    _progValues[2] = (ip.TotalBytes > 0 ? FormatBytes(ip.TotalBytes) : "");
                    _etaText = ip.EtaText;
                    string st = ip.StatusText;
                    // The status text is rewritten for this page: a downloading or verify marker
                    // becomes a fixed message with the name from PeNameLower, and anything else is
                    // shown as sent. Column 4 follows the same verify/ready/percent rule as
                    // StartInstall.
                    if (st.IndexOf("正在下载", StringComparison.Ordinal) >= 0) _infoText = "正在下载安装环境" + PeNameLower();
                    else if (st.IndexOf("校验", StringComparison.Ordinal) >= 0) _infoText = "正在校验安装环境" + PeNameLower() + " ...";
                    else _infoText = st;
                    if (st.IndexOf("校验", StringComparison.Ordinal) >= 0) _progValues[4] = "校验中";
                    else if (st.IndexOf("就绪", StringComparison.Ordinal) >= 0) _progValues[4] = "已就绪";
                    else _progValues[4] = (int)ip.Percent + "%";
                    Invalidate();
                })); };
            _engine.IsPaused = delegate() { return _paused; };

            // 只下载PE: 只跑 RunPeOnly, 不生成安装计划、不改引导
            _engineThread = new Thread(delegate() {
                try {
                    // RunPeOnly prepares only the PE files. The boot entry is set later in
                    // ShowPeConfirm, which skips WriteFinalPlan unless _page is 2.
                    _engine.RunPeOnly(_config);
                    if (_aborting) return;
                    _engineDone = true; _verifying = false; _progPct = 100; _infoText = "PE 环境准备完成!";
                    _progValues[4] = "已就绪";
                    MethodInvoker ph = delegate { Invalidate();
                        if (_autoReboot) { ShowPeConfirm(); }
                    };
                    InvokeUi(ph);
                } catch (Exception ex) { _engineDone = false; _verifying = false;
                    if (_aborting) return;  // 同上: 用户返回重选, 不误报失败/不跳回
                    AppendDiag("!! PE 准备失败: " + ex);
                    InvokeUi(new MethodInvoker(delegate {
                        _progValues[4] = "失败: " + ex.Message; _infoText = "PE 准备失败";
                        Invalidate();
                        MessageBox.Show(this, "PE 准备失败: " + ex.Message, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        SetPage(0);
                    })); }
            });
            _engineThread.IsBackground = true;
            _engineThread.Start();
        }

        /// <summary>
        /// BitLocker 加密检测。安装器并不自己解密, 只做两件事:
        /// ① 检测到需要解密时弹提示 ② 启动轮询, 磁盘尚未解密就每 5s 回查。
        /// </summary>
        private void StartBitLockerCheck()
        {
            // Query runs on the calling thread; only the logging, the notice dialog and the timer
            // start are posted to the UI thread. _blReport keeps the latest result.
            try
            {
                Bl.BlReport rep = Bl.Query();
                _blReport = rep;
                string diag = "BitLocker 检测(" + rep.Source + "): " + rep.Summary;
                InvokeUi(new MethodInvoker(delegate {
                    AppendDiag(diag);
                    // The notice is suppressed in gate test mode, but the watch below still
                    // starts, so polling runs either way.
                    if (rep.NeedDecrypt && !GateTestMode()) ShowBitLockerNotice(rep);
                    // The WinForms timer ticks only on the thread that creates it: the UI thread.
                    if (rep.NeedDecrypt) StartBitLockerWatch();
                }));
            }
            catch { /* 检测失败不影响重装流程 */ }
        }

        /// <summary>
        /// Returns true only when KMBL_GATE_TEST is exactly "1". An unset variable or a failed read
        /// gives false.
        /// </summary>
        private static bool GateTestMode()
        {
            // 测试模式下不弹阻塞对话框, 否则 UI 自动化会卡死
            try { return Environment.GetEnvironmentVariable("KMBL_GATE_TEST") == "1"; } catch { return false; }
        }

        /// <summary>启动后台轮询, 尚未解密就每 5s 查一次, 解开自动停止。</summary>
        private void StartBitLockerWatch()
        {
            try
            {
                // A second call while a timer exists does nothing, so StartBitLockerCheck and
                // BitLockerGatePassed can both start the watch without creating two timers.
                if (_blTimer != null) return;
                _blTimer = new System.Windows.Forms.Timer();
                _blTimer.Interval = 5000;   // 5 秒一查
                _blTimer.Tick += delegate { BitLockerTick(); };
                _blTimer.Start();
            }
            catch { }
        }

        /// <summary>轮询检测: 盘还加密就继续等, 解开了就停止轮询并视情况提示一次。</summary>
        private void BitLockerTick()
        {
            // _blPolling stops ticks from stacking up: while one Query is still running on the
            // thread pool, later ticks return at once. The flag is cleared in finally, or in the
            // outer catch if queuing failed.
            if (_blPolling) return;
            _blPolling = true;
            try
            {
                ThreadPool.QueueUserWorkItem(delegate {
                    try
                    {
                        Bl.BlReport rep = Bl.Query();
                        _blReport = rep;
                        // Returning here leaves the timer running, so the next tick queries again.
                        if (rep.NeedDecrypt) return;   // 还没解完, 继续轮询
                        // 解完了 —— 停止轮询, 提示一次
                        MethodInvoker done = delegate
                        {
                            // This is posted to the UI thread, where the timer was created. The
                            // message appears only if a user chose to wait at BitLockerGatePassed,
                            // and the flag is cleared first so it shows once.
                            StopBitLockerWatch();
                            AppendDiag("BitLocker 解密已完成");
                            if (_blDoneNotified)
                            {
                                _blDoneNotified = false;
                                MessageBox.Show("磁盘解密已完成, 现在可以重启继续安装了。",
                                    APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        };
                        InvokeUi(done);
                    }
                    catch { }
                    finally { _blPolling = false; }
                });
            }
            catch { _blPolling = false; }
        }

        private void StopBitLockerWatch()
        {
            // After Stop, Dispose and null, a later StartBitLockerWatch builds a new timer. If
            // disposal throws, the field is still cleared.
            try { if (_blTimer != null) { _blTimer.Stop(); _blTimer.Dispose(); _blTimer = null; } }
            catch { _blTimer = null; }
        }

        /// <summary>显示 BitLocker 加密提示; 选「是」时启动内嵌的解密工具。</summary>
        private void ShowBitLockerNotice(Bl.BlReport rep)
        {
            try
            {
                using (BitLockerNoticeForm f = new BitLockerNoticeForm(rep))
                {
                    // Only a Yes result launches the decrypt tool. Errors from the dialog or from
                    // the launch are dropped.
                    if (f.ShowDialog(this) == DialogResult.Yes)
                    {
                        try { LaunchDiskDecrypt(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>启动内嵌的磁盘解密工具: 按需释放到本地可写目录后运行。</summary>
        private void LaunchDiskDecrypt()
        {
            try
            {
                string exe = EnsureDiskDecrypt();
                // An empty path means the embedded tool could not be written out, so the user is
                // pointed to a manual copy instead.
                if (exe.Length == 0)
                {
                    MessageBox.Show("内置的磁盘解密工具释放失败, 请手动运行桌面上的「磁盘解密.exe」。",
                        APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                // With UseShellExecute false, the path is started directly as an executable, and
                // the process is not waited on.
                psi.UseShellExecute = false;
                // 工作目录放 exe 所在目录
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                Process.Start(psi);
                AppendDiag("已启动内置磁盘解密工具: " + exe);
            }
            catch (Exception ex)
            {
                AppendDiag("!! 启动磁盘解密工具失败: " + ex);
                MessageBox.Show("启动磁盘解密工具失败: " + ex.Message, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>把内嵌的 diskunlock.exe 释放到 %LOCALAPPDATA%\ValriNo\bin, 返回可用路径(失败返回空串)。
        /// 程序目录可能来自只读介质, 不能往那里写; 本地 AppData 可写。</summary>
        private static string EnsureDiskDecrypt()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ValriNo", "bin");
                Directory.CreateDirectory(dir);
                string exe = Path.Combine(dir, "磁盘解密.exe");
                // An existing non-empty copy is reused, so the resource is written out once per
                // machine and user profile.
                if (File.Exists(exe) && new FileInfo(exe).Length > 0) return exe;
                Assembly a = Assembly.GetExecutingAssembly();
                // A missing resource returns an empty string. Otherwise the resource is copied in
                // 80 KB chunks, and any I/O error also returns an empty string.
                using (Stream s = a.GetManifestResourceStream("Assets.diskunlock.exe"))
                {
                    if (s == null) return "";
                    byte[] buf = new byte[81920]; int n;
                    using (FileStream fs = new FileStream(exe, FileMode.Create, FileAccess.Write))
                    {
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                    }
                }
                return exe;
            }
            catch { return ""; }
        }

        /// <summary>在危险操作前再检一次: 仍加密就弹窗给用户选择
        /// (等待解密 vs 本次保持加密继续重装)。返回 true 表示可以继续。</summary>
        private bool BitLockerGatePassed(string phase)
        {
            // Returns true when nothing needs decrypting (also stopping any polling), when the
            // user picks Yes to reboot anyway, or when the check itself throws. It returns false
            // only after the user chose to wait. phase is logged and passed to the dialog.
            try
            {
                Bl.BlReport rep = Bl.Query();
                _blReport = rep;
                if (!rep.NeedDecrypt)
                {
                    StopBitLockerWatch();
                    return true;
                }
                AppendDiag("BitLocker 未解密完, 暂停自动重启(" + phase + "): " + rep.Summary);
                using (BitLockerRebootForm f = new BitLockerRebootForm(rep, phase))
                {
                    if (f.ShowDialog(this) == DialogResult.Yes)
                    {
                        AppendDiag("用户在加密未解开时选择立即重启");
                        return true;
                    }
                }
                AppendDiag("用户在加密未解开时选择等待, 已暂停自动重启");
                // 选等待后开始轮询, 解开后提示一次
                _blDoneNotified = true;
                StartBitLockerWatch();
                return false;
            }
            catch { return true; }
        }

        /// <summary>下载完成且用户已勾选自动重启, 弹出重启进PE确认框。
        /// 选「是」则配置 PE 引导项并重启; 否则标记为已取消进入 PE。</summary>
        private void ShowPeConfirm()
        {
            using (PeConfirmForm cfm = new PeConfirmForm())
            {
                // On Yes, the PE work runs on a new background thread. Meanwhile this UI thread
                // pumps messages in the loop below until the wait form closes, so actions posted
                // from that thread can run.
                if (cfm.ShowDialog(this) == DialogResult.Yes)
                {
                    RoundWaitForm wait = new RoundWaitForm(this, "即将重启进入PE中，请等待...");
                    wait.Show();
                    new Thread(delegate() {
                        bool retried = false;
                        // The loop runs at most twice. A first exception sleeps 1.5 s and
                        // continues; a second one shows the error. Success also reaches the break
                        // after posting the reboot step.
                        while (true)
                        {
                            try {
                                // The returned PeGuid becomes the default boot entry. The final
                                // install plan is written only when the full-install page 2 is
                                // showing.
                                ValriNo.Core.PeBootResult res = _engine.FinalizePeEnvironment(new Action<string>(delegate(string s) {}));
                                if (_page == 2) _engine.WriteFinalPlan(res);
                                string peGuid = res.PeGuid;
                                ValriNo.Core.PeBoot.SetPeDefault(peGuid, new Action<string>(delegate(string s) {}));
                                try {
                                    // The reboot step runs on the UI thread because it shows the
                                    // gate dialog and closes forms. DoEvents in the wait loop
                                    // executes it.
                                    MethodInvoker toPE = delegate {
                                        Thread.Sleep(300);
                                        bool ok = BitLockerGatePassed("安装");
                                        AppendDiag("自动重启闸门: BitLocker 通过=" + (ok ? "是" : "否"));
                                        // A refused gate closes the wait form, which ends the wait
                                        // loop. No reboot happens and _rebootInProgress stays
                                        // false.
                                        if (!ok) { try { wait.Close(); } catch { } return; }
                                        WriteReKeySilently("install");
                                        // 写盘刷盘再重启: 让脏的文件系统元数据与缓冲落盘
                                        try { KmVolumeFlush.SettleBeforeReboot(_engine == null ? "" : _engine.PeWimPath, AppendDiag); } catch { }
                                        try { Hide(); } catch { }
                                        try { wait.Close(); } catch { }
                                        // This is set before Close so OnFormClosing skips the exit
                                        // prompt and lets the form close.
                                        _rebootInProgress = true;
                                        try { Close(); } catch { }
                                        Thread.Sleep(400);
                                        ProcessRunner.RebootNow();
                                    };
                                    InvokeUi(toPE);
                                } catch {}
                            } catch(Exception ex) {
                                // 首次失败稍等后重试一次
                                if (!retried)
                                {
                                    retried = true;
                                    try { _engine.Log("配置 PE 环境失败, 稍后重试一次: " + ex); } catch { }
                                    AppendDiag("!! 配置 PE 环境失败(首次): " + ex);
                                    try { Thread.Sleep(1500); } catch { }
                                    continue;
                                }
                                AppendDiag("!! 配置 PE 环境失败(重试后): " + ex);
                                // 失败路径绝不能无声退出
                                MethodInvoker show = delegate {
                                    try { wait.Close(); } catch { }
                                    // 异常的 Message 可能为空, 这里补全类型 + 内部异常 + COM 错误码
                                    string msg = ex.Message;
                                    if (string.IsNullOrEmpty(msg)) {
                                        msg = ex.GetType().Name;
                                        if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
                                            msg = msg + " 内部: " + ex.InnerException.Message;
                                    }
                                    if (ex is System.Runtime.InteropServices.COMException cex) {
                                        msg = msg + " [HRESULT 0x" + cex.ErrorCode.ToString("X8") + "]";
                                        try {
                                            Exception mapped = System.Runtime.InteropServices.Marshal.GetExceptionForHR(cex.ErrorCode);
                                            if (mapped != null && !string.IsNullOrEmpty(mapped.Message))
                                                msg = msg + " " + mapped.Message;
                                        } catch { }
                                    }
                                    MessageBox.Show(this, "配置 PE 启动环境失败: " + msg
                                        + "\r\n\r\n若提示为病毒/威胁隔离(如 Trojan:Win32/Bearfoos.A!ml), 请:\r\n"
                                        + "1) 打开 Windows 安全中心 → 病毒和威胁防护 → 保护历史记录, 找到被隔离文件并点击\"还原\"\r\n"
                                        + "2) 本程序会自动重试一次; 仍失败请重启后再试。"
                                        + "\r\n\r\n详情已写入 %LOCALAPPDATA%\\ValriNo\\ValriNo_dl.log",
                                        APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                };
                                try { InvokeUi(show); } catch { }
                            }
                            break;
                        }
                    }){IsBackground=true}.Start();
                    // Pumps messages every 50 ms. The loop ends once the wait form is closed,
                    // whether by success, a refused gate or the error path.
                    while (!wait.IsDisposed && wait.Visible) { Application.DoEvents(); Thread.Sleep(50); }
                    try { wait.Dispose(); } catch { }
                }
                else
                {
                    // Declining leaves the prepared files in place and only marks column 4 and the
                    // info line as cancelled.
                    _progValues[4] = "已取消";
                    _infoText = "已取消进入 PE";
                    Invalidate();
                }
            }
        }

        /// <summary>返回重选: 进行中时先确认, 然后暂停后台下载(保留进度)、中止当前子进程, 回到上一页面。</summary>
        private void AbortInstall()
        {
            // The prompt appears only while a run is neither paused nor done; otherwise the method
            // goes straight back.
            if (!_paused && !_engineDone)
            {
                string taskName = _activeTaskName.Length > 0 ? _activeTaskName : "下载";
                DialogResult cfmRes = MessageBox.Show(this, taskName + "任务正在下载中，是否暂停下载并返回重选？\r\n(已下载的进度会保留)",
                    APP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (cfmRes != DialogResult.Yes)
                {
                    // 取消 -> 维持当前下载界面, 不做任何中止
                    return;
                }
            }
            AppendDiag("返回重选: 暂停后台下载(保留进度, 不中止任务)");
            // The engine thread keeps running: _paused is what it reads through IsPaused, and
            // _aborting silences its completion and error paths. The next StartInstall or
            // StartPeOnly ends it.
            _paused = true;
            _aborting = true;
            try { ValriNo.Core.ProcessRunner.KillCurrent(); } catch { }
            // Page 3, the PE-only page, returns to home page 0; the install page returns to page
            // 1.
            SetPage((_page == 3) ? 0 : 1);
        }

        /// <summary>线程安全的 UI 调用(后台线程更新进度 -> 切到 UI 线程)。
        /// 必须吞掉异常: 窗口正在关闭/已释放时跨线程 BeginInvoke 会抛 InvalidOperationException。</summary>
        private void InvokeUi(MethodInvoker action)
        {
            try {
                // 窗口正在关闭/已释放: 不再跨线程操作 UI
                if (this.IsDisposed) return;
                if (this.InvokeRequired) {
                    // BeginInvoke only posts the action, so engine-thread callers never wait for
                    // the UI.
                    this.BeginInvoke(action);
                } else {
                    // 已在 UI 线程上, 直接执行
                    action();
                }
            }
            catch
            {
                // 调用失败(如句柄尚未就绪或窗口正在关闭): 有界重试, 忽略重试阶段的任何异常
                try {
                    // This catch also receives exceptions thrown by the action itself when it ran
                    // inline. The retry polls every 10 ms for up to 200 rounds, about 2 s, until
                    // the handle exists, then posts once. Otherwise the action is dropped.
                    if (this.IsDisposed) return;
                    for (int k = 0; k < 200; k++) {
                        Thread.Sleep(10);
                        if (!this.IsDisposed && this.IsHandleCreated) {
                            try { this.BeginInvoke(action); } catch { }
                            return;
                        }
                    }
                } catch { }
            }
        }

        /// <summary>
        /// A confirmed reboot passes straight through. Otherwise the user must confirm unless
        /// Windows is shutting down, and only then is a live engine thread aborted.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // 已确认重启: 放行关闭, 不再弹「确定要退出」
            if (_rebootInProgress) { base.OnFormClosing(e); return; }
            // 退出前确认(系统关机时不问)。
            if (!_exitConfirmed && e.CloseReason != CloseReason.WindowsShutDown) {
                // LongTaskRunning only picks the wording; both messages need OK before the form
                // closes.
                bool longTask = LongTaskRunning();
                string msg = longTask
                    ? "当前正在下载或安装系统，退出将中止正在进行的任务。\r\n\r\n确定要退出吗？"
                    : "确定要退出快马一键重装系统吗？";
                if (MessageBox.Show(this, msg, APP_NAME, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) {
                    e.Cancel = true;
                    return;
                }
                // _exitConfirmed stops a second prompt when Close is called again during the same
                // exit.
                _exitConfirmed = true;   // 此次关闭确认完毕, 不在二次关闭时再问
            }
            try { if (_engineThread != null && _engineThread.IsAlive) _engineThread.Abort(); } catch {}
            base.OnFormClosing(e);
        }

        /// <summary>更新信息卡文字并重绘</summary>
        private void SetInfo(int idx, string v) {
            // Out-of-range indexes are ignored instead of throwing.
            if (idx < 0 || idx >= _infoTexts.Length) return;
            _infoTexts[idx] = v;
            try { Invalidate(); } catch {}
        }

        /// <summary>绘制咖啡杯图标</summary>
        private static void DrawCoffeeCup(Graphics g, int x, int y, int size)
        {
            Color cupFill = Color.FromArgb(178, 190, 150);   // 杯身(柔和浅灰绿)
            Color cupRim  = Color.FromArgb(214, 224, 200);   // 杯托截面
            // All sizes come from a 52-unit design scaled by s. At size 52, s is 1, giving a
            // 42-wide top, a 34-wide base, an 11-high band and a base radius of 17; the base
            // starts 4 px in from the left.
            float s = size / 52f;

            int w = (int)(42f * s), h = (int)(34f * s), band = (int)(11f * s);
            int cupX = x, cupY = y + (int)(3f * s);
            int baseTopX = cupX + (w - h) / 2, r = h / 2;

            using (SolidBrush br = new SolidBrush(cupFill))
            using (Pen sp = new Pen(Color.FromArgb(196, 209, 180), Math.Max(1.8f, 2f * s)))
            {
                sp.StartCap = LineCap.Round; sp.EndCap = LineCap.Round;

                // —— 蒸汽 2 条,弯的弧线 ——
                int steamH = (int)(18f * s); int amp = (int)(3f * s);
                int topY = cupY - (int)(2f * s);
                // Two steam curves start 13 and 29 units from the left. Each has nine points
                // rising steamH above the cup top, offset sideways by amp·sin(t·3π), one and a
                // half waves, and DrawCurve smooths them.
                for (int k = 0; k < 2; k++)
                {
                    int bx = cupX + (int)((13 + k * 16) * s);
                    Point[] pts = new Point[9];
                    for (int i = 0; i <= 8; i++)
                    {
                        double t = i / 8.0;
                        int py = topY - (int)(steamH * t);
                        int px = bx + (int)(amp * Math.Sin(t * Math.PI * 3));
                        pts[i] = new Point(px, py);
                    }
                    g.DrawCurve(sp, pts);
                }

                // —— 把手(右侧圆环,挂在杯身右外侧)——
                int hs = (int)(17f * s);
                // The handle ring overlaps the cup's right edge by 7 units. It is drawn before the
                // body, so the body fill covers its inner part.
                int hx = cupX + w - (int)(7f * s);
                int hyy = cupY + (int)(2f * s);
                using (Pen handlePen = new Pen(cupFill, Math.Max(2.4f, 3.8f * s)))
                    g.DrawEllipse(handlePen, hx, hyy, hs, hs);

                // —— 托盘(很宽的椭圆截面,在杯身下方)——
                int trayTop = cupY + band + r;
                // trayTop is the lowest point of the base arc; at size 52 it is y + 3 + 11 + 17 =
                // y + 31. The tray is 4 units wider than the cup on each side.
                using (SolidBrush tray = new SolidBrush(cupRim)) g.FillEllipse(tray, cupX - (int)(4f * s), trayTop, w + (int)(8f * s), (int)(7f * s));

                // —— 杯身梯形 + 底部半圆 ——
                using (GraphicsPath path = new GraphicsPath())
                {
                    // The outline runs along the top edge left to right, down the right slope,
                    // along the lower half-ellipse arc from 0° to 180° centred on cupY + band,
                    // then up the left slope. When h is odd, the arc height 2r is one pixel less
                    // than its width h.
                    path.AddLine(cupX, cupY, cupX + w, cupY);
                    path.AddLine(cupX + w, cupY, baseTopX + h, cupY + band);
                    path.AddArc(baseTopX, cupY + band - r, h, r * 2, 0, 180);
                    path.AddLine(baseTopX, cupY + band, cupX, cupY);
                    path.CloseFigure();
                    g.FillPath(br, path);
                }
            }
        }

        /// <summary>主页提示文字, 更新后立即重绘</summary>
        private void SetStatus(string v) {
            _statusText = v;
            try { InvalidateDyn(); } catch {}
        }

        /// <summary>按联网/VIP 实际状态刷新主页提示文字</summary>
        private void RefreshHomeStatus()
        {
            try
            {
                // The status stays blank until the VIP state is known and while VipGateOn is true;
                // only after that does it report the network state from _netOk.
                if (!_vipKnown) { SetStatus(""); return; }
                if (VipGateOn) { SetStatus(""); return; }
                SetStatus("恭喜, " + (_netOk ? "网络畅通" : "网络未连接") + ", 点击「安装系统」开始一键安装。");
            }
            catch { }
        }
    }
}

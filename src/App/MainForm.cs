/*
 * Main window of a borderless, fixed-size desktop tool that reinstalls the system, makes USB and
 * ISO boot media, and shows a VIP passphrase gate. The constructor loads images, creates timers
 * and wires mouse and keyboard handlers, then does first USB scans. OnShown queues independent
 * thread-pool jobs: system info, configuration, engine warm-up, local PE state, BitLocker and
 * partition checks, and a version check with retries. Background results reach the UI through
 * BeginInvoke or InvokeUi, followed by Invalidate. The flags _forceShown and _softVerTried are
 * shared by the startup version check and the 30-second fallback timer, so that the forced-update
 * dialog appears at most once and polling stops after the first completed check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ValriNo.Core;
using Timer = System.Windows.Forms.Timer;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        // ---- constants / layout ----
        const string APP_NAME = "快马一键重装系统";
        /// <summary>
        /// Client size in pixels, applied as ClientSize in the constructor; AutoScaleMode is None,
        /// so it is not rescaled.
        /// </summary>
        const int W = 900, H = 580;
        const int SideW = 100, CY = 120;

        // ---- images ----
        Image _banner, _bannerScaled;
        /// <summary>
        /// One slot per navigation entry; off and on images use the same index order, which the
        /// constructor fills as 0..3.
        /// </summary>
        Image[] _navOff = new Image[4], _navOn = new Image[4];
        Image _imgMin, _imgClose, _rowLogo, _imgInstall, _imgPE;
        Image _icLossless, _icInit, _icLocalPe, _icLocalPeOff, _icIso, _icHot;

        // ---- state ----
        string[] _infoTexts = new string[10];
        string _statusText = "";
        string _downloadDir = "";
        bool _cfgOk;

        // ----VIP 口令门----
        string _vipPwd = "", _vipInput = "";
        /// <summary>
        /// Passphrase-gate flags set by LoadConfig; _vipKnown becomes true once the password
        /// decision is made, including when loading it fails.
        /// </summary>
        bool _vipUnlocked, _vipFocus, _vipBad, _vipKnown, _vipTyped;
        int _phNav = -1; string _placeholderTitle = "", _placeholderTip = "";

        // ---- USB sig + ISO ----
        string _lastUsbSig = "";
        TextBox _isoPath;
        string _usbDrives = "";
        Timer _usbScanTimer;
        Timer _blinkSoftVerTimer;
        int _blinkSoftVerLastPhase = -1, _vipCaretLastPhase = -1;
        /// <summary>
        /// Starts at MinValue so the first Activated event always passes the 1200 ms throttle.
        /// </summary>
        DateTime _lastActivateScan = DateTime.MinValue;
        string _usbRowSigShown = "";
        DateTime _lastCfgPull = DateTime.MinValue;
        bool _usbNoLetterEnabled = true;

        // ---- 悬停贴纸 ----
        readonly Rectangle[] _tipRc = new Rectangle[32];
        readonly string[] _tipTxt = new string[32];
        int _tipCount;
        ToolTip _tipBox;
        /// <summary>
        /// Text of the tooltip now on screen, so moving inside the same region does not re-show it.
        /// </summary>
        string _tipShowing = "";
        readonly List<UsbDev> _usbDevs = new List<UsbDev>();
        readonly List<OsEntry> _usbSysList = new List<OsEntry>();
        int _usbSysSel = -1;
        bool _bkGho = true;
        string _bkBackupPath = "", _bkRestorePath = "";
        bool _bkBackupDriver = true, _bkAuto = true;
        int _bkPe = 2;
        bool _dbOverwriteL = true, _dbOverwriteR = true;
        string _dbDir = "";
        KmConfig _config;
        string _cfgSource = "";
        KmSoftVersionInfo _softVer;
        KmUpdateInfo _softUpd;
        /// <summary>
        /// Guards against a second forced-update dialog, whether the startup check or
        /// ForceCheckTick finds the update.
        /// </summary>
        bool _forceShown;
        Timer _forceCheckTimer;
        /// <summary>
        /// Set once a version check has finished; ForceCheckTick then stops its timer for good.
        /// </summary>
        bool _softVerTried;
        /// <summary>
        /// Six category lists; LoadConfig fills 0 to 4 (win10, win11, win8, win7, other), and index
        /// 5 stays empty.
        /// </summary>
        List<OsEntry>[] _cats = new List<OsEntry>[6];
        /// <summary>
        /// LoadConfig sets this to 0 when physical memory is below 2 GiB.
        /// </summary>
        int _pe = 1;
        /// <summary>
        /// -1 means no row is selected; LoadConfig resets the scroll to 0.
        /// </summary>
        int _selRow = -1, _scroll;
        bool[] _optCommon = { true, true, true, true };
        bool[] _optMsdn = { true, true, false, false };
        bool _optMore = true;
        readonly bool[] _optMoreCheck = { true, false, false, false, false, false, false, false,
                                          true, false, true, false, false, false, true };
        bool _autoReboot = true;
        string _warnText = "";
        string _infoText = "正在搜集信息...";
        string _activeTaskName = "下载";
        /// <summary>
        /// Labels and values are parallel, six entries each.
        /// </summary>
        string[] _progLabels = { "下载速度:", "已经下载:", "文件大小:", "下载路径:", "当前状态:", "安装位置:" };
        string[] _progValues = new string[6];
        string _etaText = "";
        int _hoverNav = -1;
        Rectangle _rcManual = new Rectangle(452, 455, 60, 20);
        bool _paintClipFull = true;
        /// <summary>
        /// Set just before Environment.Exit in ShowForcedUpdate.
        /// </summary>
        bool _exitConfirmed;

        // ================= GenIso =================
        void GenIsoClick()
        {
            // A null Text is treated as empty, and surrounding spaces are ignored.
            string target = (_isoPath.Text != null) ? _isoPath.Text.Trim() : "";
            if (target.Length == 0)
            {
                MessageBox.Show("请先填写 ISO 保存路径。", "生成ISO",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // An old image at the target is removed first; a failed delete is ignored and
            // IsoMaker.Make runs anyway.
            try { if (File.Exists(target)) File.Delete(target); }
            catch { }

            RoundWaitForm wait = new RoundWaitForm(this, "正在生成可启动ISO镜像，请等待...");
            wait.Show();
            // The build runs on a background thread, so it will not keep the process alive if the
            // window closes.
            new Thread(new ThreadStart(delegate
            {
                try
                {
                    IsoMaker.Make(target);
                    // The two posts run in order on the UI thread: the wait form closes, then
                    // Explorer opens with the new file selected, if it exists.
                    BeginInvoke(new MethodInvoker(delegate { wait.Close(); }));
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        try { if (File.Exists(target)) Process.Start("explorer.exe", "/select,\"" + target + "\""); }
                        catch { }
                    }));
                }
                catch (Exception ex)
                {
                    // The friendly message is built on the worker thread; the error box is shown
                    // on the UI thread after the wait form closes.
                    string detail = TaskRunner.FriendlyError(ex);
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        wait.Close();
                        MessageBox.Show("生成ISO失败：\n" + detail, "生成ISO",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            })) { IsBackground = true }.Start();
            // Keeps the UI thread pumping messages every 50 ms until the wait form closes. The
            // method therefore blocks like a modal call while the BeginInvoke callbacks above
            // still run.
            while (!wait.IsDisposed && wait.Visible)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            try { wait.Dispose(); } catch { }
        }

        // ================= 悬停贴纸 =================
        void UpdateHoverTip(Point p)
        {
            try
            {
                string hit = "";
                // First matching region wins; the bound also stops at the array size in case
                // _tipCount is larger.
                for (int i = 0; i < _tipCount && i < _tipRc.Length; i++)
                {
                    if (_tipRc[i].Width <= 0) continue;
                    if (!_tipRc[i].Contains(p)) continue;
                    hit = _tipTxt[i] ?? ""; break;
                }
                // No change since the last move, including staying outside every region, so
                // nothing is done.
                if (hit == _tipShowing) return;
                if (hit.Length == 0)
                {
                    if (_tipBox != null) _tipBox.Hide(this);
                    _tipShowing = ""; return;
                }
                // The ToolTip is created lazily on first use: 250 ms initial delay, shown for 20
                // seconds, shown even when the form is inactive.
                if (_tipBox == null)
                {
                    _tipBox = new ToolTip();
                    _tipBox.InitialDelay = 250;
                    _tipBox.ReshowDelay = 100;
                    _tipBox.AutoPopDelay = 20000;
                    _tipBox.ShowAlways = true;
                }
                // Hiding first makes the tooltip move to the new spot, 16 px right and 22 px below
                // the cursor.
                _tipBox.Hide(this);
                _tipBox.Show(hit, this, p.X + 16, p.Y + 22, 20000);
                _tipShowing = hit;
            }
            catch { }
        }

        // 卷标不是设备型号(通用名/盘符/本工具卷标)时返回 true
        static bool IsVolumeLabelNotModel(string s)
        {
            // Null or blank labels count as "not a model", so UsbDevName returns empty.
            if (string.IsNullOrEmpty(s)) return true;
            string t = s.Trim();
            if (t.Length == 0) return true;
            if (t == "可移动磁盘" || t == "移动硬盘" || t == "本地磁盘" || t == "U盘" || t == "USB"
                || t.IndexOf("可移动", StringComparison.Ordinal) >= 0) return true;
            // Matches drive-letter labels of two or three characters with a colon second, such as
            // "E:" or "E:\".
            if (t.Length <= 3 && t.Length >= 2 && t[1] == ':') return true;
            string up = t.ToUpperInvariant();
            // Case-insensitive prefix test; "km_pe2" becomes "KM_PE2" and matches.
            if (up == "KM_PE" || up.StartsWith("KM_PE")) return true;
            if (t.IndexOf("galsavo", StringComparison.Ordinal) >= 0) return true;
            if (t.IndexOf("装机助手", StringComparison.Ordinal) >= 0) return true;
            return false;
        }
        /// <summary>
        /// Returns the trimmed model only when it looks like a real device name; a null Model hits
        /// the first check in IsVolumeLabelNotModel, so Trim is never called on null.
        /// </summary>
        static string UsbDevName(UsbDev u)
        {
            if (!IsVolumeLabelNotModel(u.Model)) return u.Model.Trim();
            return "";
        }

        public MainForm()
        {
            Text = APP_NAME;
            try
            {
                // Starts FmtPromptGuard with AppendDiag as its log sink; failure is ignored so the
                // window still opens.
                FmtPromptGuard.EnsureStarted(delegate(string s) { AppendDiag(s); });
            }
            catch { }
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(W, H);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ClrPageBg;
            DoubleBuffered = true;
            // KeyPreview lets the form see keys before child controls such as the ISO path box.
            // When HandleVipKey consumes a key, it is suppressed so the control does not also
            // receive it.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                try { if (HandleVipKey(e)) { e.SuppressKeyPress = true; e.Handled = true; } }
                catch { }
            };
            try { Icon a = KmAppIcon.Load(); if (a != null) Icon = a; }
            catch { }
            // The USB scan timer is only configured here; its interval comes from USBSCAN_MS.
            _usbScanTimer = new Timer();
            _usbScanTimer.Interval = USBSCAN_MS;
            _usbScanTimer.Tick += delegate { UsbScanTick(); };
            _blinkSoftVerTimer = new Timer();
            // The 250 ms blink timer starts at once and runs for the form's lifetime.
            _blinkSoftVerTimer.Interval = 250;
            _blinkSoftVerTimer.Tick += delegate { SoftVerBlinkTick(); };
            _blinkSoftVerTimer.Start();
            Activated += delegate
            {
                try
                {
                    // Activations within 1200 ms of the last handled one are ignored; otherwise
                    // only the content area is repainted.
                    if ((DateTime.Now - _lastActivateScan).TotalMilliseconds < 1200) return;
                    _lastActivateScan = DateTime.Now;
                    try { this.Invalidate(RcContent); } catch { }
                }
                catch { }
            };
            _banner = LoadImg("banner.png");
            try
            {
                if (_banner != null)
                {
                    // The banner is pre-scaled once to 800x120 with bicubic filtering so painting
                    // need not rescale it; on failure _bannerScaled stays null.
                    Bitmap bmp = new Bitmap(800, 120);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(_banner, 0, 0, 800, 120);
                    }
                    _bannerScaled = bmp;
                }
            }
            catch { }
            _navOff[0] = LoadImg("nav_yijian_off.png"); _navOff[1] = LoadImg("nav_upan_off.png");
            _navOff[2] = LoadImg("nav_beifen_off.png"); _navOff[3] = LoadImg("nav_ziliao_off.png");
            _navOn[0] = LoadImg("nav_yijian_on.png"); _navOn[1] = LoadImg("nav_upan_on.png");
            _navOn[2] = LoadImg("nav_beifen_on.png"); _navOn[3] = LoadImg("nav_ziliao_on.png");
            _imgMin = LoadImg("btn_min.png"); _imgClose = LoadImg("btn_close.png");
            _rowLogo = LoadImg("row_logo.png");
            _imgInstall = LoadImg("btn_install.png"); _imgPE = LoadImg("btn_pe.png");
            _icLossless = LoadImg("ic_lossless.png"); _icInit = LoadImg("ic_init.png");
            _icLocalPe = LoadImg("ic_localpe.png"); _icLocalPeOff = LoadImg("ic_localpe_off.png");
            _icIso = LoadImg("ic_iso.png"); _icHot = LoadImg("ic_hotkey.png");
            MouseDown += OnFormMouseDown; MouseMove += OnFormMouseMove;
            MouseUp += delegate(object s, MouseEventArgs e) { };
            MouseWheel += OnFormMouseWheel;
            // Leaving the form clears the nav hover highlight and repaints.
            MouseLeave += delegate { _hoverNav = -1; Invalidate(); };
            // Each scan has its own try, so a failure in the fast scan does not skip the drive
            // scan; BuildIsoControls runs unguarded afterward.
            try { ScanUsbFast(); } catch { }
            try { ScanUsbDrives(); } catch { }
            BuildIsoControls();
        }

        // 强制更新兜底: 首次检测完成前补检, 完成后即永久停止
        void ForceCheckTick()
        {
            if (_forceShown || IsDisposed) return;
            // The startup check already finished, so the fallback timer is stopped and never polls
            // again.
            if (_softVerTried)
            {
                try { _forceCheckTimer.Stop(); } catch { }
                return;
            }
            // The network check runs on a pool thread so the UI timer does not block; the flags
            // are checked again because the startup check may finish in the meantime.
            ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                try
                {
                    if (_forceShown || _softVerTried) return;
                    KmSoftVersionInfo v = KmSoftVersion.Resolve();
                    KmUpdateInfo up = KmSoftVersion.ResolveUpdate(v);
                    _softUpd = up;
                    // Any completed check ends polling, whatever the update result.
                    _softVerTried = true;     // 成功(即使无更新/强更新)一律结束轮询
                    try { _forceCheckTimer.Stop(); } catch { }
                    AppendDiag("版本检测: 兜底补检完成(此后再不检测) force=" + ((up != null && up.Force) ? "1" : "0"));
                    // The dialog appears only for a successful reply that both forces and offers
                    // an update, and only if none was shown yet.
                    if (up != null && up.Ok && up.Force && up.HasUpdate && !_forceShown)
                    {
                        _forceShown = true;
                        KmUpdateBox.XLog("强制更新: 补次检查命中 force=true, 现在弹窗");
                        try { InvokeUi(new MethodInvoker(delegate { ShowForcedUpdate(up); })); } catch { }
                    }
                }
                catch { }
            });
        }

        // ---- 强制更新弹窗: 选择退出或安装时结束进程 ----
        void ShowForcedUpdate(KmUpdateInfo u)
        {
            try
            {
                bool exitNow, doInstall;
                // Modal dialog; choosing either exit or install ends the process with code 0.
                KmUpdateBox.ShowUpdateEx(this, u, true, out exitNow, out doInstall);
                if (exitNow || doInstall)
                {
                    _exitConfirmed = true;
                    try { Environment.Exit(0); } catch { }
                }
            }
            catch { }
        }


        // ================= show/probe =================
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // The self test runs when the variable exists with any value, even an empty one.
                if (Environment.GetEnvironmentVariable("KM_USB_DONEUI") != null)
                    RunUsbDoneUiSelfTest();
            }
            catch { }
            try { ScanUsbFast(); } catch { }
            // Each job is queued separately with no ordering between them, so none may rely on
            // another having finished.
            try { ThreadPool.QueueUserWorkItem(delegate { LoadSystemInfo(); }); } catch { }
            try { ThreadPool.QueueUserWorkItem(delegate { LoadConfig(); }); } catch { }
            // 启动预热 aria2(下载引擎) + 7za(解压引擎)
            try { ThreadPool.QueueUserWorkItem(delegate { StartupWarmup(); }); } catch { }
            try
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // After the local PE state is refreshed on the pool thread, the content area
                    // is repainted on the UI thread.
                    try { RefreshLocalPeState(); } catch { }
                    try { InvokeUi(new MethodInvoker(delegate { try { this.Invalidate(RcContent); } catch { } })); } catch { }
                });
            }
            catch { }
            try { ThreadPool.QueueUserWorkItem(delegate { StartBitLockerCheck(); }); } catch { }
            try
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        // Counts ready fixed drives. With only C: the count is 1, so the
                        // two-partition warning is shown on the UI thread.
                        int fixedCount = 0;
                        foreach (DriveInfo di in DriveInfo.GetDrives())
                        {
                            try { if (di.DriveType == DriveType.Fixed && di.IsReady) fixedCount++; } catch { }
                        }
                        if (fixedCount <= 1)
                        {
                            try
                            {
                                InvokeUi(new MethodInvoker(delegate
                                {
                                    KmConfirmBox.Alert(this, "提示", "一键重装系统必须要2个分区才能安装，请使用U盘安装系统！\r\n\r\n或一键进入PE后，联网分区在线安装！");
                                }));
                            }
                            catch { }
                        }
                    }
                    catch { }
                });
            }
            catch { }
            // 强制更新兜底: 30 秒轮询, 首次检测完成后停止
            try
            {
                // The fallback check runs every 30 seconds until a version check completes.
                _forceCheckTimer = new System.Windows.Forms.Timer();
                _forceCheckTimer.Interval = 30000;
                _forceCheckTimer.Tick += delegate { try { ForceCheckTick(); } catch { } };
                _forceCheckTimer.Start();
            }
            catch { }
            // 后台判定本地版本并检查更新: 最多 3 次, 失败间隔 10 秒
            try
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        KmSoftVersionInfo v = null;
                        KmUpdateInfo upInfo = null;
                        // At most three tries; success means a non-null, Ok result. An exception
                        // leaves upInfo null, and the 10 s sleep happens only between tries, so
                        // waiting adds at most 20 seconds.
                        for (int atAttempt = 1; atAttempt <= 3; atAttempt++)
                        {
                            try
                            {
                                v = KmSoftVersion.Resolve();
                                upInfo = KmSoftVersion.ResolveUpdate(v);
                            }
                            catch { upInfo = null; }
                            if (upInfo != null && upInfo.Ok) break;   // 成功 -> 停止重试
                            KmUpdateBox.XLog("启动检查更新: 第 " + atAttempt + " 次失败("
                                + (upInfo == null ? "null" : upInfo.Error) + "), 10 秒后重试");
                            if (atAttempt < 3) Thread.Sleep(10000);
                        }
                        // The last result is stored even when all tries failed, as null or with Ok
                        // false.
                        _softUpd = upInfo;
                        try
                        {
                            AppendDiag("软件版本判定: 本地版本=[" + (v == null ? "" : v.MatchedVersion)
                                + "] 本地MD5=[" + (v == null ? "" : v.SelfMd5)
                                + "] 版本条数=" + (v == null ? 0 : v.Count)
                                + " 平台最新=[" + (upInfo == null ? "" : upInfo.LatestVersion)
                                + "] 平台hasUpdate=" + (upInfo == null ? "?" : (upInfo.ServerHasUpdate ? "1" : "0"))
                                + " 本次是否提示更新=" + (upInfo == null ? "?" : (upInfo.HasUpdate ? "1" : "0"))
                                + " 原因=[" + (upInfo == null ? "" : upInfo.UpdateReason)
                                + "] 错误=[" + (upInfo == null ? "" : upInfo.Error)
                                + "] versions详情=[" + KmSoftVersion.LastVersionDiag + "]");
                        }
                        catch { }
                        // 强制更新: 主线程弹更新框
                        if (upInfo != null && upInfo.Ok && upInfo.Force && upInfo.HasUpdate && !_forceShown)
                        {
                            _forceShown = true;
                            try { InvokeUi(new MethodInvoker(delegate { ShowForcedUpdate(upInfo); })); } catch { }
                        }
                        // Marks the check done, stores the version, stops the fallback timer and
                        // repaints so version-dependent UI updates.
                        _softVerTried = true;
                        _softVer = v;
                        try { if (_forceCheckTimer != null) _forceCheckTimer.Stop(); } catch { }
                        try { InvokeUi(new MethodInvoker(delegate { Invalidate(); })); } catch { }
                        try { ProvisionSelfCopyAndShortcut(""); } catch { }
                    }
                    catch { }
                });
            }
            catch { }
            try
            {
                // In gate test mode, BitLockerGatePassed runs on the UI thread after 2.5 seconds,
                // without user input.
                if (GateTestMode())
                {
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { Thread.Sleep(2500); } catch { }
                        InvokeUi(new MethodInvoker(delegate { BitLockerGatePassed("安装"); }));
                    });
                }
            }
            catch { }
            Invalidate();
        }

        // 软件启动预热: 提前准备下载引擎(aria2)与解压引擎(7za)
        void StartupWarmup()
        {
            try
            {
                // Without a configured download folder, the system drive root is used, and "C:\"
                // if that cannot be read.
                string dlDir = _downloadDir;
                if (dlDir == null || dlDir.Length == 0)
                {
                    try { dlDir = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); } catch { }
                    if (dlDir == null || dlDir.Length == 0) dlDir = "C:\\";
                }
                Action<string> wl = delegate(string s) { AppendDiag("预热 " + s); };
                // A null path from EnsureAria2 is logged as not found, not treated as an error.
                string ariaPath = Aria2Downloader.EnsureAria2(dlDir, wl);
                AppendDiag("aria2 已就绪: " + (ariaPath ?? "(未找到)"));
            }
            catch (Exception ex) { AppendDiag("aria2 预热失败: " + ex.Message); }
            try
            {
                // Separate try, so an aria2 failure does not stop 7za from being prepared.
                string zpath = EnsureSevenZip();
                AppendDiag("7za 已就绪: " + (zpath == null || zpath.Length == 0 ? "(未释放)" : zpath));
            }
            catch (Exception ex) { AppendDiag("7za 预热失败: " + ex.Message); }
        }


        // 诊断日志: 环境变量 KMRE_DIAG=1 时写到 %LOCALAPPDATA%\ValriNo\ValriNo_dl.log, 否则不写
        static string DiagLogPath()
        {
            try
            {
                // The process variable is checked first, then the machine-level one; only the
                // exact value "1" turns logging on, and an empty return means off.
                bool diagOn = (Environment.GetEnvironmentVariable("KMRE_DIAG") == "1");
                if (!diagOn)
                {
                    try { diagOn = (Environment.GetEnvironmentVariable("KMRE_DIAG", EnvironmentVariableTarget.Machine) == "1"); }
                    catch { }
                }
                if (!diagOn) return "";
                // The log folder is LocalApplicationData\ValriNo.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriNo");
                try { Directory.CreateDirectory(dir); } catch { }
                return Path.Combine(dir, "ValriNo_dl.log");
            }
            catch { return ""; }
        }
        void AppendDiag(string s)
        {
            try
            {
                // The path is resolved on every call, so the variable is re-read each time.
                string p = DiagLogPath();
                if (p.Length == 0) return;
                // On the first write of a run, _diagReset flips, the old log is deleted and a
                // header line is written; later calls only append.
                if (!_diagReset) { _diagReset = true; try { File.Delete(p); } catch { }
                    try { File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "== KM一键重装 诊断日志(本次运行) ==\r\n", Encoding.UTF8); } catch { } }
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        // 直接进入PE时, 清掉残留在各盘根目录的自动安装计划文件
        void ClearAutoInstallPlans()
        {
            int c = 0;
            try
            {
                // Checks the system drive root, the download folder and every ready fixed drive. A
                // root seen twice is not counted twice, because the file is gone after the first
                // delete.
                string sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                c += DelPlan(sysRoot);
                if (_downloadDir != null && _downloadDir.Length > 0) c += DelPlan(_downloadDir);
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    try { if (di.DriveType == DriveType.Fixed && di.IsReady) c += DelPlan(di.RootDirectory.FullName); } catch { }
                }
            }
            catch { }
            // Logs only when at least one file was removed.
            if (c > 0) AppendDiag("直接进入PE: 已删除 " + c + " 个自动安装计划文件");
        }
        static int DelPlan(string dirOrFile)
        {
            int n = 0;
            try
            {
                string root = dirOrFile;
                // Adds a trailing backslash, so "D:" becomes "D:\AutoInstall.ini" and "D:\dl"
                // becomes "D:\dl\AutoInstall.ini".
                if (root.Length > 0 && root[root.Length - 1] != '\\') root += "\\";
                string pc = root + "AutoInstall.ini";
                if (File.Exists(pc)) { File.Delete(pc); n++; }
                // 若有人把它当成单个文件路径传入(非根目录)
                if (!File.Exists(pc) && File.Exists(dirOrFile)) { File.Delete(dirOrFile); n++; }
            }
            catch { }
            // Number of files deleted, 0 to 2.
            return n;
        }

        void LoadConfig()
        {
            string originalSrc = "";
            string originalErr = "";
            bool originalOk = false;
            try
            {
                // A load counts as clean only with a non-null config and an empty error string.
                _config = KmConfigSource.Load(null, null, out originalSrc, out originalErr);
                originalOk = (_config != null && string.IsNullOrEmpty(originalErr));
            }
            catch { }
            // Falls back to an empty config so the code below never sees null.
            if (_config == null) _config = new KmConfig();
            _cfgSource = (originalSrc == null) ? "" : originalSrc;
            // 启动网关(all): 强制一次性取前端配置+功能开关
            try { KmApiClient.FetchStartupOnce(null); } catch (Exception fe) { AppendDiag("!! 启动网关(all)请求失败: " + fe.Message); }
            // Reports whether the one-time startup fetch succeeded.
            AppendDiag("启动网关: 已发 1 次 all(含 meta+config), 配置/反馈开关共用; " + (KmApiClient.StartupFetched ? "成功" : "失败(将各自补发)"));
            try
            {
                // 问题反馈入口显示开关: 取 meta.feedbackEnabled, 开启才显示。
                bool fkOn = new KmApiClient().FetchFeedbackEnabled();
                // The feedback switch is overwritten only when the fetch succeeds; if it throws,
                // the loaded config value stays.
                _config.ShowFeedback = fkOn;
                _config.ShowFeedbackRaw = fkOn ? "1(meta)" : "0(meta)";
                AppendDiag("问题反馈开关(平台 meta." + "feedbackEnabled" + "): "
                      + (fkOn ? "开启 -> 显示按钮" : "关闭 -> 隐藏按钮"));
            }
            catch (Exception fe) { AppendDiag("!! 取问题反馈开关失败(按隐藏处理): " + fe.Message); }
            // VIP 口令门: 加载密码(空=不启用); 启用且未解锁则落口令门.
            try
            {
                string vpRaw = (_config == null) ? "" : _config.VipPassword;
                // Surrounding spaces and quotes are stripped, so " \"abc\" " becomes abc.
                string vp = (vpRaw == null) ? "" : vpRaw.Trim().Trim('"');
                // Recorded before _vipPwd is overwritten, so a reload can tell a first load from a
                // repeat.
                bool firstLoad = (_vipPwd == null || _vipPwd.Length == 0);
                _vipPwd = vp;                 // 服务端密码重加载(启动/重试)即最新值
                _vipTyped = false;
                // An empty password turns the gate off and clears its unlocked, error and focus
                // flags.
                if (vp.Length == 0)
                {
                    _vipUnlocked = false; _vipBad = false; _vipFocus = false;   // 关闭口令
                }
                else if (!_vipUnlocked)
                {
                    // The gate is on and still locked, so earlier input and the error mark are
                    // cleared and input focus is given to the gate.
                    _vipInput = ""; _vipBad = false;   // 启用 & 未解锁: 清空旧口令/提示
                    if (firstLoad || !_vipFocus) _vipFocus = true;
                }
                _vipKnown = true;             // 口令判定已完成, 可正常门控
                AppendDiag("VIP口令门: " + (vp.Length == 0 ? "未设置密码(直接可用)" : "已启用(需输入密码)"));
                // Refreshes the home status now that the gate state is known.
                RefreshHomeStatus();
                try
                {
                    if (_vipFocus)
                    {
                        MethodInvoker act = delegate
                        {
                            // 把口令窗口激活到前台
                            try { this.Activate(); } catch { }
                        };
                        // LoadConfig runs on a pool thread, so the window is activated through
                        // BeginInvoke on the UI thread.
                        this.BeginInvoke(act);
                    }
                }
                catch { }
            }
            catch { _vipPwd = ""; _vipKnown = true; }  // 获取失败=未设置密码, 保持可用
            // Category lists are rebuilt on each call, dropping any previous entries.
            for (int i = 0; i < 6; i++) _cats[i] = new List<OsEntry>();
            foreach (OsEntry e in _config.OsEntries)
            {
                string b = (e.OsBuild == null) ? "" : e.OsBuild.ToLowerInvariant();
                // Matched by lowercase substring, in order. "Win11_23H2" goes to 1, a null build
                // to 4, and a build naming both win10 and win11 to 0.
                int idx = b.Contains("win10") ? 0 : b.Contains("win11") ? 1
                        : b.Contains("win8") ? 2 : b.Contains("win7") ? 3 : 4;
                _cats[idx].Add(e);
            }
            // The first row is preselected only when the win10 category has entries.
            if (_cats[0].Count > 0) _selRow = 0; else _selRow = -1;
            _scroll = 0;
            // Config counts as usable if it loaded cleanly or still has at least one OS entry.
            _cfgOk = originalOk || (_config.OsEntries.Count > 0);
            {   // 物理内存 < 2GB 自动定法 7PE
                try
                {
                    ulong totalMem = SysMemory.TotalBytes;
                    // The threshold is 2,147,483,648 bytes (2 GiB); 0 means unknown and is
                    // skipped. With 1.5 GB installed, _pe becomes 0.
                    if (totalMem > 0 && totalMem < (uint)1048576 * 2048 && _pe != 0)
                    {
                        _pe = 0;
                        AppendDiag("物理内存 " + (totalMem / 1048576) + "MB 小于 2GB, 自动改用 7PE 引导");
                    }
                }
                catch { }
                try { AppendDiag("配置: rev=" + _config.Rev + " UqdShowOsRaw=\"" + (_config.UqdShowOsRaw == null ? "" : _config.UqdShowOsRaw) + "\" UqdShowOs=" + (_config.UqdShowOs ? "1" : "0") + " 系统条目数=" + (_config.OsEntries == null ? 0 : _config.OsEntries.Count) + " ShowFeedbackRaw=\"" + (_config.ShowFeedbackRaw == null ? "" : _config.ShowFeedbackRaw) + "\" ShowFeedback=" + (_config.ShowFeedback ? "1" : "0") + " 加载成功=" + (originalOk ? "1" : "0") + " 来源=" + (_cfgSource == null || _cfgSource.Length == 0 ? "(空)" : _cfgSource) + " 错误=" + (originalErr == null || originalErr.Length == 0 ? "(无)" : originalErr)); } catch { }
                // Runs after categories, selection and PE mode are set, so the home view sees the
                // final state.
                UpdateHomeReady();
            }
        }
    }
}

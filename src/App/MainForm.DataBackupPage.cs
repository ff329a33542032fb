/*
 * Draws and drives the personal-data backup and restore page, and starts the system image backup
 * or restore that runs inside a PE boot environment. DrawDataBackup paints two mirrored panels
 * from the form's checkbox fields, and OnDataBackupClick flips those same fields and repaints
 * RcContent, so the painted state follows the fields. StartDataBackup collects the ticked folders
 * and runs a DataCopier on a background thread. It pumps UI messages until that thread ends, then
 * reports the counts. StartBackupRestore confirms with the user and hands off to
 * PrepareBkPeAndReboot, which locates or downloads a PE image, writes a plan file, sets the PE
 * boot entry as default and offers a reboot from the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    // 快马一键重装系统 主窗体(WinForms 自绘)
    public partial class MainForm : Form
    {
        /// <summary>
        /// Strokes an open box with an arrow leaving its top-right corner, built from line segments
        /// scaled to r. For a 20x20 r at the origin, L=1, T=5, w=11 and h=14, and the right side
        /// rises only from y=19 to y=12 (14*0.55 truncated to 7), leaving a gap for the arrow. The
        /// arrow runs from (4,16) to the head at (16,1), which stays inside r because the width was
        /// shrunk by 9.
        /// </summary>
        private static void DrawIcoExport(Graphics g, Rectangle r, Color c)
        {
            using (Pen p = new Pen(c, 1.7f))
            {
                int L = r.X + 1, T = r.Y + 5, w = r.Width - 9, h = r.Height - 6;
                g.DrawLine(p, L, T, L + w, T);
                g.DrawLine(p, L, T, L, T + h);
                g.DrawLine(p, L, T + h, L + w, T + h);
                g.DrawLine(p, L + w, T + h, L + w, T + (int)(h * 0.55));
                g.DrawLine(p, L + (int)(w * 0.3), T + h - 3, L + w + 4, T - 4);
                g.DrawLine(p, L + w + 4, T - 4, L + w, T + 4);
                g.DrawLine(p, L + w + 4, T - 4, L + w - 4, T - 1);
            }
        }

        /// <summary>
        /// Draws a left-pointing triangle 10 px wide over the full height of r, a 6 px shaft from
        /// x+9 to 4 px short of the right edge, and a 2 px vertical stroke near the right edge.
        /// That stroke runs from the shaft's top down to the bottom, giving a return-arrow shape.
        /// </summary>
        private static void DrawIcoBack(Graphics g, Rectangle r, Color c)
        {
            int y = r.Y + r.Height / 2;
            using (SolidBrush b = new SolidBrush(c))
            {
                Point[] pts = new Point[]
                {
                    new Point(r.X + 1,             y),
                    new Point(r.X + 11,            r.Y + 1),
                    new Point(r.X + 11,            r.Y + r.Height - 1),
                };
                g.FillPolygon(b, pts);
                g.FillRectangle(b, r.X + 9, y - 3, r.Width - 13, 6);
            }
            using (Pen p = new Pen(c, 2f))
            {
                g.DrawLine(p, r.X + r.Width - 3, y - 3, r.X + r.Width - 3, r.Y + r.Height - 1);
            }
        }

        /// <summary>
        /// The displayed text is always DbDirValue(), so the backup and restore panels show the
        /// same directory. The text is clipped to 240 px from textX with an ellipsis, and
        /// exportIcon only chooses which glyph sits on the plate.
        /// </summary>
        private void DbPathBox(Graphics g, Rectangle rc, Rectangle plate, Rectangle ico, bool exportIcon, int textX)
        {
            DrawCrispRect(g, ClrBkBorder, rc);
            using (GraphicsPath plp = RoundedPath(plate, 3))
            using (SolidBrush plb = new SolidBrush(ClrBkPlate))
            {
                g.FillPath(plb, plp);
            }
            if (exportIcon) DrawIcoExport(g, ico, ClrDbIcon);
            else DrawIcoBack(g, ico, ClrDbIcon);
            DrawText(g, DbDirValue(), new Rectangle(textX, rc.Y + 9, 240, 21), ClrBkPathText, 9.5f,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void DrawDataBackup(Graphics g)
        {
            // The left half uses the L fields and the backup colours, and the right half mirrors
            // it with the R fields. Any change to a checkbox rectangle here must match the same
            // rectangle in OnDataBackupClick.
            FillCrisp(g, ClrDbDivider, RcDbDivider);

            DrawText(g, "一键备份个人资料", RcDbTitleL, ClrBkTitleL, 19f,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DbCheck(g, RcDbChkDocL, _dbChkDocL);
            DbLabel(g, "备份“我的文档”", RcDbTxtDocL);
            DbCheck(g, RcDbChkDeskL, _dbChkDeskL);
            DbLabel(g, "备份“桌面”文件", RcDbTxtDeskL);
            DbCheck(g, RcDbChkFavL, _dbChkFavL);
            DbLabel(g, "备份“收藏夹”", RcDbTxtFavL);
            DbPathBox(g, RcDbPathL, RcDbPlateL, RcDbIcoInL, true, DbPathTextL);
            DrawFolderIcon(g, RcDbFolderL, Color.FromArgb(0x00, 0x78, 0xE3));
            DbCheck(g, RcDbChkOvrL, _dbOverwriteL);
            DrawTextFont(g, "覆盖已存在的同名文件", RcDbTxtOvrL, Color.Black, "SimSun", 9.0f,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            DrawText(g, "一键还原个人资料", RcDbTitleR, ClrBkTitleR, 19f,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DbCheck(g, RcDbChkDocR, _dbChkDocR);
            DbLabel(g, "还原“我的文档”", RcDbTxtDocR);
            DbCheck(g, RcDbChkDeskR, _dbChkDeskR);
            DbLabel(g, "还原“桌面”文件", RcDbTxtDeskR);
            DbCheck(g, RcDbChkFavR, _dbChkFavR);
            DbLabel(g, "还原“收藏夹”", RcDbTxtFavR);
            DbPathBox(g, RcDbPathR, RcDbPlateR, RcDbIcoInR, false, DbPathTextR);
            DrawFolderIcon(g, RcDbFolderR, ClrBkOrange);
            DbCheck(g, RcDbChkOvrR, _dbOverwriteR);
            DrawTextFont(g, "覆盖已存在的同名文件", RcDbTxtOvrR, Color.Black, "SimSun", 9.0f,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            DrawBkBigBtn(g, RcDbBtnBackup, "进入备份", ClrBkBlue, _hoverDbBtnBackup);
            DrawBkBigBtn(g, RcDbBtnRestore, "进入还原", ClrBkOrange, _hoverDbBtnRestore);
        }

        /// <summary>
        /// A checkbox row toggles whether the click lands on the box itself or on its label text.
        /// </summary>
        private static bool DbHit(Rectangle box, Rectangle label, Point p)
        {
            return box.Contains(p) || label.Contains(p);
        }

        /// <summary>
        /// Tests run in order and the first match wins. The folder icons are checked before the
        /// path boxes, so if an icon overlaps its path box, a click opens the picker rather than
        /// Explorer. Each toggle repaints only RcContent, and a click matching no area does
        /// nothing.
        /// </summary>
        private void OnDataBackupClick(Point p)
        {
            if (RcDbFolderL.Contains(p) || RcDbFolderR.Contains(p)) { PickDbDir(); return; }
            if (RcDbPathL.Contains(p) || RcDbPathR.Contains(p)) { OpenInExplorerDir(DbDirValue()); return; }
            if (DbHit(RcDbChkDocL, RcDbTxtDocL, p)) { _dbChkDocL = !_dbChkDocL; Invalidate(RcContent); return; }
            if (DbHit(RcDbChkDeskL, RcDbTxtDeskL, p)) { _dbChkDeskL = !_dbChkDeskL; Invalidate(RcContent); return; }
            if (DbHit(RcDbChkFavL, RcDbTxtFavL, p)) { _dbChkFavL = !_dbChkFavL; Invalidate(RcContent); return; }
            if (DbHit(RcDbChkOvrL, RcDbTxtOvrL, p)) { _dbOverwriteL = !_dbOverwriteL; Invalidate(RcContent); return; }
            if (DbHit(RcDbChkDocR, RcDbTxtDocR, p)) { _dbChkDocR = !_dbChkDocR; Invalidate(RcContent); return; }
            if (DbHit(RcDbChkDeskR, RcDbTxtDeskR, p)) { _dbChkDeskR = !_dbChkDeskR; Invalidate(RcContent); return; }
            if (DbHit(RcDbChkFavR, RcDbTxtFavR, p)) { _dbChkFavR = !_dbChkFavR; Invalidate(RcContent); return; }
            if (DbHit(RcDbChkOvrR, RcDbTxtOvrR, p)) { _dbOverwriteR = !_dbOverwriteR; Invalidate(RcContent); return; }
            if (RcDbBtnBackup.Contains(p))  { StartDataBackup(true); return; }
            if (RcDbBtnRestore.Contains(p)) { StartDataBackup(false); return; }
        }

        /// <summary>
        /// Both panels share the single _dbDir value. The dialog starts at the current directory
        /// only when it exists, and an empty selection or a thrown exception leaves _dbDir
        /// unchanged. The content area is repainted either way.
        /// </summary>
        private void PickDbDir()
        {
            try
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "请选择个人资料备份目录";
                    dlg.ShowNewFolderButton = true;
                    string cur = DbDirValue();
                    if (Directory.Exists(cur)) dlg.SelectedPath = cur;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        if (dlg.SelectedPath.Length > 0) _dbDir = dlg.SelectedPath;
                    }
                }
            }
            catch
            {
            }
            Invalidate(RcContent);
        }

        // 取 SpecialFolder 路径, 取不到时返回空串
        private static string DbFolderPath(Environment.SpecialFolder sf)
        {
            // An empty result is passed on to DataCopier as the folder for that entry, just like a
            // real path.
            try { return Environment.GetFolderPath(sf); }
            catch { return ""; }
        }

        private void StartDataBackup(bool backup)
        {
            // names and srcDirs are parallel lists, so index i pairs a display name with its local
            // folder. Both directions list the same user folders, and only the backup flag passed
            // to DataCopier differs.
            List<string> names = new List<string>();
            List<string> srcDirs = new List<string>();
            if (backup)
            {
                if (_dbChkDocL)  { names.Add("我的文档"); srcDirs.Add(DbFolderPath(Environment.SpecialFolder.Personal)); }
                if (_dbChkDeskL) { names.Add("桌面");     srcDirs.Add(DbFolderPath(Environment.SpecialFolder.DesktopDirectory)); }
                if (_dbChkFavL)  { names.Add("收藏夹");   srcDirs.Add(DbFolderPath(Environment.SpecialFolder.Favorites)); }
            }
            else
            {
                if (_dbChkDocR)  { names.Add("我的文档"); srcDirs.Add(DbFolderPath(Environment.SpecialFolder.Personal)); }
                if (_dbChkDeskR) { names.Add("桌面");     srcDirs.Add(DbFolderPath(Environment.SpecialFolder.DesktopDirectory)); }
                if (_dbChkFavR)  { names.Add("收藏夹");   srcDirs.Add(DbFolderPath(Environment.SpecialFolder.Favorites)); }
            }
            // With nothing ticked, the user is told to select items before any directory is
            // created or checked.
            if (names.Count == 0)
            {
                MessageBox.Show(this, "请先勾选需要" + (backup ? "备份" : "还原") + "的项目。", APP_NAME,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string dir = DbDirValue();
            // A backup creates the target directory when it is missing. A restore instead requires
            // the directory to already exist, because it is the source of the data.
            if (backup)
            {
                try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "无法创建备份目录：" + dir + "\r\n" + ex.Message, APP_NAME,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else if (!Directory.Exists(dir))
            {
                MessageBox.Show(this, "备份目录不存在, 无法还原：\r\n" + dir, APP_NAME,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string label = backup ? "备份" : "还原";
            // The wait window is created before the job so that both progress delegates can
            // capture it.
            RoundWaitForm wait = new RoundWaitForm(this, "正在" + label + "个人资料，请等待...");
            // The overwrite option is taken from the panel that matches the direction, so the left
            // checkbox applies to backup and the right one to restore.
            DataCopier job = new DataCopier(dir, names, srcDirs, backup,
                backup ? _dbOverwriteL : _dbOverwriteR,
                delegate(string s) { wait.SetMain(s); },
                delegate(string s) { wait.SetHint(s); });
            // Cancel only signals the job and changes the message. The polling loop below still
            // waits for Work to return.
            wait.SetCancelAction(delegate()
            {
                job.Cancel();
                wait.SetMain("正在取消" + label + "...");
            });
            wait.Show();
            wait.Activate();
            // Exceptions from Work are only logged. The outcome is judged afterwards from job.Ok
            // and job.Err.
            Thread th = new Thread(delegate()
            {
                try { job.Work(); }
                catch (Exception ex) { DebugLog("data copy thread: " + ex.Message); }
            });
            th.IsBackground = true;
            th.Start();
            // This method stays on the UI thread. Application.DoEvents every 40 ms keeps the wait
            // window painting and its cancel action clickable while the copy thread runs.
            while (th.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(40);
            }
            // There are three outcomes: Ok shows a summary, a non-empty Err shows a warning, and
            // anything else is reported as cancelled. For example, Files=120, SkippedExists=3 and
            // SkippedErr=0 produce the directory, the file count and one line about 3 skipped
            // same-name files.
            if (job.Ok)
            {
                string msg = (backup ? "资料备份完成。" : "资料还原完成。") + "\r\n目录：" + dir
                    + "\r\n文件数：" + job.Files;
                if (job.SkippedExists > 0)
                    msg += "\r\n已跳过 " + job.SkippedExists + " 个同名文件(未勾选「覆盖已存在的同名文件」)";
                if (job.SkippedErr > 0)
                    msg += "\r\n" + job.SkippedErr + " 个文件复制失败(可能被占用或无权限)"
                        + (job.SkipNote.Length > 0 ? "\r\n例如：" + job.SkipNote : "");
                MessageBox.Show(this, msg, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (job.Err.Length > 0)
            {
                MessageBox.Show(this, label + "未完成：\r\n" + job.Err, APP_NAME,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else MessageBox.Show(this, "已取消" + label + "。", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            try { wait.Close(); } catch { }
            try { wait.Dispose(); } catch { }
            // Switches the form to page index 7 after the wait window has been closed and
            // disposed.
            SetPage(7);
        }

        /// <summary>
        /// Writes only when the KMDBG environment variable exists, with any value including empty.
        /// It appends a millisecond-timestamped line to km_db.log in the temp directory, and any
        /// failure is ignored.
        /// </summary>
        private static void DebugLog(string s)
        {
            try
            {
                if (Environment.GetEnvironmentVariable("KMDBG") == null) return;
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "km_db.log"), DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// A missing directory is created first, so clicking the path box can create the backup
        /// folder. The path is quoted so Explorer receives paths with spaces as one argument.
        /// </summary>
        private void OpenInExplorerDir(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch { }
        }

        private void StartBackupRestore(bool backup)
        {
            // A restore needs an existing image file and stops with a prompt otherwise. A backup
            // uses the configured backup path, and that file may not exist yet.
            string img = backup ? BkBackupPathValue() : _bkRestorePath;
            if (!backup && (img == null || img.Length == 0 || !File.Exists(img)))
            {
                MessageBox.Show("请先选择需要还原的镜像文件。", "一键还原系统", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            if (backup)
            {
                try
                {
                    // GetDirectoryName returns null for a root path, which the IsNullOrEmpty check
                    // skips. Failing to create the folder is ignored here.
                    string dir = Path.GetDirectoryName(img);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                }
                catch { }
            }
            string verb = backup ? "备份" : "还原";
            // The confirmation summarises the image, automatic or manual mode, the fixed PE name
            // and the driver option. Only Yes continues to PE preparation.
            DialogResult dr = MessageBox.Show("即将" + verb + "当前系统:\r\n\r\n" +
                (backup ? ("备份镜像: " + img) : ("还原镜像: " + img)) +
                "\r\n方式: " + (_bkAuto ? "自动" : "手动") + verb +
                "\r\nPE: win10 PE" + (backup && _bkBackupDriver ? "\r\n同时备份当前系统驱动" : "") +
                "\r\n\r\n" + verb + "需要进入PE环境完成, 确认继续?",
                "一键" + verb + "系统", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr != DialogResult.Yes) return;
            PrepareBkPeAndReboot(backup, img);
        }

        private void PrepareBkPeAndReboot(bool backup, string img)
        {
            string verb = backup ? "备份" : "还原";
            RoundWaitForm wait = new RoundWaitForm(this, "正在准备PE环境...");
            wait.Show();
            // The work runs on a background thread. The UI thread polls below until the wait
            // window is closed, which happens inside the InvokeUi callback at the end of this
            // thread.
            Thread th = new Thread(delegate()
            {
                string msg, pef = "";
                bool ok = false;
                try
                {
                    // An empty or missing PE path triggers a download through InstallEngine.
                    string pe = FindPeWim();
                    if (pe.Length == 0 || !File.Exists(pe))
                    {
                        wait.SetMain("正在下载专用PE镜像...");
                        InstallEngine eng = new InstallEngine();
                        if (_config == null || _config.OsEntries == null)
                            throw new Exception("系统配置未加载成功, 无法获取PE下载地址");
                        // Workspace is _downloadDir when set and D:\KMOS otherwise. The plan file
                        // below uses the same choice, so both land under one root.
                        eng.WorkspaceOverride = _downloadDir.Length > 0 ? _downloadDir : "D:\\KMOS";
                        eng.PeKey = "km10pe";
                        eng.Log = delegate(string s) { AppendDiag("BK-DL " + s); };
                        eng.Progress = delegate(int p) { };
                        // The status text decides the message: text containing 下载 shows download
                        // percent and speed, and text containing 校验 shows verify percent. Other
                        // statuses leave the message unchanged, and a Percent of 42.7 displays as
                        // 42%.
                        eng.ItemProgress = delegate(ItemProgressInfo ip)
                        {
                            if (ip == null) return;
                            string t = ip.StatusText ?? "";
                            if (t.IndexOf("下载", StringComparison.Ordinal) >= 0)
                                wait.SetMain("正在下载专用PE  " + (int)ip.Percent + "%   " + FormatSpeed(ip.SpeedBps));
                            else if (t.IndexOf("校验", StringComparison.Ordinal) >= 0)
                                wait.SetMain("正在校验专用PE  " + (int)ip.Percent + "%");
                        };
                        eng.RunPeOnly(_config);
                        pe = eng.PeWimPath;
                        // After RunPeOnly, PeWimPath must name an existing file, or preparation
                        // fails.
                        if (string.IsNullOrEmpty(pe) || !File.Exists(pe))
                            throw new Exception("专用PE下载校验未完成");
                    }
                    wait.SetMain("正在写入引导与" + verb + "计划...");
                    string ini = Path.Combine(_downloadDir.Length > 0 ? _downloadDir : "D:\\KMOS", "AutoBackup.ini");
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(ini));
                        // The plan is a list of key=value lines: mode, image path, GHO or WIM
                        // format, driver and auto flags as 1 or 0, and the PE name. The file is
                        // written as UTF-8 with a byte-order mark.
                        List<string> lines = new List<string>();
                        lines.Add("Mode=" + (backup ? "Backup" : "Restore"));
                        lines.Add("Image=" + img);
                        lines.Add("Format=" + (_bkGho ? "GHO" : "WIM"));
                        lines.Add("Driver=" + (_bkBackupDriver ? "1" : "0"));
                        lines.Add("Auto=" + (_bkAuto ? "1" : "0"));
                        lines.Add("Pe=win10");
                        // PeBoot.PrepareForOverwrite is called on the same path right before the
                        // write, and the hidden and system attributes are set only after it.
                        PeBoot.PrepareForOverwrite(ini);
                        File.WriteAllLines(ini, lines.ToArray(), new UTF8Encoding(true));
                        try { File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System); } catch { }
                    }
                    catch (Exception e) { throw new Exception("写入计划文件失败: " + e.Message); }
                    pef = pe;
                    // A null result from Prepare counts as failure. Otherwise its PeGuid becomes
                    // the default boot entry.
                    PeBootResult r = PeBoot.Prepare(pef, delegate(string s) { AppendDiag("BK-PE " + s); });
                    if (r == null) throw new Exception("PE引导准备失败");
                    PeBoot.SetPeDefault(r.PeGuid, delegate(string s) { AppendDiag("BK-PE " + s); });
                    msg = "PE环境已就绪!\r\n\r\n" + verb + "将在PE中自动完成:\r\n镜像: " + img +
                          "\r\n\r\n是否立即重启进入PE?";
                    ok = true;
                }
                catch (Exception e)
                {
                    msg = "准备失败: " + e.Message;
                    AppendDiag("!! 备份/还原准备失败: " + e);
                    ok = false;
                }
                // Both the success and failure paths end here with a final message, before the
                // dialog is shown on the UI thread.
                wait.SetMain(ok ? "PE环境已就绪!" : "准备失败");
                try
                {
                    InvokeUi(new MethodInvoker(delegate()
                    {
                        // 先弹询重启窗口, 用户确认后才关掉进度窗, 避免误关或击中重复点击导致二次执行
                        DialogResult d = MessageBox.Show(msg, "一键" + verb + "系统",
                            ok ? MessageBoxButtons.YesNo : MessageBoxButtons.OK,
                            ok ? MessageBoxIcon.Question : MessageBoxIcon.Error);
                        // 先过 BitLocker 闸: 未通过时不重启, 重启只会卡在蓝屏
                        bool blOk = ok && d == DialogResult.Yes ? BitLockerGatePassed("备份还原") : true;
                        // Closing the wait window here is what ends the polling loop in the
                        // calling method.
                        try { wait.Close(); } catch { }
                        if (ok && d == DialogResult.Yes)
                        {
                            // If the BitLocker gate fails, the method returns without rebooting,
                            // but the wait window is already closed.
                            if (!blOk) return;
                            // Before rebooting, the re-key marker is written and the volume
                            // holding the PE image is settled.
                            WriteReKeySilently("install");
                            try { KmVolumeFlush.SettleBeforeReboot(pef, AppendDiag); } catch { }
                            ProcessRunner.RebootNow();
                        }
                    }));
                }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
            // Polling stops as soon as the wait window is hidden or disposed. Afterwards the
            // window is disposed here.
            while (!wait.IsDisposed && wait.Visible)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            try { wait.Dispose(); } catch { }
        }

        /// <summary>
        /// Centres the placeholder title and tip across a fixed 800 px width, at y=300 and y=350.
        /// </summary>
        private void DrawPlaceholder(Graphics g)
        {
            DrawText(g, _placeholderTitle, new Rectangle(0, 300, 800, 40), Color.FromArgb(60, 60, 60), 18f,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            DrawText(g, _placeholderTip, new Rectangle(0, 350, 800, 24), Color.FromArgb(140, 140, 140), 10f,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

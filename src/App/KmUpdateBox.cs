/*
 * Shows the software update dialog and, when the user accepts, downloads the installer on a
 * background thread, checks its MD5, launches it and closes. Dialog state lives in locals captured
 * by the handlers: busy blocks closing while a download runs, and started records that the new
 * installer was launched, which the caller turns into an exit signal. All control updates from the
 * worker are posted back with BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    /// <summary>
    /// 软件更新弹窗: 显示版本/大小/更新内容, 「立即更新」下载新版安装包并启动; 强制更新时没有「以后再说」。
    /// </summary>
    internal static class KmUpdateBox
    {
        // 更新日志: 设置了 KMDBG 环境变量才写 %TEMP%\km_db.log
        internal static void XLog(string s)
        {
            try
            {
                // Logging is silent unless KMDBG is set, and any write error is swallowed.
                if (Environment.GetEnvironmentVariable("KMDBG") == null) return;
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "km_db.log"), DateTime.Now.ToString("HH:mm:ss.fff") + "  [更新] " + s + "\r\n");
            }
            catch { }
        }

        // 返回 true = 新版已启动或选择退出, 调用方退出程序
        internal static bool ShowUpdate(IWin32Window owner, KmUpdateInfo u)
        {
            bool exitNow, doInstall;
            ShowUpdateEx(owner, u, u.Force, out exitNow, out doInstall);
            // Both a launched installer and a refused forced update make the caller exit.
            return exitNow || doInstall;
        }

        internal static void ShowUpdateEx(IWin32Window owner, KmUpdateInfo u, bool force, out bool exitNow, out bool doInstall)
        {
            exitNow = false; doInstall = false;
            const int W = 480;
            // busy and started are captured by the click handler and the worker, but are only
            // written on the UI thread, in the handlers or inside BeginInvoke.
            bool busy = false, started = false;
            using (KmConfirmBox.Box f = new KmConfirmBox.Box(force ? "发现新版本(需更新后才能使用)" : "发现新版本", W))
            {
                int y = KmConfirmBox.Box.TitleH + 18;
                y = f.AddText(KmSoftVersion.PROG_NAME + "  " + u.LatestVersion, UiFonts.Ui("Microsoft YaHei UI", 11f, FontStyle.Bold), Color.FromArgb(31, 42, 55), y);
                y = f.AddText("当前版本: " + (string.IsNullOrEmpty(u.CurrentVersion) ? "未识别" : u.CurrentVersion)
                    + "    更新包大小: " + SizeText(u)
                    + (string.IsNullOrEmpty(u.PublishedAt) ? "" : "    发布时间: " + u.PublishedAt),
                    UiFonts.Ui("Microsoft YaHei UI", 9f), Color.FromArgb(90, 100, 112), y);
                y = f.AddText(u.Message, UiFonts.Ui("Microsoft YaHei UI", 9f), Color.FromArgb(192, 69, 26), y);

                TextBox log = new TextBox();
                log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
                log.BorderStyle = BorderStyle.FixedSingle; log.TabStop = false;
                log.BackColor = Color.FromArgb(247, 250, 253);
                log.Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                // Line breaks are normalised to CRLF so the multiline TextBox shows a changelog
                // with bare LF breaks on separate lines.
                string cl = string.IsNullOrEmpty(u.Changelog) ? "暂无更新说明" : u.Changelog.Replace("\r\n", "\n").Replace("\n", "\r\n");
                log.Text = "更新内容:\r\n" + cl;
                log.Bounds = new Rectangle(KmConfirmBox.Box.Pad, y, W - KmConfirmBox.Box.Pad * 2, 150);
                f.Controls.Add(log);
                y = log.Bottom + 10;

                Label status = new Label();
                status.Bounds = new Rectangle(KmConfirmBox.Box.Pad, y, W - KmConfirmBox.Box.Pad * 2, 36);
                status.Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                status.UseMnemonic = false;
                f.Controls.Add(status);
                // The status label is 36 px tall, with an 8 px gap before the buttons.
                y += 44;

                Button install = f.AddButton("立即更新", true, W - KmConfirmBox.Box.Pad - KmConfirmBox.Box.BtnW, y);
                // In forced mode the second button reads 退出程序, but it still only cancels; the exit
                // decision is made after the dialog closes.
                Button later = f.AddButton(force ? "退出程序" : "以后再说", false, W - KmConfirmBox.Box.Pad - KmConfirmBox.Box.BtnW * 2 - 12, y);
                later.DialogResult = DialogResult.Cancel;
                f.CancelButton = later;
                f.ClientSize = new Size(W, y + KmConfirmBox.Box.BtnH + 20);
                // The dialog stays open while the package downloads.
                f.FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };

                install.Click += delegate
                {
                    // Both buttons stay disabled for the whole download, so a second click cannot
                    // start another thread.
                    busy = true; install.Enabled = false; later.Enabled = false;
                    status.ForeColor = Color.FromArgb(90, 100, 112);
                    status.Text = "正在下载更新包...";
                    string url = u.BestDownloadUrl;
                    // The installer is saved next to the running program under a versioned name.
                    string path = Path.Combine(Application.StartupPath, KmUpdateNaming.NewVersionedName(u));
                    XLog("下载更新包: " + url + " -> " + path);
                    Thread th = new Thread(delegate()
                    {
                        string err = "";
                        try
                        {
                            // A finished file from an earlier run would make the resume request
                            // start past its end; only a marked partial download is resumed.
                            if (File.Exists(path) && !File.Exists(path + ".kmresume")) File.Delete(path);
                            if (url.Length == 0) err = "未取得更新包下载地址";
                            else if (InternalHttpDownloader.Download(url, path, delegate(DownloadProgressInfo p)
                                {
                                    // Example: 5,242,880 of 10,485,760 bytes at 50% shows "50%
                                    // (5.0 MB / 10.0 MB)"; without a known total the downloader's
                                    // own status text is shown.
                                    string t = p.BytesTotal > 0
                                        ? "正在下载更新包 " + (int)p.Percent + "%  (" + Mb(p.BytesDone) + " / " + Mb(p.BytesTotal) + ")"
                                        : p.StatusText;
                                    // Posting can throw once the dialog is gone, so such failures
                                    // are ignored.
                                    try { f.BeginInvoke(new MethodInvoker(delegate { status.Text = t; })); } catch { }
                                }, null, out err))
                            {
                                // A failed MD5 check deletes the file and reports the check's
                                // message as the error.
                                try { Md5Helper.Verify(path, u.Md5); }
                                catch (Exception vex) { err = vex.Message; try { File.Delete(path); } catch { } }
                            }
                            else if (string.IsNullOrEmpty(err)) err = "下载失败";
                        }
                        catch (Exception ex) { err = ex.Message; }
                        try
                        {
                            f.BeginInvoke(new MethodInvoker(delegate
                            {
                                // busy is cleared before Close so the FormClosing guard lets the
                                // dialog close.
                                busy = false;
                                if (err.Length == 0)
                                {
                                    try { Process.Start(path); started = true; XLog("已启动新版: " + path); f.Close(); return; }
                                    catch (Exception pex) { err = "启动新版失败: " + pex.Message; }
                                }
                                XLog("更新失败: " + err);
                                status.ForeColor = Color.FromArgb(200, 32, 32);
                                status.Text = "更新失败: " + err;
                                // On any failure the dialog stays open with the error, and the
                                // button offers a retry.
                                install.Text = "重新下载";
                                install.Enabled = true; later.Enabled = true;
                            }));
                        }
                        catch { }
                    });
                    th.IsBackground = true;
                    th.Start();
                };
                f.ShowDialog(owner);
            }
            // doInstall is true only when the installer process was started.
            doInstall = started;
            // In forced mode every way out of the dialog without a started installer means exit.
            exitNow = force && !started;
        }

        static string SizeText(KmUpdateInfo u)
        {
            // Server-supplied size text wins over the byte count; with neither, 未知 is shown.
            if (!string.IsNullOrEmpty(u.FileSizeText)) return u.FileSizeText;
            return u.FileSizeBytes > 0 ? Mb(u.FileSizeBytes) : "未知";
        }

        static string Mb(long bytes)
        {
            // One decimal is kept, so 1,572,864 bytes gives "1.5 MB".
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }
    }
}

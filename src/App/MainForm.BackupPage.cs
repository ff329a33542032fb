/*
 * Paints and handles clicks for two content pages of the main window: the install-progress page,
 * and the backup/restore page with a backup column, a restore column and shared advanced options.
 * The painting methods read form fields such as _bkGho, _bkAuto, _bkPe, _bkBackupPath and
 * _bkRestorePath, and OnBackupClick changes those same fields. After each change, OnBackupClick
 * invalidates RcContent, so the next paint redraws the page from the new state. The backup target
 * shown on screen and used as a dialog start folder always comes from BkBackupPathValue, which
 * builds a default file name from the OS caption and the chosen format when no path has been
 * picked.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    // =========================================================================
    // 主窗口 (Main Form)
    // =========================================================================
    public partial class MainForm : Form
    {
        private void DrawInstall(Graphics g)
        {
            DrawText(g, "如果下载速度很慢或者进度不动,请耐心等待,软件会自动匹配最优下载线路", new Rectangle(55, 150, 694, 18), ClrTextGray, 8.5f, TextFormatFlags.Default);
            // The warning line is drawn only when there is warning text, so the slot stays blank
            // otherwise.
            if (_warnText.Length > 0)
                DrawText(g, _warnText, new Rectangle(55, 174, 694, 20), Color.FromArgb(201, 52, 40), 9.5f, TextFormatFlags.EndEllipsis);
            DrawText(g, _infoText, new Rectangle(60, 230, 500, 25), ClrTextDark, 11, TextFormatFlags.Default);
            DrawText(g, "预计剩余时间:", new Rectangle(570, 240, 100, 20), ClrTextGray, 9, TextFormatFlags.Default);
            DrawText(g, _etaText, new Rectangle(675, 240, 65, 20), ClrTextDark, 9, TextFormatFlags.Default);
            // 白色进度条 + 蓝色进度 + 灰色边框
            Rectangle barRc = new Rectangle(55, 270, 694, 18);
            using (var br = new SolidBrush(Color.White)) g.FillRectangle(br, barRc);
            // The blue fill width is the bar width scaled by _progPct. For example, 50 gives 694 *
            // 50 / 100 = 347 px. The fill is drawn after the white background and before the
            // border, so the border stays on top.
            using (var br = new SolidBrush(ClrBtnBlue)) g.FillRectangle(br, barRc.X, barRc.Y, (int)(barRc.Width * _progPct / 100d), barRc.Height);
            using (var pn = new Pen(Color.FromArgb(180, 180, 180))) g.DrawRectangle(pn, barRc);
            // The label and value X positions give three columns. Together with the two rows below
            // they form a 2x3 grid of six label/value pairs, indexed r * 3 + c.
            int[] lblX = new int[] { 85, 305, 525 };
            int[] valX = new int[] { 165, 385, 605 };
            for (int r = 0; r < 2; r++)
            {
                int yy = 315 + r * 35;
                for (int c = 0; c < 3; c++)
                {
                    int idx = r * 3 + c;
                    DrawText(g, _progLabels[idx], new Rectangle(lblX[c], yy, 75, 20), ClrTextGray, 9, TextFormatFlags.Default);
                    // Index 3 is row 1, column 0. Its value is drawn in link blue and is the only
                    // cell that gets a hover underline.
                    Color vc = idx == 3 ? Color.FromArgb(0, 102, 204) : ClrTextDark;
                    DrawText(g, _progValues[idx], new Rectangle(valX[c], yy, 140, 20), vc, 9, TextFormatFlags.EndEllipsis);
                    if (idx == 3 && _hoverPath && _progValues[3].Length > 0)    // 链接下划线
                    {
                        // The underline length is a rough width of 9 px per character, capped at
                        // the 140 px cell. A 10-character value gives 90 px, and a 20-character
                        // value is capped at 140.
                        using (var pn = new Pen(Color.FromArgb(0, 102, 204))) g.DrawLine(pn, valX[c], yy + 18, valX[c] + Math.Min(140, _progValues[3].Length * 9), yy + 18);
                    }
                }
            }
            // 红字提示:逐行垂直居中绘制
            string[] tips = new string[] { "建议退出杀毒卫士管家等安全类软件，以免拦截", "误报造成系统安装失败！", "接下来将全程全自动操作，无需手动，只需耐心", "等待即可。" };
            for (int i = 0; i < tips.Length; i++)
                DrawText(g, tips[i], new Rectangle(138, 456 + i * 16, 300, 16), Color.FromArgb(214, 76, 76), 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawCoffeeCup(g, 72, 482, 52);
            DrawCheck(g, "自动重启", RcAutoReboot.X, RcAutoReboot.Y, _autoReboot, 200);
            // The button states are exclusive and checked in order: finished, verifying, then
            // normal. Each early return ensures only one pair of buttons is painted. When
            // finished, the left button's caption depends on whether _page is 3.
            if (_engineDone) { DrawBtn(g, _page == 3 ? "立即进入PE" : "立即重启", RcPauseBtn, ClrBtnBlue, Color.FromArgb(30, 140, 200), Color.White, 10); DrawBtn(g, "重新选择系统", RcReselect, Color.FromArgb(238, 244, 251), Color.FromArgb(163, 193, 224), Color.FromArgb(41, 98, 160), 10); return; }
            // While verifying, both buttons are drawn in greys, but the pause caption still
            // follows _paused.
            if (_verifying) { DrawBtn(g, _paused ? "继续下载" : "暂停下载", RcPauseBtn, Color.FromArgb(230, 230, 230), Color.FromArgb(210, 210, 210), Color.FromArgb(160, 160, 160), 10); DrawBtn(g, "重新选择系统", RcReselect, Color.FromArgb(240, 243, 246), Color.FromArgb(205, 214, 222), Color.FromArgb(168, 178, 188), 10); return; }
            // In the normal state the pause button is green when paused (showing "resume") and
            // orange while running.
            DrawBtn(g, _paused ? "继续下载" : "暂停下载", RcPauseBtn, _paused ? Color.FromArgb(92, 184, 92) : Color.FromArgb(240, 173, 78), Color.FromArgb(60, 120, 60), Color.White, 10);
            DrawBtn(g, "重新选择系统", RcReselect, Color.FromArgb(238, 244, 251), Color.FromArgb(163, 193, 224), Color.FromArgb(41, 98, 160), 10);
        }
        private string BkDefaultFileName()
        {
            // "11" is tested before "10" and both before "8" and "7", so the first matching
            // substring decides. "WIN10" stays the result when the caption matches none of them or
            // OsCaption throws.
            string sys = "WIN10"; try { string osn = OsCaption(); if (osn.IndexOf("11") >= 0) sys = "WIN11"; else if (osn.IndexOf("10") >= 0) sys = "WIN10"; else if (osn.IndexOf("8") >= 0) sys = "WIN8"; else if (osn.IndexOf("7") >= 0) sys = "WIN7"; } catch { }
            bool x64 = Environment.Is64BitOperatingSystem;
            // The extension follows the current format choice. For example, a 64-bit OS with a
            // caption containing "10" and WIM selected gives KM_WIN10_64.WIM.
            return "KM_" + sys + (x64 ? "_64" : "_32") + (_bkGho ? ".GHO" : ".WIM");
        }
        private string BkBackupPathValue()
        {
            // A path picked through the save dialog always wins over the derived default.
            if (_bkBackupPath != null && _bkBackupPath.Length > 0) return _bkBackupPath;
            // With no explicit backup path and no download folder, this falls back to a fixed
            // root. The result looks like D:\BELRANIA\系统备份目录\KM_WIN10_64.WIM.
            string root = (_downloadDir != null && _downloadDir.Length > 0) ? _downloadDir : "D:\\BELRANIA";
            return Path.Combine(Path.Combine(root, "系统备份目录"), BkDefaultFileName());
        }
        private static void DrawWinLogo(Graphics g, Rectangle r, Color c)
        {
            int w = r.Width, h = r.Height;
            using (var br = new SolidBrush(c))
            {
                // The icon is four filled panes in a 2x2 grid. Each is about 45–47% of the size,
                // and the second column starts at 51% so a thin gap stays between them. For a
                // 16x16 icon, the first pane is 7x7 at x+1.
                g.FillRectangle(br, r.X + 1, r.Y, (int)(w * 0.45), (int)(h * 0.46));
                g.FillRectangle(br, r.X + 1 + (int)(w * 0.51), r.Y + 1, (int)(w * 0.47), (int)(h * 0.45));
                g.FillRectangle(br, r.X, r.Y + 1 + (int)(h * 0.5), (int)(w * 0.47), (int)(h * 0.47));
                g.FillRectangle(br, r.X + (int)(w * 0.51), r.Y + 1 + (int)(h * 0.5), (int)(w * 0.47), (int)(h * 0.45));
            }
        }
        private static void DrawFolderIcon(Graphics g, Rectangle r, Color c)
        {
            // The tab is 42% of the width and at least 3 px tall. For a 20x16 icon, tabW = 8 and
            // tabH = max(3, 3) = 3.
            int tabW = (int)(r.Width * 0.42), tabH = Math.Max(3, (int)(r.Height * 0.22));
            using (var br = new SolidBrush(c))
            {
                // The tab spans y+2 to y+tabH+6, and the body starts at y+tabH+2. The two shapes
                // overlap by 4 px and fill as one folder silhouette.
                using (var p1 = RoundedPath(new Rectangle(r.X, r.Y + 2, tabW, tabH + 4), 2)) g.FillPath(br, p1);
                using (var p2 = RoundedPath(new Rectangle(r.X, r.Y + tabH + 2, r.Width, r.Height - tabH - 2), 2)) g.FillPath(br, p2);
            }
        }
        private static void DrawRadio(Graphics g, int cx, int cy, bool sel, Color ring, Color dot)
        {
            // The ring is a 12 px circle centred on (cx, cy). When selected, a 6 px dot is filled
            // at the same centre.
            using (var pn = new Pen(ring, 1.3f)) g.DrawEllipse(pn, cx - 6, cy - 6, 12, 12);
            if (sel) using (var br = new SolidBrush(dot)) g.FillEllipse(br, cx - 3, cy - 3, 6, 6);
        }
        private void DrawBackupRestore(Graphics g)
        {
            // 分隔线
            FillCrisp(g, ClrDbDivider, RcBkDivider);
            // --- 左列(备份) ---
            if (ClipHit(new Rectangle(0, 160, W, 190)))
            {
            // Each block below is drawn only when ClipHit accepts the rectangle covering it. A
            // partial invalidation therefore redraws only the blocks it touches.
            DrawText(g, "温馨提示：备份还原需要PE配合,联网状态下,装机助手会自动为你下载专用PE,离线状态,你需要手动把专用PE放在默认目录下或直接使用离线版", new Rectangle(25, 168, 760, 20), ClrBkGreen, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawText(g, "一键备份系统", new Rectangle(32, 218, 200, 40), ClrBkTitleL, 19, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawText(g, "一键备份当前系统，在系统软件安装完毕后进行此操作", new Rectangle(33, 283, 380, 18), ClrBkDesc, 10, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawText(g, "方便日后一键恢复当前状态。", new Rectangle(33, 306, 380, 18), ClrBkDesc, 10, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawText(g, "备份镜像支持格式：", new Rectangle(31, 330, 120, 18), ClrBkGreen, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // GHO is selected when _bkGho is true and WIM when it is false, so exactly one format
            // radio is filled.
            DrawRadio(g, 165, 339, _bkGho, ClrBkMark, ClrBkMark);
            DrawText(g, "GHO", new Rectangle(174, 330, 40, 18), Color.Black, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawRadio(g, 227, 339, !_bkGho, ClrBkMark, ClrBkMark);
            DrawText(g, "WIM", new Rectangle(236, 330, 40, 18), Color.Black, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            } // 左列静态项 clip
            if (ClipHit(new Rectangle(25, 352, 360, 50)))
            {
            using (var pn = new Pen(ClrBkBorder)) g.DrawRectangle(pn, RcBkPathL);
            using (var plate = RoundedPath(new Rectangle(RcBkPathL.X, RcBkPathL.Y + 2, 40, RcBkPathL.Height - 4), 3)) using (var pb = new SolidBrush(ClrBkPlate)) g.FillPath(pb, plate);
            DrawFolderIcon(g, new Rectangle(RcBkPathL.X + 10, RcBkPathL.Y + 11, 20, 16), ClrBkPlateIcon);
            // The text shows the effective backup path, whether picked or derived, and is
            // truncated with an ellipsis to fit 240 px.
            DrawText(g, BkBackupPathValue(), new Rectangle(DbPathTextL, RcBkPathL.Y + 11, 240, 18), ClrBkPathText, 8.5f, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawFolderIcon(g, new Rectangle(RcBkFolderL.X, RcBkFolderL.Y + 3, 25, 21), Color.FromArgb(0, 120, 227));
            } // 左列路径 clip
            // --- 右列(还原) ---
            if (ClipHit(new Rectangle(420, 210, 370, 215)))
            {
            DrawText(g, "一键还原系统", new Rectangle(434, 218, 200, 40), ClrBkTitleR, 19, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawText(g, "一键还原系统可恢复旧日备份的系统，镜像一定程度解", new Rectangle(434, 283, 380, 18), ClrBkDesc, 10, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawText(g, "决系统运行过慢，文件丢失损坏等问题。", new Rectangle(434, 306, 380, 18), ClrBkDesc, 10, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawText(g, "还原镜像支持格式：", new Rectangle(431, 330, 120, 18), ClrBkGreen, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawText(g, "gho, iso, wim, esd常用镜像", new Rectangle(547, 330, 250, 18), Color.Black, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (var pn = new Pen(ClrBkBorder)) g.DrawRectangle(pn, RcBkPathR);
            using (var plate = RoundedPath(new Rectangle(RcBkPathR.X, RcBkPathR.Y + 2, 40, RcBkPathR.Height - 4), 3)) using (var pb = new SolidBrush(ClrBkPlate)) g.FillPath(pb, plate);
            DrawFolderIcon(g, new Rectangle(RcBkPathR.X + 10, RcBkPathR.Y + 11, 20, 16), ClrBkPlateIcon);
            bool hasRs = _bkRestorePath != null && _bkRestorePath.Length > 0;
            // When no restore image has been chosen, a placeholder prompt is shown in the
            // placeholder colour instead of the path.
            DrawText(g, hasRs ? _bkRestorePath : "请选择需要还原的镜像路径", new Rectangle(DbPathTextR, RcBkPathR.Y + 11, 241, 18), hasRs ? ClrBkPathText : ClrBkPlaceholder, 8.5f, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawFolderIcon(g, new Rectangle(RcBkFolderR.X, RcBkFolderR.Y + 3, 25, 21), ClrBkOrange);
            { Rectangle cb = new Rectangle(485, 408, 13, 13); using (var wb = new SolidBrush(Color.White)) g.FillRectangle(wb, cb); using (var pn = new Pen(ClrBkMark)) g.DrawRectangle(pn, cb); if (_bkBackupDriver) using (var pn = new Pen(Color.Black, 1.8f)) { g.DrawLine(pn, cb.X + 2, cb.Y + 6, cb.X + 5, cb.Y + 9); g.DrawLine(pn, cb.X + 5, cb.Y + 9, cb.X + 10, cb.Y + 3); } }
            DrawText(g, "备份当前系统驱动", new Rectangle(501, 404, 130, 20), Color.Black, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            } // 右列静态项 clip
            // --- 高级选项(两列共用) ---
            if (ClipHit(new Rectangle(295, 440, 250, 105)))
            {
            DrawText(g, "高级选项", new Rectangle(371, 450, 70, 20), ClrBkGreen, 9f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawRadio(g, 311, 487, _bkAuto, ClrBkMark, ClrBkMark);
            DrawText(g, "自动备份还原", new Rectangle(322, 478, 90, 18), Color.Black, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            DrawRadio(g, 416, 487, !_bkAuto, ClrBkMark, ClrBkMark);
            DrawText(g, "手动备份还原", new Rectangle(426, 478, 90, 18), Color.Black, 8.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The first PE radio is always drawn unselected in the disabled colour, matching the
            // click handler that ignores it.
            DrawRadio(g, 305, 527, false, ClrBkDisabled, ClrBkDisabled);
            DrawText(g, "win7 PE", new Rectangle(322, 518, 60, 18), ClrBkDisabled, 8f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The second PE radio is filled only when _bkPe equals 2.
            DrawRadio(g, 370, 527, _bkPe == 2, ClrBkMark, ClrBkMark);
            DrawText(g, "win10 PE", new Rectangle(387, 518, 70, 18), Color.Black, 8f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            } // 高级选项 clip
            if (ClipHit(new Rectangle(120, 455, 570, 50)))
            {
            // --- 两个大按钮 ---
            DrawBkBigBtn(g, RcBkBtnBackup, "进入备份", ClrBkBlue, _hoverBkBtnBackup);
            DrawBkBigBtn(g, RcBkBtnRestore, "进入还原", ClrBkOrange, _hoverBkBtnRestore);
            } // 底部按钮 clip
        }
        // 大按钮:Win 标志 + 粗白字,蓝/橙
        private void DrawBkBigBtn(Graphics g, Rectangle rc, string text, Color bg, bool hover)
        { using (var p = RoundedPath(rc, 2)) using (var br = new SolidBrush(hover ? ControlPaint.Light(bg, 0.08f) : bg)) g.FillPath(br, p); Font fBtn = UiFonts.Ui("Microsoft YaHei UI", 9f, FontStyle.Bold); int tw = TextRenderer.MeasureText(g, text, fBtn).Width; int BIG_ICON = 16, GAP = 7, bx = rc.X + (rc.Width - (BIG_ICON + GAP + tw)) / 2, iy = rc.Y + (rc.Height - BIG_ICON) / 2; DrawWinLogo(g, new Rectangle(bx, iy, BIG_ICON, BIG_ICON), Color.White); TextRenderer.DrawText(g, text, fBtn, new Rectangle(bx + BIG_ICON + GAP, rc.Y, tw + 4, rc.Height), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); }
        // 备用:纯文字大按钮(无图标)
        private void DrawBkBigBtnText(Graphics g, Rectangle rc, string text, Color bg, bool hover)
        { using (var p = RoundedPath(rc, 2)) using (var br = new SolidBrush(hover ? ControlPaint.Light(bg, 0.08f) : bg)) g.FillPath(br, p); Font fBtn = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold); TextRenderer.DrawText(g, text, fBtn, rc, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); }

        /// <summary>
        /// The regions are tested in order, and the first hit handles the click and returns. A
        /// click outside every region does nothing.
        /// </summary>
        private void OnBackupClick(Point p)
        {
            // Switching format rewrites the extension only on a path picked earlier. A derived
            // default picks up the new extension by itself through BkDefaultFileName.
            if (RcBkFmtGho.Contains(p)) { _bkGho = true; if (_bkBackupPath.Length > 0) _bkBackupPath = Path.ChangeExtension(_bkBackupPath, ".GHO"); Invalidate(RcContent); return; }
            if (RcBkFmtWim.Contains(p)) { _bkGho = false; if (_bkBackupPath.Length > 0) _bkBackupPath = Path.ChangeExtension(_bkBackupPath, ".WIM"); Invalidate(RcContent); return; }
            // If the directory cannot be derived, an empty string is passed on to
            // OpenInExplorerDir.
            if (RcBkPathL.Contains(p)) { string dir = ""; try { dir = Path.GetDirectoryName(BkBackupPathValue()); } catch { } OpenInExplorerDir(dir); return; }
            if (RcBkFolderL.Contains(p))
            {
                try
                {
                    using (SaveFileDialog sfd = new SaveFileDialog())
                    {
                        // The dialog opens with the filter for the current format and the derived
                        // default name, starting in the folder of the current effective path.
                        sfd.Title = "选择镜像保存路径"; sfd.Filter = _bkGho ? "GHO 镜像(*.gho)|*.gho" : "WIM 镜像(*.wim)|*.wim"; sfd.FileName = BkDefaultFileName();
                        try { sfd.InitialDirectory = Path.GetDirectoryName(BkBackupPathValue()); } catch { }
                        // The chosen extension decides the format. A name ending in .GHO, in any
                        // case, selects GHO, and any other name selects WIM.
                        if (sfd.ShowDialog(this) == DialogResult.OK && sfd.FileName.Length > 0) { _bkBackupPath = sfd.FileName; _bkGho = sfd.FileName.EndsWith(".GHO", StringComparison.OrdinalIgnoreCase); }
                    }
                }
                catch { }
                // The repaint runs even when the dialog throws or is cancelled, because the
                // exception is swallowed above.
                Invalidate(RcContent);
                return;
            }
            // Opens the folder of the chosen restore image or, when none is chosen, the folder of
            // the backup target.
            if (RcBkPathR.Contains(p)) { string d = ""; try { d = (_bkRestorePath.Length > 0) ? Path.GetDirectoryName(_bkRestorePath) : Path.GetDirectoryName(BkBackupPathValue()); } catch { } OpenInExplorerDir(d); return; }
            if (RcBkFolderR.Contains(p))
            {
                try
                {
                    using (OpenFileDialog ofd = new OpenFileDialog())
                    {
                        ofd.Title = "请选择需要还原的镜像文件"; ofd.Filter = "镜像文件(*.gho;*.iso;*.wim;*.esd)|*.gho;*.iso;*.wim;*.esd|所有文件(*.*)|*.*";
                        // The start folder is used only if it exists. Otherwise the dialog keeps
                        // its own default.
                        try { string initDir = (_bkRestorePath.Length > 0) ? Path.GetDirectoryName(_bkRestorePath) : Path.GetDirectoryName(BkBackupPathValue()); if (!string.IsNullOrEmpty(initDir) && Directory.Exists(initDir)) ofd.InitialDirectory = initDir; } catch { }
                        if (ofd.ShowDialog(this) == DialogResult.OK && ofd.FileName.Length > 0) _bkRestorePath = ofd.FileName;
                    }
                }
                catch { }
                Invalidate(RcContent);
                return;
            }
            if (RcBkChkDrv.Contains(p)) { _bkBackupDriver = !_bkBackupDriver; Invalidate(RcContent); return; }
            if (RcBkAuto.Contains(p)) { _bkAuto = true; Invalidate(RcContent); return; }
            if (RcBkManual.Contains(p)) { _bkAuto = false; Invalidate(RcContent); return; }
            // This click is consumed without changing state, so it cannot fall through to the
            // regions tested after it.
            if (RcBkPe7.Contains(p)) { return; }       // win7 PE 项置灰,不响应
            if (RcBkPe10.Contains(p)) { _bkPe = 2; Invalidate(RcContent); return; }
            // The two large buttons hand off to StartBackupRestore: true for backup, false for
            // restore.
            if (RcBkBtnBackup.Contains(p)) { StartBackupRestore(true); return; }
            if (RcBkBtnRestore.Contains(p)) { StartBackupRestore(false); return; }
        }
        // 存储路径:优先真实路径
        private string DbDirValue()
        {
            // This mirrors BkBackupPathValue's fallback, but returns a folder under a different
            // subdirectory name and no file name.
            if (_dbDir != null && _dbDir.Length > 0) return _dbDir;
            string root = (_downloadDir != null && _downloadDir.Length > 0) ? _downloadDir : "D:\\BELRANIA";
            return Path.Combine(root, "用户文件备份目录");
        }
        // 复选框:取消抗锯齿绘制底色与边框
        private static void DbCheck(Graphics g, Rectangle rc, bool on)
        {
            SmoothingMode sm = g.SmoothingMode;
            // Anti-aliasing is switched off only for the fill and border so their edges land on
            // whole pixels.
            g.SmoothingMode = SmoothingMode.None;
            using (var br = new SolidBrush(on ? Color.White : ClrPageBg)) g.FillRectangle(br, rc);
            // Width and height are reduced by 1 because DrawRectangle paints one pixel past the
            // right and bottom edges. A 13x13 rc then covers exactly 13x13 pixels.
            using (var pn = new Pen(on ? ClrBkMark : ClrDbChkBorder)) g.DrawRectangle(pn, rc.X, rc.Y, rc.Width - 1, rc.Height - 1);
            // The caller's smoothing mode is restored before the tick, so the tick is drawn with
            // whatever mode the caller had set.
            g.SmoothingMode = sm;
            if (on) using (var pn = new Pen(Color.Black, 1.8f))
                {
                    g.DrawLine(pn, rc.X + 2, rc.Y + 6, rc.X + 5, rc.Y + 9);
                    g.DrawLine(pn, rc.X + 5, rc.Y + 9, rc.X + 10, rc.Y + 3);
                }
        }
        // 无抗锯齿填充 / 描边
        private static void FillCrisp(Graphics g, Color c, Rectangle rc)
        {
            // The caller's smoothing mode is saved and restored, so the Graphics state is
            // unchanged on return.
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            using (var br = new SolidBrush(c)) g.FillRectangle(br, rc);
            g.SmoothingMode = sm;
        }
        private static void DrawCrispRect(Graphics g, Color c, Rectangle rc)
        {
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            // The same 1 px inset as DbCheck keeps the outline inside rc.
            using (var pn = new Pen(c)) g.DrawRectangle(pn, rc.X, rc.Y, rc.Width - 1, rc.Height - 1);
            g.SmoothingMode = sm;
        }
        // 指定字体的文本绘制, 展示型文字用
        private static void DrawTextFont(Graphics g, string text, Rectangle rc, Color color, string family, float size, TextFormatFlags flags)
        {
            // Null or empty text draws nothing and skips the font lookup.
            if (string.IsNullOrEmpty(text)) return;
            TextRenderer.DrawText(g, text, UiFont(family, size), rc, color, flags);
        }
        // 备份还原/备份数据库 表单区域标签(SimSun 宋体,10.5)
        private static void DbLabel(Graphics g, string text, Rectangle rc)
        { DrawTextFont(g, text, rc, ClrDbLabel, "SimSun", 10.5f, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); }
    }
}

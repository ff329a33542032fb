/*
 * Paints the whole main window by hand: OnPaint draws the banner and side navigation, then
 * dispatches on _page to one page routine. The routines only read form state, such as hover flags,
 * selections, option arrays and detected info texts, so a change to that state shows only after
 * the form repaints. Helpers here load embedded images, build and cache Windows logos per family
 * and size, and strip field labels from server values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    // 主窗口绘制: 横幅 / 右侧导航栏 / 各页面
    public partial class MainForm
    {
        // 内嵌 PNG 资源(LogicalName = 文件名); 流保存在 KeepStreams, Image.FromStream 要求流一直存活
        static Image LoadImg(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    // A missing resource yields null, as does any load failure, so callers must
                    // handle a null image.
                    if (s == null) return null;
                    // The copy is never disposed here and stays in KeepStreams, since the image
                    // keeps reading from it.
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms); ms.Position = 0;
                    KeepStreams.Add(ms);
                    return Image.FromStream(ms);
                }
            }
            catch { return null; }
        }

        // 系统列表行的 Windows 标志, 按 OsBuild 分类着色(与 LoadConfig 的分类相同); 其它系统返回 null
        static Image GetOsLogo(OsEntry e, int w, int h)
        {
            // Matching runs on the lower-cased build string, and the first family tag found wins,
            // in the order win10, win11, win8, win7.
            string b = (e == null || e.OsBuild == null) ? "" : e.OsBuild.ToLowerInvariant();
            string fam = b.Contains("win10") ? "win10" : b.Contains("win11") ? "win11"
                       : b.Contains("win8") ? "win8" : b.Contains("win7") ? "win7" : "";
            if (fam.Length == 0) return null;
            // Example: a win11 logo at 72x50 is cached as "win11|72x50"; the same bitmap object
            // goes to every caller, so it is shared and stays owned by the cache.
            string key = fam + "|" + w + "x" + h;
            // The lock makes lookup and insert one step on the shared cache dictionary.
            lock (OsLogoCache)
            {
                Bitmap bmp;
                if (OsLogoCache.TryGetValue(key, out bmp)) return bmp;
                bmp = new Bitmap(w, h);
                // Colour per family; anything reaching this point that is not win11, win10 or win8
                // is win7.
                Color c = fam == "win11" ? Color.FromArgb(0, 103, 192) : fam == "win10" ? Color.FromArgb(0, 164, 239)
                        : fam == "win8" ? Color.FromArgb(0, 114, 198) : Color.FromArgb(0, 138, 62);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The logo square is the smaller side minus 12, never under 8; at 72x50 that
                    // is 38, placed at (17, 6).
                    int s = Math.Max(8, Math.Min(w, h) - 12);
                    DrawWinLogo(g, new Rectangle((w - s) / 2, (h - s) / 2, s, s), c);
                }
                OsLogoCache[key] = bmp;
                return bmp;
            }
        }

        // 去掉服务端值里自带的 "文件大小：" 之类前缀
        static string StripLabel(string v, string label)
        {
            string t = (v == null) ? "" : v.Trim();
            // Example: "文件大小：4.2GB" with label 文件大小 becomes "4.2GB"; full-width colons, ASCII
            // colons and spaces after the label are trimmed, and values without the label pass
            // through trimmed.
            if (t.StartsWith(label, StringComparison.Ordinal)) t = t.Substring(label.Length).TrimStart(':', '：', ' ');
            return t;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            _paintClip = e.ClipRectangle;
            // The clip rectangle, and whether it covers all of RcContent, are kept in fields.
            _paintClipFull = _paintClip.Contains(RcContent);
            // 顶部横幅
            if (_bannerScaled != null) g.DrawImage(_bannerScaled, 0, 0, W - SideW, CY);
            else using (SolidBrush b = new SolidBrush(ClrAccent)) g.FillRectangle(b, 0, 0, W - SideW, CY);
            DrawSideBar(g);
            // Pages 2 and 3 share one drawing routine; any page number outside 0 to 7 gets the
            // placeholder.
            switch (_page)
            {
                case 0: DrawHome(g); break;
                case 1: DrawSelect(g); break;
                case 2: case 3: DrawInstall(g); break;
                case 4: DrawUsbPage(g); break;
                case 5: DrawUsbSysPick(g); break;
                case 6: DrawBackupRestore(g); break;
                case 7: DrawDataBackup(g); break;
                default: DrawPlaceholder(g); break;
            }
        }

        void DrawSideBar(Graphics g)
        {
            // The side bar fills the rightmost SideW pixels over the full height; the banner stops
            // at its left edge.
            using (SolidBrush b = new SolidBrush(ClrSideBg)) g.FillRectangle(b, W - SideW, 0, SideW, H);
            // 最小化 / 关闭
            if (_imgMin != null) g.DrawImage(_imgMin, RcMin);
            if (_imgClose != null) g.DrawImage(_imgClose, RcClose);
            using (Pen p = new Pen(ClrLabel, 1.5f))
            {
                // The minimise and close glyphs are drawn as lines on top of the button images, so
                // they show even when an image failed to load.
                g.DrawLine(p, RcMin.X + 9, RcMin.Y + 12, RcMin.Right - 9, RcMin.Y + 12);
                g.DrawLine(p, RcClose.X + 9, RcClose.Y + 7, RcClose.Right - 9, RcClose.Bottom - 7);
                g.DrawLine(p, RcClose.Right - 9, RcClose.Y + 7, RcClose.X + 9, RcClose.Bottom - 7);
            }
            // 导航项: 当前页所属项用 on 图, 其余 off 图; 悬停加亮
            int act = (_page >= 0 && _page <= 3) ? 0 : (_page == 4 || _page == 5) ? 1 : _page == 6 ? 2 : _page == 7 ? 3 : _phNav;
            for (int i = 0; i < 4; i++)
            {
                Rectangle r = NavRects[i];
                Image img = (i == act) ? _navOn[i] : _navOff[i];
                if (img != null) g.DrawImage(img, r);
                // Hover adds a translucent white wash, but never on the active item.
                if (i == _hoverNav && i != act) using (SolidBrush hb = new SolidBrush(Color.FromArgb(60, Color.White))) g.FillRectangle(hb, r);
                DrawNavGlyph(g, i, new Rectangle(r.X + 25, r.Y + 14, 50, 52), i == act ? NavIconColors[i] : ClrLabel);
                DrawText(g, NavName(i), new Rectangle(r.X, r.Y + 70, r.Width, 20), i == act ? ClrTextDark : ClrLabel, 9.5f, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            DrawBtn(g, "官网", RcSite, Color.FromArgb(246, 248, 250), Color.FromArgb(196, 204, 212), ClrTextDark, 8.5f);
            // The feedback button is drawn only when FeedbackVisible allows it.
            if (FeedbackVisible()) DrawBtn(g, "问题反馈", RcFeedback, Color.FromArgb(246, 248, 250), Color.FromArgb(196, 204, 212), ClrTextDark, 8.5f);
            string ver = _softVer != null ? _softVer.DisplayText() : "";
            // In an active admin session the version line moves to RcAdminVer with an admin
            // prefix; otherwise it shows only when a version text exists.
            if (KmVipSession.Active)
                DrawText(g, "管理员 " + ver, RcAdminVer, ClrAccent, 8.5f, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            else if (ver.Length > 0)
                DrawText(g, "版本 " + ver, RcSoftVer, ClrTextGray, 8.5f, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // 页面 0: 本机信息 + 下载目录 + 安装系统 / 进入PE
        void DrawHome(Graphics g)
        {
            // 新版本提示(每 0.5 秒换色闪烁, 点击打开更新窗口)
            if (_softUpd != null && _softUpd.Ok && _softUpd.HasUpdate && !KmVipSession.Active)
            {
                // The tick count is read as unsigned so the phase stays 0 or 1 after it wraps
                // negative; dividing by 500 flips it every half second, though the colour only
                // changes when the form repaints.
                int phase = (int)((uint)Environment.TickCount / 500u) & 1;
                DrawText(g, "发现新版本 " + _softUpd.LatestVersion + ", 点击此处立即更新", RcUpdateHint,
                    phase == 0 ? Color.FromArgb(214, 76, 76) : ClrBkOrange, 10.5f, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            string[] labels = { "当前系统", "系统分区", "启动方式", "主板型号", "处理器", "内存容量", "显卡型号", "硬盘型号" };
            TextFormatFlags lf = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            for (int i = 0; i < labels.Length; i++)
            {
                // Eight info rows sit 30 px apart from y 215, so the last is at 425; their texts
                // are _infoTexts[0] to [7], while [9] holds the network line.
                int y = 215 + i * 30;
                DrawText(g, labels[i] + ":", new Rectangle(50, y, 68, 20), ClrLabel, 9, lf);
                DrawText(g, _infoTexts[i], new Rectangle(122, y, 400, 20), ClrValue, 9, lf | TextFormatFlags.EndEllipsis);
            }
            DrawText(g, "下载目录:", new Rectangle(50, RcDownloadDirValue.Y, 68, 20), ClrLabel, 9, lf);
            DrawText(g, _downloadDir, RcDownloadDirValue, ClrAccent, 9, lf | TextFormatFlags.PathEllipsis);
            if (_hoverDir && _downloadDir.Length > 0)
            {
                // The hover underline spans the measured text width, capped at the value rectangle
                // when the path is ellipsized.
                int tw = Math.Min(RcDownloadDirValue.Width, TextRenderer.MeasureText(g, _downloadDir, UiFont("Microsoft YaHei UI", 9), RcDownloadDirValue.Size, lf).Width);
                using (Pen p = new Pen(ClrAccent)) g.DrawLine(p, RcDownloadDirValue.X, RcDownloadDirValue.Bottom - 1, RcDownloadDirValue.X + tw, RcDownloadDirValue.Bottom - 1);
            }
            DrawText(g, "[自定义]", _rcManual, _hoverManual ? ClrBkOrange : ClrAccent, 9, lf | TextFormatFlags.HorizontalCenter);
            DrawText(g, "网络状态:", new Rectangle(50, 485, 68, 20), ClrLabel, 9, lf);
            DrawText(g, _infoTexts[9], new Rectangle(122, 485, 330, 20), _netOk ? ClrBkGreen : Color.FromArgb(201, 52, 40), 9, lf);
            DrawText(g, _statusText, new Rectangle(50, 520, 480, 22), ClrBkGreen, 9.5f, lf | TextFormatFlags.EndEllipsis);

            // 右侧两个大按钮: 检测未完成或口令门未解锁时置灰
            bool locked = VipGateOn && !_vipUnlocked;
            // Both home buttons and the PE choices are enabled only after detection finishes and
            // the password gate, if on, is unlocked.
            bool on = _homeReady && !locked;
            DrawHomeBtn(g, RcInstall, _imgInstall, "安装系统", on, _hoverInstall);
            DrawHomeBtn(g, RcPE, _imgPE, "进入PE系统", on, _hoverPE);
            DrawText(g, "PE:", new Rectangle(540, 425, 36, 20), ClrLabel, 9, lf);
            for (int i = 0; i < PeNames.Length; i++)
            {
                // PE choices sit 70 px apart from x 578, each radio centred 8 px in and 10 px down
                // its cell.
                Rectangle r = new Rectangle(578 + i * 70, 425, 65, 20);
                Color c = on ? ClrBkMark : ClrBkDisabled;
                DrawRadio(g, r.X + 8, r.Y + 10, _pe == i, c, c);
                DrawText(g, PeNames[i], new Rectangle(r.X + 20, r.Y, r.Width - 20, r.Height), on ? ClrTextDark : ClrTextGray, 9, lf);
            }
            // VIP 口令门: 口令输入框 + [解锁] 按钮
            if (locked)
            {
                using (SolidBrush wb = new SolidBrush(Color.White)) g.FillRectangle(wb, RcVipInput);
                Color bc = _vipBad ? Color.FromArgb(201, 52, 40) : (_vipFocus ? ClrAccent : ClrBkBorder);
                using (Pen p = new Pen(bc)) g.DrawRectangle(p, RcVipInput.X, RcVipInput.Y, RcVipInput.Width - 1, RcVipInput.Height - 1);
                Rectangle tr = new Rectangle(RcVipInput.X + 6, RcVipInput.Y, RcVipInput.Width - 12, RcVipInput.Height);
                // One bullet per typed character hides the password; the hint shows only while
                // nothing has been typed yet.
                string mask = new string('●', _vipInput.Length);
                if (mask.Length > 0) DrawText(g, mask, tr, ClrTextDark, 9, lf);
                else if (!_vipTyped) DrawText(g, "请输入解锁密码", tr, ClrBkPlaceholder, 9, lf);
                // The caret blinks on the same half-second phase and sits just past the measured
                // width of the bullets.
                if (_vipFocus && _vipTyped && ((int)((uint)Environment.TickCount / 500u) & 1) == 0)
                {
                    int cx = tr.X + (mask.Length > 0 ? TextRenderer.MeasureText(g, mask, UiFont("Microsoft YaHei UI", 9), tr.Size, lf).Width + 1 : 0);
                    using (Pen p = new Pen(ClrTextDark)) g.DrawLine(p, cx, RcVipInput.Y + 6, cx, RcVipInput.Bottom - 7);
                }
                using (GraphicsPath gp = RoundedPath(RcVipLock, 4))
                using (SolidBrush lb = new SolidBrush(_vipHoverLock ? ControlPaint.Light(ClrAccent, 0.2f) : ClrAccent)) g.FillPath(lb, gp);
                // 锁形图标
                int lx = RcVipLock.X + 8, ly = RcVipLock.Y + 12;
                // The lock glyph is a half-ellipse shackle over a filled body.
                using (Pen p = new Pen(Color.White, 1.6f)) g.DrawArc(p, lx + 1, ly - 7, 8, 10, 180, 180);
                using (SolidBrush wb = new SolidBrush(Color.White)) g.FillRectangle(wb, lx, ly, 10, 8);
            }
        }

        // 首页大按钮: 图片底(不可用时灰底) + 白字, 悬停加亮
        void DrawHomeBtn(Graphics g, Rectangle rc, Image img, string text, bool on, bool hover)
        {
            // Without an image, or when disabled, a rounded fill stands in: blue when enabled,
            // grey when not.
            if (on && img != null) g.DrawImage(img, rc);
            else using (GraphicsPath gp = RoundedPath(rc, 6)) using (SolidBrush b = new SolidBrush(on ? ClrBtnBlue : ClrBkDisabled)) g.FillPath(b, gp);
            // Hover is shown only on enabled buttons.
            if (on && hover) using (SolidBrush hb = new SolidBrush(Color.FromArgb(40, Color.White))) g.FillRectangle(hb, rc);
            TextRenderer.DrawText(g, text, UiFonts.Ui("Microsoft YaHei UI", 15f, FontStyle.Bold), rc, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // 页面 1: 选项 / 分类 / 系统列表 / PE 方案
        void DrawSelect(Graphics g)
        {
            DrawBtn(g, "返回", RcBack, Color.FromArgb(245, 247, 249), Color.FromArgb(0, 102, 204), Color.FromArgb(0, 102, 204), 9f);
            DrawCheck(g, "自动安装驱动", 125, 162, _optCommon[0], 150);
            DrawCheck(g, "备份当前系统驱动", 285, 162, _optCommon[1], 190);
            DrawCheck(g, "下载增强", 125, 192, _optCommon[2], 150);
            DrawCheck(g, "注入NVMe/USB3.0驱动", 285, 192, _optCommon[3], 190);
            DrawCheck(g, "启用管理员", 505, 162, _optMsdn[0], 105);
            DrawCheck(g, "高级设置", 615, 162, _optMore, 100);
            DrawBtn(g, "设置", RcOptMoreSet, _hoverOptMoreSet ? Color.FromArgb(219, 235, 251) : Color.FromArgb(239, 246, 253), Color.FromArgb(200, 221, 240), Color.FromArgb(11, 92, 166), 8.5f);
            DrawCheck(g, "装完清空其它硬盘", 505, 192, _optMsdn[2], 150);
            DrawCheck(g, "指纹设置", 665, 192, _optMsdn[3], 130);
            for (int i = 0; i < CatNames.Length; i++)
                DrawTab(g, CatNames[i], new Rectangle(15 + i * 80, 225, 73, 26), i == _cat);
            DrawText(g, "PE方案:", new Rectangle(560, 225, 62, 26), ClrLabel, 9, TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            for (int i = 0; i < PeNames.Length; i++)
                DrawTab(g, PeNames[i], new Rectangle(625 + i * 80, 225, 73, 26), i == _pe);

            // A null category list is treated as empty.
            List<OsEntry> list = _cats[_cat] ?? new List<OsEntry>();
            for (int r = 0; r < 4; r++)
            {
                // Four 80 px rows are shown from _scroll; for example, _scroll 2 shows items 2 to
                // 5, stopping early at the list end.
                int idx = _scroll + r;
                if (idx >= list.Count) break;
                OsEntry e = list[idx];
                Rectangle row = new Rectangle(0, 258 + r * 80, 800, 80);
                // Selection compares the absolute index with _selRow, while the zebra stripe uses
                // the visible row, so stripes stay fixed on screen as items scroll past them.
                using (SolidBrush rb = new SolidBrush(idx == _selRow ? ClrRowSel : (r % 2 == 1 ? Color.FromArgb(250, 251, 253) : Color.White))) g.FillRectangle(rb, row);
                Image logo = GetOsLogo(e, 72, 50);
                // Entries with no recognised Windows family fall back to the shared row logo.
                if (logo == null) logo = _rowLogo;
                if (logo != null) g.DrawImage(logo, 22, row.Y + 15, 72, 50);
                DrawText(g, e.Title, new Rectangle(110, row.Y + 10, 540, 22), Color.FromArgb(38, 48, 60), 10.5f, TextFormatFlags.EndEllipsis);
                DrawText(g, e.Reference, new Rectangle(110, row.Y + 34, 540, 18), Color.FromArgb(108, 118, 130), 9f, TextFormatFlags.EndEllipsis);
                // Labels are stripped from the server values first, so the fixed prefix is not
                // doubled.
                DrawText(g, "文件大小：" + StripLabel(e.Size, "文件大小") + "   更新时间：" + StripLabel(e.Date, "更新时间"),
                    new Rectangle(110, row.Y + 55, 540, 16), ClrTextGray, 8.5f, TextFormatFlags.EndEllipsis);
                DrawBtn(g, "立即安装", new Rectangle(670, row.Y + 22, 108, 36), ClrBtnBlue, Color.FromArgb(30, 140, 200), Color.White, 10);
            }
            if (list.Count == 0)
                DrawText(g, "该分类下暂无系统镜像(请联网加载配置或切换分类)", new Rectangle(0, 380, 800, 30), ClrTextGray, 12f, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

/*
 * Paints the USB device page of the main form and provides the shared drawing and repaint helpers.
 * DrawUsbPage reads form state (_usbDevs, _usbSel, _usbShowRemovable, _usbExfat, _fmtDrop,
 * _hoverRefresh, _peLocalInstalled, _isoEnabled) and draws the device list, the removable-disk
 * checkbox, the action buttons, the format dropdown and the tool buttons. The lossless, make, init
 * and ISO buttons turn grey when no device is selected. While drawing rows it refills the
 * hover-tip slots _tipRc, _tipTxt and _tipCount, and it calls MarkUsbRowsShown last. The other
 * helpers build rounded paths and draw tabs, checkboxes, buttons and text; PageDynRect and
 * InvalidateDyn limit repaints to a page's dynamic area, and ClipHit tests a rectangle against the
 * current paint clip.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App {
    public partial class MainForm : Form {

        void DrawUsbPage(Graphics g) {
            // Tip slots are rebuilt on every paint, so writing starts again at index 0 here.
            _tipCount = 0;
            Color ub = Color.FromArgb(0, 116, 214);
            // A device counts as selected when its Letter is in _usbSel. This flag switches the
            // lossless, make, init and ISO buttons between normal and locked grey colors.
            bool any = _usbSel.Count > 0;
            // 白色圆角列表框
            Rectangle box = new Rectangle(130, 150, 540, 210);
            using (GraphicsPath bp = RoundedPath(box, 10)) {
                using (SolidBrush wb = new SolidBrush(Color.White)) g.FillPath(wb, bp);
                using (Pen bo = new Pen(Color.FromArgb(212, 220, 228))) g.DrawPath(bo, bp);
            }
            // With no devices there are no rows or tip slots. The box shows an outlined USB-stick
            // icon and three centred lines of text instead.
            if (_usbDevs.Count == 0) {
                int cx = box.X + box.Width / 2;
                // The icon is 76x52 and centred on the box. With box.X 130 and width 540, cx is
                // 400, so the icon spans x 362 to 438 from y 192.
                Rectangle ic = new Rectangle(cx - 38, box.Y + 42, 76, 52);
                using (Pen up = new Pen(ub, 2.5f))
                using (SolidBrush body = new SolidBrush(Color.FromArgb(231, 241, 252))) {
                    g.FillRectangle(body, ic); g.DrawRectangle(up, ic);
                    // 底部接口舌
                    g.FillRectangle(body, ic.X + 22, ic.Bottom - 2, 32, 15);
                    g.DrawRectangle(up, ic.X + 22, ic.Bottom - 2, 32, 15);
                    DrawText(g, "USB", new Rectangle(ic.X, ic.Y + 12, ic.Width, 22), ub, 10, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                DrawText(g, "温馨提示", new Rectangle(box.X, box.Y + 112, box.Width, 18), Color.FromArgb(150, 158, 166), 8.5f, TextFormatFlags.HorizontalCenter);
                DrawText(g, "没有检测到U盘", new Rectangle(box.X, box.Y + 138, box.Width, 26), Color.FromArgb(169, 50, 46), 15, TextFormatFlags.HorizontalCenter);
                DrawText(g, "请插入设备!", new Rectangle(box.X, box.Y + 170, box.Width, 18), Color.FromArgb(150, 158, 166), 10, TextFormatFlags.HorizontalCenter);
            } else {
                DrawText(g, "勾选要制作的设备", new Rectangle(box.X + 16, box.Y + 12, 200, 18), Color.FromArgb(130, 140, 152), 8.5f, TextFormatFlags.Left);
                const int rowH = 34;
                // The first row starts 42px below the box top (a 10px margin plus 32px for the
                // caption), which is y 192.
                int y = box.Y + 10 + 32;
                Font fTxt = UiFonts.Ui("Microsoft YaHei UI", 12.5f);
                // A row is drawn only if its bottom stays 4px inside the box: y + 34 must be at
                // most 356. Rows fit at 192, 226, 260 and 294; the next would end at 362. So at
                // most four devices are drawn, and later ones get no tip slot.
                for (int i = 0; i < _usbDevs.Count && y + rowH <= box.Bottom - 4; i++, y += rowH) {
                    UsbDev d = _usbDevs[i];
                    // Selection is matched on d.Letter, while the visible label uses d.Letters.
                    bool sel = _usbSel.Contains(d.Letter);
                    Rectangle row = new Rectangle(box.X + 10, y, box.Width - 20, rowH - 4);
                    // The fill priority is: selected rows are light blue, otherwise odd-indexed
                    // rows get a pale stripe, otherwise the row is white.
                    using (SolidBrush rb = new SolidBrush(sel ? Color.FromArgb(219, 235, 251) : (i % 2 == 1 ? Color.FromArgb(247, 249, 251) : Color.White))) g.FillRectangle(rb, row);
                    if (sel) using (Pen rp = new Pen(ub, 1.5f)) g.DrawRectangle(rp, row);
                    // r2 is the row's vertical centre. The row is 30px tall, so r2 = y + 15, and
                    // the 15px checkbox starts at r2 - 7.
                    int r2 = y + (rowH - 4) / 2;
                    // 复选框
                    Rectangle cb = new Rectangle(box.X + 26, r2 - 7, 15, 15);
                    using (SolidBrush wb2 = new SolidBrush(Color.White)) g.FillRectangle(wb2, cb);
                    using (Pen bo = new Pen(Color.FromArgb(120, 130, 142))) g.DrawRectangle(bo, cb);
                    // The tick is two strokes drawn only for selected rows: a short one
                    // down-right, then a long one up-right.
                    if (sel) using (Pen ck = new Pen(ub, 2)) { g.DrawLine(ck, cb.X + 2, cb.Y + 7, cb.X + 5, cb.Y + 11); g.DrawLine(ck, cb.X + 5, cb.Y + 11, cb.X + 12, cb.Y + 3); }
                    // 行文案：盘符 + 设备名 + 可用空间
                    string ut = UsbDevName(d);
                    // There are four label forms, depending on whether UsbDevName returned text
                    // and whether FreeGB is positive. For example, name "Data" with 14.63 GB gives
                    // "Letters   Data   (14.6 GB)". FreeGB 0 drops the size part, and an empty
                    // name drops the name part.
                    string txt = ut.Length > 0 ? (d.FreeGB > 0 ? d.Letters + "   " + ut + "   (" + d.FreeGB.ToString("0.0") + " GB)" : d.Letters + "   " + ut) : (d.FreeGB > 0 ? d.Letters + "   (" + d.FreeGB.ToString("0.0") + " GB)" : d.Letters);
                    TextRenderer.DrawText(g, txt, fTxt, new Rectangle(box.X + 52, (r2 - 12), box.Width - 62, 24), sel ? Color.FromArgb(0, 90, 160) : Color.FromArgb(60, 70, 82), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    // 记录完整文案；文字超出显示宽度时记录悬停提示区域
                    try {
                        // This is the same rectangle the label was drawn in: x 182, 478 wide, 24
                        // tall, centred on r2.
                        Rectangle lblRc = new Rectangle(box.X + 52, r2 - 12, box.Width - 62, 24);
                        // The width limit is int.MaxValue, so the result is the full single-line
                        // width. That width is compared with the 478px label width to decide
                        // whether a tip is needed.
                        int txtW = TextRenderer.MeasureText(g, txt, fTxt, new Size(int.MaxValue, 24), TextFormatFlags.NoPadding).Width;
                        // Only labels whose measured width exceeds the label rectangle get a hover
                        // rectangle; _tipTxt and _tipCount are filled for every row, so tip slots
                        // stay aligned with row index. A slot that fits gets an empty rectangle.
                        _tipRc[_tipCount] = txtW > lblRc.Width ? lblRc : Rectangle.Empty;
                        _tipTxt[_tipCount] = txt;
                        _tipCount++;
                    } catch { }
                }
            }
            // 底部操作区
            int oy = box.Y + 26;
            // The removable-disk checkbox sits 150px from the box's right edge, level with the
            // caption: oy is 176, so the box is at (520, 165).
            Rectangle cbRem = new Rectangle(box.Right - 150, oy - 11, 15, 15);
            using (SolidBrush w3 = new SolidBrush(Color.White)) g.FillRectangle(w3, cbRem);
            using (Pen bo3 = new Pen(Color.FromArgb(120, 130, 142))) g.DrawRectangle(bo3, cbRem);
            // The same two-stroke tick as the row checkboxes, drawn only when _usbShowRemovable is
            // set.
            if (_usbShowRemovable) using (Pen rc = new Pen(ub, 2)) { g.DrawLine(rc, cbRem.X + 2, cbRem.Y + 7, cbRem.X + 5, cbRem.Y + 11); g.DrawLine(rc, cbRem.X + 5, cbRem.Y + 11, cbRem.X + 12, cbRem.Y + 3); }
            DrawText(g, "显示移动硬盘", new Rectangle(box.Right - 150 + 22, oy - 14, 118, 22), ClrTextDark, 9.5f, TextFormatFlags.VerticalCenter);
            Color lockCol = Color.FromArgb(233, 233, 233); // 禁用按钮底色 统一淡灰
            Color lockBdr = Color.FromArgb(214, 214, 214);
            Color lockFg = Color.FromArgb(165, 165, 165);
            // The geometry stays the same; only the fill, border and text colors switch to the
            // locked greys when nothing is selected.
            DrawIconBtn(g, "无损升级", new Rectangle(188, 428, 116, 40), _icLossless, any ? Color.White : lockCol, any ? Color.FromArgb(196, 204, 212) : lockBdr, any ? ClrTextDark : lockFg, 9);
            // 一键制作
            using (GraphicsPath gp2 = RoundedPath(new Rectangle(320, 414, 160, 54), 9)) {
                // The make button has no border. Its fill is solid blue when a device is selected
                // and the locked grey otherwise.
                using (SolidBrush gb2 = new SolidBrush(any ? ub : lockCol)) g.FillPath(gb2, gp2);
            }
            // 图标 + 文字 整体居中
            if (any) {
                // The glyph and the text are centred as one group. If the text measures 60px, the
                // group is 20 + 8 + 60 = 88 wide, so iconX = 320 + (160 - 88) / 2 = 356.
                Font fMake = UiFonts.Ui("Microsoft YaHei UI", 9f);
                int makeTxtW = TextRenderer.MeasureText(g, "一键制作", fMake).Width;
                int iconSize = 20, gap = 8;
                int iconX = 320 + (160 - (iconSize + gap + makeTxtW)) / 2;
                DrawUsbGlyphWhite(g, new Rectangle(iconX, 424, iconSize, 34), Color.White);
                TextRenderer.DrawText(g, "一键制作", fMake,
                    new Rectangle(iconX + iconSize + gap, 414, makeTxtW + 4, 54),
                    Color.White, TextFormatFlags.VerticalCenter);
            } else {
                // The locked state draws only grey text at 12.5pt, centred in the whole button,
                // with no glyph.
                DrawText(g, "一键制作", new Rectangle(320, 414, 160, 54), lockFg, 12.5f, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            DrawIconBtn(g, "初始化U盘", new Rectangle(496, 428, 116, 40), _icInit, any ? Color.White : lockCol, any ? Color.FromArgb(196, 204, 212) : lockBdr, any ? ClrTextDark : lockFg, 9);
            // 格式下拉
            DrawText(g, "格式:", RcFmtLabel, ClrTextGray, 9, TextFormatFlags.VerticalCenter);
            using (GraphicsPath gp3 = RoundedPath(RcFmtBox, 5)) {
                // The format box gets a slightly stronger tint while its list is open.
                using (SolidBrush b3 = new SolidBrush(_fmtDrop ? Color.FromArgb(224, 240, 253) : Color.FromArgb(239, 246, 253))) g.FillPath(b3, gp3);
                using (Pen p3 = new Pen(Color.FromArgb(200, 221, 240))) g.DrawPath(p3, gp3);
            }
            using (SolidBrush bt = new SolidBrush(Color.FromArgb(11, 92, 166))) {
                Font fmtFnt = UiFonts.Ui("Microsoft YaHei UI", 9, FontStyle.Bold);
                // The box shows the current format, exFAT when _usbExfat is set and NTFS
                // otherwise. The arrow points up while the list is open.
                g.DrawString(_usbExfat ? "exFAT" : "NTFS", fmtFnt, bt, RcFmtBox.X + 9, RcFmtBox.Y + 6);
                g.DrawString(_fmtDrop ? "▴" : "▾", fmtFnt, bt, RcFmtBox.Right - 20, RcFmtBox.Y + 6);
            }
            if (_fmtDrop) {
                using (SolidBrush lb = new SolidBrush(Color.White)) g.FillRectangle(lb, RcFmtList);
                using (Pen lp = new Pen(Color.FromArgb(154, 180, 207))) g.DrawRectangle(lp, RcFmtList);
                Font lf = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
                // The list has two 26px items at a 27px pitch inside the 1px border. Item 0 is
                // NTFS and item 1 is exFAT.
                for (int i = 0; i < 2; i++) {
                    // The highlighted item mirrors _usbExfat: item 0 when it is false, item 1 when
                    // it is true.
                    bool sel = i == 0 ? !_usbExfat : _usbExfat;
                    Rectangle r = new Rectangle(RcFmtList.X + 1, RcFmtList.Y + 1 + i * 27, RcFmtList.Width - 2, 26);
                    if (sel) using (SolidBrush lb = new SolidBrush(Color.FromArgb(207, 230, 255))) g.FillRectangle(lb, r);
                    Rectangle r2 = r; r2.X += 8; r2.Width -= 8; TextRenderer.DrawText(g, i == 0 ? "NTFS" : "exFAT", lf, r2, sel ? Color.FromArgb(11, 92, 166) : Color.FromArgb(52, 52, 52), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            // 刷新列表 / ISO格式 / 本地PE / 启动热键查询
            {
                using (GraphicsPath gp4 = RoundedPath(RcRefreshBtn, 5)) {
                    using (SolidBrush rb = new SolidBrush(_hoverRefresh ? Color.FromArgb(219, 235, 251) : Color.FromArgb(239, 246, 253))) g.FillPath(rb, gp4);
                    using (Pen r4 = new Pen(_hoverRefresh ? Color.FromArgb(154, 180, 207) : Color.FromArgb(200, 221, 240))) g.DrawPath(r4, gp4);
                }
                DrawText(g, "刷新列表", RcRefreshBtn, Color.FromArgb(11, 92, 166), 9, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // These any-dependent colors are used only by the ISO button. The local PE and
                // hotkey buttons below always use the normal colors.
                Color btC = any ? Color.FromArgb(246, 248, 250) : lockCol; // 统一底色 F6F8FA
                Color btB = any ? Color.FromArgb(208, 214, 220) : lockBdr;  // 统一边框 D0D6DC
                Color btF = any ? ClrTextDark : lockFg;
                string isoTxt = _isoEnabled
                    ? "智能模式"
                    : "ISO格式";
                DrawIconBtn(g, isoTxt, new Rectangle(345, 500, 120, 36), _icIso, btC, btB, btF, 9.5f);
                // 本地PE：已安装时显示卸载图标，无该图标时回退安装图标
                string lpeTxt = _peLocalInstalled ? "卸载本地PE" : "安装本地PE";
                // When installed, the button uses the off icon if it is loaded; otherwise it falls
                // back to the install icon.
                Image lpA = (_peLocalInstalled && _icLocalPeOff != null) ? _icLocalPeOff : _icLocalPe;
                DrawIconBtn(g, lpeTxt, new Rectangle(170, 500, 150, 36), lpA, Color.FromArgb(246, 248, 250), Color.FromArgb(208, 214, 220), ClrTextDark, 9.5f);
                DrawIconBtn(g, "启动热键查询", new Rectangle(490, 500, 150, 36), _icHot, Color.FromArgb(246, 248, 250), Color.FromArgb(208, 214, 220), ClrTextDark, 9.5f);
                // Called once per paint, after the rows and tip slots above are written.
                MarkUsbRowsShown();
            }
        }
        // ================= 工具 =================
        static GraphicsPath RoundedPath(Rectangle r, int radius) {
            // The caller owns and disposes the returned path. It is returned even if building the
            // arcs throws.
            GraphicsPath path = new GraphicsPath();
            // 长宽 <=0 时 AddArc 会抛 ArgumentException，退化为至少 1px 的矩形
            try {
                if (r.Width <= 0 || r.Height <= 0) {
                    path.AddRectangle(new Rectangle(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height)));
                    return path;
                }
                // The radius is capped at half the shorter side so opposite arcs never overlap.
                // For 160x54 with radius 9, d is 9. DrawTab passes height/2, which gives a full
                // pill.
                int d = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
                // A zero or negative radius after capping yields a plain rectangle.
                if (d <= 0) {
                    path.AddRectangle(r);
                    return path;
                }
                int dd = d * 2;
                // Corners are added clockwise from top-left (180°), top-right (270°), bottom-right
                // (0°) to bottom-left (90°). GraphicsPath links consecutive arcs with straight
                // edges, and CloseFigure adds the left side.
                path.AddArc(r.X, r.Y, dd, dd, 180, 90);
                path.AddArc(r.Right - dd, r.Y, dd, dd, 270, 90);
                path.AddArc(r.Right - dd, r.Bottom - dd, dd, dd, 0, 90);
                path.AddArc(r.X, r.Bottom - dd, dd, dd, 90, 90);
                path.CloseFigure();
            } catch {
                // On any failure, the partly built figure is cleared and replaced by a rectangle
                // at least 1px in each dimension.
                try {
                    path.Reset();
                    path.AddRectangle(new Rectangle(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height)));
                } catch { }
            }
            return path;
        }
        void DrawTab(Graphics g, string text, Rectangle rc, bool selected) {
            Color bg, fg;
            // A selected tab is filled green with white text and no outline. An unselected tab is
            // pale with a grey outline and slightly smaller text.
            if (selected) { bg = Color.FromArgb(43, 138, 92); fg = Color.White; }
            else { bg = Color.FromArgb(248, 250, 251); fg = Color.FromArgb(72, 84, 96); }
            using (GraphicsPath path = RoundedPath(rc, rc.Height / 2)) {
                using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, path);
                if (!selected) using (Pen p = new Pen(Color.FromArgb(220, 226, 232))) g.DrawPath(p, path);
            }
            Font f = UiFonts.Ui("Microsoft YaHei UI", selected ? 9.5f : 9);
            TextRenderer.DrawText(g, text, f, rc, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        void DrawCheck(Graphics g, string text, int x, int y, bool checkedState, int textW = 200) {
            // The 15px box is shifted 3px down so it sits centred against the 20px-tall text line
            // beside it.
            Rectangle cb = new Rectangle(x, y + 3, 15, 15);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(240, 240, 240))) g.FillRectangle(b, cb);
            using (Pen p = new Pen(Color.FromArgb(140, 140, 140))) g.DrawRectangle(p, cb);
            if (checkedState) {
                using (Pen p = new Pen(Color.FromArgb(56, 172, 231), 2)) { g.DrawLine(p, x + 3, y + 10, x + 6, y + 14); g.DrawLine(p, x + 6, y + 14, x + 12, y + 4); }
            }
            // The text area is at least 60px wide even when textW is small. EndEllipsis truncates
            // longer text with an ellipsis.
            DrawText(g, text, new Rectangle(x + 20, y, Math.Max(60, textW - 20), 20), ClrTextDark, 8.5f, TextFormatFlags.EndEllipsis);
        }
        void DrawBtn(Graphics g, string text, Rectangle rc, Color bg, Color border, Color fg, float size) {
            // Same frame as DrawIconBtn (radius 5, fill then border), but with centred text only.
            using (GraphicsPath path = RoundedPath(rc, 5)) {
                using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, path);
                using (Pen p = new Pen(border)) g.DrawPath(p, path);
            }
            DrawText(g, text, rc, fg, size, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        // 用线条按比例绘制 U 盘图标
        static void DrawUsbGlyphWhite(Graphics g, Rectangle r, Color c) {
            int gw = r.Width, gh = r.Height;
            // Sizes are fractions of r. For the 20x34 rectangle used by the make button, the pen
            // width is max(1.5, 20/12) ≈ 1.67.
            using (Pen p = new Pen(c, Math.Max(1.5f, gw / 12f))) {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // From the top down: a cap, a narrower neck, then the body with two horizontal
                // lines at 46% and 60% of the height.
                g.DrawRectangle(p, r.X + (int)(gw*0.30), r.Y, (int)(gw*0.40), (int)(gh*0.10));
                g.DrawRectangle(p, r.X + (int)(gw*0.33), r.Y + (int)(gh*0.12), (int)(gw*0.34), (int)(gh*0.12));
                g.DrawRectangle(p, r.X + (int)(gw*0.13), r.Y + (int)(gh*0.26), (int)(gw*0.74), (int)(gh*0.70));
                g.DrawLine(p, r.X + (int)(gw*0.24), r.Y + (int)(gh*0.46), r.X + (int)(gw*0.76), r.Y + (int)(gh*0.46));
                g.DrawLine(p, r.X + (int)(gw*0.24), r.Y + (int)(gh*0.60), r.X + (int)(gw*0.76), r.Y + (int)(gh*0.60));
            }
        }

        void DrawIconBtn(Graphics g, string text, Rectangle rc, Image icon, Color bg, Color border, Color fg, float size) {
            using (GraphicsPath path = RoundedPath(rc, 5)) {
                using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, path);
                using (Pen p = new Pen(border)) g.DrawPath(p, path);
            }
            // Without an icon the button behaves like DrawBtn: centred text only.
            if (icon == null) {
                DrawText(g, text, rc, fg, size, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            int iw = icon.Width, ih = icon.Height;
            // Icons larger than 18px are scaled down to fit 18x18, keeping the aspect ratio. For
            // 32x24, scale = min(0.5625, 0.75), giving 18x13.
            if (ih > 18 || iw > 18) {
                double scale = Math.Min(18.0 / iw, 18.0 / ih);
                iw = (int)(iw * scale); ih = (int)(ih * scale);
            }
            Font font = UiFonts.Ui("Microsoft YaHei UI", size);
            int textW = TextRenderer.MeasureText(g, text, font).Width;
            int totalW = iw + 6/*图标右边距*/ + textW;
            // The icon, the 6px gap and the text are centred as a group. With rc 116 wide, an 18px
            // icon and 60px of text, totalW is 84 and x0 is rc.X + 16.
            int x0 = rc.X + (rc.Width - totalW) / 2;
            int iy = rc.Y + (rc.Height - ih) / 2;
            g.DrawImage(icon, x0, iy, iw, ih);
            Rectangle txtRc = new Rectangle(x0 + iw + 6/*图标右边距*/, rc.Y, textW + 2, rc.Height);
            TextRenderer.DrawText(g, text, font, txtRc, fg, TextFormatFlags.VerticalCenter);
        }
        static Font UiFont(string family, float size) {
            return UiFonts.Ui(family, size);
        }
        static void DrawText(Graphics g, string text, Rectangle rc, Color color, float size, TextFormatFlags flags) {
            // Null or empty text draws nothing.
            if (string.IsNullOrEmpty(text)) return;
            TextRenderer.DrawText(g, text, UiFont("Microsoft YaHei UI", size), rc, color, flags);
        }
        // 局部重绘辅助：判断某区域是否与本次 Paint 的脏矩形相交（全量重绘时恒为真）
        bool ClipHit(Rectangle rc) {
            // For a full repaint every area counts as hit; otherwise only areas intersecting
            // _paintClip do.
            if (_paintClipFull) return true;
            return _paintClip.IntersectsWith(rc);
        }
        // PageDynRect: 当前页中会动态变化的区域，供局部重绘使用；无对应区域时返回空矩形
        Rectangle PageDynRect() {
            // Each page index maps to a fixed dynamic area, and page 4 uses RcUsbListBox. Any
            // other index returns Empty, which makes InvalidateDyn repaint the whole RcContent.
            switch (_page) {
            case 0: return new Rectangle(0, 415, 800, 165);
            case 1: return new Rectangle(0, 258, 800, 322);
            case 2: case 3: return new Rectangle(40, 145, 720, 245);
            case 4: return RcUsbListBox;
            case 6: return new Rectangle(20, 352, 760, 150);
            }
            return Rectangle.Empty;
        }
        // InvalidateDyn: 只重绘当前页的动态区域，无可限制区域或出错时重绘整个内容区；
        // 带参数的重载额外重绘指定区域
        void InvalidateDyn() {
            try {
                Rectangle r = PageDynRect();
                // An empty area means nothing narrower is known, so the whole content area is
                // repainted.
                if (r.IsEmpty) { this.Invalidate(RcContent); return; }
                this.Invalidate(r);
            } catch {
                try { this.Invalidate(RcContent); } catch { }
            }
        }
        void InvalidateDyn(Rectangle extra) {
            // An empty extra rectangle is skipped. The page's dynamic area is invalidated
            // afterwards in every case.
            try { if (!extra.IsEmpty) this.Invalidate(extra); } catch { }
            InvalidateDyn();
        }
        static Rectangle Union(Rectangle a, Rectangle b) {
            // An empty side simply yields the other rectangle. Rectangle.Union alone would stretch
            // the result to include the empty rectangle's origin.
            if (a.IsEmpty) return b;
            if (b.IsEmpty) return a;
            return Rectangle.Union(a, b);
        }
    }
}

/*
 * A borderless dialog for choosing a download directory. BuildItems lists the ready fixed drives,
 * flags the system drive, picks a recommended drive and chooses the initial selection. Form_Paint
 * hands all drawing to DrawMe, which paints the selected row and, when open, a scrollable drop
 * list of up to four rows. The mouse handlers track the hover target and dragging; a
 * press-and-release that did not drag reaches ClickUp, which opens or closes the list through
 * SetDrop, changes the selection, cancels, or creates <letter>:\KMOS and returns OK with
 * SelectedDir set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm
    {
    private partial class DirSetForm : Form
    {
        /// <summary>
        /// One row per drive; Label is built once so painting only reads it.
        /// </summary>
        private sealed class Item
        {
            public char Letter; public double TotalGB, FreeGB; public bool System;
            public string Label = "";        // 预拼展示文本,[MB]对齐磁盘管理器
        }
        /// <summary>
        /// Centres the 464x288 box over the owner, or over the primary screen's working area when
        /// there is no owner. Coordinates are clamped to zero, and any exception is ignored so the
        /// dialog still shows.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // 屏幕工作区绝对坐标,避免父窗口移动后弹窗漂回
            try
            {
                int x, y;
                if (Owner != null)
                {
                    // Example: an owner at Left 100 with Width 1064 gives x = 100 + (1064 - 464) /
                    // 2 = 400.
                    x = Owner.Left + (Owner.Width - 464) / 2; y = Owner.Top + (Owner.Height - 288) / 2;
                }
                else
                {
                    var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    x = wa.X + (wa.Width - 464) / 2; y = wa.Y + (wa.Height - 288) / 2;
                }
                Location = new Point(Math.Max(0, x), Math.Max(0, y));
            }
            catch { }
        }

        private static bool PtIn(Point p, Rectangle r)
        {
            return r.Contains(p);
        }

        /// <summary>
        /// Grows the client height so the drop list fits with a 6 px margin. The height never goes
        /// below 288 and the width stays 464, so closing the list shrinks the form back.
        /// </summary>
        private void SetDrop(bool open)
        {
            _dropOpen = open;
            int need = Math.Max(288, DropRect().Bottom + 6);
            if (need != ClientSize.Height)
                ClientSize = new Size(464, need);
            Invalidate();
        }

        // 折叠区 4 行,超出滚动
        private Rectangle DropRect()
        {
            // Shows at most four 27 px rows plus 4 px of padding, starting 80 px right of the row
            // and 5 px below it. Example: with 6 drives, 4 rows are visible, the list is 112 px
            // high, and the wheel scrolls the rest.
            int visible = Math.Min(_items.Count, 4);
            int hgt = visible * 27 + 4, wid = _rowR.Width - 80;
            int x = _rowR.Left + 80;
            return new Rectangle(x, _rowR.Bottom + 5, wid, hgt);
        }

        // 行展示字符串,预拼完成避免 OnPaint 反复 String.Format
        private string ItemLabel(Item it)
        {
            // Example: drive D with 465.76 GB total and 100.0 GB free gives "D:盘 | 容量: 465.8GB |
            // 可用: 100GB".
            return it.Letter + ":盘 | 容量: " + Gb(it.TotalGB) + "GB | 可用: " + Gb(it.FreeGB) + "GB";
        }
        // 容量换算后只保留 1 位,4.0 显示 4GB
        private static string Gb(double g)
        {
            // After formatting with one decimal, a trailing ".0" is dropped: 100.0 becomes "100"
            // and 12.34 becomes "12.3".
            return g.ToString("0.0").Replace(".0", "");
        }

        /// <summary>
        /// Rebuilds _items, _recIdx and _sel from scratch, so it must run before any painting or
        /// clicks use those fields. Sizes are bytes divided by 2^30. current must not be null.
        /// </summary>
        private void BuildItems(string current)
        {
            _items.Clear();
            string sys = "";
            // The root looks like "C:\". If the lookup fails, sys stays empty and the length check
            // below flags no drive as the system drive.
            try { sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); }
            catch { }
            foreach (var d in DriveInfo.GetDrives())
            {
                if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                char L = char.ToUpperInvariant(d.Name[0]);
                var it = new Item { Letter = L, TotalGB = d.TotalSize / 1073741824.0, FreeGB = d.AvailableFreeSpace / 1073741824.0,
                    System = (sys.Length >= 2 && L == char.ToUpperInvariant(sys[0])) };
                it.Label = ItemLabel(it);
                _items.Add(it);
            }

            // When no fixed drive is ready, a placeholder C entry with zero sizes keeps _items
            // non-empty, because DrawMe indexes _items[_sel].
            if (_items.Count == 0)
            {
                _items.Add(new Item { Letter = 'C', System = true,
                    Label = "C:盘 | 容量: -- | 可用: --" });
            }

            // 取非系统分区中可用最大且 >= 10GB 的项
            int best = -1; double bestFree = -1;
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                // A candidate must be a non-system drive with at least MinRec free. The strict
                // comparison keeps the first drive on ties. If no drive qualifies, best stays -1
                // and nothing is recommended.
                if (!it.System && it.Letter != ' '
                    && it.FreeGB >= MinRec && it.FreeGB > bestFree) { bestFree = it.FreeGB; best = i; }
            }
            _recIdx = best;

            _sel = 0;
            // The recommended drive is the default selection, falling back to the first row.
            if (best >= 0) _sel = best;

            // 当前目录所在分区优先选中
            if (current.Length >= 2 && current[1] == ':')
            {
                char l = char.ToUpperInvariant(current[0]);
                for (int i = 0; i < _items.Count; i++) if (_items[i].Letter == l) { _sel = i; break; }
            }
        }

        // 推荐/不推荐徽章文本
        private string Mark(int i)
        {
            // The low-space warning takes precedence over the recommendation, and only _recIdx can
            // be shown as recommended.
            if (i < 0 || i >= _items.Count) return "";
            if (_items[i].FreeGB < MinRec) return "不推荐";
            if (i == _recIdx) return "推荐";
            return "";
        }

        private static Color MarkColor(string m)
        {
            // Any badge other than 推荐 is painted red.
            return (m == "推荐") ? Color.FromArgb(0, 166, 106) : Color.FromArgb(217, 58, 46);
        }

        private static int BadgeW(string m)
        {
            // Widths fit the two-character and three-character badge texts.
            return (m == "推荐") ? 52 : 64;
        }

        // 徽章居中绘制
        private void DrawBadge(Graphics g, int x, int y, string m)
        {
            // Badges are 21 px high with a 9 px corner radius; the caller supplies the left edge,
            // which is computed from BadgeW so the badge sits right-aligned.
            var r = new Rectangle(x, y, BadgeW(m), 21);
            using (var path = MainForm.RoundedPath(r, 9))
            using (var br = new SolidBrush(MarkColor(m)))
                g.FillPath(br, path);
            var f = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 11f);
            TextRenderer.DrawText(g, m, f, r, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Paints in this order: border, tips, selector row, selected label and badge, arrow, Set
        /// button, close glyph, and the drop list last so it covers whatever lies under it. The
        /// _hover codes 90, 91 and 92 are the close box, the row and the button, as set in
        /// Form_MouseMove.
        /// </summary>
        private void DrawMe(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var bord = new Pen(Color.FromArgb(43, 136, 223), 1.4f))
                g.DrawRectangle(bord, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            var fTip = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 9f);
            using (var tb = new SolidBrush(Color.FromArgb(68, 68, 68)))
            {
                float y = 14f;
                // Tip lines start at y = 14 and are spaced 20 px apart.
                foreach (var t in Tips) { g.DrawString(t, fTip, tb, 22f, y); y += 20f; }
            }

            var rowBg = (_hover == 91) ? Color.FromArgb(228, 241, 253) : Color.FromArgb(239, 246, 253);
            using (var rb = new SolidBrush(rowBg)) g.FillRectangle(rb, _rowR);
            using (var rp = new Pen(Color.FromArgb(200, 221, 240))) g.DrawRectangle(rp, _rowR);
            var fLbl = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 11f);
            using (var lb = new SolidBrush(Color.FromArgb(102, 102, 102)))
                g.DrawString("分区列表:", fLbl, lb, _rowR.X + 10, _rowR.Y + 9);

            string m = Mark(_sel);
            // Leaves 26 px at the right edge for the arrow glyph.
            int badgeX = m.Length > 0 ? _rowR.Right - 26 - BadgeW(m) : _rowR.Right;
            string txt = _items[_sel].Label;
            var fC = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
            using (var cb = new SolidBrush(Color.FromArgb(11, 92, 166)))
                g.DrawString(txt, fC, cb, _rowR.X + 76, _rowR.Y + 9);
            if (m.Length > 0) DrawBadge(g, badgeX, _rowR.Y + 5, m);

            var fArr = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
            using (var arr = new SolidBrush(Color.FromArgb(11, 92, 166)))
                g.DrawString(_dropOpen ? "▴" : "▾", fArr, arr, _rowR.Right - 24, _rowR.Y + 5);

            using (var btnPath = MainForm.RoundedPath(_setBtn, 6))
            using (var bb = new SolidBrush(_hover == 92 ? Color.FromArgb(0, 140, 244) : Color.FromArgb(0, 120, 224)))
                g.FillPath(bb, btnPath);
            var fB = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
            TextRenderer.DrawText(g, "设置目录", fB, _setBtn, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            if (_hover == 90) using (var rb = new SolidBrush(Color.FromArgb(232, 17, 35))) g.FillRectangle(rb, _closeR);
            using (var xp = new Pen(Color.FromArgb(136, 136, 136), 2f))
            { int cx = _closeR.X + 17, cy = _closeR.Y + 17; g.DrawLine(xp, cx - 7, cy - 7, cx + 7, cy + 7); g.DrawLine(xp, cx + 7, cy - 7, cx - 7, cy + 7); }

            if (!_dropOpen) return;
            var dr = DropRect();
            using (var wb = new SolidBrush(Color.White)) g.FillRectangle(wb, dr);
            using (var dp = new Pen(Color.FromArgb(154, 180, 207))) g.DrawRectangle(dp, dr);
            int visible = Math.Min(_items.Count, 4);
            for (int r2 = 0; r2 < visible; r2++)
            {
                // Row r2 shows item _dropTop + r2, so the wheel offset shifts which items fill the
                // four slots.
                int absIdx = _dropTop + r2;
                if (absIdx >= _items.Count) break;
                int iy = dr.Y + 1 + r2 * 27;
                // The selected colour is checked before hover, so the selected row keeps its
                // colour under the cursor.
                var bgnd = absIdx == _sel ? Color.FromArgb(207, 230, 255)      // 选中项与推荐必须可分
                    : absIdx == _dropHover ? Color.FromArgb(233, 243, 254)
                    : Color.FromArgb(249, 250, 252);
                using (var hb = new SolidBrush(bgnd)) g.FillRectangle(hb, dr.X + 1, iy, dr.Width - 2, 27);
                string fm = Mark(absIdx);
                string fg = _items[absIdx].Label;
                var fL = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 9f);
                Color fc = absIdx == _sel ? Color.FromArgb(11, 92, 166) : Color.FromArgb(52, 52, 52);
                var rr = new Rectangle(dr.X + 8, iy, dr.Width - 16, 27);
                TextRenderer.DrawText(g, fg, fL, rr, fc,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                if (fm.Length > 0)
                    DrawBadge(g, dr.Right - 8 - BadgeW(fm), iy + 3, fm);
            }
        }

        /// <summary>
        /// While the list is open, every click is consumed: a click inside picks a row and closes
        /// the list, and a click outside only closes it.
        /// </summary>
        private void ClickUp(Point p)
        {
            if (_dropOpen)
            {
                var dr = DropRect();
                if (dr.Contains(p))
                {
                    // Example: a click 60 px below the list top gives (60 - 1) / 27 = 2, that is
                    // item _dropTop + 2.
                    int pos = (p.Y - dr.Y - 1) / 27;
                    int absIdx = _dropTop + pos;
                    if (absIdx >= 0 && absIdx < _items.Count) { _sel = absIdx; SetDrop(false); }
                }
                else SetDrop(false);
                return;
            }
            if (_closeR.Contains(p)) { DialogResult = DialogResult.Cancel; return; }
            // Opening always scrolls the list back to its first item.
            if (_rowR.Contains(p)) { _dropTop = 0; SetDrop(true); return; }
            if (_setBtn.Contains(p))
            {
                try
                {
                    // The folder is always <letter>:\KMOS. If creation fails, the dialog stays
                    // open and SelectedDir keeps its previous value.
                    string dir = _items[_sel].Letter + ":\\KMOS";
                    Directory.CreateDirectory(dir);
                    SelectedDir = dir;
                    DialogResult = DialogResult.OK;
                }
                catch { }
            }
        }

        private static readonly string[] Tips = {
            "温馨提示:请认真阅读以下内容",
            "1,一般不需要手动设置下载目录,除非遇到特殊情况;",
            "2,下载目录尽量不要设置在将要安装系统的目标分区;",
            "3,若之前目录内有下载成功的文件,请手动复制到新目录避免重复下载;",
            "4,目录设置成功后此窗口会自动关闭;"
        };

        // 无边框窗口主动拖动
        private void Form_MouseDown(object s, MouseEventArgs e)
        {
            // Records screen positions rather than client ones, because moving the form changes
            // what client coordinates mean.
            if (e.Button == MouseButtons.Left)
            {
                _mayDrag = true; _dragging = false;
                _anchorDown = Cursor.Position;
                _winStart = Location;
            }
        }

        private void Form_MouseMove(object s, MouseEventArgs e)
        {
            if (_mayDrag)
            {
                // Dragging starts only after more than 3 px of combined X and Y movement, so a
                // small jitter still counts as a click. Example: moving 2 px right and 2 px down
                // gives 4, which starts a drag.
                if (Math.Abs(Cursor.Position.X - _anchorDown.X) + Math.Abs(Cursor.Position.Y - _anchorDown.Y) > 3) _dragging = true;
                if (_dragging) Location = new Point(_winStart.X + Cursor.Position.X - _anchorDown.X, _winStart.Y + Cursor.Position.Y - _anchorDown.Y);
                if (_dragging) return;
            }
            // -1 means no hit target, which restores the default cursor.
            int hv = -1;
            if (PtIn(e.Location, _closeR)) hv = 90;
            else if (PtIn(e.Location, _rowR)) hv = 91;
            else if (PtIn(e.Location, _setBtn)) hv = 92;
            int dropHover0 = _dropHover;
            if (_dropOpen)
            {
                var dr = DropRect();
                if (dr.Contains(e.Location))
                {
                    int hpos = (e.Location.Y - dr.Y - 1) / 27;
                    int absIdx = _dropTop + hpos;
                    _dropHover = (absIdx >= 0 && absIdx < _items.Count) ? absIdx : -1;
                }
                else _dropHover = -1;
            }
            else _dropHover = -1;
            // Repaints only when the hover target or the hovered list row actually changes, so
            // mouse moves do not repaint constantly.
            if (hv != _hover || _dropHover != dropHover0) { _hover = hv; Cursor = (hv >= 0) ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }

        private void Form_MouseUp(object s, MouseEventArgs e)
        {
            // The flag is read before the reset so that releasing after a drag never counts as a
            // click.
            bool wasDragging = _dragging;
            _mayDrag = false;
            _dragging = false;
            if (e.Button == MouseButtons.Left && !wasDragging)
                ClickUp(e.Location);
        }

        private void Form_MouseWheel(object s, MouseEventArgs e)
        {
            if (!_dropOpen) return;
            if (!PtIn(e.Location, DropRect())) return;
            // Example: with 6 items the scroll offset stays within 0 to 2. Wheel-down (negative
            // Delta) moves one row toward the end.
            int max = Math.Max(0, _items.Count - 4);
            _dropTop = Math.Max(0, Math.Min(max, _dropTop + (e.Delta < 0 ? 1 : -1)));
            Invalidate();
        }

        private void Form_KeyDown(object s, KeyEventArgs e)
        {
            // Escape cancels the same way as the close box.
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        }

        private void Form_Paint(object s, PaintEventArgs e)
        {
            DrawMe(e.Graphics);
        }
    }
    }
}

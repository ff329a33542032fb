/*
 * Two borderless, hand-drawn dialogs nested in MainForm. OptMoreForm shows a two-column grid of 15
 * toggles and a power-plan dropdown, and it writes the choices straight into the caller's bool
 * array and its own PowerPlan and Applied members. DirSetForm builds a list of download folders
 * and lets the user pick one from a scrollable dropdown. Both forms compute fixed rectangles up
 * front, and one set of rectangles serves painting and hit-testing. Mouse releases run hit-test
 * codes through ClickUp, and the same codes drive hover highlighting in DrawMe. A press that moves
 * more than 3 px becomes a window drag and is never treated as a click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {

        // ===== "其他优化设置"小弹窗：15 项 + 电源计划下拉 =====
        private partial class OptMoreForm : Form
        {
            /// <summary>
            /// The position in this array is the item index: item i is drawn in CellR(i) and
            /// toggles Check[i]. Every loop runs to 15, so the caller's array needs at least 15
            /// entries.
            /// </summary>
            private static readonly string[] Names = new string[] {
            "桌面显示计算机图标", "显示控制面板图标", "禁止更新功能", "禁止杀毒功能",
            "删除桌面快捷键图标", "安装完后清空其他磁盘", "指纹设置",
            "关闭智能应用控制（Win11 自带）", "关闭系统防火墙", "禁用账号控制[UAC]",
            "禁用 onedrive 网盘", "禁用系统休眠", "电源：从不关显示器", "电源计划", "禁用打开程序的\"安全警告\"" };
            /// <summary>
            /// The PowerPlan value indexes this array. The open list shows these four rows in
            /// order, and ClickUp only accepts rows 0–3.
            /// </summary>
            private static readonly string[] PlanNames = new string[] { "平衡", "节能", "高性能", "卓越性能" };
            // 警告条对应的各行下标（仅破坏性/高影响设置会出现在这里）
            private static readonly int[] HintIdx = new int[] { 5, 7, 9, 11 };
            /// <summary>
            /// HintTxt[k] pairs with HintIdx[k]. HintLines and DrawMe both loop over k &lt; 4, so
            /// the two arrays must stay the same length and order.
            /// </summary>
            private static readonly string[] HintTxt = new string[] {
            "⑥ 安装完后清空其他磁盘：将清除其他数据盘的全部分区与数据，无法恢复，请先确认已备份(下载目录含驱动软件时会保留 KMOS)。", // HintIdx[0]=5
            "⑧ 关闭智能应用控制：单向操作，关闭后无法在系统内重新开启，需重装系统才能恢复。", // HintIdx[1]=7
            "⑩ 禁用账号控制[UAC]：会导致部分 UWP / 微软商店应用无法运行。", // HintIdx[2]=9
            "⑫ 禁用系统休眠：会同时关闭「快速启动」，开机速度可能变慢。" }; // HintIdx[3]=11

            /// <summary>
            /// Only the array reference is stored, so every toggle writes straight into the
            /// caller's array.
            /// </summary>
            public OptMoreForm(bool[] check, int powerPlan)
            {
                Check = check;
                PowerPlan = powerPlan;
                Text = "其他优化设置";
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                DoubleBuffered = true;
                BackColor = Color.White;
                StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.None;
                Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                // Relayout must run before the first paint. It creates every hit rectangle and
                // sizes the window for any warning items that are already checked.
                Relayout();
                Paint += (s, e) => DrawMe(e.Graphics);
                // A drag can start only in the title strip above TitleH, outside the close X. The
                // screen cursor and the window position are recorded at the press.
                MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _mayDrag = true; _dragging = false; _downOnTitle = e.Location.Y < TitleH && !_rCloseX.Contains(e.Location); _anchorDown = Cursor.Position; _winStart = Location; } };
                MouseMove += (s, e) =>
                {
                    if (_mayDrag && _downOnTitle)
                    {
                        // The drag threshold is a Manhattan distance. Moving 2 px right and 1 px
                        // down totals 3, which still counts as a click, while 4 px starts a drag.
                        if (Math.Abs(Cursor.Position.X - _anchorDown.X) + Math.Abs(Cursor.Position.Y - _anchorDown.Y) > 3) _dragging = true;
                        // Screen coordinates are used, so moving the window does not change the
                        // delta. The return skips hover tracking while dragging.
                        if (_dragging) { Location = new Point(_winStart.X + Cursor.Position.X - _anchorDown.X, _winStart.Y + Cursor.Position.Y - _anchorDown.Y); return; }
                    }
                    int h = Hit(e.Location);
                    int dh = -1;
                    // The row is found by subtracting the list's 2 px top inset. A point at dl.Y +
                    // 2 + DropItemH lands on row 1.
                    if (_dropOpen) { Rectangle dl = DropList(); if (dl.Contains(e.Location)) dh = (e.Location.Y - dl.Y - 2) / DropItemH; }
                    // Repainting happens only when the hovered item or list row changes.
                    if (h != _hover || dh != _dropHover) { _hover = h; _dropHover = dh; Invalidate(); }
                };
                // A release that ended a drag is swallowed, so dragging the title never triggers a
                // click action.
                MouseUp += (s, e) => { bool drag = _dragging; _mayDrag = false; _dragging = false; if (e.Button == MouseButtons.Left && !drag) ClickUp(e.Location); };
                KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            }
            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                try
                {
                    int x, y;
                    // The dialog is centred on the owner, or on the primary screen's working area
                    // when there is no owner. The result is clamped to 0 so the top-left corner is
                    // never placed at a negative position.
                    if (Owner != null) { x = Owner.Left + (Owner.Width - Width) / 2; y = Owner.Top + (Owner.Height - Height) / 2; }
                    else { Rectangle wa = Screen.PrimaryScreen.WorkingArea; x = wa.X + (wa.Width - Width) / 2; y = wa.Y + (wa.Height - Height) / 2; }
                    Location = new Point(Math.Max(0, x), Math.Max(0, y));
                }
                catch { }
            }

            /// <summary>
            /// Counts the checked warning items, giving a value from 0 to 4.
            /// </summary>
            private int HintLines() { int n = 0; for (int k = 0; k < 4; k++) if (Check[HintIdx[k]]) n++; return n; }
            /// <summary>
            /// The fixed parts add up to 330 plus BtnH, and each checked warning adds HintH. With
            /// two warnings checked, the height is 330 + BtnH + 2 × HintH.
            /// </summary>
            private int CardH() { return 88 + 180 + 34 + HintLines() * HintH + 12 + BtnH + 16; }
            private void Relayout()
            {
                ClientSize = new Size(W, CardH());
                // The button row is anchored 16 px above the bottom edge, so the buttons move down
                // as warning lines are added. The other rectangles stay fixed.
                int bY = ClientSize.Height - 16 - BtnH;
                _rCloseX = new Rectangle(582, 5, 32, 32);
                _rAll = new Rectangle(PadX, bY, 84, BtnH);
                _rNone = new Rectangle(114, bY, 84, BtnH);
                _rApply = new Rectangle(494, bY, 104, BtnH);
                // The Close button sits 12 px left of Apply and has the same width: 494 − 12 − 104
                // gives a left edge of 378.
                _rCloseBtn = new Rectangle(_rApply.Left - 12 - 104, bY, 104, BtnH);
                // 第 14 项（电源计划）所在格与其下拉框
                int rx = 306, r14Top = 234;
                _r14 = new Rectangle(rx, r14Top, ColW, RowH);
                _dropR = new Rectangle(rx + 24 + 92, r14Top + 3, 140, 24);
            }
            /// <summary>
            /// The open list hangs 3 px below the box, is as wide as the box and has a fixed height
            /// of 92 px.
            /// </summary>
            private Rectangle DropList() { return new Rectangle(_dropR.X, _dropR.Bottom + 3, _dropR.Width, 92); }
            /// <summary>
            /// Columns are 284 px apart, and item i goes to column i % 2, row i / 2. Item 13 lands
            /// in column 1, row 6, and item 5 lands in column 1, row 2.
            /// </summary>
            private Rectangle CellR(int i) { int col = i % 2; int row = i / 2; return new Rectangle(PadX + col * 284, RowsTop + row * RowH, ColW, RowH); }
            /// <summary>
            /// Items 5 and 6 are never drawn or hit-tested, yet they are still counted in the grid,
            /// so their cells stay empty. Select-all leaves them as the select page set them; select-none
            /// clears them.
            /// </summary>
            private static bool IsDupOption(int i) { return i == 5 || i == 6; }
            /// <summary>
            /// Returns the first index from `from` upward that is not item 5 or 6, or -1 if there
            /// is none. Starting from 5 returns 7.
            /// </summary>
            private static int NextVisible(int from)
            {
                for (int s = from; s < 15; s++) if (!IsDupOption(s)) return s;
                return -1;
            }
            private int Hit(Point p)
            {
                // When the list is open, a hit on it returns 120 plus the row index, so these codes
                // must not collide with the 0–14 checkbox codes or with the 100–105 button codes.
                if (_dropOpen) { Rectangle dl = DropList(); if (dl.Contains(p)) return 120 + Math.Max(0, (p.Y - dl.Y - 2) / DropItemH); }
                // 100 is the close-X hit code; ClickUp and DrawMe compare against the same value.
                if (_rCloseX.Contains(p)) return 100; if (_rAll.Contains(p)) return 101; if (_rNone.Contains(p)) return 102; if (_rCloseBtn.Contains(p)) return 103; if (_rApply.Contains(p)) return 104;
                // The dropdown box is tested before the grid cells, so a click on the box wins
                // over the cell it sits in.
                if (_dropR.Contains(p)) return 105;
                for (int i = 0; i < 15; i++) { if (!IsDupOption(i) && CellR(i).Contains(p)) return i; }
                return -1;
            }
            /// <summary>
            /// While the list is open, a click inside it chooses a row. A click on anything except
            /// the box only closes the list and is consumed, so the click never also toggles
            /// something underneath. A click on the box falls through to Hit, returns 105 and
            /// closes the list.
            /// </summary>
            private void ClickUp(Point p)
            {
                if (_dropOpen)
                {
                    Rectangle dl = DropList();
                    // A row outside 0–3, such as the slack at the list's bottom, closes the list
                    // without changing the plan.
                    if (dl.Contains(p)) { int it = (p.Y - dl.Y - 2) / DropItemH; if (it >= 0 && it < 4) PowerPlan = it; _dropOpen = false; Invalidate(); return; }
                    if (!_dropR.Contains(p)) { _dropOpen = false; Invalidate(); return; }
                }
                int h = Hit(p);
                // Toggling can add or remove a warning line, so Relayout resizes the window before
                // the repaint.
                if (h >= 0 && h < 15) { Check[h] = !Check[h]; Relayout(); Invalidate(); return; }
                if (h == 100 || h == 103) { Close(); return; }
                if (h == 101) { for (int i = 0; i < 15; i++) if (!IsDupOption(i)) Check[i] = true; Relayout(); Invalidate(); return; }
                if (h == 102) { for (int i = 0; i < 15; i++) Check[i] = false; Relayout(); Invalidate(); return; }
                // Apply only sets Applied. The window stays open until the close X, the Close
                // button or Escape.
                if (h == 104) { Applied = true; Invalidate(); return; }
                if (h == 105) { _dropOpen = !_dropOpen; Invalidate(); }
            }
            /// <summary>
            /// The hover band is inset 3 px at the top and bottom. The check mark is two line
            /// segments inside the 15 px box.
            /// </summary>
            private void DrawCheckBoxLine(Graphics g, int i)
            {
                Rectangle cr = CellR(i);
                int x = cr.X, y = cr.Y;
                if (_hover == i) { using (SolidBrush b = new SolidBrush(Color.FromArgb(234, 244, 253))) g.FillRectangle(b, cr.X - 2, cr.Y + 3, cr.Width + 4, cr.Height - 6); }
                Rectangle box = new Rectangle(x + 2, y + 8, 15, 15);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(240, 240, 240))) g.FillRectangle(b, box);
                using (Pen pen = new Pen(Color.FromArgb(140, 140, 140))) g.DrawRectangle(pen, box);
                if (Check[i]) { using (Pen chk = new Pen(Color.FromArgb(56, 172, 231), 2f)) { g.DrawLine(chk, box.X + 3, box.Y + 7, box.X + 6, box.Y + 11); g.DrawLine(chk, box.X + 6, box.Y + 11, box.X + 12, box.Y + 2); } }
                Font f = UiFonts.Ui("Microsoft YaHei UI", 9.5f);
                Rectangle tr = new Rectangle(x + 24, y, cr.Width - 28, cr.Height);
                TextRenderer.DrawText(g, Names[i], f, tr, Color.FromArgb(36, 36, 36), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
            /// <summary>
            /// The draw order matters: border, title, cells, dropdown box, warnings, buttons and
            /// close X come first. The open list is drawn last so it covers them.
            /// </summary>
            private void DrawMe(Graphics g)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (Pen pen = new Pen(Color.FromArgb(43, 136, 223), 1.4f)) g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                Font hintF = UiFonts.Ui("Microsoft YaHei UI", 9f, FontStyle.Bold);
                TextRenderer.DrawText(g, "其他优化设置", hintF, new Rectangle(0, 12, ClientSize.Width, 24), Color.FromArgb(31, 42, 55), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (Pen pen = new Pen(Color.FromArgb(227, 234, 242))) g.DrawLine(pen, 1, TitleH - 1, ClientSize.Width - 2, TitleH - 1);
                for (int i = 0; i < 15; i++) if (!IsDupOption(i)) DrawCheckBoxLine(g, i);
                // 电源计划下拉框
                Color dbg = _dropOpen ? Color.FromArgb(228, 241, 253) : Color.FromArgb(239, 246, 253);
                using (SolidBrush br = new SolidBrush(dbg)) g.FillRectangle(br, _dropR);
                using (Pen pen = new Pen(Color.FromArgb(200, 221, 240))) g.DrawRectangle(pen, _dropR);
                Font nf = UiFonts.Ui("Microsoft YaHei UI", 9f);
                // PowerPlan is clamped to 0–3 for the label, so a value of 7 from the caller still
                // shows the name at index 3.
                TextRenderer.DrawText(g, PlanNames[Math.Max(0, Math.Min(3, PowerPlan))], nf, new Rectangle(_dropR.X + 8, _dropR.Y, _dropR.Width - RowH, _dropR.Height), Color.FromArgb(11, 92, 166), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                using (SolidBrush br = new SolidBrush(Color.FromArgb(11, 92, 166))) g.DrawString(_dropOpen ? "▴" : "▾", nf, br, _dropR.Right - 20, _dropR.Y + 4);
                // 警告说明栏：只列出当前已勾选的破坏性/高影响项
                int hy = 302;
                Font hf = UiFonts.Ui("Microsoft YaHei UI", 9f);
                for (int k = 0; k < 4; k++) { if (!Check[HintIdx[k]]) continue; TextRenderer.DrawText(g, HintTxt[k], hf, new Rectangle(PadX, hy, ClientSize.Width - 44, HintH), Color.FromArgb(192, 69, 26), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); hy += HintH; }
                DrawSmallBtn(g, _rAll, "全选", _hover == 101);
                DrawSmallBtn(g, _rNone, "全不选", _hover == 102);
                DrawSmallBtn(g, _rCloseBtn, "关闭", _hover == 103);
                using (GraphicsPath path = MainForm.RoundedPath(_rApply, 6))
                using (SolidBrush b = new SolidBrush(_hover == 104 ? Color.FromArgb(0, 140, 244) : Color.FromArgb(0, 120, 224))) g.FillPath(b, path);
                Font af = UiFonts.Ui("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
                TextRenderer.DrawText(g, "应用", af, _rApply, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // The close X gets a red fill only while it is hovered (hit code 100).
                if (_hover == 100) using (SolidBrush b = new SolidBrush(Color.FromArgb(232, 17, 35))) { g.FillRectangle(b, _rCloseX); }
                using (Pen xp = new Pen(Color.FromArgb(136, 136, 136), 2f))
                {
                    int cxp = _rCloseX.X + 16, cyp = _rCloseX.Y + 16;
                    g.DrawLine(xp, cxp - 7, cyp - 7, cxp + 7, cyp + 7);
                    g.DrawLine(xp, cxp + 7, cyp - 7, cxp - 7, cyp + 7);
                }
                // 下拉列表最后绘制，覆盖在其他内容之上
                if (_dropOpen)
                {
                    Rectangle dl = DropList();
                    using (SolidBrush br = new SolidBrush(Color.White)) g.FillRectangle(br, dl);
                    using (Pen pen = new Pen(Color.FromArgb(154, 180, 207))) g.DrawRectangle(pen, dl);
                    Font pf = UiFonts.Ui("Microsoft YaHei UI", 9.5f);
                    for (int k = 0; k < 4; k++)
                    {
                        int iy = dl.Y + 2 + k * DropItemH;
                        // 当前选中项高亮 + 悬停项高亮
                        Color itemBg = k == PowerPlan ? Color.FromArgb(207, 230, 255) : (k == _dropHover ? Color.FromArgb(233, 243, 254) : Color.FromArgb(249, 250, 252));
                        using (SolidBrush b = new SolidBrush(itemBg)) g.FillRectangle(b, dl.X + 1, iy, dl.Width - 2, DropItemH);
                        TextRenderer.DrawText(g, PlanNames[k], pf, new Rectangle(dl.X + 8, iy, dl.Width - 16, DropItemH), k == PowerPlan ? Color.FromArgb(11, 92, 166) : Color.FromArgb(52, 52, 52), TextFormatFlags.VerticalCenter);
                    }
                }
            }
            /// <summary>
            /// Draws a rounded, outlined button whose fill and border darken slightly while it is
            /// hovered.
            /// </summary>
            private void DrawSmallBtn(Graphics g, Rectangle rc, string text, bool hot)
            {
                using (GraphicsPath p = MainForm.RoundedPath(rc, 6))
                {
                    using (SolidBrush b = new SolidBrush(hot ? Color.FromArgb(244, 247, 251) : Color.White)) g.FillPath(b, p);
                    using (Pen pen = new Pen(hot ? Color.FromArgb(191, 206, 222) : Color.FromArgb(217, 226, 236))) g.DrawPath(pen, p);
                }
                Font f = UiFonts.Ui("Microsoft YaHei UI", 9.5f);
                TextRenderer.DrawText(g, text, f, rc, Color.FromArgb(72, 84, 96), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        // 自定义下载目录设置窗口：无系统标题栏，可在任意区域拖动。
        private partial class DirSetForm : Form
        {
            /// <summary>
            /// A public result field that starts empty.
            /// </summary>
            public string SelectedDir = "";

            /// <summary>
            /// Filled by BuildItems from the current directory passed to the constructor. The
            /// dropdown rows index into this list.
            /// </summary>
            private readonly List<Item> _items = new List<Item>();
            private Rectangle _rowR, _setBtn, _closeR;
            private int _sel;
            /// <summary>
            /// -1 means no item is marked.
            /// </summary>
            private int _recIdx = -1;
            private bool _dropOpen;
            /// <summary>
            /// The index of the first list item shown in the dropdown. The mouse wheel scrolls it,
            /// and row positions are offset by it.
            /// </summary>
            private int _dropTop;
            /// <summary>
            /// An absolute index into _items, not a visible row, or -1 when no row is hovered.
            /// </summary>
            private int _dropHover = -1;
            private int _hover = -1;

            private bool _mayDrag, _dragging;
            private Point _anchorDown;
            private Point _winStart;

            private const double MinRec = 10d;   // 推荐空间门槛 10 GB

            /// <summary>
            /// The size and every rectangle are fixed here. Only the dropdown depends on how many
            /// items exist.
            /// </summary>
            public DirSetForm(string current)
            {
                Text = "下载目录设置";
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                DoubleBuffered = true;
                BackColor = Color.White;
                StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.None;
                ClientSize = new Size(464, 288);
                _rowR = new Rectangle(20, 148, 424, 34);
                _setBtn = new Rectangle(158, 226, 148, 42);
                _closeR = new Rectangle(422, 4, 34, 34);
                Font = UiFonts.Ui("Microsoft YaHei UI", 9f);

                BuildItems(current);
                Paint += (s, e) => DrawMe(e.Graphics);
                MouseDown += (s, e) =>
                {
                    // 鼠标左键按下时储存锚点与当前窗口位置，允许任意区域开始拖动；
                    // 不立刻移动，等鼠标实际移动后再移动（区分单击与拖动）。
                    if (e.Button == MouseButtons.Left) { _mayDrag = true; _dragging = false; _anchorDown = Cursor.Position; _winStart = Location; }
                };
                MouseMove += (s, e) =>
                {
                    if (_mayDrag)
                    {
                        if (Math.Abs(Cursor.Position.X - _anchorDown.X) + Math.Abs(Cursor.Position.Y - _anchorDown.Y) > 3) _dragging = true;
                        if (_dragging) Location = new Point(_winStart.X + (Cursor.Position.X - _anchorDown.X), _winStart.Y + (Cursor.Position.Y - _anchorDown.Y));
                        if (_dragging) return;
                    }
                    int h = -1;
                    // Hover codes are 90 for the close box, 91 for the folder row and 92 for the
                    // set button. Any hovered code switches the cursor to a hand.
                    if (PtIn(e.Location, _closeR)) h = 90; else if (PtIn(e.Location, _rowR)) h = 91; else if (PtIn(e.Location, _setBtn)) h = 92;
                    // 下拉列表的悬停跟踪
                    int dropHover0 = _dropHover;
                    // Rows are 27 px tall below a 1 px border and are offset by _dropTop. With
                    // _dropTop = 2, a point 30 px below dl.Y + 1 maps to item 3. Indexes past the
                    // end of the list give -1.
                    if (_dropOpen) { Rectangle dl = DropRect(); if (dl.Contains(e.Location)) { int li = _dropTop + (e.Location.Y - dl.Y - 1) / 27; _dropHover = li >= 0 && li < _items.Count ? li : -1; } else _dropHover = -1; }
                    else _dropHover = -1;
                    // The cursor changes and the window repaints only when the hovered region or
                    // list row changes, so constant mouse moves do not cause constant repaints.
                    if (h != _hover || _dropHover != dropHover0) { _hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
                };
                // As in OptMoreForm, a release that ends a drag is not treated as a click.
                MouseUp += (s, e) => { bool drag = _dragging; _mayDrag = false; _dragging = false; if (e.Button == MouseButtons.Left && !drag) ClickUp(e.Location); };
                MouseWheel += (s, e) =>
                {
                    // 下拉打开时滚轮切换可见盘符（每次 1 行，夹在 0..MaxTop）
                    if (!_dropOpen) return;
                    if (!PtIn(e.Location, DropRect())) return;
                    // The largest top index leaves four rows showing. With 6 items, _dropTop stays
                    // within 0–2, and each wheel notch moves it one step (downward when Delta <
                    // 0).
                    int maxTop = Math.Max(0, _items.Count - 4);
                    _dropTop = Math.Max(0, Math.Min(maxTop, _dropTop + (e.Delta < 0 ? 1 : -1)));
                    Invalidate();
                };
                // Escape sets DialogResult to Cancel, which closes the form when it is shown with
                // ShowDialog.
                KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
            }
        }
    }
}

/*
 * Paints the round wait window and handles its cancel interaction. Each paint draws a spinner arc
 * from _angle, the main text, an optional progress bar with a percentage, a hint, truncated detail
 * lines and, when a cancel callback exists, a cancel button. The main text, progress and detail
 * lines are copied under _lk before drawing. Mouse handlers track hover over CancelRect and run
 * the callback at most once while _cancelling stays set; closing stops _timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        // 等待窗：取消回调非空时显示取消按钮
        private partial class RoundWaitForm : Form
        {
            // 跟随 Owner：保持相对位置
            void SyncPos()
            {
                // Moves the window to the owner's client point (0, CY) in screen coordinates;
                // errors are ignored.
                try { if (Owner != null && !IsDisposed) { Point p = Owner.PointToScreen(new Point(0, CY)); Location = p; } } catch { }
            }
            void OnPaintCircle(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // _cy is refreshed before any drawing, and every vertical position below is
                // measured from it; the horizontal center is fixed at 400.
                RecalcGroupCenter();
                int cx = 400, cy = _cy;
                // A 68-pixel circle around the center: a light track ring, a 250-degree
                // round-capped arc starting at _angle, and a solid dot in the middle.
                using (Pen bg = new Pen(Color.FromArgb(200, 220, 240), 10)) g.DrawEllipse(bg, cx - 34, cy - 34, 68, 68);
                using (Pen pen = new Pen(Color.FromArgb(0, 114, 214), 10)) { pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; g.DrawArc(pen, cx - 34, cy - 34, 68, 68, _angle, 250); }
                using (SolidBrush dot = new SolidBrush(Color.FromArgb(0, 114, 214))) g.FillEllipse(dot, cx - 9, cy - 9, 18, 18);
                string main, sub; int prog; string[] lines;
                Action onCancel = _onCancel; bool cancelling = _cancelling;
                // The lines are copied to an array inside the lock, so drawing doesn't read the
                // list while another thread changes it.
                lock (_lk) { main = _main; prog = _prog; lines = _lines.ToArray(); }
                // A negative progress value hides the bar and percentage; 37 is shown as "37%".
                sub = prog >= 0 ? prog + "%" : "";
                var f = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 9f);
                using (var db = new SolidBrush(Color.FromArgb(60, 60, 60)))
                { var sz = g.MeasureString(main, f); g.DrawString(main, f, db, cx - sz.Width / 2f, cy + 56); }
                float y = cy + 96;
                if (prog >= 0)
                {
                    var r = new System.Drawing.Rectangle(55, cy + 85, 694, 18);
                    // Smoothing is switched off for crisp rectangle edges and restored after the
                    // bar.
                    var oldS = g.SmoothingMode; g.SmoothingMode = SmoothingMode.None;
                    using (var wb = new SolidBrush(Color.White)) g.FillRectangle(wb, r);
                    // The fill width is proportional: at 50, the width is 347 of the 694 pixels.
                    int w = (int)(r.Width * (prog / 100.0));
                    if (w > 0) { using (var fb = new SolidBrush(MainForm.ClrBtnBlue)) g.FillRectangle(fb, r.X, r.Y, w, r.Height); }
                    // Width and height minus 1 keep the one-pixel border inside the bar's
                    // rectangle.
                    using (var pen = new Pen(Color.FromArgb(180, 180, 180))) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                    g.SmoothingMode = oldS;
                    var pf = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 9f);
                    using (var db = new SolidBrush(Color.FromArgb(90, 100, 112)))
                    { var sz = g.MeasureString(sub, pf); g.DrawString(sub, pf, db, cx - sz.Width / 2f, r.Bottom + 3); }
                    // Text after the bar starts at cy+129 instead of cy+96, below the percentage
                    // drawn under the bar.
                    y = cy + 129;
                }
                string hint = _hint;
                // A hint, when present, pushes the detail lines down by 30 pixels.
                if (hint.Length > 0)
                {
                    var hf = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 9f);
                    using (var db = new SolidBrush(Color.FromArgb(90, 100, 112)))
                    { var sz = g.MeasureString(hint, hf); g.DrawString(hint, hf, db, cx - sz.Width / 2f, y); }
                    y += 30;
                }
                var lf = ValriNo.Core.UiFonts.Ui("Microsoft YaHei UI", 9f);
                using (var db = new SolidBrush(Color.FromArgb(90, 100, 112)))
                {
                    float ly = y;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string txt = lines[i];
                        // Lines longer than 78 characters are cut to 78 and end in "…"; each line
                        // sits 21 pixels below the previous one.
                        if (txt.Length > 78) txt = txt.Substring(0, 78) + "…";
                        var sz = g.MeasureString(txt, lf); g.DrawString(txt, lf, db, cx - sz.Width / 2f, ly); ly += 21;
                    }
                }
                // The button needs both the callback and _mf; its label changes to "取消中" once
                // cancelling has started.
                if (onCancel != null && _mf != null)
                    _mf.DrawBkBigBtnText(g, CancelRect, cancelling ? "取消中" : "取消", MainForm.ClrBkBlue, _hoverCancel);
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                bool h = _onCancel != null && CancelRect.Contains(e.Location);
                // Cursor and repaint change only when the hover state flips, not on every mouse
                // move.
                if (h != _hoverCancel) { _hoverCancel = h; Cursor = h ? Cursors.Hand : Cursors.Default; Invalidate(); }
                base.OnMouseMove(e);
            }
            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Once _cancelling is set, further clicks do nothing; an exception from the
                // callback is swallowed, and the state stays set.
                if (_onCancel != null && CancelRect.Contains(e.Location) && !_cancelling)
                { _cancelling = true; try { _onCancel(); } catch { } Invalidate(); }
                base.OnMouseDown(e);
            }
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                // The timer is stopped before the base closing logic runs.
                try { if (_timer != null) _timer.Stop(); } catch { }
                base.OnFormClosing(e);
            }
        }
    }
}

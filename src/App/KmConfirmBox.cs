/*
 * Builds small borderless modal dialogs for prompts, confirmations and self-closing alerts. Every
 * public entry point funnels into Show, which creates a Box, stacks the optional headline, body
 * and note labels downward from below the title bar, places one or two buttons, sizes the window
 * to fit and runs it modally. Box is also the shared base for other dialogs: it paints the border
 * and title, lets the title strip drag the window, and offers AddText and AddButton, which place
 * controls at a y the caller tracks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    /// <summary>
    /// 小型模态提示/确认框: 无边框, 标题栏可拖动, 标题/正文/备注三段文字 + 按钮。
    /// </summary>
    internal static class KmConfirmBox
    {
        internal static bool Confirm(IWin32Window owner, string title, string headline, string body, string note, string okText, string cancelText)
        {
            // Returns true only when the dialog closes with OK; Esc or the cancel button, which
            // carry Cancel, give false.
            return Show(owner, title, headline, body, note, okText, cancelText, 420, 0) == DialogResult.OK;
        }

        internal static void Alert(IWin32Window owner, string title, string text) { Alert(owner, title, null, text); }

        internal static void Alert(IWin32Window owner, string title, string headline, string body)
        {
            Show(owner, title, headline, body, null, "确定", null, 420, 0);
        }

        // 倒计时结束自动关闭
        internal static void AlertCountdown(IWin32Window owner, string title, string headline, string body, int width, int seconds)
        {
            Show(owner, title, headline, body, null, "确定", null, width, seconds);
        }

        static DialogResult Show(IWin32Window owner, string title, string headline, string body, string note, string okText, string cancelText, int width, int seconds)
        {
            using (Box f = new Box(title, width))
            {
                // Layout starts 18 px below the 44 px title bar; each AddText call returns the y
                // for the next block, and a null or empty text adds nothing.
                int y = Box.TitleH + 18;
                y = f.AddText(headline, UiFonts.Ui("Microsoft YaHei UI", 11f, FontStyle.Bold), Color.FromArgb(31, 42, 55), y);
                // "**" emphasis marks in caller texts are dropped, the words stay.
                y = f.AddText(body == null ? null : body.Replace("**", ""), UiFonts.Ui("Microsoft YaHei UI", 9.5f), Color.FromArgb(70, 80, 92), y);
                y = f.AddText(note, UiFonts.Ui("Microsoft YaHei UI", 9f), Color.FromArgb(138, 148, 166), y);
                y += 8;
                // One button sits centred; with two, OK is on the right and Cancel left of it.
                Button ok = f.AddButton(okText, true, cancelText == null ? (width - Box.BtnW) / 2 : width - Box.Pad - Box.BtnW, y);
                ok.DialogResult = DialogResult.OK;
                f.AcceptButton = ok;
                // Esc maps to OK until a cancel button exists, so a one-button alert also closes
                // on Esc.
                f.CancelButton = ok;
                if (cancelText != null)
                {
                    // At width 420 this puts Cancel at x 176, 12 px left of OK at 292; a lone OK
                    // sits at 158.
                    Button cancel = f.AddButton(cancelText, false, width - Box.Pad - Box.BtnW * 2 - 12, y);
                    cancel.DialogResult = DialogResult.Cancel;
                    f.CancelButton = cancel;
                }
                // The final height is the button row plus its 34 px height and a 20 px bottom
                // margin, replacing the 160 px set by the Box constructor.
                f.ClientSize = new Size(width, y + Box.BtnH + 20);
                Timer t = null;
                if (seconds > 0)
                {
                    // With seconds 5 the button reads "确定 (5)" at once and counts down once a
                    // second; at 0 the timer stops and setting DialogResult ends the modal loop as
                    // if OK were clicked.
                    int left = seconds;
                    ok.Text = okText + " (" + left + ")";
                    t = new Timer();
                    t.Interval = 1000;
                    t.Tick += delegate
                    {
                        left--;
                        ok.Text = okText + " (" + left + ")";
                        if (left <= 0) { t.Stop(); f.DialogResult = DialogResult.OK; }
                    };
                    t.Start();
                }
                // The timer is disposed on every exit path, whether the dialog closed by button,
                // Esc or countdown.
                try { return f.ShowDialog(owner); }
                finally { if (t != null) t.Dispose(); }
            }
        }

        /// <summary>
        /// 无边框对话框底板(也供 KmUpdateBox 使用): 白底蓝边, 顶部标题栏拖动移动窗口。
        /// </summary>
        internal class Box : Form
        {
            /// <summary>
            /// Shared layout metrics in pixels: title bar height, side padding and button size,
            /// also read by callers that lay out their own rows.
            /// </summary>
            internal const int TitleH = 44, Pad = 24, BtnW = 104, BtnH = 34;
            private bool _drag;
            /// <summary>
            /// _anchorDown is the cursor position in screen coordinates at the press and _winStart
            /// the form location at that moment; dragging adds the cursor offset to the start
            /// location.
            /// </summary>
            private Point _anchorDown, _winStart;

            internal Box(string title, int width)
            {
                Text = title;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                MaximizeBox = false; MinimizeBox = false;
                AutoScaleMode = AutoScaleMode.None;
                BackColor = Color.White;
                DoubleBuffered = true;
                Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                ClientSize = new Size(width, 160);
                Paint += delegate(object s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics;
                    // The border rectangle is inset by one pixel so its right and bottom edges
                    // stay inside the client area; the title is redrawn from Text on every paint.
                    using (Pen pen = new Pen(Color.FromArgb(43, 136, 223), 1.4f)) g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                    TextRenderer.DrawText(g, Text, UiFonts.Ui("Microsoft YaHei UI", 9f, FontStyle.Bold), new Rectangle(0, 10, ClientSize.Width, 24),
                        Color.FromArgb(31, 42, 55), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    using (Pen pen = new Pen(Color.FromArgb(227, 234, 242))) g.DrawLine(pen, 1, TitleH - 1, ClientSize.Width - 2, TitleH - 1);
                };
                // The window is moved from the press-time origin and cursor anchor, like OptMoreForm.
                MouseDown += delegate(object s, MouseEventArgs e)
                {
                    // Only a left press inside the title strip starts a drag.
                    if (e.Button == MouseButtons.Left && e.Y < TitleH) { _drag = true; _anchorDown = Cursor.Position; _winStart = Location; }
                };
                MouseMove += delegate
                {
                    if (_drag) Location = new Point(_winStart.X + Cursor.Position.X - _anchorDown.X, _winStart.Y + Cursor.Position.Y - _anchorDown.Y);
                };
                MouseUp += delegate { _drag = false; };
            }

            // 自动换行的文字段, 返回下一段的 y; 空文字不占位
            internal int AddText(string text, Font font, Color color, int y)
            {
                if (string.IsNullOrEmpty(text)) return y;
                int w = ClientSize.Width - Pad * 2;
                // Height is measured with word wrapping at the label width, so long text grows
                // downward; 2 px of slack and a 10 px gap follow.
                Size sz = TextRenderer.MeasureText(text, font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak);
                Label lbl = new Label();
                lbl.Text = text;
                lbl.Font = font;
                lbl.ForeColor = color;
                lbl.BackColor = Color.Transparent;
                // Mnemonics are off so an ampersand in caller text shows literally.
                lbl.UseMnemonic = false;
                lbl.Bounds = new Rectangle(Pad, y, w, sz.Height + 2);
                Controls.Add(lbl);
                return lbl.Bottom + 10;
            }

            internal Button AddButton(string text, bool primary, int x, int y)
            {
                Button b = new Button();
                b.Text = text;
                b.Bounds = new Rectangle(x, y, BtnW, BtnH);
                b.FlatStyle = FlatStyle.Flat;
                b.Cursor = Cursors.Hand;
                b.UseMnemonic = false;
                // The primary button is filled blue and borderless; the other is white with a thin
                // grey border.
                if (primary)
                {
                    b.BackColor = Color.FromArgb(0, 116, 214);
                    b.ForeColor = Color.White;
                    b.FlatAppearance.BorderSize = 0;
                    b.Font = UiFonts.Ui("Microsoft YaHei UI", 9f, FontStyle.Bold);
                }
                else
                {
                    b.BackColor = Color.White;
                    b.ForeColor = Color.FromArgb(80, 90, 100);
                    b.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 218);
                    b.FlatAppearance.BorderSize = 1;
                    b.Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                }
                Controls.Add(b);
                return b;
            }
        }
    }
}

/*
 * Builds the modal dialogs MainForm uses: a table of boot-menu hot keys, a confirmation for ISO
 * mode, a countdown before entering PE, two notices about BitLocker-encrypted disks, and a picker
 * for the Windows image to copy to the USB drive. Each dialog creates its controls in its
 * constructor at fixed pixel positions with scaling turned off. Each one reports the user's choice
 * through DialogResult, and SystemPickForm also fills public fields. Setting DialogResult closes a
 * dialog opened with ShowDialog, so each click handler needs only that one assignment. The dialogs
 * that paint themselves draw a gradient header band from their Paint handler.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm
    {
        /// <summary>
        /// A read-only reference table drawn entirely by DrawMe. Its only child control is the OK
        /// button, and closing it by the title-bar X yields Cancel instead of OK.
        /// </summary>
        private class HotKeyForm : Form
        {
            /// <summary>
            /// A flat list of pairs: each even index holds a vendor label and the odd index after
            /// it holds that vendor's key text. DrawMe draws Rows.Length / 2 rows, so 24 strings
            /// give 12 rows, and an odd-length array would silently drop its last string.
            /// </summary>
            private static readonly string[] Rows = new string[] {
                "华硕  ASUS","F8 / ESC",
                "技嘉  GIGABYTE","F12",
                "微星  MSI","F11",
                "联想  Lenovo","F12",
                "戴尔  DELL","F12",
                "惠普  HP","F9 / ESC",
                "宏碁  Acer","F12",
                "神舟  Hasee","F12 / ESC",
                "七彩虹  Colorful","F11",
                "华擎  ASRock","F11",
                "华为  HUAWEI","F12",
                "三星  SAMSUNG","ESC / F2"};

            public HotKeyForm()
            {
                Text = "U盘启动热键查询";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                // With auto-scaling off, the coordinates in DrawMe and the button position stay in
                // raw client pixels on any DPI setting, so drawn text and the control cannot drift
                // apart.
                AutoScaleMode = AutoScaleMode.None;
                ClientSize = new Size(500, 470);
                BackColor = Color.FromArgb(243, 246, 250);
                // DrawMe repaints the whole table on every Paint event, and double buffering keeps
                // those full repaints from flickering.
                DoubleBuffered = true;
                // If the icon fails to load or comes back null, the default icon stays, and the
                // exception is swallowed so the dialog still opens.
                try { Icon icon = KmAppIcon.Load(); if (icon != null) { Icon = icon; } } catch { }

                Button btnOk = new Button();
                btnOk.Text = "确 定";
                btnOk.Width = 130;
                btnOk.Height = 38;
                // Centres the button: (500 - 130) / 2 = 185.
                btnOk.Left = (ClientSize.Width - 130) / 2;
                // The table starts at y = 124 and 12 rows of 25 end at y = 424, just above this
                // button at 428. Adding brands means enlarging ClientSize and moving the button
                // down.
                btnOk.Top = 428;
                btnOk.BackColor = Color.FromArgb(0, 116, 214);
                btnOk.ForeColor = Color.White;
                btnOk.FlatStyle = FlatStyle.Flat;
                btnOk.FlatAppearance.BorderSize = 0;
                btnOk.Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                // No CancelButton is set, so Esc does nothing here; only this button (OK) or the
                // title-bar X (Cancel) closes the dialog.
                btnOk.Click += delegate { DialogResult = DialogResult.OK; };
                Controls.Add(btnOk);
                AcceptButton = btnOk;

                // The header, text and table are painted on the form surface instead of being
                // built from controls. The OK button is a real control and draws above that
                // surface.
                Paint += delegate (object s, PaintEventArgs e) { DrawMe(e.Graphics); };
            }

            /// <summary>
            /// Paints, from top to bottom, a 58-pixel gradient header with a centred title, a
            /// centred grey subtitle at y = 68, the column headings at y = 96 and the striped rows
            /// from y = 124. Each centred string is measured first and placed at (width - text
            /// width) / 2, so a 120-pixel-wide title starts at (500 - 120) / 2 = 190.
            /// </summary>
            private void DrawMe(Graphics g)
            {
                // An angle of 90 degrees runs the gradient vertically, from the darker blue at the
                // top to the lighter blue at the bottom of the 58-pixel band.
                using (LinearGradientBrush hdr = new LinearGradientBrush(new Rectangle(0, 0, ClientSize.Width, 58),
                    Color.FromArgb(0, 116, 214), Color.FromArgb(0, 160, 232), 90)) { g.FillRectangle(hdr, 0, 0, ClientSize.Width, 58); }
                // Fonts returned by UiFonts.Ui are used without a using block here, so their
                // lifetime is left to UiFonts.
                Font t1 = UiFonts.Ui("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
                using (SolidBrush wb = new SolidBrush(Color.White))
                {
                    string title = "U盘启动热键查询";
                    SizeF ts = g.MeasureString(title, t1);
                    g.DrawString(title, t1, wb, (ClientSize.Width - ts.Width) / 2f, 14);
                }
                Font t2 = UiFonts.Ui("Microsoft YaHei UI", 9f);
                using (SolidBrush grayBrush = new SolidBrush(Color.FromArgb(120, 130, 142)))
                {
                    string sub = "开机后按表格中对应键进入\"启动设备选择\", 选择U盘/PE即可启动";
                    SizeF ss = g.MeasureString(sub, t2);
                    g.DrawString(sub, t2, grayBrush, (ClientSize.Width - ss.Width) / 2f, 68);
                }
                Font hf = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
                using (SolidBrush hb = new SolidBrush(Color.FromArgb(70, 80, 92)))
                {
                    g.DrawString("主板 / 电脑品牌", hf, hb, 24, 96);
                    // x = 340 matches the key column drawn in the row loop, so the heading sits
                    // above the keys.
                    g.DrawString("启动热键", hf, hb, 340, 96);
                }
                Font rf1 = UiFonts.Ui("Microsoft YaHei UI", 9f);
                Font rf2 = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
                using (SolidBrush t1b = new SolidBrush(Color.FromArgb(50, 60, 72)))
                using (SolidBrush t2b = new SolidBrush(Color.FromArgb(0, 116, 214)))
                using (SolidBrush alt = new SolidBrush(Color.FromArgb(236, 240, 246)))
                {
                    // Rows are 25 pixels high, so row i occupies y = 124 + 25 * i; the last of 12
                    // rows ends at 424.
                    int y = 124;
                    for (int i = 0; i < Rows.Length / 2; i++)
                    {
                        // The band is inset 12 pixels on each side, spanning x = 12 to 488 on the
                        // 500-wide client area.
                        Rectangle r = new Rectangle(12, y, ClientSize.Width - 24, 25);
                        // Only odd-indexed rows (the second, fourth, …) get the shaded background,
                        // giving alternating stripes; even rows show the form's back colour.
                        if (i % 2 == 1) { g.FillRectangle(alt, r); }
                        // The 3-pixel offset drops the text inside the 25-pixel band instead of
                        // drawing it against the band's top edge.
                        g.DrawString(Rows[i * 2], rf1, t1b, 24, y + 3);
                        g.DrawString(Rows[i * 2 + 1], rf2, t2b, 340, y + 3);
                        y += 25;
                    }
                }
            }
        }

        /// <summary>
        /// A yes/no warning before making the drive in ISO mode: OK means go ahead and Cancel means
        /// stop. The body label starts at y = 70, below the painted 58-pixel header.
        /// </summary>
        private class IsoConfirmForm : Form
        {
            public IsoConfirmForm()
            {
                Text = "ISO模式";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                AutoScaleMode = AutoScaleMode.None;
                ClientSize = new Size(470, 236);
                BackColor = Color.FromArgb(243, 246, 250);
                DoubleBuffered = true;
                try { Icon icon = KmAppIcon.Load(); if (icon != null) { Icon = icon; } } catch { }

                Label lbl = new Label();
                lbl.Text = "此模式新手不建议使用，采用此模式制作启动U盘，安装时将会采用纯原生安装方法，麻烦且操作困难，仅适合特殊情况下使用。";
                lbl.Font = UiFonts.Ui("Microsoft YaHei UI", 12.5f);
                lbl.ForeColor = Color.FromArgb(70, 80, 92);
                lbl.Location = new Point(30, 70);
                lbl.Size = new Size(410, 92);
                lbl.TextAlign = ContentAlignment.TopLeft;
                Controls.Add(lbl);

                Button btnCancel = new Button();
                btnCancel.Text = "取消制作";
                btnCancel.Width = 160; btnCancel.Height = 40;
                btnCancel.Left = 40; btnCancel.Top = 176;
                btnCancel.BackColor = Color.White;
                btnCancel.ForeColor = Color.FromArgb(80, 90, 100);
                btnCancel.FlatStyle = FlatStyle.Flat;
                btnCancel.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 218);
                btnCancel.FlatAppearance.BorderSize = 1;
                btnCancel.Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                // A Button's DialogResult property closes the form on click without a handler,
                // unlike the delegates used in the other dialogs.
                btnCancel.DialogResult = DialogResult.Cancel;
                Controls.Add(btnCancel);

                Button btnOk = new Button();
                btnOk.Text = "确定制作";
                btnOk.Width = 160; btnOk.Height = 40;
                btnOk.Left = 270; btnOk.Top = 176;
                btnOk.BackColor = Color.FromArgb(0, 116, 214);
                btnOk.ForeColor = Color.White;
                btnOk.FlatStyle = FlatStyle.Flat;
                btnOk.FlatAppearance.BorderSize = 0;
                btnOk.Font = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
                btnOk.DialogResult = DialogResult.OK;
                Controls.Add(btnOk);
                AcceptButton = btnOk;
                // Enter maps to OK and Esc to Cancel; the title-bar X also returns Cancel.
                CancelButton = btnCancel;

                Paint += delegate (object s, PaintEventArgs e) { DrawMe(e.Graphics); };
            }

            /// <summary>
            /// Paints only the header band and the centred title; the warning text is the Label
            /// control added in the constructor.
            /// </summary>
            private void DrawMe(Graphics g)
            {
                using (LinearGradientBrush hdr = new LinearGradientBrush(new Rectangle(0, 0, ClientSize.Width, 58),
                    Color.FromArgb(0, 116, 214), Color.FromArgb(0, 160, 232), 90)) { g.FillRectangle(hdr, 0, 0, ClientSize.Width, 58); }
                Font t1 = UiFonts.Ui("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
                using (SolidBrush wb = new SolidBrush(Color.White))
                {
                    string title = "ISO模式";
                    SizeF ts = g.MeasureString(title, t1);
                    g.DrawString(title, t1, wb, (ClientSize.Width - ts.Width) / 2f, 14);
                }
            }
        }

        /// <summary>
        /// Counts down from 10 seconds and then closes with Yes as if the user had clicked "enter
        /// PE now". The Cancel button returns No, while the still-enabled title-bar X returns
        /// Cancel, so callers see two different non-Yes results.
        /// </summary>
        private class PeConfirmForm : Form
        {
            private System.Windows.Forms.Timer _timer;
            private Label _lblCount;
            /// <summary>
            /// The number of seconds left, lowered by one on each one-second tick; the label shows
            /// this value.
            /// </summary>
            private int _count = 10;

            public PeConfirmForm()
            {
                Text = "进入PE确认";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                AutoScaleMode = AutoScaleMode.None;
                ClientSize = new Size(430, 180);
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Color.FromArgb(240, 243, 248);
                Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                ShowInTaskbar = false;
                MaximizeBox = false; MinimizeBox = false;

                Label lbl = new Label();
                lbl.Text = "PE 启动环境准备完成!";
                lbl.Location = new Point(18, 14);
                lbl.AutoSize = true;
                lbl.Font = UiFonts.Ui("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
                lbl.ForeColor = Color.FromArgb(30, 58, 138);
                Controls.Add(lbl);

                _lblCount = new Label();
                _lblCount.Location = new Point(18, 54);
                _lblCount.AutoSize = true;
                _lblCount.ForeColor = Color.FromArgb(70, 70, 70);
                Controls.Add(_lblCount);

                Button btnYes = new Button();
                btnYes.Text = "立即进入PE";
                btnYes.Location = new Point(90, 118);
                btnYes.Size = new Size(118, 36);
                btnYes.BackColor = Color.FromArgb(56, 172, 231);
                btnYes.ForeColor = Color.White;
                btnYes.FlatStyle = FlatStyle.Flat;
                btnYes.FlatAppearance.BorderSize = 0;
                btnYes.Cursor = Cursors.Hand;
                btnYes.Click += delegate { DialogResult = DialogResult.Yes; };
                Controls.Add(btnYes);

                Button btnNo = new Button();
                btnNo.Text = "取消";
                btnNo.Location = new Point(222, 118);
                btnNo.Size = new Size(118, 36);
                btnNo.BackColor = Color.FromArgb(230, 233, 240);
                btnNo.FlatStyle = FlatStyle.Flat;
                btnNo.FlatAppearance.BorderSize = 0;
                btnNo.Cursor = Cursors.Hand;
                btnNo.Click += delegate { DialogResult = DialogResult.No; };
                Controls.Add(btnNo);

                // A Windows Forms timer raises Tick on the UI thread, so the handler can change
                // the label and DialogResult directly without marshalling.
                _timer = new System.Windows.Forms.Timer();
                _timer.Interval = 1000;
                _timer.Tick += delegate
                {
                    _count--;
                    UpdateLabel();
                    // On the tenth tick _count reaches 0, the label briefly reads 0, and then the
                    // timer stops and the dialog closes with Yes. An automatic timeout and a Yes
                    // click give the same result.
                    if (_count <= 0)
                    {
                        _timer.Stop();
                        DialogResult = DialogResult.Yes;
                    }
                };
                // Fills in the label before the timer starts, so it shows 10 right away instead of
                // staying blank for the first second.
                UpdateLabel();
                _timer.Start();
            }

            private void UpdateLabel()
            {
                // The null guard covers any call made before _lblCount exists; the constructor
                // assigns the label before its first call.
                if (_lblCount != null) { _lblCount.Text = _count + " 秒后自动进入 PE, 可点击「立即进入PE」提前进入或「取消」退出..."; }
            }

            /// <summary>
            /// Stops the timer on every way out (a button, the timeout or the title-bar X), so no
            /// later Tick changes DialogResult after the form has closed.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                // Any exception from stopping the timer is ignored so that closing always
                // continues to the base handler.
                try { if (_timer != null) { _timer.Stop(); } } catch { }
                base.OnFormClosing(e);
            }
        }

        /// <summary>
        /// Warns that an encrypted disk was found. Yes means open the decryption tool now and No
        /// means later. With no close box and no CancelButton, the user is led to pick one of the
        /// two buttons.
        /// </summary>
        private class BitLockerNoticeForm : Form
        {
            public BitLockerNoticeForm(BitLockerHelper.BlReport r)
            {
                Text = "检测到磁盘加密";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                AutoScaleMode = AutoScaleMode.None;
                ClientSize = new Size(470, 240);
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Color.FromArgb(240, 243, 248);
                Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                ShowInTaskbar = false;
                MaximizeBox = false; MinimizeBox = false;
                // Hiding the control box removes the title-bar X, and no CancelButton is set, so
                // Esc does not close this dialog either.
                ControlBox = false;

                Label t = new Label();
                t.Text = "系统磁盘已加密(BitLocker)!";
                t.Location = new Point(18, 14);
                t.AutoSize = true;
                t.Font = UiFonts.Ui("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
                t.ForeColor = Color.FromArgb(192, 57, 43);
                Controls.Add(t);

                Label info = new Label();
                info.Location = new Point(18, 50);
                info.Size = new Size(434, 130);
                info.ForeColor = Color.FromArgb(70, 70, 70);
                // A null report leaves the summary line empty while the rest of the warning still
                // shows.
                info.Text = "检测到本机存在加密的磁盘:\r\n\r\n    " + (r != null ? r.Summary : "") +
                    "\r\n\r\n加密未解除时重装系统可能无法正常安装, 并可能导致数据无法访问。\r\n需要先解密。是否立即打开内置的「磁盘解密」工具?\r\n(解密在后台独立进行, 不影响本软件继续下载系统)";
                Controls.Add(info);

                Button btnDec = new Button();
                btnDec.Text = "立即解密";
                btnDec.Location = new Point(116, 190);
                btnDec.Size = new Size(118, 36);
                btnDec.BackColor = Color.FromArgb(56, 172, 231);
                btnDec.ForeColor = Color.White;
                btnDec.FlatStyle = FlatStyle.Flat;
                btnDec.FlatAppearance.BorderSize = 0;
                btnDec.Cursor = Cursors.Hand;
                btnDec.Click += delegate { DialogResult = DialogResult.Yes; };
                Controls.Add(btnDec);

                Button btnLater = new Button();
                btnLater.Text = "稍后";
                btnLater.Location = new Point(248, 190);
                btnLater.Size = new Size(118, 36);
                btnLater.BackColor = Color.FromArgb(230, 233, 240);
                btnLater.FlatStyle = FlatStyle.Flat;
                btnLater.FlatAppearance.BorderSize = 0;
                btnLater.Cursor = Cursors.Hand;
                btnLater.Click += delegate { DialogResult = DialogResult.No; };
                Controls.Add(btnLater);

                // Enter chooses "decrypt now".
                AcceptButton = btnDec;
            }
        }

        /// <summary>
        /// Shown when decryption is still running at reboot time: Yes means reboot now anyway and
        /// No means wait. The caller's phase text goes into the warning sentence.
        /// </summary>
        private class BitLockerRebootForm : Form
        {
            public BitLockerRebootForm(BitLockerHelper.BlReport r, string phase)
            {
                Text = "磁盘解密尚未完成";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                AutoScaleMode = AutoScaleMode.None;
                ClientSize = new Size(490, 260);
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Color.FromArgb(240, 243, 248);
                Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                ShowInTaskbar = false;
                MaximizeBox = false; MinimizeBox = false;
                ControlBox = false;

                Label t = new Label();
                t.Text = "磁盘解密尚未完成, 暂不自动重启";
                t.Location = new Point(18, 14);
                t.AutoSize = true;
                t.Font = UiFonts.Ui("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
                t.ForeColor = Color.FromArgb(192, 57, 43);
                Controls.Add(t);

                Label info = new Label();
                info.Location = new Point(18, 52);
                info.Size = new Size(454, 140);
                info.ForeColor = Color.FromArgb(70, 70, 70);
                // The phase string fills the "may cause … to fail" sentence; a null or empty phase
                // falls back to the built-in word for installation.
                info.Text = "当前加密状态:\r\n\r\n    " + (r != null ? r.Summary : "") +
                    "\r\n\r\n建议等解密完成后再重启: 现在重启进入 PE 后可能无法访问磁盘, 导致" + (phase != null && phase.Length > 0 ? phase : "安装") + "失败。\r\n选择「等待」后本软件会继续显示解密进度, 解密完成会提示可重启;\r\n之后点击「一键进入PE」即可重新进入重启流程。";
                Controls.Add(info);

                Button btnNow = new Button();
                btnNow.Text = "立即重启";
                btnNow.Location = new Point(128, 206);
                btnNow.Size = new Size(118, 38);
                btnNow.BackColor = Color.FromArgb(214, 90, 74);
                btnNow.ForeColor = Color.White;
                btnNow.FlatStyle = FlatStyle.Flat;
                btnNow.FlatAppearance.BorderSize = 0;
                btnNow.Cursor = Cursors.Hand;
                btnNow.Click += delegate { DialogResult = DialogResult.Yes; };
                Controls.Add(btnNow);

                Button btnWait = new Button();
                btnWait.Text = "等待";
                btnWait.Location = new Point(258, 206);
                btnWait.Size = new Size(118, 38);
                btnWait.BackColor = Color.FromArgb(56, 172, 231);
                btnWait.ForeColor = Color.White;
                btnWait.FlatStyle = FlatStyle.Flat;
                btnWait.FlatAppearance.BorderSize = 0;
                btnWait.Cursor = Cursors.Hand;
                btnWait.Click += delegate { DialogResult = DialogResult.No; };
                Controls.Add(btnWait);

                // Both the default button and the initial focus are on "wait", so pressing Enter
                // straight away does not reboot.
                AcceptButton = btnWait;
                ActiveControl = btnWait;
            }
        }

        /// <summary>
        /// Lists the available Windows images and notes which ones already exist locally. On
        /// confirmation it exposes the chosen entry, its local path and whether to copy that path
        /// instead of downloading.
        /// </summary>
        private class SystemPickForm : Form
        {
            /// <summary>
            /// Stays null unless Accept runs; a Cancel result leaves it unset.
            /// </summary>
            public OsEntry Picked;
            public bool UseLocal;
            private ListView _lv;
            private readonly System.Collections.Generic.List<OsEntry> _entries;
            /// <summary>
            /// Runs parallel to _entries with the same index; an empty string means no local copy
            /// was found for that entry.
            /// </summary>
            private readonly string[] _localPaths;

            /// <summary>
            /// Stays empty until Accept copies the chosen entry's path into it.
            /// </summary>
            public string LocalPath = "";

            public SystemPickForm(System.Collections.Generic.List<OsEntry> entries, Func<string, string> localFinder)
            {
                // A null list is treated as empty. The dialog then shows no rows, and Accept never
                // closes it with OK.
                _entries = entries != null ? entries : new System.Collections.Generic.List<OsEntry>();
                _localPaths = new string[_entries.Count];
                // Calls localFinder once per entry before the list is built, so the "source"
                // column and Accept use the same results. A missing file name, a missing finder or
                // a thrown exception all record an empty path for that entry.
                for (int i = 0; i < _entries.Count; i++)
                {
                    try
                    {
                        string fn = _entries[i].Filename;
                        _localPaths[i] = (localFinder != null && !string.IsNullOrEmpty(fn)) ? localFinder(fn) : "";
                    }
                    catch { _localPaths[i] = ""; }
                }
                // Build must run after _localPaths is filled, because Populate reads it to fill
                // the source column.
                Build();
            }
            private void Build()
            {
                Text = "选择要复制到U盘的系统";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                AutoScaleMode = AutoScaleMode.None;
                ClientSize = new Size(780, 520);
                BackColor = Color.FromArgb(243, 246, 250);
                Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                ShowInTaskbar = false;

                Label info = new Label();
                info.Text = "请选择要一并复制到U盘数据分区的 Windows 系统(未下载过的将自动联网下载):";
                info.Location = new Point(16, 12);
                info.AutoSize = true;
                info.ForeColor = Color.FromArgb(70, 80, 92);
                Controls.Add(info);

                _lv = new ListView();
                _lv.View = View.Details;
                _lv.FullRowSelect = true;
                _lv.HideSelection = false;
                _lv.GridLines = true;
                _lv.Location = new Point(16, 40);
                _lv.Size = new Size(748, 400);
                _lv.Columns.Add("系统名称", 330, HorizontalAlignment.Left);
                _lv.Columns.Add("大小", 80, HorizontalAlignment.Left);
                _lv.Columns.Add("更新日期", 130, HorizontalAlignment.Left);
                _lv.Columns.Add("镜像来源", 170, HorizontalAlignment.Left);
                // A double-click on a row confirms the same way the start button does.
                _lv.DoubleClick += delegate { Accept(); };
                Controls.Add(_lv);

                Button btnOk = new Button();
                btnOk.Text = "开始制作";
                btnOk.Width = 130; btnOk.Height = 36;
                // The start button spans 494–624 and Cancel spans 634–764, a 10-pixel gap, with
                // Cancel's right edge lined up with the list's (16 + 748 = 764).
                btnOk.Left = 494; btnOk.Top = 462;
                btnOk.BackColor = Color.FromArgb(0, 116, 214);
                btnOk.ForeColor = Color.White;
                btnOk.FlatStyle = FlatStyle.Flat;
                btnOk.FlatAppearance.BorderSize = 0;
                btnOk.Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
                btnOk.Click += delegate { Accept(); };
                Controls.Add(btnOk);
                AcceptButton = btnOk;
                Button btnCancel = new Button();
                btnCancel.Text = "取 消";
                btnCancel.Width = 130; btnCancel.Height = 36;
                btnCancel.Left = 634; btnCancel.Top = 462;
                btnCancel.BackColor = Color.FromArgb(230, 233, 240);
                btnCancel.FlatStyle = FlatStyle.Flat;
                btnCancel.FlatAppearance.BorderSize = 0;
                btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; };
                Controls.Add(btnCancel);
                CancelButton = btnCancel;

                // Selecting and focusing the first row lets Enter accept the top entry at once;
                // with an empty list nothing is selected.
                Populate();
                if (_lv.Items.Count > 0) { _lv.Items[0].Selected = true; _lv.Items[0].Focused = true; }
            }
            /// <summary>
            /// Fills one row per entry between BeginUpdate and EndUpdate, which holds back
            /// redrawing until all rows are added. It strips label prefixes from the size and date
            /// text, and null values become empty cells.
            /// </summary>
            private void Populate()
            {
                _lv.BeginUpdate();
                _lv.Items.Clear();
                for (int i = 0; i < _entries.Count; i++)
                {
                    OsEntry e = _entries[i];
                    ListViewItem item = new ListViewItem(e.Title);
                    // The ?? "" turns a null Size into an empty cell before the prefix is removed
                    // and the text trimmed.
                    item.SubItems.Add((e.Size ?? "").Replace("文件大小:", "").Trim());
                    item.SubItems.Add((e.Date ?? "").Replace("更新时间:", "").Trim());
                    item.SubItems.Add(_localPaths[i].Length > 0 ? "本地已有, 直接复制" : "需联网下载");
                    // The entry index stored in Tag lets Accept map a selected row back to
                    // _entries and _localPaths.
                    item.Tag = i;
                    _lv.Items.Add(item);
                }
                _lv.EndUpdate();
            }

            /// <summary>
            /// Does nothing unless a row is selected and its Tag index is within range, so a click
            /// with no selection leaves the dialog open. Otherwise it records the entry and its
            /// path, sets UseLocal when the path is non-empty, and closes with OK.
            /// </summary>
            private void Accept()
            {
                if (_lv.SelectedItems.Count == 0) { return; }
                int i = (int)_lv.SelectedItems[0].Tag;
                if (i < 0 || i >= _entries.Count) { return; }
                Picked = _entries[i];
                LocalPath = _localPaths[i];
                // For example, an entry found locally has a non-empty path, so UseLocal becomes
                // true; an entry that needs downloading has "" and UseLocal is false.
                UseLocal = LocalPath.Length > 0;
                DialogResult = DialogResult.OK;
            }
        }
    }
}

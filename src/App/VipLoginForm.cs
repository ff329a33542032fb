/*
 * Shows a modal dialog that takes a password and passes it to a caller-supplied verification
 * delegate. A null or empty result closes the dialog with DialogResult.OK. Any other result, or
 * the message of a thrown exception, is shown under the box, and the dialog stays open for another
 * try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValriNo.App
{
    /// <summary>
    /// 管理员密码验证窗。
    /// </summary>
    internal sealed class VipLoginForm : Form
    {
        private readonly TextBox _box;
        private readonly Label _tip;
        private readonly Button _ok;
        /// <summary>
        /// Returns null or empty text on success, or otherwise a message for the user; when it is
        /// null, every non-empty password is accepted.
        /// </summary>
        private readonly VerifyHandler _verify;
        /// <summary>
        /// Counts rejected attempts for the life of the dialog; it is never reset.
        /// </summary>
        private int _fails;

        internal delegate string VerifyHandler(string password);

        public VipLoginForm(VerifyHandler verify)
        {
            _verify = verify;
            Text = "管理员验证";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(332, 140);
            BackColor = Color.White;
            Font = ValriNo.Core.UiFonts.Ui("微软雅黑", 8.5f, FontStyle.Regular);

            Label lbl = new Label();
            lbl.Text = "请输入管理员密码:";
            lbl.ForeColor = Color.FromArgb(48, 58, 70);
            lbl.SetBounds(18, 16, 296, 20);
            Controls.Add(lbl);

            _box = new TextBox();
            _box.UseSystemPasswordChar = true;
            _box.MaxLength = 128;
            _box.SetBounds(18, 42, 296, 24);
            Controls.Add(_box);

            _tip = new Label();
            _tip.ForeColor = Color.FromArgb(200, 32, 32);
            _tip.SetBounds(18, 72, 296, 18);
            Controls.Add(_tip);

            _ok = new Button();
            _ok.Text = "确定";
            _ok.SetBounds(234, 100, 80, 28);
            _ok.Click += OnOkClick;
            Controls.Add(_ok);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.SetBounds(148, 100, 80, 28);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            // Enter runs OnOkClick, and Escape closes the dialog with Cancel.
            AcceptButton = _ok;
            CancelButton = cancel;

            Shown += OnShownOnce;
        }

        private void OnShownOnce(object sender, EventArgs e)
        {
            // Runs once the form is visible, so typing goes straight into the password box.
            _box.Focus();
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            string pwd = _box.Text;
            // An empty password never reaches the delegate and does not count as a failure.
            if (pwd.Length == 0)
            {
                _tip.Text = "密码不能为空";
                _box.Focus();
                return;
            }
            _ok.Enabled = false;
            Cursor = Cursors.WaitCursor;
            _tip.ForeColor = Color.FromArgb(90, 100, 112);
            _tip.Text = "正在验证...";
            // Lets the status text and wait cursor paint before the synchronous delegate call
            // blocks the UI thread.
            Application.DoEvents();
            string err;
            try
            {
                err = _verify == null ? "" : _verify(pwd);
            }
            catch (Exception ex)
            {
                // Turning the exception into a message sends it down the failure path, so it also
                // counts toward _fails.
                err = "验证异常: " + ex.Message;
            }
            Cursor = Cursors.Default;
            _ok.Enabled = true;
            if (err == null || err.Length == 0)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _fails++;
            _tip.ForeColor = Color.FromArgb(200, 32, 32);
            // The first two failures show only the message; from the third on, the count is
            // appended, e.g. "(已失败 3 次)".
            _tip.Text = err + (_fails >= 3 ? ("   (已失败 " + _fails + " 次)") : "");
            _box.SelectAll();
            _box.Focus();
        }
    }
}

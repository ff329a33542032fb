/*
 * A borderless 800x460 wait overlay that follows its owner's position and redraws every 30 ms to
 * animate a spinner angle. It shows a main text, an optional hint, a progress value, a rolling
 * list of status lines and an optional cancel button. The public setters may run on background
 * threads: they change shared state under _lk and queue a repaint with BeginInvoke. The static
 * Suppress methods switch off later hint, parenthesis or progress updates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm
    {
    private partial class RoundWaitForm : Form
    {
        private Timer _timer;
        private int _angle;
        private Action _onCancel;
        private bool _hoverCancel;
        private bool _cancelling;
        private MainForm _mf;

        /// <summary>
        /// Any repositioning by the owner triggers SyncPos. The handlers are removed on Disposed so
        /// the owner stops calling into a disposed form.
        /// </summary>
        public RoundWaitForm(Form owner, string mainText = "即将重启进入PE中，请等待...")
        {
            Text = "KM一键重装"; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            Owner = owner;
            _mf = owner as MainForm;
            _main = mainText;
            BackColor = Color.FromArgb(245, 245, 245);
            Opacity = 1.0; DoubleBuffered = true;
            StartPosition = FormStartPosition.Manual;       // 按当前属主屏幕工作区坐标定位居中
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(800, 460);
            if (owner != null)
            {
                EventHandler sync = delegate { SyncPos(); };
                owner.LocationChanged += sync; owner.Move += sync; SyncPos();
                Disposed += delegate { owner.LocationChanged -= sync; owner.Move -= sync; };
            }
            // Advances 4 degrees per 30 ms tick, so one full turn takes 90 ticks, about 2.7 s.
            _timer = new Timer(); _timer.Interval = 30; _timer.Tick += delegate { _angle = (_angle + 4) % 360; Invalidate(); };
            _timer.Start();
            Paint += OnPaintCircle;
        }

        private string _main = "即将重启进入PE中，请等待...";
        private readonly object _lk = new object();   // 前后台共享组状态互斥锁
        private List<string> _lines = new List<string>();
        private int _prog = -1;
        private string _hint = "";
        private int _cy = 163;               // 组块垂直位置,进度条/状态行变化时调整
        private int _cyOverride = -1;        // 强制组块垂直位置,-1 时按内容自算
        /// <summary>
        /// The override is applied at the end of RecalcGroupCenter, where it replaces the computed
        /// position.
        /// </summary>
        public void SetGroupCenterOverride(int cy)
        {
            _cyOverride = cy;
            try { if (IsHandleCreated && !IsDisposed) Invalidate(); }
            catch { }
        }
        // 组块垂直居中目标线
        protected virtual int GroupCenterY()
        {
            // Half the client height, but never less than 60; with the 460 px height this is 230.
            return Math.Max(60, ClientSize.Height / 2);
        }
        // 按内容行数重算组块垂直位置
        private void RecalcGroupCenter()
        {
            try
            {
                // The group spans from 34 px above _cy to total px below it, and _cy is chosen to
                // centre that span. Example: with progress, no hint and 2 lines, total = max(149,
                // 129 + 21 + 20) = 170, so _cy = 230 - (-34 + 170) / 2 = 162.
                int top = -34, total = 74;
                if (_prog >= 0) total = 149;
                if (!string.IsNullOrEmpty(_hint)) total = Math.Max(total, 149);
                int liTop = _prog >= 0 ? 129 : 96;
                if (!string.IsNullOrEmpty(_hint)) liTop += 30;
                int n;
                lock (_lk) n = _lines.Count;
                if (n > 0)
                    total = Math.Max(total, liTop + (n - 1) * 21 + 20);
                if (_onCancel != null)
                    total = Math.Max(total, 128 + 40);
                _cy = GroupCenterY() - (top + total) / 2;
                if (_cy < 10) _cy = 10;
                if (_cyOverride >= 0) _cy = _cyOverride;
            }
            catch { }
        }
        /// <summary>
        /// 150 px wide at x = 325, which centres it in the 800 px width.
        /// </summary>
        private Rectangle CancelRect { get { return new Rectangle(325, _cy + 128, 150, 40); } }
        public void SetCancelAction(Action a) { _onCancel = a; RecalcGroupCenter(); try { if (IsHandleCreated && !IsDisposed) Invalidate(); } catch { } }
        // 写盘阶段不可取消: 去掉取消按钮(可在后台线程调用)
        public void HideUsbCancelButton()
        {
            // The fields are cleared on the calling thread; only the cursor reset and the repaint
            // go to the UI thread.
            _onCancel = null; _hoverCancel = false;
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(() => { try { Cursor = Cursors.Default; Invalidate(); } catch { } })); }
            catch { }
        }
        // 状态行带时间戳写入
        public void WriteStatusTextTimed(string text) { AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + text); }
        public void SetHint(string s)
        {
            if (_hintOff) return;           // 提示副本关闭则不再更新,避免文案再冒出
            if (_stripParens) s = LmtUsbMaker.NoParenText(s);
            // A null hint is stored as an empty string, which hides the hint line.
            lock (_lk) _hint = s ?? "";
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(() => { try { Invalidate(); } catch { } })); } catch { }
        }
        // 提示副本关闭后不再让文案冒出
        public static void SuppressHint(RoundWaitForm f)
        {
            try { if (f != null) f._hintOff = true; } catch { }
        }
        // 开启括号过滤,文案去掉括号内容
        public static void SuppressParens(RoundWaitForm f) { try { if (f != null) f._stripParens = true; } catch { } }
        private bool _hintOff;             // 关闭后提示副本不再写文案
        private bool _stripParens;          // 开启后文案去掉括号内容
        private int _stageSeq;
        public bool IsFull
        {
            get
            {
                // The progress value is clamped to 100, so IsFull is true exactly when progress
                // has hit that cap.
                lock (_lk) return _prog >= 100;
            }
        }
        private bool _progOff;
        public void SetProgress(int pct)
        {
            // Clamps to 0..100: 150 becomes 100 and -5 becomes 0. After SuppressProgress, calls
            // are ignored.
            lock (_lk) { if (_progOff) return; _prog = pct < 0 ? 0 : (pct > 100 ? 100 : pct); }
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(() => { try { Invalidate(); } catch { } })); }
            catch { }
        }
        public static void SuppressProgress(RoundWaitForm f)
        {
            if (f == null) return;
            // -1 means no progress bar; setting _progOff keeps later SetProgress calls from
            // bringing it back.
            lock (f._lk) { f._progOff = true; f._prog = -1; }
            try { if (f.IsHandleCreated && !f.IsDisposed) f.BeginInvoke(new MethodInvoker(() => { try { f.Invalidate(); } catch { } })); }
            catch { }
        }
        public void AppendLine(string s)
        {
            // Keeps only the newest lines: 3 when both progress and cancel are shown, 5 with
            // progress only, otherwise 7. The oldest lines are dropped first.
            lock (_lk) { _lines.Add(s); int mx = (_prog >= 0 && _onCancel != null) ? 3 : ((_prog >= 0) ? 5 : 7); while (_lines.Count > mx) _lines.RemoveAt(0); }
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(() => { try { Invalidate(); } catch { } })); }
            catch { }
        }
        public void SetMain(string text)
        {
            if (_stripParens) text = LmtUsbMaker.NoParenText(text);
            lock (_lk) _main = text;
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(() => { try { Invalidate(); } catch { } })); }
            catch { }
        }
        public void BeginWriteStage()
        {
            // Only raises the stage to 10 and never lowers it. From then on, SetMainFromDownload
            // updates the hint but not the main text.
            lock (_lk) { if (_stageSeq < 10) _stageSeq = 10; }
        }
        // 下载文案写入提示行,写盘阶段之前同时作为主文案
        public void SetMainFromDownload(string text)
        {
            if (_stripParens) text = LmtUsbMaker.NoParenText(text);
            lock (_lk) { _hint = text ?? ""; if (_stageSeq < 10) _main = _hint; }
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(() => { try { Invalidate(); } catch { } })); }
            catch { }
        }
    }
    }
}

/*
 * Watches for a visible standard Windows dialog (class #32770) owned by another process whose
 * title or child text asks to format a drive, and closes it by posting WM_CLOSE. EnsureStarted
 * starts one background thread that sweeps every 400 ms, and SweepNow runs a single sweep on the
 * caller's thread. Each sweep lists the top-level windows, tests them with DialogMatches and
 * IsFormatPromptText, and closes at most one window. The log callback is shared: EnsureStarted
 * replaces it whenever it is given a non-null one, and each background sweep reads its current
 * value.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ValriNo.Core
{
    /// <summary>
    /// 后台关闭其它进程弹出的系统「需要将其格式化」提示框。
    /// </summary>
    public static class FmtPromptGuard
    {
        private const uint WM_CLOSE = 0x0010;

        private static readonly object _lk = new object();
        /// <summary>
        /// Set once under the lock and never cleared, so the thread starts at most once per
        /// process.
        /// </summary>
        private static bool _started = false;
        private static Action<string> _log = null;

        private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int max);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // 启动后台巡检线程(只启动一次; log 非空时更新日志回调)
        public static void EnsureStarted(Action<string> log)
        {
            // This runs before the started check, so a later call still changes the callback that
            // the running thread uses.
            if (log != null) _log = log;
            if (_started) return;
            lock (_lk)
            {
                // The second check inside the lock keeps two first calls that race each other from
                // both starting a thread.
                if (_started) return;
                _started = true;
                Thread t = new Thread(() => Loop());
                t.IsBackground = true;
                t.Name = "FmtPromptGuard";
                t.Start();
            }
        }

        private static void Loop()
        {
            while (true)
            {
                // An exception from a sweep is dropped so that the loop keeps running.
                try { SweepOnce(_log); } catch { }
                try { Thread.Sleep(400); } catch { }
            }
        }

        // 立即巡检一次, 返回关闭的提示框数量
        public static int SweepNow(Action<string> log)
        {
            // A null log falls back to the stored callback, and any exception gives 0.
            try { return SweepOnce(log != null ? log : _log); }
            catch { return 0; }
        }

        private static int SweepOnce(Action<string> log)
        {
            uint me = 0;
            try { me = (uint)Process.GetCurrentProcess().Id; } catch { }

            IntPtr hit = IntPtr.Zero;
            // The callback always returns true, so every window is visited and hit holds the last
            // match. Only that window is closed in this sweep, and any others wait for the next
            // sweep.
            EnumWindows((h, lp) =>
            {
                try
                {
                    if (!IsWindowVisible(h)) return true;
                    if (GetClassNameString(h) != "#32770") return true;
                    uint pid = 0;
                    GetWindowThreadProcessId(h, out pid);
                    // Skips dialogs of this process, so its own prompts are never closed.
                    if (pid == me) return true;
                    if (!DialogMatches(h)) return true;
                    hit = h;
                }
                catch { }
                return true;
            }, IntPtr.Zero);

            if (hit == IntPtr.Zero) return 0;

            // PostMessage queues the close request without waiting for the dialog to handle it.
            PostMessage(hit, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            if (log != null)
            {
                try { log("弹窗防护: 已后台关闭系统「需要将其格式化」提示框"); } catch { }
            }
            return 1;
        }

        private static bool DialogMatches(IntPtr dlg)
        {
            // The dialog's own title is tested first, and its child windows such as static text
            // are searched only when the title does not match.
            if (IsFormatPromptText(GetWindowTextString(dlg))) return true;
            bool hit = false;
            EnumChildWindows(dlg, (c, lp) =>
            {
                try
                {
                    if (IsFormatPromptText(GetWindowTextString(c)))
                    {
                        hit = true;
                        // Returning false stops the child enumeration at the first match.
                        return false;
                    }
                }
                catch { }
                return true;
            }, IntPtr.Zero);
            return hit;
        }

        private static bool IsFormatPromptText(string s)
        {
            if (s == null || s.Length == 0) return false;
            // A match needs the full phrase, or the shorter phrase together with the drive word.
            // Null or empty text never matches.
            if (s.IndexOf("需要将其格式化", StringComparison.Ordinal) >= 0) return true;
            return s.IndexOf("将其格式化", StringComparison.Ordinal) >= 0
                   && s.IndexOf("驱动器", StringComparison.Ordinal) >= 0;
        }

        private static string GetClassNameString(IntPtr h)
        {
            StringBuilder sb = new StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        private static string GetWindowTextString(IntPtr h)
        {
            StringBuilder sb = new StringBuilder(512);
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}

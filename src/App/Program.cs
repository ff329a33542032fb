/*
 * Entry point that sets up Windows Forms rendering, raises the thread pool floor, and opens the
 * install center window when the first argument is /center or --center (any case), otherwise the
 * main window.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ValriNo.App
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // 启动后台任务多且会阻塞, 提高线程池最小工作线程数, 免得联网检测的连接回调排队超时
            int minWorker, minIo;
            ThreadPool.GetMinThreads(out minWorker, out minIo);
            // Only raises the floor: a default already above 16 is kept, and the I/O thread
            // minimum stays as it was.
            ThreadPool.SetMinThreads(Math.Max(minWorker, 16), minIo);
            // /center 或 --center: 打开安装中心窗口
            bool center = args.Length > 0 && (string.Equals(args[0], "/center", StringComparison.OrdinalIgnoreCase) || string.Equals(args[0], "--center", StringComparison.OrdinalIgnoreCase));
            if (center) Application.Run(new InstallCenterForm());
            else Application.Run(new MainForm());
        }
    }
}

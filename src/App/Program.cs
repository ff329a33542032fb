using System;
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
            // /center 或 --center: 打开安装中心窗口
            bool center = args.Length > 0 && (string.Equals(args[0], "/center", StringComparison.OrdinalIgnoreCase) || string.Equals(args[0], "--center", StringComparison.OrdinalIgnoreCase));
            if (center) Application.Run(new InstallCenterForm());
            else Application.Run(new MainForm());
        }
    }
}

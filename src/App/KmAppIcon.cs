using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ValriNo.App
{
    /// <summary>
    /// 窗口图标: 程序集内嵌的 .ico 资源优先, 没有则取 exe 自身的关联图标。
    /// </summary>
    internal static class KmAppIcon
    {
        internal static Icon Load()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string n in asm.GetManifestResourceNames())
            {
                if (!n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) continue;
                using (System.IO.Stream s = asm.GetManifestResourceStream(n))
                    if (s != null) return new Icon(s);
            }
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
    }
}

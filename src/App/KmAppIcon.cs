using System.Drawing;
using System.Windows.Forms;

namespace ValriNo.App
{
    /// <summary>
    /// 窗口图标: 取 exe 自身的关联图标。
    /// </summary>
    internal static class KmAppIcon
    {
        internal static Icon Load()
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
    }
}

using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm
    {
    }
}

/*
 * Holds OptMoreForm's state: the public results Check, PowerPlan and Applied, plus fixed layout
 * constants, hit-test rectangles, hover and dropdown state, and mouse-drag tracking for its
 * borderless, self-drawn window.
 */
using System.Windows.Forms;
using System.Drawing;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm
    {
        private partial class OptMoreForm : Form
        {
            public bool[] Check;
            public int PowerPlan;
            public bool Applied;

            private int _hover = -1;
            private const int W = 620, TitleH = 44, PadX = 22, RowH = 30, RowsTop = 54, ColW = 268, ColGap = 16;
            private const int BtnH = 34, HintH = 19, DropItemH = 22;
            private bool _dropOpen = false;
            private int _dropHover = 0;
            private Rectangle _r14, _dropR, _rAll, _rNone, _rCloseBtn, _rApply, _rCloseX;

            // 无边框窗口的拖动状态 (按住标题栏任意位置拖动)
            private bool _mayDrag = false, _dragging = false, _downOnTitle = false;
            private Point _anchorDown, _winStart;
        }
    }
}

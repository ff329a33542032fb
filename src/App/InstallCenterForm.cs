/*
 * Runs a Windows reinstall window that loads an OS image catalog, groups its entries into version
 * tabs and shows the selected entry in a detail card. Install or Pack starts a BackgroundWorker
 * that downloads four resources in fixed order: system image, PE, network driver and enhancement
 * pack, each checked against its MD5 when one is given. In install mode it then prepares a
 * one-time PE boot entry and writes an encrypted AutoInstall.ini plan. The UI thread and the
 * worker share instance fields: _current chooses the entry, and DownloadAll sets _workspace,
 * _downloadedImage and _peWim, which DoInstallSteps and WritePlan later read. The pause and resume
 * buttons flip _pauseRequested. All progress goes through Report/ReportItem to ReportProgress and
 * then to OnProgress, and OnCompleted finally offers to reboot.
 */
namespace ValriNo.App
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;
    using ValriNo.Core;

    /// <summary>
    /// 主窗体 (kmconfig 安装中心界面: 左侧 Win11/Win10/Win8.1/Win7/其他 标签页, 右侧资源包 + 日志)。
    /// </summary>
    public class InstallCenterForm : Form
    {
        /// <summary>
        /// Used for the window title, the painted header text and every message box caption, so a
        /// change here shows up in all three places.
        /// </summary>
        const string APP_NAME = "快马一键重装系统";

        TabControl _tabs;
        SplitContainer _split;
        RichTextBox _log;
        ProgressBar _progress;
        Label _lblStatus;

        // 详情卡片控件
        Label _lblTitle;
        Label _lblMeta;
        Label _lblRef;
        Label _lblMd5;
        CheckBox _chkAdmin;
        Button _btnInstall;
        Button _btnPack;
        Button _btnPause;
        Button _btnResume;
        Button _btnRefresh;

        // 资源包进度控件 (4 项: 系统镜像 / PE 环境 / 网卡驱动 / 增强包)
        ProgressBar[] _itemBars = new ProgressBar[ITEM_COUNT];
        /// <summary>
        /// Both arrays are indexed 0..3 in the same order as ItemBase/ItemSpan, the row names in
        /// BuildResourcesPanel and the idx values that DownloadAll passes to DownloadOne.
        /// </summary>
        Label[] _itemStatus = new Label[ITEM_COUNT];

        KmConfig _config;
        BackgroundWorker _worker;
        OsEntry _current;
        /// <summary>
        /// StartWorker sets this on the UI thread, and OnCompleted reads it after the worker ends
        /// to choose between the "download finished" message and the reboot prompt.
        /// </summary>
        bool _downloadOnly;             // true=仅下载安装包; false=下载并进入PE安装
        /// <summary>
        /// Mirrors whether a task is running; ShowDetail and the ListView double-click check it so
        /// a second task cannot be started while the worker runs.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Volatile because the pause/resume buttons write it on the UI thread, while the worker
        /// thread polls it through the stop callback given to DownloadResilient.
        /// </summary>
        volatile bool _pauseRequested;  // 请求暂停当前下载
        /// <summary>
        /// Written on the worker thread by DownloadOne and read by the pause handler to relabel the
        /// right row; -1 means no resource has started yet.
        /// </summary>
        int _activeItem = -1;           // 当前正在下载的资源索引 (0..3)

        /// <summary>
        /// Null until the first task runs DownloadAll, which is why OpenWorkspace falls back to a
        /// folder under LocalApplicationData.
        /// </summary>
        string _workspace;               // 安装资源目录
        /// <summary>
        /// Filled by Workspace.PlanWorkspace and written to the plan as
        /// WorkspaceOnSystemPartition=1/0.
        /// </summary>
        bool _workspaceOnSystem;
        /// <summary>
        /// Full path of the downloaded image, written to the plan as ImageFile; _downloadedExt
        /// becomes ImageExt.
        /// </summary>
        string _downloadedImage;
        string _downloadedExt;
        /// <summary>
        /// Stays empty until the PE download succeeds; DoInstallSteps then falls back to
        /// winpe_km.wim inside the workspace.
        /// </summary>
        string _peWim = "";              // 已就绪的 PE 镜像 (Agent) 路径

        public InstallCenterForm()
        {
            Text = APP_NAME + " v1.0";
            Font = UiFonts.Ui("Microsoft YaHei UI", 12f);
            // Scaling is turned off, so all the absolute pixel sizes and locations used below are
            // kept exactly as written.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1240, 760);
            MinimumSize = new Size(1080, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ClrPageBg;
            DoubleBuffered = true;

            // BuildUi must run before LoadConfig, because LoadConfig writes to _log and fills
            // _tabs, which only exist after the UI is built.
            BuildUi();

            // The worker is created on the UI thread, so its ProgressChanged and
            // RunWorkerCompleted handlers run on the UI thread and may touch controls directly.
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += OnDoWork;
            _worker.ProgressChanged += OnProgress;
            _worker.RunWorkerCompleted += OnCompleted;

            // LoadConfig runs synchronously inside the constructor, so a load failure shows its
            // error box before the window first appears.
            Log("正在加载在线配置 ...");
            LoadConfig();
        }

        // ------------------------------------------------------------------
        // 界面构建 (kmconfig 布局: 顶部标题栏 + 左侧系统标签页 + 右侧资源包/日志)
        // ------------------------------------------------------------------
        void BuildUi()
        {
            // 顶部应用标题栏
            Panel header = new Panel { Dock = DockStyle.Top, Height = 66 };
            // Repainted on every Paint: the gradient fills the whole header, then the title and
            // subtitle are drawn at fixed pixel offsets.
            header.Paint += (s, e) =>
            {
                Rectangle r = header.ClientRectangle;
                using (LinearGradientBrush br = new LinearGradientBrush(r, Color.FromArgb(30, 58, 138), Color.FromArgb(59, 130, 246), 40f))
                {
                    e.Graphics.FillRectangle(br, r);
                }
                Font tf = UiFonts.Ui("Microsoft YaHei UI", 13f, FontStyle.Bold);
                e.Graphics.DrawString(APP_NAME, tf, Brushes.White, 18, 9);
                Font sf = UiFonts.Ui("Microsoft YaHei UI", 11.5f);
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(205, 222, 255)))
                {
                    e.Graphics.DrawString("全自动一键重装 · 内置PE/aria2", sf, sb, 20, 41);
                }
            };
            Controls.Add(header);

            // 顶部工具条 (与标题栏拆开, 保证可读性)
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
            // Docked right with AutoSize, so the chip row takes only the width it needs and the
            // hint label fills the rest of the bar.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 7, 12, 0)
            };
            // The refresh chip is kept in a field so SetBusy can disable it while a task runs; the
            // other chips are never stored.
            _btnRefresh = MakeChip("刷新配置", delegate { LoadConfig(); }, 86);
            flow.Controls.Add(_btnRefresh);
            flow.Controls.Add(MakeChip("检查更新", delegate { ShowUpdate(); }, 86));
            flow.Controls.Add(MakeChip("打开工作目录", delegate { OpenWorkspace(); }, 110));
            flow.Controls.Add(MakeChip("关于", delegate { ShowAbout(); }, 70));
            flow.Controls.Add(MakeChip("退出", delegate { Close(); }, 70));
            bar.Controls.Add(flow);

            Label hint = new Label
            {
                Text = "提示: 一键重装会格式化系统分区, 请提前备份!",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 0, 0),
                ForeColor = ClrTextGray
            };
            bar.Controls.Add(hint);
            hint.BringToFront();   // Fill 控件最后停靠, 不压住同级控件
            Controls.Add(bar);

            // 底部状态条
            Panel status = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Color.White };
            _progress = new ProgressBar { Dock = DockStyle.Left, Width = 340, Minimum = 0, Maximum = 100 };
            status.Controls.Add(_progress);
            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                ForeColor = ClrTextGray,
                Text = "就绪"
            };
            status.Controls.Add(_lblStatus);
            // Bringing the Fill label to the front makes it dock last, so it takes only the space
            // beside the 340 px progress bar.
            _lblStatus.BringToFront();
            Controls.Add(status);

            // 主体分割: 左侧系统标签页  |  右侧 详情卡片 + 资源包 + 日志
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 1 };
            // Kept so OnLoad can set the splitter position once the container has a real width.
            _split = split;

            // Owner-drawn fixed-size tabs; OnDrawTab paints every tab header, and the 132 px item
            // width is why long titles get an ellipsis.
            _tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new Size(132, 42),
                Font = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold),
                Padding = new Point(2, 4)
            };
            _tabs.DrawItem += OnDrawTab;
            // Switching tabs re-reads the new tab's ListView selection, so _current always follows
            // the visible tab.
            _tabs.SelectedIndexChanged += delegate { ShowDetail(); };
            split.Panel1.Controls.Add(_tabs);

            Panel rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = ClrPageBg };
            // WinForms docks the last-added control first, so the resources panel sits at the top,
            // the detail card sits below it, and the Fill log panel takes what is left.
            rightPanel.Controls.Add(BuildLogPanel());
            rightPanel.Controls.Add(BuildDetailCard());
            rightPanel.Controls.Add(BuildResourcesPanel());
            split.Panel2.Controls.Add(rightPanel);
            // SplitterDistance 留到 OnLoad 做（此刻控件尚无尺寸）

            Controls.Add(split);
            // Moving the Fill container to the front of the z-order makes it dock after the
            // header, toolbar and status bar, so it fills only the remaining area.
            split.BringToFront();

            // Closing is cancelled only when the worker is busy and the user does not answer Yes;
            // an idle window closes without asking.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (_worker != null && _worker.IsBusy)
                {
                    if (MessageBox.Show("任务正在执行中, 确定要退出吗?", APP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        e.Cancel = true;
                    }
                }
            };
        }

        // 右侧 镜像详情卡片 (标题 + 信息 + 安装/打包按钮)
        Control BuildDetailCard()
        {
            // The fixed 166 px height fits the four absolutely placed info labels (y 8 to 114)
            // above the 46 px action row docked at the bottom.
            Panel card = new Panel { Dock = DockStyle.Top, Height = 166, BackColor = ClrCardBg };

            Panel actions = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            // WritePlan reads this checkbox as EnableAdmin; SetBusy disables it during a task so
            // its value cannot change mid-run.
            _chkAdmin = new CheckBox { Text = "装完自动启用 Administrator 并跳过 OOBE", AutoSize = true, Location = new Point(16, 12), ForeColor = ClrTextGray };
            actions.Controls.Add(_chkAdmin);

            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 6, 12, 0)
            };
            _btnPack = MakeBtn("仅下载安装包", new Size(100, 34), Color.FromArgb(241, 245, 251), Color.FromArgb(51, 71, 91), Color.FromArgb(228, 235, 248));
            _btnPack.Margin = new Padding(0, 0, 8, 0);
            // Pack passes false and Install passes true; StartWorker inverts the flag into
            // _downloadOnly.
            _btnPack.Click += delegate { StartWorker(false); };
            flow.Controls.Add(_btnPack);
            _btnInstall = MakeBtn("安装此系统", new Size(128, 38), ClrDanger, Color.White, Color.FromArgb(214, 69, 51));
            _btnInstall.Font = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
            _btnInstall.Click += delegate { StartWorker(true); };
            flow.Controls.Add(_btnInstall);
            actions.Controls.Add(flow);
            card.Controls.Add(actions);

            // The y offsets 8/40/62/96 stack the title, meta, reference and MD5 lines; each label
            // is anchored left and right so it widens with the card.
            _lblTitle = MakeInfoLabel(16, 8, 26, 12.5f, FontStyle.Bold, ClrTextDark);
            _lblMeta = MakeInfoLabel(16, 40, 18, 9f, FontStyle.Regular, ClrTextGray);
            _lblRef = MakeInfoLabel(16, 62, 30, 8.5f, FontStyle.Regular, Color.FromArgb(140, 150, 165));
            _lblMd5 = MakeInfoLabel(16, 96, 18, 8.5f, FontStyle.Regular, Color.FromArgb(66, 133, 244));
            card.Controls.Add(_lblMd5);
            card.Controls.Add(_lblRef);
            card.Controls.Add(_lblMeta);
            card.Controls.Add(_lblTitle);
            return card;
        }

        /// <summary>
        /// The labels start 360 px wide, the right anchor stretches them with the card, and
        /// AutoEllipsis trims any text that still overflows.
        /// </summary>
        Label MakeInfoLabel(int x, int y, int h, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Location = new Point(x, y),
                Size = new Size(360, h),
                AutoSize = false,
                AutoEllipsis = true,
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right),
                Font = UiFonts.Ui("Microsoft YaHei UI", size),
                ForeColor = color
            };
        }

        // 安装资源包进度区块 (系统镜像 / PE 环境 / 网卡驱动 / 增强包)
        Control BuildResourcesPanel()
        {
            // The title row takes 38 of the 214 px, leaving 176 px for the grid, so each of the
            // four equal-percent rows is 44 px tall.
            Panel pnl = new Panel { Dock = DockStyle.Top, Height = 214, BackColor = Color.White };

            Panel titleRow = new Panel { Dock = DockStyle.Top, Height = 38 };
            Label title = new Label { Text = "安装资源包", Location = new Point(16, 9), AutoSize = true, Font = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold), ForeColor = ClrTextDark };
            titleRow.Controls.Add(title);

            FlowLayoutPanel ctl = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 4, 12, 0)
            };
            // Runs on the UI thread while the worker is inside DownloadResilient: the flag tells
            // the worker's stop callback to end, and the kill stops the running download process
            // right away.
            _btnPause = MakeChip("暂停下载", delegate
            {
                _pauseRequested = true;
                ProcessRunner.KillCurrent();   // 杀掉当前下载进程
                if (_activeItem >= 0 && _activeItem < ITEM_COUNT) { _itemStatus[_activeItem].Text = "已暂停"; }
                Log("已请求暂停下载 ...");
            }, 76);
            _btnPause.Enabled = false;
            _btnPause.Margin = new Padding(0, 0, 6, 0);
            ctl.Controls.Add(_btnPause);
            _btnResume = MakeChip("继续下载", delegate
            {
                _pauseRequested = false;       // worker 会以 -c 续传
                Log("继续下载 ...");
            }, 76);
            _btnResume.Enabled = false;
            ctl.Controls.Add(_btnResume);
            titleRow.Controls.Add(ctl);
            pnl.Controls.Add(titleRow);

            // 4 行: 资源名 + 进度条 + 状态
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = ITEM_COUNT
            };
            // The columns are a fixed 76 px name column, a stretching progress-bar column and a
            // fixed 150 px status column.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            // Each row gets 100/4 = 25 percent of the grid height.
            for (int r = 0; r < ITEM_COUNT; r++) { grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / ITEM_COUNT)); }

            // This order must match ItemBase/ItemSpan and the idx values used in DownloadAll, or
            // the progress lands on the wrong row.
            string[] itemNames = { "系统镜像", "PE 环境", "网卡驱动", "增强包" };
            for (int i = 0; i < ITEM_COUNT; i++)
            {
                Label nameLbl = new Label
                {
                    Text = itemNames[i],
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = UiFonts.Ui("Microsoft YaHei UI", 12f),
                    ForeColor = ClrTextDark,
                    Margin = new Padding(16, 0, 0, 0)
                };
                grid.Controls.Add(nameLbl, 0, i);

                // The 13 px top and bottom margins draw a thin bar centred in the 44 px row.
                ProgressBar bar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Value = 0, Margin = new Padding(4, 13, 4, 13) };
                grid.Controls.Add(bar, 1, i);
                _itemBars[i] = bar;

                Label stLbl = new Label
                {
                    Text = "等待",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = UiFonts.Ui("Microsoft YaHei UI", 11f),
                    ForeColor = ClrTextGray,
                    Margin = new Padding(0, 0, 8, 0)
                };
                grid.Controls.Add(stLbl, 2, i);
                _itemStatus[i] = stLbl;
            }

            pnl.Controls.Add(grid);
            // Brought to the front so the Fill grid docks after the 38 px title row instead of
            // underneath it.
            grid.BringToFront();
            return pnl;
        }

        // 底部运行日志 (深色等宽)
        Control BuildLogPanel()
        {
            Panel bp = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(23, 30, 41), Padding = new Padding(0, 30, 0, 0) };
            Label hd = new Label
            {
                Text = "运行日志",
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                ForeColor = Color.FromArgb(120, 140, 165),
                Font = UiFonts.Ui("Microsoft YaHei UI", 8.5f, FontStyle.Bold)
            };
            bp.Controls.Add(hd);
            _log = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both,
                BackColor = Color.FromArgb(23, 30, 41),
                ForeColor = Color.FromArgb(120, 240, 170),
                Font = UiFonts.Ui("Consolas", 12f),
                BorderStyle = BorderStyle.None
            };
            bp.Controls.Add(_log);
            // Brought to the front so the RichTextBox fills the space left after the top-docked
            // heading label.
            _log.BringToFront();
            return bp;
        }

        // 给 SplitContainer 设置首次分隔条(控件已有尺寸后再设, 避免 InvalidOperationException)
        protected override void OnLoad(EventArgs e)
        {
            // base.OnLoad runs first so Load subscribers see the form before the splitter is
            // adjusted.
            base.OnLoad(e);
            try
            {
                if (_split != null && _split.Width > 0)
                {
                    // Example: with a split width of 1240, max = 1240 - 320 - 20 = 900 and the
                    // distance becomes Min(700, Max(520, 900)) = 700. With a width of 860, max =
                    // 520, which is not greater than 520, so the distance is left unchanged.
                    _split.Panel1MinSize = 520;
                    _split.Panel2MinSize = 320;
                    int min1 = _split.Panel1MinSize;
                    int max = _split.Width - _split.Panel2MinSize - 20;
                    if (max > min1) { _split.SplitterDistance = Math.Min(700, Math.Max(min1, max)); }
                }
            }
            catch { /* 分隔条设置失败不影响主功能 */ }
        }

        // 标签页自绘: 选中态白底 + 底部蓝色细条
        void OnDrawTab(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            // A selected tab gets a white fill and a 4 px accent strip along its bottom edge;
            // every other tab gets a light grey fill.
            TabControl tc = (TabControl)sender;
            bool selected = (e.Index == tc.SelectedIndex);
            Rectangle r = e.Bounds;
            using (Brush bg = new SolidBrush(selected ? Color.White : Color.FromArgb(238, 241, 247)))
            {
                e.Graphics.FillRectangle(bg, r);
            }
            if (selected)
            {
                using (Brush ind = new SolidBrush(ClrAccent))
                {
                    e.Graphics.FillRectangle(ind, r.X, r.Bottom - 4, r.Width, 4);
                }
            }
            // The text is drawn with the TabControl's font, centred both ways, and with
            // EndEllipsis so long titles fit the fixed tab width.
            TextRenderer.DrawText(
                e.Graphics,
                tc.TabPages[e.Index].Text,
                tc.Font,
                r,
                selected ? Color.FromArgb(30, 58, 138) : Color.FromArgb(104, 118, 138),
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // 浅色标签按钮
        Button MakeChip(string text, EventHandler onClick, int width)
        {
            // MakeBtn returns a disabled button, so the chip must be re-enabled before its handler
            // is attached.
            Button b = MakeBtn(text, new Size(width, 30), Color.FromArgb(241, 245, 251), Color.FromArgb(51, 71, 91), Color.FromArgb(224, 233, 247));
            b.Enabled = true; // 工具条按钮启动即可用
            b.Click += onClick;
            return b;
        }

        // 按钮统一样式 (Flat + 悬停色)
        Button MakeBtn(string text, Size size, Color bg, Color fg, Color hover)
        {
            Button b = new Button();
            b.Text = text;
            b.Size = size;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = bg;
            b.ForeColor = fg;
            b.FlatAppearance.MouseOverBackColor = hover;
            b.Cursor = Cursors.Hand;
            // Every button starts disabled; ShowDetail and SetBusy enable Install/Pack only when
            // the entry has at least one link and no task is running.
            b.Enabled = false;
            return b;
        }

        // ------------------------------------------------------------------
        // 视觉常量 (kmconfig 配色)
        // ------------------------------------------------------------------
        static readonly Color ClrAccent = Color.FromArgb(56, 132, 255);
        static readonly Color ClrDanger = Color.FromArgb(232, 84, 63);
        static readonly Color ClrTextDark = Color.FromArgb(38, 50, 66);
        static readonly Color ClrTextGray = Color.FromArgb(110, 122, 140);
        static readonly Color ClrCardBg = Color.White;
        static readonly Color ClrPageBg = Color.FromArgb(245, 246, 250);

        // 4 项资源在总进度条中的映射 (系统镜像 0-35% / PE 35-50% / 驱动 50-60% / 增强 60-70%)
        static readonly int[] ItemBase = { 0, 35, 50, 60 };
        /// <summary>
        /// Overall percent = ItemBase[idx] + pct * ItemSpan[idx] / 100, using integer division.
        /// Example: PE (idx 1) at 60% gives 35 + 60*15/100 = 44. The four items end at 70, and
        /// DoInstallSteps reports 75 to 98 after that.
        /// </summary>
        static readonly int[] ItemSpan = { 35, 15, 10, 10 };
        const int ITEM_COUNT = 4;

        // ------------------------------------------------------------------
        // 标签页/列表 创建
        // ------------------------------------------------------------------
        void AddCategoryTab(string title, List<OsEntry> entries)
        {
            // Each page's ListView is stored in page.Tag, so ShowDetail and SelectFirstItem can
            // reach it without searching the page's controls.
            TabPage page = new TabPage(title);
            page.BackColor = ClrPageBg;

            Label countLbl = new Label();
            countLbl.Dock = DockStyle.Top;
            countLbl.Height = 30;
            countLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            countLbl.Padding = new Padding(14, 0, 0, 0);
            countLbl.ForeColor = ClrTextGray;
            countLbl.Font = UiFonts.Ui("Microsoft YaHei UI", 11f);
            countLbl.Text = "共 " + entries.Count + " 个系统 · 单击选中, 双击直接一键安装";
            page.Controls.Add(countLbl);

            ListView lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.BorderStyle = BorderStyle.None;
            lv.BackColor = Color.White;
            lv.ForeColor = ClrTextDark;
            lv.Font = UiFonts.Ui("Microsoft YaHei UI", 12.5f);
            lv.Columns.Add("系统版本", 300);
            lv.Columns.Add("架构", 60);
            lv.Columns.Add("格式", 60);
            lv.Columns.Add("大小", 92);
            lv.Columns.Add("更新日期", 118);
            lv.SelectedIndexChanged += delegate { ShowDetail(); };
            // Starts a full install only when no task runs and _current has links; _current was
            // already set by the SelectedIndexChanged that the first click raised.
            lv.MouseDoubleClick += delegate
            {
                if (!_busy && _current != null && _current.Links != null && _current.Links.Links.Count > 0)
                {
                    StartWorker(true);
                }
            };

            foreach (OsEntry entry in entries)
            {
                ListViewItem item = new ListViewItem(entry.Title);
                // An empty architecture is shown as "?"; the size and date columns have their
                // label prefixes removed and are trimmed so only the values remain.
                item.SubItems.Add((entry.OsArch.Length > 0 ? entry.OsArch : "?") + "位");
                item.SubItems.Add(entry.Ext.ToUpperInvariant());
                item.SubItems.Add(entry.Size.Replace("文件大小:", "").Trim());
                item.SubItems.Add(entry.Date.Replace("更新时间:", "").Trim());
                // The OsEntry is carried in the item's Tag, and ShowDetail reads it back from
                // there.
                item.Tag = entry;
                lv.Items.Add(item);
            }

            page.Tag = lv;
            page.Controls.Add(lv);
            // Brought to the front so the Fill ListView docks below the 30 px count label.
            lv.BringToFront();
            _tabs.TabPages.Add(page);
        }

        // 系统版本分组: 0=Win11 1=Win10 2=Win8.1 3=Win7 4=其他系统
        static int GroupIndex(string build)
        {
            // A null build is treated as empty and goes to group 4. Matching is a plain substring
            // test, so "Win10_22H2" becomes "win10_22h2" and lands in group 1, and any build
            // containing "win8" lands in group 2.
            string b = build == null ? "" : build.ToLowerInvariant();
            if (b.Contains("win11")) { return 0; }
            if (b.Contains("win10")) { return 1; }
            if (b.Contains("win8")) { return 2; }
            if (b.Contains("win7")) { return 3; }
            return 4;
        }

        void Log(string msg)
        {
            // OnProgress can still call this while the form is being torn down, so writing stops
            // once the form is disposed.
            if (IsDisposed)
            {
                return;
            }
            _log.AppendText(DateTime.Now.ToString("HH:mm:ss ") + msg + Environment.NewLine);
            _log.ScrollToCaret();
        }

        // ------------------------------------------------------------------
        // 配置加载
        // ------------------------------------------------------------------
        void LoadConfig()
        {
            string detail;
            string profile;
            try
            {
                // If Load returns a catalog with no OS entries, that counts as a failure, and the
                // out detail text becomes the error message when it is not empty.
                _config = KmConfigSource.Load(null, null, out profile, out detail);
                if (_config == null || _config.OsEntries.Count == 0)
                {
                    throw new Exception(detail.Length > 0 ? detail : "无法加载配置");
                }
                Log("配置加载成功: 共 " + _config.OsEntries.Count + " 个系统镜像");
            }
            catch (Exception ex)
            {
                Log("在线配置加载失败: " + ex.Message);
                MessageBox.Show("无法加载配置: " + ex.Message + "\r\n请检查网络后点击\"刷新配置\"。", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs after both success and failure. If Load threw, _config still holds the
            // previously loaded catalog, so the tabs are rebuilt from it; a null result clears
            // them.
            PopulateTabs();
        }

        void PopulateTabs()
        {
            // The tabs are cleared first so a refresh never duplicates pages.
            _tabs.TabPages.Clear();

            string[] names = { "Windows 11", "Windows 10", "Windows 8.1", "Windows 7", "其他系统" };
            // There are five buckets indexed by GroupIndex. Empty buckets create no tab, so a
            // tab's position does not equal its group number.
            List<OsEntry>[] buckets = new List<OsEntry>[5];
            for (int i = 0; i < 5; i++) { buckets[i] = new List<OsEntry>(); }

            if (_config != null)
            {
                foreach (OsEntry entry in _config.OsEntries)
                {
                    buckets[GroupIndex(entry.OsBuild)].Add(entry);
                }
            }

            for (int i = 0; i < 5; i++)
            {
                if (buckets[i].Count > 0)
                {
                    AddCategoryTab(names[i], buckets[i]);
                }
            }

            // Selecting the first item raises the ListView's SelectedIndexChanged, which calls
            // ShowDetail. With no tabs, the explicit ShowDetail below resets the card and disables
            // the buttons.
            if (_tabs.TabPages.Count > 0)
            {
                _tabs.SelectedIndex = 0;
                SelectFirstItem();
                return;
            }
            ShowDetail();
        }

        void SelectFirstItem()
        {
            if (_tabs.SelectedTab != null)
            {
                ListView lv = _tabs.SelectedTab.Tag as ListView;
                if (lv != null && lv.Items.Count > 0)
                {
                    // Setting Selected raises SelectedIndexChanged, and the handler refreshes
                    // _current and the detail card.
                    lv.Items[0].Selected = true;
                    lv.Select();
                    return;
                }
            }
        }

        void ShowDetail()
        {
            // _current comes only from the visible tab's first selected item and becomes null when
            // nothing is selected.
            OsEntry entry = null;
            if (_tabs.SelectedTab != null)
            {
                ListView lv = _tabs.SelectedTab.Tag as ListView;
                if (lv != null && lv.SelectedItems.Count > 0)
                {
                    entry = lv.SelectedItems[0].Tag as OsEntry;
                }
            }
            _current = entry;

            // Uses the same "has links" rule as SetBusy and the double-click handler, so the three
            // places agree on when an install may start.
            bool has = entry != null && entry.Links != null && entry.Links.Links.Count > 0;
            _btnInstall.Enabled = has && !_busy;
            _btnPack.Enabled = has && !_busy;

            if (entry == null)
            {
                _lblTitle.Text = "未选择系统";
                _lblMeta.Text = "";
                _lblRef.Text = "";
                _lblMd5.Text = "";
                return;
            }
            _lblTitle.Text = entry.Title;
            // The index shows "1" when empty, the same default WritePlan writes as ImageIndex.
            _lblMeta.Text =
                "架构: " + (entry.OsArch.Length > 0 ? entry.OsArch + " 位" : "未知") +
                "    镜像索引: " + (entry.Index.Length > 0 ? entry.Index : "1") +
                "    格式: " + entry.Ext.ToUpperInvariant() +
                "    " + entry.Size + "    " + entry.Date;
            _lblRef.Text = entry.Reference;
            if (entry.Links != null)
            {
                _lblMd5.Text = "MD5: " + (entry.Links.Md5.Length > 0 ? entry.Links.Md5 : "未提供") +
                               "    可用链接: " + entry.Links.Links.Count + " 条";
            }
            else
            {
                _lblMd5.Text = "该镜像无可用下载链接";
            }
        }

        /// <summary>
        /// Shows the update fields from the loaded config. OK opens the Http value through the
        /// shell only when it is non-empty, and any launch failure is ignored.
        /// </summary>
        void ShowUpdate()
        {
            if (_config == null)
            {
                MessageBox.Show("配置尚未加载。", APP_NAME);
                return;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("配置版本号: " + (_config.Update.Version.Length > 0 ? _config.Update.Version : "未知"));
            sb.AppendLine("最低支持版本: " + (_config.Update.Abandon.Length > 0 ? _config.Update.Abandon : "未知"));
            sb.AppendLine();
            sb.AppendLine("提示: " + (_config.Update.Tips.Length > 0 ? _config.Update.Tips : "无"));
            if (_config.Update.Http.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("更新地址: " + _config.Update.Http);
            }
            DialogResult dr = MessageBox.Show(sb.ToString(), "检查更新", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (dr == DialogResult.OK && _config.Update.Http.Length > 0)
            {
                try
                {
                    System.Diagnostics.Process.Start(_config.Update.Http);
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens the current workspace if it exists, otherwise the per-user ValriNo folder,
        /// creating it first so explorer always has a folder to show.
        /// </summary>
        void OpenWorkspace()
        {
            string dir = _workspace;
            if (dir == null || !Directory.Exists(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriNo");
            }
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch { }
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", dir);
            }
            catch { }
        }

        void ShowAbout()
        {
            MessageBox.Show(
                "快马一键重装系统 v1.0 (单文件EXE)\r\n\r\n" +
                "基于 kmconfig 配置表的 Windows 全自动一键重装工具。\r\n" +
                "一键安装: 自动下载 系统镜像 + PE环境 + 网卡驱动 + 增强包,\r\n" +
                "逐个 MD5 校验, 支持暂停/继续下载(断点续传), 完成后自动进入 PE 安装。\r\n\r\n" +
                "本程序为单文件: PE 自动安装脚本与 aria2 下载引擎均已内置。\r\n\r\n" +
                "风险提示: 本工具会格式化系统分区, 使用前请备份重要数据!\r\n" +
                "镜像来源为第三方配置表, 请自行甄别镜像可信度。\r\n\r\n" +
                "编译: 运行 build.bat (无需 Visual Studio, 使用系统自带 csc)。",
                APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ------------------------------------------------------------------
        // 一键安装流程
        // ------------------------------------------------------------------
        void StartWorker(bool install)
        {
            // Nothing to install without a selection, and a running worker cannot start a second
            // task.
            if (_current == null)
            {
                return;
            }
            if (_worker.IsBusy)
            {
                return;
            }
            // The pause flag is reset so a pause left over from the previous task does not stop
            // the new download immediately.
            _downloadOnly = !install;
            _pauseRequested = false;
            SetBusy(true);
            _progress.Value = 0;
            for (int i = 0; i < ITEM_COUNT; i++)
            {
                _itemBars[i].Value = 0;
                _itemStatus[i].Text = "等待";
            }
            // The entry and mode are passed as arguments, so OnDoWork reads them from e.Argument
            // rather than from fields.
            _worker.RunWorkerAsync(new object[] { _current, _downloadOnly });
        }

        void SetBusy(bool busy)
        {
            _busy = busy;
            bool has = _current != null && _current.Links != null && _current.Links.Links.Count > 0;
            _btnInstall.Enabled = !busy && has;
            _btnPack.Enabled = !busy && has;
            _btnRefresh.Enabled = !busy;
            _chkAdmin.Enabled = !busy;
            _tabs.Enabled = !busy;
            _btnPause.Enabled = busy;   // 任务执行中可"暂停"
            _btnResume.Enabled = busy;  // 任务执行中可"继续"
            _lblStatus.Text = busy ? "任务执行中 ..." : "就绪";
        }

        void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // The values are unpacked in the same order StartWorker packed them: the entry first,
            // then the download-only flag.
            object[] args = (object[])e.Argument;
            OsEntry entry = (OsEntry)args[0];
            bool downloadOnly = (bool)args[1];

            try
            {
                DownloadAll(entry);
                if (!downloadOnly)
                {
                    // Install steps run only after every download returned without throwing,
                    // because they rely on the paths DownloadAll stored.
                    DoInstallSteps(entry);
                }
            }
            catch (OperationCanceledException)
            {
                // Marking the result cancelled makes OnCompleted see e.Cancelled and show the
                // cancelled message instead of an error.
                e.Cancel = true;
            }
            catch (Exception ex)
            {
                // The error is logged through progress first, then rethrown so RunWorkerCompleted
                // receives it in e.Error.
                Report(-1, "错误: " + ex.Message);
                throw;
            }
        }

        void OnProgress(object sender, ProgressChangedEventArgs e)
        {
            // 支持两种 UserState: (1) string = 仅日志; (2) object[]{idx,pct,text} = 分项(含总进度)
            object[] info = e.UserState as object[];
            // A three-element array comes from ReportItem. A pct of -1 leaves the row bar
            // unchanged, and null text (from MD5 callbacks) updates only the bar without logging.
            if (info != null && info.Length == 3)
            {
                int idx = (int)info[0];
                int pct = (int)info[1];
                string text = (string)info[2];
                if (idx >= 0 && idx < ITEM_COUNT)
                {
                    // The value is clamped to 0..100 because ProgressBar.Value throws outside its
                    // Minimum..Maximum range.
                    if (pct >= 0) { _itemBars[idx].Value = Math.Min(100, Math.Max(0, pct)); }
                    if (text != null && text.Length > 0)
                    {
                        _itemStatus[idx].Text = text;
                        Log(text);
                        _lblStatus.Text = text;
                        _lblStatus.ForeColor = System.Drawing.Color.FromArgb(22, 130, 84);
                    }
                }
            }
            else if (e.UserState is string)
            {
                Log(e.UserState.ToString());
                _lblStatus.Text = e.UserState.ToString();
                _lblStatus.ForeColor = System.Drawing.Color.FromArgb(22, 130, 84);
            }
            // The overall bar is updated only for values in 0..100; anything else is ignored.
            if (e.ProgressPercentage >= 0 && e.ProgressPercentage <= 100)
            {
                _progress.Value = e.ProgressPercentage;
            }
        }

        void OnCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs first on every outcome, so the buttons, tabs and checkbox are enabled again
            // even after an error or a cancel.
            SetBusy(false);
            if (e.Cancelled)
            {
                MessageBox.Show("任务已取消。", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (e.Error != null)
            {
                MessageBox.Show("任务失败: " + e.Error.Message, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // _downloadOnly still holds the value StartWorker set for this run.
            if (_downloadOnly)
            {
                MessageBox.Show(
                    "安装资源包下载完成!\r\n" +
                    "镜像/PE/驱动/增强包均已校验就绪: " + _workspace,
                    APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult dr = MessageBox.Show(
                "安装资源已全部就绪(系统/PE/驱动/增强包均已校验)!\r\n\r\n" +
                "即将重启电脑进入 PE 进行全自动安装(约 10~30 分钟)。\r\n" +
                "若未自动重启, 请手动重启电脑。\r\n\r\n确定立即重启吗?",
                APP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr == DialogResult.Yes)
            {
                // Any EnsureKey failure is ignored, so the reboot still happens.
                try { KmReKeyTiming.EnsureKey(_workspace, "install", null); } catch { }
                ProcessRunner.RebootNow();
            }
        }

        // 总进度 + 当前文字
        void Report(int pct, string msg)
        {
            // Reports made when no task is running are dropped.
            if (_worker == null || !_worker.IsBusy)
            {
                return;
            }
            if (msg != null)
            {
                _worker.ReportProgress(pct < 0 ? 0 : pct, msg);
            }
            else
            {
                _worker.ReportProgress(pct, null);
            }
        }

        // 分项进度: 同时刷新单项进度条/文字 + 映射到总进度条
        void ReportItem(int idx, int pct, string text)
        {
            if (_worker == null || !_worker.IsBusy)
            {
                return;
            }
            // Example: idx 0 at pct 50 gives 0 + 50*35/100 = 17. A negative pct gives -1, which is
            // sent as 0 while the row bar keeps its value.
            int overall = pct < 0 ? -1 : (idx >= 0 && idx < ITEM_COUNT ? ItemBase[idx] + (pct * ItemSpan[idx] / 100) : pct);
            _worker.ReportProgress((overall < 0 ? 0 : overall), new object[] { idx, pct, text });
        }

        // 查找内置 PE 项 (km10pe/netdrv/oesoft)
        LinkInfo PeLinks(string id)
        {
            // An unknown id returns null; DownloadOne then throws for an essential item or skips
            // an optional one.
            if (_config != null && _config.PeEntries.ContainsKey(id))
            {
                return _config.PeEntries[id].Links;
            }
            return null;
        }

        /// <summary>
        /// Downloads the four resources in order into one workspace. A failure of the image or the
        /// PE throws and ends the task; a failure of the driver or the enhancement pack is only
        /// reported.
        /// </summary>
        void DownloadAll(OsEntry entry)
        {
            if (entry.Links == null || entry.Links.Links.Count == 0)
            {
                throw new Exception("该镜像没有可用的下载链接");
            }
            // The workspace directory is chosen from the space the image size string asks for, and
            // planning messages go to the log.
            long needBytes = Workspace.EstimateNeedBytes(entry.Size);
            _workspace = Workspace.PlanWorkspace(needBytes, out _workspaceOnSystem, delegate(string s) { Report(-1, s); });

            // 先确保本机 aria2; 失败则改用内置下载引擎
            string ariaExe = "";
            // If aria2 cannot be prepared, ariaExe stays empty and that empty path is passed to
            // every DownloadResilient call.
            try { ariaExe = Aria2Downloader.EnsureAria2(_workspace, delegate(string s) { Report(-1, s); }); }
            catch (Exception ea) { Report(-1, "aria2 不可用, 将改用内置下载引擎: " + ea.Message); }

            // [0] 系统镜像 (必须成功)
            string imageFile = SafeFileName(entry.Filename);
            // The config file name is cleaned by SafeFileName first. essential=true means any
            // failure here throws and ends the whole task.
            DownloadOne(0, "系统镜像", _workspace, imageFile, entry.Links, entry.Links.Md5, true, ariaExe);
            _downloadedImage = Path.Combine(_workspace, imageFile);
            _downloadedExt = entry.Ext;

            // [1] PE 环境
            LinkInfo pe = PeLinks("km10pe");
            // When the PE entry is missing, the name falls back to winpe_km.wim, but DownloadOne
            // still throws because the PE is essential.
            string peFile = pe != null && pe.Filename.Length > 0 ? SafeFileName(pe.Filename) : "winpe_km.wim";
            DownloadOne(1, "PE 环境", _workspace, peFile, pe, pe != null ? pe.Md5 : "", true, ariaExe);
            // Set only after the PE download and its check succeeded, so DoInstallSteps finds the
            // verified file.
            _peWim = Path.Combine(_workspace, peFile);

            // [2] 网卡驱动
            LinkInfo drv = PeLinks("netdrv");
            // The fixed names netdrv.exe and enhance.dat match the DriverFile and EnhanceFile
            // lines that WritePlan writes.
            DownloadOne(2, "网卡驱动", _workspace, "netdrv.exe", drv, drv != null ? drv.Md5 : "", false, ariaExe);

            // [3] 增强包
            LinkInfo enh = PeLinks("oesoft");
            DownloadOne(3, "增强包", _workspace, "enhance.dat", enh, enh != null ? enh.Md5 : "", false, ariaExe);
        }

        void DownloadOne(int idx, string name, string dir, string file, LinkInfo links, string md5, bool essential, string aria2)
        {
            _activeItem = idx;
            // With no links, an essential item fails the task, and an optional item is marked at
            // 0% and skipped.
            if (links == null || links.Links.Count == 0)
            {
                if (essential)
                {
                    throw new Exception(name + ": 配置中无可用下载链接");
                }
                ReportItem(idx, 0, name + ": 配置中无此资源, 跳过");
                return;
            }

            string outPath = Path.Combine(dir, file);
            Directory.CreateDirectory(dir);

            // An existing file is reused only when an MD5 is given. Its check maps to 20..80%, so
            // p = 0.5 reports 20 + 30 = 50.
            if (File.Exists(outPath) && md5 != null && md5.Trim().Length > 0)
            {
                try
                {
                    ReportItem(idx, 20, name + ": 已存在, 校验中...");
                    Md5Helper.Verify(outPath, md5, delegate(double p) { ReportItem(idx, 20 + (int)(p * 60), null); });
                    ReportItem(idx, 100, name + " 已就绪 ✓ (复用)");
                    return;
                }
                catch
                {
                    // A file that fails the check is deleted and execution falls through to a
                    // fresh download.
                    ReportItem(idx, 0, name + ": 已存在但校验失败, 重新下载");
                    try { File.Delete(outPath); } catch { }
                }
            }

            bool ok = false;
            // Links are tried in config order, empty URLs are skipped, and the first successful
            // download ends the loop.
            foreach (KmLink link in links.Links)
            {
                if (link.Url.Length == 0)
                {
                    continue;
                }
                ReportItem(idx, 1, name + ": 开始下载 " + link.Url);
                // Progress is mapped straight onto the row, and the last delegate returns the
                // pause flag so the download stops when pause is requested.
                ok = Aria2Downloader.DownloadResilient(
                    link.Url, dir, file, aria2,
                    delegate(DownloadProgressInfo pi) { ReportItem(idx, (int)pi.Percent, name + ": " + pi.StatusText); },
                    delegate { return _pauseRequested; });
                if (ok)
                {
                    break;
                }
                // While paused, the "try a backup link" message is suppressed.
                if (!_pauseRequested)
                {
                    ReportItem(idx, 0, name + ": 该链接下载失败, 尝试备用链接");
                }
            }
            if (!ok)
            {
                if (essential)
                {
                    throw new Exception(name + " 下载失败, 请检查网络后重试");
                }
                ReportItem(idx, 0, name + ": 下载失败(已跳过)");
                return;
            }

            // After download the check maps to 90..100%; for example p = 0.4 reports 94.
            ReportItem(idx, 90, name + ": 下载完成, 正在校验 MD5 ...");
            if (md5 != null && md5.Trim().Length > 0)
            {
                try { Md5Helper.Verify(outPath, md5, delegate(double p) { ReportItem(idx, 90 + (int)(p * 10), null); }); }
                catch
                {
                    // A failed check rethrows for an essential item, failing the task; an optional
                    // item's file is deleted and the item is skipped.
                    if (essential) throw;
                    ReportItem(idx, 0, name + ": MD5 校验失败(已跳过)");
                    try { File.Delete(outPath); } catch { }
                    return;
                }
            }
            else
            {
                // Without an MD5 the file is accepted unchecked and still marked ready.
                ReportItem(idx, 90, name + ": 未提供 MD5, 跳过校验(建议核实来源)");
            }
            ReportItem(idx, 100, name + " 已就绪 ✓");
        }

        // 下载全部完成后: 配置 PE 一次性启动项并写入安装计划 (AutoInstall.ini)
        void DoInstallSteps(OsEntry entry)
        {
            // Cancellation is checked between the long steps, and OnDoWork turns it into a
            // cancelled result.
            ThrowIfCanceled();
            Report(75, "准备 PE 启动环境 ...");
            // Falls back to the default PE file name in the workspace when _peWim was never set.
            string peWim = _peWim.Length > 0 ? _peWim : Path.Combine(_workspace, "winpe_km.wim");

            ThrowIfCanceled();
            Report(84, "探测系统分区 ...");
            int disk;
            int part;
            long vsn;
            // If the system partition cannot be found, disk and part become 0, which the plan
            // passes to PE as "detect it yourself".
            bool bootOk = Workspace.GetSystemPartitionInfo(out disk, out part, out vsn);
            if (!bootOk)
            {
                Report(-1, "警告: 无法自动探测系统分区号, PE 中将自动回退识别");
                disk = 0; part = 0;
            }
            else
            {
                Report(-1, "目标: 磁盘 " + disk + " 分区 " + part + " (系统分区)");
            }

            Report(88, "创建 PE 一次性启动项 ...");
            // The returned GUIDs are written into the plan and then used to make the PE entry the
            // default boot entry.
            PeBootResult pb = PeBoot.Prepare(peWim, delegate(string s) { Report(-1, s); });

            Report(94, "写入自动安装计划 ...");
            string plan = Path.Combine(_workspace, "AutoInstall.ini");
            WritePlan(plan, disk, part, pb);
            // Runs only after the plan file is on disk, so the PE boot is set up only when its
            // install plan exists.
            PeBoot.SetPeDefault(pb.PeGuid, delegate(string s) { Report(-1, s); });

            Report(98, "全部准备完成!");
        }

        void ThrowIfCanceled()
        {
            // The check only throws when a cancel has been requested on this worker.
            if (_worker.CancellationPending)
            {
                throw new OperationCanceledException();
            }
        }

        ////////////////////////////////////////////////////////////////
        // 内置 PE 脚本/无人值守应答 (嵌入为资源, 单文件自运行)
        ////////////////////////////////////////////////////////////////
        // 返回 PE 脚本 (Install.cmd / Unattend.xml) 所在目录。单文件 EXE 下须先解出到临时目录。
        string PrepareAgentDir()
        {
            // The scripts go to a fixed folder under the temp path, and each call overwrites the
            // two scripts there.
            string tempRoot = Path.Combine(Path.GetTempPath(), "ValriNo", "PE");
            try
            {
                Directory.CreateDirectory(tempRoot);
                ExtractResource("PE.Install.cmd", Path.Combine(tempRoot, "Install.cmd"));
                ExtractResource("PE.Unattend.xml", Path.Combine(tempRoot, "Unattend.xml"));
                return tempRoot;
            }
            catch
            {
                // 回退: 若 EXE 同目录恰好存在 PE 文件夹(开发/自定义打包)则直接使用
                string alt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PE");
                // Any extraction failure falls back to a PE folder beside the EXE, which is used
                // only if it contains Install.cmd.
                if (File.Exists(Path.Combine(alt, "Install.cmd"))) return alt;
                throw new Exception("内置 PE 脚本缺失且无备用目录, 请重新编译程序");
            }
        }

        /// <summary>
        /// Copies one embedded manifest resource to dest, throwing when the resource name does not
        /// exist in the executing assembly.
        /// </summary>
        void ExtractResource(string name, string dest)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // A null stream means the name is not embedded; the exception makes PrepareAgentDir
            // try its fallback folder.
            using (Stream s = asm.GetManifestResourceStream(name))
            {
                if (s == null) { throw new Exception("内置资源缺失: " + name); }
                using (FileStream fs = File.Create(dest))
                {
                    // Copies in 80 KB chunks until Read returns 0; File.Create truncates any older
                    // copy.
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, n); }
                }
            }
        }

        void WritePlan(string planPath, int disk, int part, PeBootResult pb)
        {
            // Builds an INI-style [Plan] section with one key=value per line from the fields
            // DownloadAll and DoInstallSteps gathered.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("[Plan]");
            sb.AppendLine("Workspace=" + _workspace);
            sb.AppendLine("ImageFile=" + _downloadedImage);
            // Uses _current at write time; an empty index defaults to "1", as the detail card
            // shows.
            sb.AppendLine("ImageIndex=" + (_current.Index.Length > 0 ? _current.Index : "1"));
            sb.AppendLine("ImageExt=" + _downloadedExt);
            sb.AppendLine("TargetDisk=" + disk);
            sb.AppendLine("TargetPartition=" + part);
            sb.AppendLine("WorkspaceOnSystemPartition=" + (_workspaceOnSystem ? "1" : "0"));
            sb.AppendLine("EnableAdmin=" + (_chkAdmin.Checked ? "1" : "0"));
            sb.AppendLine("DriverFile=netdrv.exe");
            sb.AppendLine("EnhanceFile=enhance.dat");
            if (pb != null)
            {
                sb.AppendLine("PeEntryGuid=" + pb.PeGuid);
                sb.AppendLine("SdiEntryGuid=" + pb.SdiGuid);
            }
            // If that encoding is not available, the text falls back to ASCII, which replaces
            // non-ASCII characters.
            byte[] plain;
            // 计划正文按 GBK 编码(同 InstallEngine.WritePlan), 中文镜像名/路径不丢字
            try { plain = System.Text.Encoding.GetEncoding(936).GetBytes(sb.ToString()); }
            catch { plain = System.Text.Encoding.ASCII.GetBytes(sb.ToString()); }
            // The nonce is computed from the storage key and the plaintext bytes, then SealText
            // produces the text container that is written to disk.
            byte[] key = KmPlanCrypto.StorageKey();
            byte[] nonce = KmPlanCrypto.DeriveNonce(key, plain);
            string container = KmPlanCrypto.SealText(key, plain, nonce);
            // The container text is written with KmPlanCrypto.ContainerEncoding.
            File.WriteAllText(planPath, container, KmPlanCrypto.ContainerEncoding);
            Report(-1, "安装计划: " + planPath + " (已加密封装)");
        }

        /// <summary>
        /// Replaces every invalid file-name character with '_' and trims spaces; null, empty or
        /// all-dot results become download.bin. Example: "a:b.iso" becomes "a_b.iso", and "..."
        /// becomes "download.bin".
        /// </summary>
        static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "download.bin";
            }
            char[] invalid = Path.GetInvalidFileNameChars();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            string r = sb.ToString().Trim();
            // Dots are trimmed only for the emptiness test; the returned name keeps its leading
            // and trailing dots.
            return r.Trim('.').Length > 0 ? r : "download.bin";
        }
    }
}

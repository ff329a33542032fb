/*
 * A fixed-size modal dialog that collects a feedback title, a required description and up to five
 * screenshot files, then uploads each screenshot and submits the feedback. ShowFeedback is the
 * entry point: it builds the form, refills it from process-wide static draft fields, saves the
 * draft again on closing, and disposes the form when the modal loop returns. Screenshots arrive
 * through a file picker or drag-and-drop and all pass through AddShots, which validates them and
 * keeps _paths, _items and _thumbs in step. The flow panel shows one tile per path and a trailing
 * add tile. Clicking a tile opens a borderless viewer that pages through the same paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    /// <summary>
    /// Every child control is placed at fixed pixel coordinates in the constructor. Screenshot
    /// state lives in three collections keyed by file path, and the drag handlers are attached to
    /// every control that can sit under the cursor, so a drop lands wherever it is released.
    /// </summary>
    internal sealed class KmFeedbackForm : Form
    {
        /// <summary>
        /// ContentW is the usable width between the side paddings: 620 - 24 * 2 = 572 pixels. Most
        /// labels, cards and the submit button use this width.
        /// </summary>
        private const int ClientW = 620, ClientH = 570, PadX = 24, ContentW = ClientW - PadX * 2;
        /// <summary>
        /// The screenshot band spans y = 330 to 434. The count label sits at 436 when the band is
        /// empty, just below the drop zone.
        /// </summary>
        private const int TitleH = 44, DescH = 112, ImgTop = 330, ImgBandH = 104;
        /// <summary>
        /// With ShotBox 88 and a 6 pixel right margin, each tile takes 94 pixels. Five tiles need
        /// 470 pixels, which fits the 572-pixel single-row flow. ThumbStore is the side length of
        /// the square bitmap kept for each thumbnail.
        /// </summary>
        private const int MaxShots = 5, ShotBox = 88, ThumbStore = 160, FlowW = ContentW;
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes. The same limit is checked when a file is added, again
        /// when Submit is clicked, and again after the bytes are read in DoSubmit.
        /// </summary>
        private const long MaxShotBytes = 5 * 1024 * 1024;
        /// <summary>
        /// The viewer's client size. Its canvas spans x = 58 to 702, which leaves room for the
        /// arrow buttons at x = 12 and x = 704.
        /// </summary>
        private const int ViewerW = 760, ViewerH = 560;

        private static readonly Color ClrPage = Color.FromArgb(240, 244, 250);
        private static readonly Color ClrFieldBg = Color.FromArgb(247, 250, 253);
        private static readonly Color ClrFieldFocusBg = Color.White;
        private static readonly Color ClrLine = Color.FromArgb(217, 226, 236);
        private static readonly Color ClrAccent = Color.FromArgb(7, 140, 245);
        private static readonly Color ClrHead = Color.FromArgb(31, 42, 55);
        private static readonly Color ClrSub = Color.FromArgb(138, 148, 166);
        private static readonly Color ClrTag = Color.FromArgb(7, 140, 245);
        private static readonly Color ClrErr = Color.FromArgb(200, 32, 32);
        private static readonly Color ClrOk = Color.FromArgb(22, 163, 74);
        private static readonly Color ClrThumbBg = Color.FromArgb(242, 244, 248);
        private static readonly Color ClrCue = Color.FromArgb(168, 176, 188);

        /// <summary>
        /// These statics outlive each dialog instance for the life of the process. SaveDraft writes
        /// them, RestoreDraft reads them, and a successful submit empties them. Only paths are
        /// kept, never image data.
        /// </summary>
        private static string _draftTitle = "";
        private static string _draftDesc = "";
        private static readonly List<string> _draftShots = new List<string>();

        private readonly HintTextBox _txtTitle;
        private readonly HintTextBox _txtDesc;
        private readonly FieldPanel _titleCard;
        private readonly FieldPanel _descCard;
        private readonly ShotDropZone _zone;
        private readonly FlowLayoutPanel _flow;
        private readonly Label _count;
        private readonly Label _tipErr;
        private readonly Label _tipOk;
        private readonly GradientButton _btn;
        /// <summary>
        /// Exists only while one to four screenshots are selected. EnsureAddTile creates and
        /// disposes it, and the drag handlers check it for null before touching it.
        /// </summary>
        private AddTile _addTile;
        private string _clientVersion;
        private Label _verLabel;
        /// <summary>
        /// Set while SyncDescScroll changes the ScrollBars property, so that a re-entry during that
        /// change returns at once.
        /// </summary>
        private bool _syncScrollBusy;

        /// <summary>
        /// Stays null when the client constructor throws. DoSubmit then creates a client at submit
        /// time, so a failure there surfaces as a submit error message.
        /// </summary>
        private readonly KmApiClient _client;
        /// <summary>
        /// _paths holds both display order and upload order. _items and _thumbs use the same keys
        /// with case-insensitive comparison, matching ContainsPath, so a path added in one letter
        /// case can be found in another.
        /// </summary>
        private readonly List<string> _paths = new List<string>();
        private readonly Dictionary<string, Control> _items = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Image> _thumbs = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The constructor only lays out controls. Draft restoration happens afterwards in
        /// ShowFeedback. The order of Controls.Add calls sets the z-order of overlapping controls.
        /// </summary>
        public KmFeedbackForm(string clientVersion)
        {
            _clientVersion = clientVersion == null ? "" : clientVersion.Trim();
            // Any exception from the client constructor is swallowed here, so the form can still
            // open.
            try { _client = new KmApiClient(); } catch { _client = null; }

            Text = "问题反馈";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = ClrPage;
            Font = UiFonts.Ui("微软雅黑", 8.5f);
            // With scaling off, every hard-coded rectangle below stays in raw pixels, whatever the
            // system DPI or font.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(ClientW, ClientH);
            // The form itself is a drop target. The zone, flow panel, tiles and add tile register
            // the same three handlers, so each of them gives the same drop behaviour.
            AllowDrop = true;
            DragEnter += OnDragEnterAny;
            DragDrop += OnDragDropAny;

            Controls.Add(new Label { Text = "问题反馈", Font = UiFonts.Ui("微软雅黑", 13f, FontStyle.Bold),
                ForeColor = ClrHead, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(0, 10, ClientW, 38) });
            Controls.Add(new Label { Text = "快马一键重装还在完善中，遇到任何 Bug 或改进建议，欢迎在这里告诉我们。",
                ForeColor = ClrSub, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(PadX, 50, ContentW, 20) });
            // Adds the version label at y = 70 only for a non-empty version. Otherwise no control
            // is added.
            UpdateVersionLine(clientVersion);

            // —— 问题标题
            Label tTitle = MakeTag("问题标题");
            tTitle.Bounds = new Rectangle(PadX, 94, 300, 18);
            Controls.Add(tTitle);

            _titleCard = new FieldPanel();
            _titleCard.Bounds = new Rectangle(PadX, 114, ContentW, TitleH);
            _txtTitle = new HintTextBox();
            _txtTitle.BorderStyle = BorderStyle.None;
            _txtTitle.BackColor = ClrFieldBg;
            _txtTitle.MaxLength = 100;
            // The text box is inset 12 pixels inside the card, so its width is 572 - 24 = 548. It
            // has no border, so the card's painted rounded outline acts as its frame.
            _txtTitle.Bounds = new Rectangle(12, 12, ContentW - 24, 20);
            _txtTitle.CueText = "例如：Win11 安装卡在 99%";
            _titleCard.Controls.Add(_txtTitle);
            // Watch ties the text box's focus to the card's colours. It must follow the
            // Controls.Add call so that the card already holds the box it is watching.
            _titleCard.Watch(_txtTitle);
            Controls.Add(_titleCard);

            // —— 问题描述
            Label tDesc = MakeTag("问题描述");
            tDesc.Bounds = new Rectangle(PadX, 168, 300, 18);
            Controls.Add(tDesc);

            _descCard = new FieldPanel();
            _descCard.Bounds = new Rectangle(PadX, 188, ContentW, DescH);
            _txtDesc = new HintTextBox();
            _txtDesc.Multiline = true;
            _txtDesc.AcceptsReturn = true;
            _txtDesc.WordWrap = true;
            // The description starts without a scroll bar. SyncDescScroll turns the vertical bar
            // on only once the text is taller than the box.
            _txtDesc.ScrollBars = ScrollBars.None;
            _txtDesc.BorderStyle = BorderStyle.None;
            _txtDesc.Font = UiFonts.Ui("微软雅黑", 8.5f);
            _txtDesc.BackColor = ClrFieldBg;
            _txtDesc.MaxLength = 2000;
            _txtDesc.Bounds = new Rectangle(12, 10, ContentW - 24, DescH - 20);
            _txtDesc.CueText = "请描述你遇到的问题、操作步骤和期望结果...";
            _txtDesc.TextChanged += (s, e) => SyncDescScroll();
            _descCard.Controls.Add(_txtDesc);
            _descCard.Watch(_txtDesc);
            Controls.Add(_descCard);

            // —— 截图上传（无截图时是一块大虚线拖放区；拖图进来变成方格 + 最后一个“添加”格子）
            Label tShot = MakeTag("截图（可选，最多 5 张）");
            tShot.Bounds = new Rectangle(PadX, 310, 300, 18);
            Controls.Add(tShot);

            // Visible only while no screenshot is selected. LayoutShots swaps it with the flow
            // panel as the count changes between zero and non-zero.
            _zone = new ShotDropZone();
            _zone.Bounds = new Rectangle(PadX, ImgTop, ContentW, ImgBandH);
            _zone.Click += OnPickImages;
            _zone.AllowDrop = true;
            _zone.DragEnter += OnDragEnterAny;
            _zone.DragDrop += OnDragDropAny;
            _zone.DragLeave += OnDragLeaveZone;
            _zone.MouseEnter += (s, e) => { _zone.Hot = true; };
            _zone.MouseLeave += (s, e) => { _zone.Hot = false; };
            Controls.Add(_zone);
            // MakeDropTarget forces a window handle and re-registers drag-and-drop on it.
            // ShotDropZone also does this whenever its handle is created.
            MakeDropTarget(_zone);

            // The flow panel lays out one row without wrapping. It holds thumbnail tiles followed
            // by the add tile, and it takes the zone's place once a screenshot exists.
            _flow = new FlowLayoutPanel();
            _flow.FlowDirection = FlowDirection.LeftToRight;
            _flow.WrapContents = false;
            _flow.BackColor = ClrPage;
            _flow.Bounds = new Rectangle(PadX, 338, FlowW, 94);
            _flow.Visible = false;
            Controls.Add(_flow);
            _flow.AllowDrop = true;
            _flow.DragEnter += OnDragEnterAny;
            _flow.DragDrop += OnDragDropAny;
            _flow.DragLeave += OnDragLeaveZone;
            MakeDropTarget(_flow);

            _count = new Label();
            _count.ForeColor = ClrSub;
            _count.BackColor = Color.Transparent;
            _count.TextAlign = ContentAlignment.MiddleRight;
            _count.Bounds = new Rectangle(PadX, 436, ContentW, 20);
            Controls.Add(_count);
            // At this point _paths is empty, so UpdateCount shows 0/5, keeps the drop zone
            // visible, and creates no add tile.
            UpdateCount();

            // —— 底部提示
            _tipErr = new Label();
            _tipErr.ForeColor = ClrErr;
            _tipErr.BackColor = Color.Transparent;
            _tipErr.Bounds = new Rectangle(PadX, 458, ContentW, 34);
            _tipErr.Visible = false;
            Controls.Add(_tipErr);

            _btn = new GradientButton();
            _btn.Text = "提交反馈";
            _btn.Bounds = new Rectangle(PadX, 496, ContentW, 40);
            _btn.Click += OnSubmitClick;
            Controls.Add(_btn);

            _tipOk = new Label();
            _tipOk.ForeColor = ClrOk;
            _tipOk.BackColor = Color.Transparent;
            _tipOk.Bounds = new Rectangle(PadX, 542, ContentW, 20);
            _tipOk.Visible = false;
            Controls.Add(_tipOk);

            // Sets the initial visibility of the zone and the flow panel, and places the count
            // label for the empty state.
            LayoutShots();
        }

        private void SyncDescScroll()
        {
            // 内容高度超出输入框可视范围时，才显示竖向滚动条。
            if (_syncScrollBusy || _txtDesc == null) return;
            _syncScrollBusy = true;
            try
            {
                ScrollBars want = ScrollBars.None;
                // The check uses RealText, so cue text never makes a scroll bar appear.
                // GetPositionFromCharIndex needs a window handle, so the measurement is skipped
                // until the box has one.
                if (_txtDesc.RealText.Length > 0 && _txtDesc.IsHandleCreated)
                {
                    int firstY = _txtDesc.GetPositionFromCharIndex(0).Y;
                    int lastY = _txtDesc.GetPositionFromCharIndex(_txtDesc.TextLength - 1).Y;
                    // The needed height runs from the top of the first character to the top of the
                    // last line, plus one line height and 2 pixels. For example, a first line at y
                    // 0, a last line at y 90 and a 15-pixel font give 107, which is more than a
                    // 92-pixel client area, so the vertical bar is shown.
                    int needH = lastY - firstY + _txtDesc.Font.Height + 2;
                    if (needH > _txtDesc.ClientSize.Height) want = ScrollBars.Vertical;
                }
                // The property is written only when it changes.
                if (_txtDesc.ScrollBars != want) _txtDesc.ScrollBars = want;
            }
            catch { }
            finally { _syncScrollBusy = false; }
        }

        /// <summary>
        /// Returns a blue bold section label with no bounds set. Each caller sets the position.
        /// </summary>
        private static Label MakeTag(string text)
        {
            return new Label { Text = text, ForeColor = ClrTag,
                Font = UiFonts.Ui("微软雅黑", 8.5f, FontStyle.Bold) };
        }

        /// <summary>
        /// Stores the trimmed version, which is also sent with the feedback. The label is created
        /// only on the first non-empty version. A later empty version hides an existing label
        /// instead of removing it.
        /// </summary>
        internal void UpdateVersionLine(string ver)
        {
            _clientVersion = ver == null ? "" : ver.Trim();
            try
            {
                if (_verLabel == null)
                {
                    if (_clientVersion.Length == 0) return;
                    _verLabel = new Label();
                    _verLabel.ForeColor = ClrSub;
                    _verLabel.BackColor = Color.Transparent;
                    _verLabel.TextAlign = ContentAlignment.MiddleCenter;
                    _verLabel.Font = UiFonts.Ui("微软雅黑", 8.5f);
                    _verLabel.Bounds = new Rectangle(PadX, 70, ContentW, 18);
                    Controls.Add(_verLabel);
                }
                _verLabel.Text = _clientVersion.Length == 0 ? "" : ("当前软件版本为：" + _clientVersion);
                _verLabel.Visible = (_clientVersion.Length > 0);
            }
            catch { }
        }

        /// <summary>
        /// The order matters. RestoreDraft runs after construction, so AddShots has the flow panel
        /// and labels to work with. The FormClosing hook saves whatever is unsent. ShowDialog
        /// blocks until the dialog closes, and the form is then disposed. Any exception anywhere in
        /// this sequence is swallowed.
        /// </summary>
        public static void ShowFeedback(IWin32Window owner, string clientVersion)
        {
            try
            {
                KmFeedbackForm f = new KmFeedbackForm(clientVersion);
                RestoreDraft(f);
                f.FormClosing += (s, e) =>
                {
                    SaveDraft(f);
                };
                if (owner == null) f.ShowDialog();
                else f.ShowDialog(owner);
                try { f.Dispose(); } catch { }
            }
            catch { }
        }

        // 关闭对话框前把没提交的标题 / 描述 / 截图路径记下来，下次打开原样带回去。
        private static void SaveDraft(KmFeedbackForm f)
        {
            // The flag allows only one save per form instance. If the window is closed during an
            // upload, a later Close from the success path does not overwrite the draft captured
            // first.
            if (f == null || f._draftSaved) return;
            f._draftSaved = true;
            try { _draftTitle = f._txtTitle.RealText; } catch { }
            try { _draftDesc = f._txtDesc.RealText; } catch { }
            try
            {
                // Copies the current paths in order. The image files themselves stay where they
                // are, and they are checked again when the draft is restored.
                _draftShots.Clear();
                for (int i = 0; i < f._paths.Count; i++) _draftShots.Add(f._paths[i]);
            }
            catch { }
        }

        /// <summary>
        /// Restores title and description only when they are non-empty. The title is restored first
        /// so the cue logic runs per box.
        /// </summary>
        private static void RestoreDraft(KmFeedbackForm f)
        {
            if (f == null) return;
            try
            {
                // 把上一次的草稿原样填回来。
                if (_draftTitle.Length > 0) f._txtTitle.SetRealText(_draftTitle);
                if (_draftDesc.Length > 0) f._txtDesc.SetRealText(_draftDesc);
                // Each saved path goes through AddShots one at a time. A file that has since been
                // deleted, renamed or grown past 5 MB is rejected and shows the matching error
                // tip. The loop stops at five accepted shots.
                for (int i = 0; i < _draftShots.Count && f._paths.Count < MaxShots; i++)
                    f.AddShots(new string[] { _draftShots[i] });
            }
            catch { }
        }

        private bool _draftSaved;

        // —— 拖放与截图
        protected override void OnHandleCreated(EventArgs e)
        {
            // After the form's handle exists, drop registration is applied to it again, on top of
            // setting AllowDrop in the constructor.
            base.OnHandleCreated(e);
            MakeDropTarget(this);
        }

        /// <summary>
        /// Shared by the drop zone and the add tile. A cancelled dialog changes nothing.
        /// </summary>
        private void OnPickImages(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择截图";
                dlg.Multiselect = true;
                dlg.CheckFileExists = true;
                // The filter lists the same five extensions that AddShots accepts. AddShots still
                // checks each file again, because drops bypass the dialog.
                dlg.Filter = "图片文件 (*.jpg;*.jpeg;*.png;*.gif;*.webp)|*.jpg;*.jpeg;*.png;*.gif;*.webp";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                AddShots(dlg.FileNames);
            }
        }

        /// <summary>
        /// Shows the Copy effect only for a file list, a bitmap or DIB data. Otherwise the drop is
        /// refused and nothing is highlighted. On acceptance, the zone and the add tile both light
        /// up, whichever control raised the event.
        /// </summary>
        private void OnDragEnterAny(object sender, DragEventArgs e)
        {
            bool ok = CanTakeDrop(e.Data);
            e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
            if (!ok) return;
            try { _zone.Hot = true; } catch { }
            try { if (_addTile != null) _addTile.Hot = true; } catch { }
        }

        private void OnDragLeaveZone(object sender, EventArgs e)
        {
            try { _zone.Hot = false; } catch { }
            try { if (_addTile != null) _addTile.Hot = false; } catch { }
        }

        /// <summary>
        /// The highlight is cleared before processing. The generic error appears only when no
        /// usable data was found. Rejections inside AddShots show their own, more specific message.
        /// </summary>
        private void OnDragDropAny(object sender, DragEventArgs e)
        {
            try { _zone.Hot = false; } catch { }
            try { if (_addTile != null) _addTile.Hot = false; } catch { }

            if (!TryTakeDroppedData(e.Data))
                ShowError("拖进来的内容不是图片。请拖图片文件，或直接从网页/聊天窗口把图片拖进来。");
        }

        /// <summary>
        /// Each format query sits in its own try block, so an exception from one data object query
        /// does not stop the others from being tried. File extensions are not checked here;
        /// AddShots checks them.
        /// </summary>
        private static bool CanTakeDrop(IDataObject data)
        {
            if (data == null) return false;
            try
            {
                if (data.GetDataPresent(DataFormats.FileDrop)) return true;
            }
            catch { }
            try
            {
                if (data.GetDataPresent(DataFormats.Bitmap)) return true;
            }
            catch { }
            try
            {
                if (data.GetDataPresent(DataFormats.Dib)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Tries three sources in order: a file list, then a Bitmap, then a DIB stream. A non-empty
        /// file list counts as taken even when AddShots rejects every entry, so the caller does not
        /// add the generic error on top.
        /// </summary>
        private bool TryTakeDroppedData(IDataObject data)
        {
            if (data == null) return false;

            // 拖 jpg / png / gif 文件过来的常见情况。
            try
            {
                if (data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] files = data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null && files.Length > 0)
                    {
                        AddShots(files);
                        return true;
                    }
                }
            }
            catch { }

            // 网页 / 聊天窗口有时拖出来只是一张位图，没有文件路径。
            // 把它落到临时目录，再按普通截图流程处理，上传时仍然按文件上传。
            try
            {
                // Both image lookups are wrapped separately, so a failure in the Bitmap format
                // still lets the DIB format be tried.
                Image img = null;
                try { img = data.GetData(DataFormats.Bitmap) as Image; } catch { }
                if (img == null)
                {
                    try
                    {
                        Stream dib = data.GetData(DataFormats.Dib) as Stream;
                        // The image is copied, since one read from a stream needs it open.
                        if (dib != null) using (dib) using (Image raw = Image.FromStream(dib)) img = new Bitmap(raw);
                    }
                    catch { }
                }
                if (img == null) return false;

                // The folder in the user's temp path is created on first use. The file name comes
                // from the local time down to milliseconds.
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "KMFeedbackDrops");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, "drop_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
                // The image is disposed as soon as it is written. It is saved with a .png
                // extension, so it passes the extension check in AddShots like a picked file.
                using (img) img.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                AddShots(new string[] { path });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks each path in this order: empty, cap reached, duplicate, extension, existence,
        /// then size. Only the last specific error survives the loop. An overflow replaces it, and
        /// the duplicate message is used only when nothing else went wrong. For example, with 3
        /// shots already present and 4 dropped files where the first is a duplicate: dup becomes 1,
        /// the next two files fill slots 4 and 5, and the fourth file sets the overflow, so the "at
        /// most 5" message is shown.
        /// </summary>
        private void AddShots(string[] files)
        {
            if (files == null || files.Length == 0) return;
            bool overflowed = false;
            int dup = 0;
            string hardError = "";
            for (int i = 0; i < files.Length; i++)
            {
                string p = files[i];
                if (string.IsNullOrEmpty(p)) continue;
                // The cap is checked before the duplicate check, so any file after the fifth
                // breaks the loop even if it is already listed.
                if (_paths.Count >= MaxShots) { overflowed = true; break; }
                if (ContainsPath(p)) { dup++; continue; }

                string ext = System.IO.Path.GetExtension(p);
                ext = ext == null ? "" : ext.ToLowerInvariant();
                if (!(ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".webp"))
                {
                    hardError = "只支持 JPG / PNG / GIF / WebP 格式的截图";
                    continue;
                }

                // -1 marks a file that is missing or whose size could not be read. A zero-byte
                // file has length 0 and passes this check.
                long len = -1;
                try
                {
                    FileInfo fi = new FileInfo(p);
                    if (fi.Exists) len = fi.Length;
                }
                catch { }
                if (len < 0) { hardError = "文件不存在或无法读取"; continue; }
                if (len > MaxShotBytes) { hardError = "单张截图不能超过 5MB"; continue; }

                // The path is recorded before the thumbnail is built. AddThumb still creates a
                // tile when the image cannot be decoded.
                _paths.Add(p);
                AddThumb(p);
            }

            if (overflowed) hardError = "最多只能上传 " + MaxShots + " 张截图";
            else if (hardError.Length == 0 && dup > 0)
                hardError = dup == 1 ? "这张图片已经在列表里了，不用重复添加" : ("有 " + dup + " 张图片已经在列表里了");

            // A fully successful add clears any earlier tip. The count and layout are refreshed
            // either way.
            if (hardError.Length > 0) ShowError(hardError);
            else ClearTip();
            UpdateCount();
        }

        /// <summary>
        /// A plain string comparison that ignores case, matching the dictionaries' comparer. Two
        /// spellings of the same file that differ in form, not just in case, are treated as
        /// different paths.
        /// </summary>
        private bool ContainsPath(string path)
        {
            for (int i = 0; i < _paths.Count; i++)
                if (string.Equals(_paths[i], path, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// For example, with three shots the label shows the count as 3/5. The layout and the add
        /// tile are then brought in line with the new count. Every add, remove and clear goes
        /// through this method.
        /// </summary>
        private void UpdateCount()
        {
            _count.Text = "已选 " + _paths.Count + "/" + MaxShots + " 张";
            LayoutShots();
            EnsureAddTile();
        }

        /// <summary>
        /// With at least one shot, the flow panel replaces the drop zone and the count label moves
        /// up to y = 430. With none, the zone returns and the label sits at y = 436. Null checks
        /// allow calls before every control exists.
        /// </summary>
        private void LayoutShots()
        {
            bool has = _paths.Count > 0;
            try { if (_zone != null) _zone.Visible = !has; } catch { }
            try { if (_flow != null) _flow.Visible = has; } catch { }
            try
            {
                if (_count == null) return;
                if (has)
                {
                    if (_flow != null) _flow.Bounds = new Rectangle(PadX, 338, FlowW, 94);
                    _count.Bounds = new Rectangle(PadX, 430, ContentW, 20);
                }
                else _count.Bounds = new Rectangle(PadX, 436, ContentW, 20);
            }
            catch { }
        }

        private void EnsureAddTile()
        {
            // The add tile is wanted only for one to four shots. At zero the drop zone offers
            // picking instead, and at five the cap is reached.
            bool want = (_paths.Count >= 1 && _paths.Count < MaxShots);
            try
            {
                if (!want)
                {
                    if (_addTile != null)
                    {
                        _flow.Controls.Remove(_addTile);
                        _addTile.Dispose();
                        _addTile = null;
                    }
                    return;
                }
                if (_addTile == null)
                {
                    _addTile = new AddTile();
                    _addTile.Click += OnPickImages;
                    _addTile.AllowDrop = true;
                    _addTile.DragEnter += OnDragEnterAny;
                    _addTile.DragDrop += OnDragDropAny;
                    _addTile.DragLeave += OnDragLeaveZone;
                    _flow.Controls.Add(_addTile);
                    MakeDropTarget(_addTile);
                }
                // Tiles from AddThumb are appended after the existing add tile, so it is moved
                // back to the last position each time to keep the plus tile at the end of the row.
                _flow.Controls.SetChildIndex(_addTile, _flow.Controls.Count - 1);
            }
            catch { }
        }

        /// <summary>
        /// Makes sure the control has a handle, then switches AllowDrop off and on. In WinForms
        /// this revokes and re-registers the window as an OLE drop target on its current handle.
        /// Exceptions are swallowed.
        /// </summary>
        internal static void MakeDropTarget(Control c)
        {
            if (c == null) return;
            try
            {
                if (!c.IsHandleCreated) c.CreateControl();
                c.AllowDrop = false;
                c.AllowDrop = true;
            }
            catch { }
        }

        /// <summary>
        /// Returns a 160 by 160 bitmap with the image scaled to fit, never enlarged, and centred on
        /// the thumbnail background. Any decode or I/O failure returns null. FileShare.ReadWrite
        /// lets it open files that another program has open for writing.
        /// </summary>
        private static Image LoadThumb(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image src = Image.FromStream(fs))
                {
                    int w = src.Width, h = src.Height;
                    if (w <= 0 || h <= 0) return null;
                    // For example, a 1920 by 1080 source gives min(160/1920, 160/1080) = 0.0833,
                    // so it is drawn at 160 by 90 with 35 pixels of background above and below.
                    float scale = Math.Min((float)ThumbStore / w, (float)ThumbStore / h);
                    if (scale > 1f) scale = 1f;
                    int nw = (int)Math.Round(w * scale); if (nw < 1) nw = 1;
                    int nh = (int)Math.Round(h * scale); if (nh < 1) nh = 1;
                    // The result is a separate bitmap, so the source stream and image can be
                    // disposed when the using blocks end.
                    Bitmap bmp = new Bitmap(ThumbStore, ThumbStore);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(ClrThumbBg);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(src, (ThumbStore - nw) / 2, (ThumbStore - nh) / 2, nw, nh);
                    }
                    return bmp;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Like LoadThumb, but the bitmap is exactly the scaled size, with its longer side at most
        /// maxPx, and there is no background. The viewer passes 1600, so a 4000 by 3000 photo
        /// becomes 1600 by 1200 and a 800 by 600 one stays as it is.
        /// </summary>
        private static Image LoadPreview(string path, int maxPx)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image src = Image.FromStream(fs))
                {
                    int w = src.Width, h = src.Height;
                    if (w <= 0 || h <= 0) return null;
                    float scale = Math.Min((float)maxPx / w, (float)maxPx / h);
                    if (scale > 1f) scale = 1f;
                    int nw = (int)Math.Round(w * scale); if (nw < 1) nw = 1;
                    int nh = (int)Math.Round(h * scale); if (nh < 1) nh = 1;
                    Bitmap bmp = new Bitmap(nw, nh);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(src, 0, 0, nw, nh);
                    }
                    return bmp;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The caller owns the returned path and disposes it. Arcs run clockwise from the top-left
        /// corner, and CloseFigure joins them with straight edges.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundPath(Rectangle rc, int radius)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            int d = radius * 2;
            // Falls back to a plain rectangle when the radius is not positive or the rectangle is
            // narrower or shorter than one corner diameter, where the four arcs would overlap.
            if (d <= 0 || rc.Width < d || rc.Height < d)
            {
                path.AddRectangle(rc);
                return path;
            }
            path.AddArc(rc.X, rc.Y, d, d, 180f, 90f);
            path.AddArc(rc.Right - d, rc.Y, d, d, 270f, 90f);
            path.AddArc(rc.Right - d, rc.Bottom - d, d, d, 0f, 90f);
            path.AddArc(rc.X, rc.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The handlers capture the path string, so removing or opening a tile always refers to its
        /// own entry even after other tiles are removed. A null thumbnail still gives a tile, which
        /// paints only its background, border and badge.
        /// </summary>
        private void AddThumb(string path)
        {
            Image t = LoadThumb(path);
            ThumbItem item = new ThumbItem(t, path);
            item.Removed += (s, e) =>
            {
                RemoveShot(path);
            };
            item.Opened += (s, e) =>
            {
                OpenViewer(path);
            };
            item.AllowDrop = true;
            item.DragEnter += OnDragEnterAny;
            item.DragDrop += OnDragDropAny;
            item.DragLeave += OnDragLeaveZone;
            // The same key is used for the control and the bitmap, which lets RemoveShot and
            // ClearShots dispose both together.
            _items[path] = item;
            _thumbs[path] = t;
            _flow.Controls.Add(item);
            MakeDropTarget(item);
            EnsureAddTile();
        }

        /// <summary>
        /// Nothing happens for an unknown path. Otherwise the path is removed from all three
        /// collections, and the tile and its thumbnail are disposed. UpdateCount then restores the
        /// add tile or the drop zone as the new count requires.
        /// </summary>
        private void RemoveShot(string path)
        {
            Control item;
            if (!_items.TryGetValue(path, out item)) return;
            _items.Remove(path); _paths.Remove(path);
            try { _flow.Controls.Remove(item); item.Dispose(); } catch { }
            Image t;
            if (_thumbs.TryGetValue(path, out t))
            {
                _thumbs.Remove(path);
                try { if (t != null) t.Dispose(); } catch { }
            }
            UpdateCount(); ClearTip();
        }

        /// <summary>
        /// Clearing the flow's children also detaches the add tile. UpdateCount then sees zero
        /// paths, and EnsureAddTile disposes that tile and nulls its field.
        /// </summary>
        private void ClearShots()
        {
            try { _flow.Controls.Clear(); } catch { }
            foreach (KeyValuePair<string, Image> kv in _thumbs)
            {
                try { if (kv.Value != null) kv.Value.Dispose(); } catch { }
            }
            _thumbs.Clear();
            foreach (Control c in _items.Values) { try { c.Dispose(); } catch { } }
            _items.Clear();
            _paths.Clear();
            UpdateCount();
        }

        /// <summary>
        /// Releases the thumbnail bitmaps when the window closes. The draft keeps only paths, so
        /// reopening the dialog loads the thumbnails again from disk.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (KeyValuePair<string, Image> kv in _thumbs)
            {
                try { if (kv.Value != null) kv.Value.Dispose(); } catch { }
            }
            _thumbs.Clear();
            base.OnFormClosed(e);
        }

        // —— 反馈状态文字（非阻塞，不弹框）
        private void ShowError(string text)
        {
            // Errors and progress share _tipErr. Showing either one hides the success label, and
            // an empty text hides the label entirely.
            _tipOk.Visible = false;
            _tipErr.ForeColor = ClrErr;
            _tipErr.Text = text == null ? "" : text;
            _tipErr.Visible = _tipErr.Text.Length > 0;
        }

        private void ShowProgress(string text)
        {
            _tipOk.Visible = false;
            _tipErr.ForeColor = ClrSub;
            _tipErr.Text = text == null ? "" : text;
            _tipErr.Visible = _tipErr.Text.Length > 0;
        }

        /// <summary>
        /// Hides only the error/progress label, not the success label.
        /// </summary>
        private void ClearTip()
        {
            _tipErr.Text = "";
            _tipErr.Visible = false;
        }

        // 上传截图和提交反馈都经常要几秒钟；先让界面刷新一下。
        private void Pump()
        {
            // DoEvents runs pending window messages. Clicks, tile removals and even closing the
            // window can therefore happen in the middle of DoSubmit, which is why the submit
            // handler checks whether the button is enabled.
            try
            {
                _btn.Refresh();
                Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
            catch { }
        }

        private void SetBusy(bool busy)
        {
            // Disabling the button is the only re-entry guard while a submit is running. The new
            // text is repainted because GradientButton invalidates on text change.
            _btn.Enabled = !busy;
            _btn.Text = busy ? "正在提交..." : "提交反馈";
            this.Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            Pump();
        }

        private void OnSubmitClick(object sender, EventArgs e)
        {
            // Returns at once when the button is disabled, which covers a click that is processed
            // during Pump while a submit is already running.
            if (_btn == null || !_btn.Enabled) return;

            string content = _txtDesc.RealText;
            // RealText is trimmed, so a description made only of whitespace counts as empty. The
            // title is optional.
            if (content.Length == 0) { ShowError("请填写问题描述"); _txtDesc.Focus(); return; }

            // 提交前最后核对一遍截图大小（比如截图后又被删改过）
            for (int i = 0; i < _paths.Count; i++)
            {
                // A missing file leaves len at 0 and passes this check. It then fails at
                // File.ReadAllBytes in DoSubmit, and that exception becomes the error message.
                long len = 0;
                try { FileInfo fi = new FileInfo(_paths[i]); if (fi.Exists) len = fi.Length; }
                catch { }
                if (len > MaxShotBytes) { ShowError("单张截图不能超过 5MB"); return; }
            }

            try
            {
                // Declining keeps everything as it is. An exception from the confirm box is
                // swallowed, and the submission then goes ahead.
                if (!KmConfirmBox.Confirm(this, "提交反馈",
                    "确认提交这条反馈？",
                    "提交后，技术员会根据您反馈的问题，进行排查优化！",
                    null, "提交", "再改改")) return;
            }
            catch { }

            SetBusy(true);
            string err = "";
            // DoSubmit returns an empty string on success or a message on failure. An exception
            // becomes a message with the failure prefix, so SetBusy(false) always runs afterwards.
            try { err = DoSubmit(content); }
            catch (Exception ex) { err = "提交失败: " + ex.Message; }
            SetBusy(false);

            if (string.IsNullOrEmpty(err))
            {
                // 先清理表单数据，然后再关闭界面
                _txtTitle.ClearAll();
                _txtDesc.ClearAll();
                ClearShots();
                ClearTip();
                // A draft saved by closing the window during the upload is already submitted.
                _draftTitle = ""; _draftDesc = ""; _draftShots.Clear();

                // 显示成功提示
                _tipOk.Text = "反馈已提交，感谢你的帮助！";
                _tipOk.Visible = true;

                // 自动聚焦到标题框，方便下次反馈
                _txtTitle.Focus();

                // 关闭前先记下所属窗口，给成功提示当父窗口
                IWin32Window owner = null;
                // The owner is read before Close, and the final alert then uses it as its parent,
                // so the alert is not tied to the dialog being closed.
                try { owner = this.Owner; } catch { }

                // 先关闭窗口
                try
                {
                    _tipOk.Visible = false;
                    this.Close();
                }
                catch { }

                // 弹窗提示 - 现在提示在关闭后显示
                try
                {
                    KmConfirmBox.Alert(owner, "提交成功", "感谢您的反馈或建议，祝您生活愉快！", null);
                }
                catch { }
            }
            else
            {
                // On failure the inputs, screenshots and draft are left untouched, so the user can
                // retry.
                ShowError(err);
            }
        }

        private string DoSubmit(string content)
        {
            // Uses the client built in the constructor, or creates one now if that attempt failed.
            KmApiClient c = _client; if (c == null) c = new KmApiClient();

            List<string> urls = new List<string>();
            // Pump lets a tile be removed meanwhile: the screenshots are those of the click.
            string[] shots = _paths.ToArray();
            for (int i = 0; i < shots.Length; i++)
            {
                ShowProgress("正在上传截图 " + (i + 1) + "/" + shots.Length + "...");
                Pump();
                // The whole file is read into memory, and its size is checked again after reading,
                // in case the file grew since the last check.
                byte[] data = File.ReadAllBytes(shots[i]);
                if (data.Length > MaxShotBytes) return "单张截图不能超过 5MB";
                KmApiResponse up = c.UploadFeedbackImage(System.IO.Path.GetFileName(shots[i]), data);
                if (up == null) return "上传截图失败: 无响应";
                // Uploads stop at the first failure. URLs from shots that were already uploaded
                // are then discarded and the feedback is not sent.
                if (!up.BusOk) return "上传截图失败: " + up.ErrorText();
                // The response body is parsed as JSON and its "url" string field is read. A
                // missing or empty value counts as a failed upload.
                string url = KmJson.Str(KmJson.Obj(KmJson.TryParse(up.Body)), "url");
                if (url.Length == 0) return "上传截图失败: 服务端未返回图片地址";
                urls.Add(url);
            }

            ShowProgress("正在提交...");
            Pump();
            string title = _txtTitle.RealText;
            // Sends the title, description, collected URLs, the fixed "desktop" value, an empty
            // string and the trimmed client version. Only a response whose BusOk is true counts as
            // success.
            KmApiResponse r = c.SubmitFeedback(title, content, urls.ToArray(), "desktop", "", _clientVersion);
            if (r == null) return "提交失败: 无响应";
            if (!r.BusOk) return "提交失败: " + r.ErrorText();
            return "";
        }

        /// <summary>
        /// At most one viewer exists at a time. Its FormClosed handler resets this field.
        /// </summary>
        private ShotViewer _viewer;

        private void OpenViewer(string path)
        {
            // Falls back to the first screenshot if the path is no longer listed.
            int idx = 0;
            for (int i = 0; i < _paths.Count; i++)
            {
                if (string.Equals(_paths[i], path, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            }
            try
            {
                if (_viewer != null && !_viewer.IsDisposed)
                {
                    try { _viewer.Close(); } catch { }
                }
                // Gets a snapshot copy of the paths, so later adds or removals in the dialog do
                // not change the open viewer's list.
                _viewer = new ShotViewer(_paths.ToArray(), idx);
                _viewer.FormClosed += (s, e) => { _viewer = null; };
                // 把查看器放到本窗口正上方，不铺满整个屏幕
                try
                {
                    _viewer.StartPosition = FormStartPosition.Manual;
                    // Centres the viewer over this form, then clamps it to the working area of
                    // this form's screen. For example, a form 636 wide at Left 100 and a viewer
                    // 760 wide give locX = 100 + (636 - 760) / 2 = 38.
                    Rectangle work = Screen.FromControl(this).WorkingArea;
                    int locX = this.Left + (this.Width - _viewer.Width) / 2;
                    int locY = this.Top + (this.Height - _viewer.Height) / 2;
                    if (locX < work.Left) locX = work.Left;
                    if (locY < work.Top) locY = work.Top;
                    if (locX + _viewer.Width > work.Right) locX = work.Right - _viewer.Width;
                    if (locY + _viewer.Height > work.Bottom) locY = work.Bottom - _viewer.Height;
                    // Left and top are clamped a second time, so a viewer larger than the working
                    // area keeps its top-left corner visible.
                    if (locX < work.Left) locX = work.Left;
                    if (locY < work.Top) locY = work.Top;
                    _viewer.Location = new Point(locX, locY);
                }
                catch { }
                // Shown modeless and owned by this form, so the dialog keeps running underneath.
                _viewer.Show(this);
            }
            catch { }
        }

        /// <summary>
        /// The cue is shown as real Text in a grey colour. _showing tells cue text apart from typed
        /// text, and RealText hides the cue from callers.
        /// </summary>
        private sealed class HintTextBox : TextBox
        {
            /// <summary>
            /// EM_LINESCROLL scrolls a multiline edit control vertically by the number of lines
            /// passed in lParam.
            /// </summary>
            private const int EM_LINESCROLL = 0x00B6;

            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage",
                CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            private static extern IntPtr SendMessageScroll(IntPtr hWnd, int msg,
                IntPtr wParam, IntPtr lParam);

            private string _cue = "";
            private bool _showing;

            public HintTextBox() { }

            /// <summary>
            /// Setting the cue tries to display it at once. It appears only if the box is unfocused
            /// and empty.
            /// </summary>
            internal string CueText
            {
                get { return _cue; }
                set { _cue = value == null ? "" : value; ShowCue(); }
            }

            internal string RealText
            {
                get
                {
                    // While the cue is displayed, the text equals the cue and is reported as
                    // empty. In every other case the text is returned trimmed.
                    if (_showing && (Text == null || Text == _cue)) return "";
                    return Text == null ? "" : Text.Trim();
                }
            }

            /// <summary>
            /// Drops the cue flag first, so ShowCue treats the now empty box as empty and puts the
            /// cue back.
            /// </summary>
            internal void ClearAll()
            {
                _showing = false;
                Text = "";
                ShowCue();
            }

            /// <summary>
            /// Sets the typed-text colour and the given text. If the text is empty, the cue is
            /// restored instead.
            /// </summary>
            internal void SetRealText(string text)
            {
                _showing = false;
                try { ForeColor = KmFeedbackForm.ClrHead; } catch { }
                Text = (text == null) ? "" : text;
                if (TextLength == 0) ShowCue();
            }

            /// <summary>
            /// Shows nothing when there is no cue text or the box has focus. Real typed text is
            /// never replaced, but cue text that is already showing is re-applied.
            /// </summary>
            private void ShowCue()
            {
                if (_cue.Length == 0) return;
                if (Focused) return;
                if (TextLength > 0 && !_showing) return;
                _showing = true;
                try { ForeColor = KmFeedbackForm.ClrCue; } catch { }
                Text = _cue;
            }

            private void HideCue()
            {
                if (!_showing) return;
                _showing = false;
                try { ForeColor = KmFeedbackForm.ClrHead; } catch { }
                Text = "";
            }

            /// <summary>
            /// Removes the cue before the base Enter event runs, so Enter handlers see an empty
            /// box.
            /// </summary>
            protected override void OnEnter(EventArgs e)
            {
                HideCue();
                base.OnEnter(e);
            }

            /// <summary>
            /// The base Leave runs first, and the cue comes back only if nothing was typed.
            /// </summary>
            protected override void OnLeave(EventArgs e)
            {
                base.OnLeave(e);
                if (TextLength == 0) ShowCue();
            }

            // 没有滚动条的多行文本框，滚轮时手动按 3 行滚动内容。
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Applies only when there are no scroll bars, where the wheel would otherwise not
                // scroll the box. A positive delta (wheel away from the user) scrolls up by three
                // lines, a negative one scrolls down. If the call throws, the base handling runs
                // instead.
                if (Multiline && ScrollBars == ScrollBars.None && TextLength > 0 && e.Delta != 0)
                {
                    int lines = e.Delta > 0 ? -3 : 3;
                    try
                    {
                        SendMessageScroll(Handle, EM_LINESCROLL, IntPtr.Zero, new IntPtr(lines));
                        return;
                    }
                    catch { }
                }
                base.OnMouseWheel(e);
            }
        }

        /// <summary>
        /// A panel that paints itself as a rounded card. The card and its watched inner box switch
        /// between the plain and the focused background together, and the focused border is 1.6
        /// pixels wide in the accent colour.
        /// </summary>
        private sealed class FieldPanel : Panel
        {
            private bool _focus;
            private Control _inner;

            internal FieldPanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = KmFeedbackForm.ClrPage;
            }

            /// <summary>
            /// Stores the inner control, applies the unfocused colours at once, and follows its
            /// Enter and Leave events from then on.
            /// </summary>
            internal void Watch(Control inner)
            {
                if (inner == null) return;
                _inner = inner;
                ApplyColors();
                inner.Enter += (s, e) => { _focus = true; ApplyColors(); };
                inner.Leave += (s, e) => { _focus = false; ApplyColors(); };
            }

            private void ApplyColors()
            {
                try
                {
                    if (_inner != null)
                        _inner.BackColor = _focus ? KmFeedbackForm.ClrFieldFocusBg : KmFeedbackForm.ClrFieldBg;
                }
                catch { }
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // One pixel is taken off each side so the pen stays inside the control. Cards 2
                // pixels or smaller are not painted.
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                if (r.Width <= 2 || r.Height <= 2) return;

                Color bg = _focus ? KmFeedbackForm.ClrFieldFocusBg : KmFeedbackForm.ClrFieldBg;
                using (System.Drawing.Drawing2D.GraphicsPath path = KmFeedbackForm.RoundPath(r, 6))
                using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, path);

                // The border uses a second path of the same shape, drawn over the fill so it stays
                // on top.
                using (System.Drawing.Drawing2D.GraphicsPath path2 = KmFeedbackForm.RoundPath(r, 6))
                using (Pen p = new Pen(_focus ? KmFeedbackForm.ClrAccent : KmFeedbackForm.ClrLine, _focus ? 1.6f : 1f))
                    g.DrawPath(p, path2);
            }
        }

        // —— 截图缩略格：图片 + 右上角红色 X 删除按钮
        private sealed class ThumbItem : Control
        {
            /// <summary>
            /// The badge is 26 pixels square at (Width - 27, 1). On an 88-pixel tile it covers x =
            /// 61 to 86, and clicks inside it remove the shot.
            /// </summary>
            internal const int BadgeSize = 26;

            /// <summary>
            /// The tile only borrows this image. The form disposes it through _thumbs.
            /// </summary>
            internal Image Pic;
            internal event EventHandler Removed;
            internal event EventHandler Opened;
            private bool _hotBadge;

            internal ThumbItem(Image pic, string path)
            {
                Pic = pic;
                Size = new Size(ShotBox, ShotBox);
                Margin = new Padding(0, 0, 6, 0);
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = KmFeedbackForm.ClrThumbBg;
            }

            private Rectangle BadgeRect()
            {
                return new Rectangle(Width - BadgeSize - 1, 1, BadgeSize, BadgeSize);
            }

            /// <summary>
            /// Repaints only when the cursor moves into or out of the badge, to switch its red
            /// shade.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                bool hot = BadgeRect().Contains(e.Location);
                if (hot != _hotBadge) { _hotBadge = hot; Invalidate(); }
                Cursor = Cursors.Hand;
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                if (_hotBadge) { _hotBadge = false; Invalidate(); }
            }

            /// <summary>
            /// Only left clicks count. Inside the badge the Removed event fires, anywhere else on
            /// the tile the Opened event fires.
            /// </summary>
            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                if (e.Button != MouseButtons.Left) return;
                if (BadgeRect().Contains(e.Location))
                {
                    if (Removed != null) Removed(this, EventArgs.Empty);
                }
                else if (Opened != null)
                {
                    Opened(this, EventArgs.Empty);
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
                using (SolidBrush bg = new SolidBrush(KmFeedbackForm.ClrThumbBg))
                    g.FillRectangle(bg, rc);
                if (Pic != null && Pic.Width > 0 && Pic.Height > 0)
                {
                    // Fits the stored image into the tile, keeping its aspect ratio. A 160-pixel
                    // square thumbnail drawn in the 87 by 87 area gives a scale of 87 / 160, about
                    // 0.54, so it fills the area.
                    float scale = Math.Min((float)rc.Width / Pic.Width, (float)rc.Height / Pic.Height);
                    int dw = (int)Math.Round(Pic.Width * scale); if (dw < 1) dw = 1;
                    int dh = (int)Math.Round(Pic.Height * scale); if (dh < 1) dh = 1;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(Pic, rc.X + (rc.Width - dw) / 2, rc.Y + (rc.Height - dh) / 2, dw, dh);
                }
                using (Pen p = new Pen(KmFeedbackForm.ClrLine)) g.DrawRectangle(p, rc);

                // 右上角红色 X
                Rectangle badge = BadgeRect();
                using (SolidBrush bb = new SolidBrush(_hotBadge ? Color.FromArgb(232, 44, 44) : Color.FromArgb(200, 32, 32)))
                    g.FillEllipse(bb, badge);
                using (Pen pw = new Pen(Color.White, 2f)) g.DrawEllipse(pw, badge);
                using (Pen px = new Pen(Color.White, 2.6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    // m2 = 5 gives a 10 by 10 pixel cross centred in the badge.
                    int cx = badge.X + badge.Width / 2, cy = badge.Y + badge.Height / 2, m2 = 5;
                    g.DrawLine(px, cx - m2, cy - m2, cx + m2, cy + m2);
                    g.DrawLine(px, cx + m2, cy - m2, cx - m2, cy + m2);
                }
            }
        }

        // 截图预览弹窗：深色背景，中间是图片，左右两边大箭头翻页，右上角关闭。
        private sealed class ShotViewer : Form
        {
            /// <summary>
            /// A borderless window that pages through a fixed list of paths. It closes on Esc, on
            /// the close button, on a click on the background or next to the image, and when it
            /// loses activation.
            /// </summary>
            private readonly string[] _paths;
            private readonly ViewCanvas _canvas;
            private readonly ArrowButton _prev, _next;
            private readonly Label _counter;
            private int _index;

            internal ShotViewer(string[] paths, int index)
            {
                _paths = (paths == null) ? new string[0] : paths;
                // An index outside the list falls back to 0, so an empty or short list cannot
                // index out of range.
                _index = (index < 0 || index >= _paths.Length) ? 0 : index;
                Text = "查看截图";
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                KeyPreview = true;
                BackColor = Color.FromArgb(20, 24, 30);
                ClientSize = new Size(ViewerW, ViewerH);
                DoubleBuffered = true;

                // 图片卡片
                _canvas = new ViewCanvas();
                // The canvas sits between the arrow buttons, at x = 58 to 702 and y = 16 to 544,
                // inside the 760 by 560 client area.
                _canvas.SetBounds(58, 16, 644, 528);
                _canvas.Outside += (s, e) => Close();
                Controls.Add(_canvas);

                // 两侧大箭头翻页
                _prev = new ArrowButton(true);
                _prev.SetBounds(12, 248, 44, 64);
                _prev.Click += (s, e) => Step(-1);
                Controls.Add(_prev);

                _next = new ArrowButton(false);
                _next.SetBounds(704, 248, 44, 64);
                _next.Click += (s, e) => Step(1);
                Controls.Add(_next);

                ViewerCloseButton close = new ViewerCloseButton();
                close.SetBounds(708, 12, 40, 40);
                close.Click += (s, e) => Close();
                Controls.Add(close);

                // 隐藏的计数标签（张数提示实际画在图片卡片底部）
                _counter = new Label();
                _counter.ForeColor = Color.FromArgb(200, 210, 222);
                _counter.BackColor = Color.Transparent;
                _counter.TextAlign = ContentAlignment.MiddleCenter;
                _counter.SetBounds(0, 0, 1, 1);
                _counter.Visible = false;
                Controls.Add(_counter);

                // 点背景关闭，滚轮翻页
                MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Close(); };
                MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Close(); };
                _counter.Click += (s, e) => Close();
                // A positive wheel delta goes back one image, a negative one goes forward.
                MouseWheel += (s, e) => { if (e.Delta != 0) Step(e.Delta > 0 ? -1 : 1); };

                RefreshView();
            }

            /// <summary>
            /// A Deactivate that arrives before the first activation is ignored. After that,
            /// switching away from the viewer closes it.
            /// </summary>
            private bool _everActivated;

            protected override void OnActivated(EventArgs e)
            {
                base.OnActivated(e);
                _everActivated = true;
            }
            protected override void OnDeactivate(EventArgs e)
            {
                base.OnDeactivate(e);
                if (_everActivated) Close();
            }

            /// <summary>
            /// Handles Left, Right and Esc before any child control sees them. Returning true marks
            /// the key as used.
            /// </summary>
            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                if (keyData == Keys.Left) { Step(-1); return true; }
                if (keyData == Keys.Right) { Step(1); return true; }
                if (keyData == Keys.Escape) { Close(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            /// <summary>
            /// Paging wraps around. Adding the length before the modulo keeps the result
            /// non-negative: index 0 stepping -1 in a list of 3 gives (0 - 1 + 3) % 3 = 2. A single
            /// image does not page.
            /// </summary>
            private void Step(int d)
            {
                if (_paths.Length <= 1) return;
                _index = (_index + d + _paths.Length) % _paths.Length;
                RefreshView();
            }

            /// <summary>
            /// With no paths, the canvas is cleared, the arrows are disabled, and the empty-image
            /// message is drawn without a caption.
            /// </summary>
            private void RefreshView()
            {
                if (_paths.Length == 0)
                {
                    _canvas.Caption = "";
                    _canvas.LoadImage("");
                    _counter.Text = "";
                    _prev.Enabled = false;
                    _next.Enabled = false;
                    return;
                }
                bool multi = (_paths.Length > 1);
                // The caption shows the 1-based position and the total, e.g. "2 / 3". It mentions
                // the arrow keys only when paging is possible.
                string cap = (_index + 1) + " / " + _paths.Length + (multi ? "      ← → 切换 · Esc 关闭" : "      Esc 关闭");
                _counter.Text = cap;
                _canvas.Caption = cap;
                // The preview is decoded again from disk on each step, and LoadImage disposes the
                // previous one.
                _canvas.LoadImage(_paths[_index]);
                _prev.Enabled = multi;
                _next.Enabled = multi;
            }

            // 带边框的图片卡片
            private sealed class ViewCanvas : Control
            {
                /// <summary>
                /// Owns the preview bitmap. _imgRect is recomputed on every paint and used for the
                /// hit test in OnMouseClick.
                /// </summary>
                private Image _img;
                private Rectangle _imgRect;
                internal event EventHandler Outside;
                internal string Caption = "";

                internal ViewCanvas()
                {
                    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                             ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                    SetStyle(ControlStyles.Selectable, false);
                    BackColor = Color.FromArgb(26, 31, 38);
                }

                internal void LoadImage(string path)
                {
                    DisposeImage();
                    // A null or empty path, or a file that fails to decode, leaves _img null, and
                    // the paint then shows the "cannot preview" message.
                    if (!string.IsNullOrEmpty(path)) _img = KmFeedbackForm.LoadPreview(path, 1600);
                    Invalidate();
                }

                private void DisposeImage()
                {
                    if (_img != null) { try { _img.Dispose(); } catch { } _img = null; }
                }

                // 点到图片以外的空白处，直接关掉预览弹窗
                protected override void OnMouseClick(MouseEventArgs e)
                {
                    base.OnMouseClick(e);
                    if (e.Button != MouseButtons.Left) return;
                    // Clicks inside the drawn image are ignored. A click on the margin, or
                    // anywhere when there is no image, raises Outside.
                    if (_img != null && _imgRect.Contains(e.Location)) return;
                    if (Outside != null) Outside(this, EventArgs.Empty);
                }

                protected override void OnPaint(PaintEventArgs e)
                {
                    Graphics g = e.Graphics;
                    Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(26, 31, 38)))
                        g.FillRectangle(bg, rc);
                    if (_img == null)
                    {
                        _imgRect = Rectangle.Empty;
                        Font mf = UiFonts.Ui("微软雅黑", 7.5f);
                        TextRenderer.DrawText(g, "无法预览这张图片(文件可能已被移动或删除)", mf, rc,
                            Color.FromArgb(138, 148, 166),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        DrawCaption(g);
                        return;
                    }

                    // Fits the image into the canvas without enlarging it. A 1600 by 1200 preview
                    // in a 643 by 527 area gives min(0.402, 0.439) = 0.402, so 643 by 482 is drawn
                    // starting at y = 22.
                    float scale = Math.Min((float)rc.Width / _img.Width, (float)rc.Height / _img.Height);
                    if (scale > 1f) scale = 1f;
                    int dw = (int)Math.Round(_img.Width * scale);
                    int dh = (int)Math.Round(_img.Height * scale);
                    if (dw < 1) dw = 1;
                    if (dh < 1) dh = 1;
                    int x = rc.X + (rc.Width - dw) / 2;
                    int y = rc.Y + (rc.Height - dh) / 2;
                    _imgRect = new Rectangle(x, y, dw, dh);

                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // The border sits one pixel outside the image on every side, so it frames the
                    // image without covering any of its pixels.
                    using (Pen bd = new Pen(Color.FromArgb(58, 68, 82))) g.DrawRectangle(bd, x - 1, y - 1, dw + 1, dh + 1);
                    g.DrawImage(_img, x, y, dw, dh);
                    DrawCaption(g);
                }

                private void DrawCaption(Graphics g)
                {
                    if (string.IsNullOrEmpty(Caption)) return;
                    try
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        Font f = UiFonts.Ui("微软雅黑", 7.5f);
                        Size sz = TextRenderer.MeasureText(Caption, f);
                        // The pill is the measured text plus 20 by 8 pixels of padding, centred
                        // horizontally and 8 pixels above the bottom edge. A radius of half its
                        // height gives fully round ends. The fill colour has an alpha of 204, so
                        // the image shows through slightly.
                        int pw = sz.Width + 20, ph = sz.Height + 8;
                        int px = (Width - pw) / 2;
                        int py = Height - ph - 8;
                        Rectangle pill = new Rectangle(px, py, pw, ph);
                        using (System.Drawing.Drawing2D.GraphicsPath p = KmFeedbackForm.RoundPath(pill, ph / 2))
                        using (SolidBrush sb = new SolidBrush(Color.FromArgb(204, 16, 20, 24)))
                            g.FillPath(sb, p);
                        TextRenderer.DrawText(g, Caption, f, pill, Color.FromArgb(216, 224, 234),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    catch { }
                }

                /// <summary>
                /// The preview bitmap is disposed together with the control.
                /// </summary>
                protected override void Dispose(bool disposing)
                {
                    if (disposing) DisposeImage();
                    base.Dispose(disposing);
                }
            }

            // 左右两侧的大箭头按钮
            private sealed class ArrowButton : Control
            {
                /// <summary>
                /// _left decides which way the chevron points. The arrows take no keyboard focus,
                /// so arrow keys reach the viewer's ProcessCmdKey.
                /// </summary>
                private readonly bool _left;
                private bool _hot;

                internal ArrowButton(bool left)
                {
                    _left = left;
                    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                             ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                    BackColor = Color.FromArgb(20, 24, 30);
                    Cursor = Cursors.Hand;
                    SetStyle(ControlStyles.Selectable, false);
                }

                protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
                protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }
                protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

                protected override void OnPaint(PaintEventArgs e)
                {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
                    // A disabled button, as with a single screenshot, has its outline and chevron
                    // drawn at alpha 80 and a fainter fill. The accent outline on hover appears
                    // only when enabled.
                    int a = Enabled ? 255 : 80;
                    Color ring = (_hot && Enabled) ? KmFeedbackForm.ClrAccent : Color.FromArgb(a, 58, 68, 82);
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(Enabled ? (_hot ? 210 : 150) : 60, 34, 42, 52)))
                        g.FillEllipse(bg, rc);
                    using (Pen deco = new Pen(ring, 2f)) g.DrawEllipse(deco, rc);

                    // m = 5 gives a chevron 10 pixels wide and 20 pixels tall, centred in the
                    // button.
                    int cx = Width / 2, cy = Height / 2;
                    int m = 5;
                    using (Pen p = new Pen(Color.FromArgb(a, 236, 241, 247), 3f)
                    { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    {
                        if (_left)
                        {
                            g.DrawLine(p, cx + m, cy - m * 2, cx - m, cy);
                            g.DrawLine(p, cx - m, cy, cx + m, cy + m * 2);
                        }
                        else
                        {
                            g.DrawLine(p, cx - m, cy - m * 2, cx + m, cy);
                            g.DrawLine(p, cx + m, cy, cx - m, cy + m * 2);
                        }
                    }
                }
            }

            // 查看截图时右上角的圆形关闭按钮（很醒目，不会埋在图片里看不到）
            private sealed class ViewerCloseButton : Control
            {
                /// <summary>
                /// Draws a red circle with a white ring and a 16-pixel white cross (m = 8). It is
                /// brighter red while hovered. Its Click event is handled by the viewer.
                /// </summary>
                private bool _hot;

                internal ViewerCloseButton()
                {
                    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                             ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                    BackColor = Color.FromArgb(20, 24, 30);
                    Cursor = Cursors.Hand;
                }

                protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
                protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }

                protected override void OnPaint(PaintEventArgs e)
                {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
                    using (SolidBrush bg = new SolidBrush(_hot ? Color.FromArgb(232, 44, 44) : Color.FromArgb(200, 32, 32)))
                        g.FillEllipse(bg, rc);
                    using (Pen p = new Pen(Color.FromArgb(236, 241, 247), 1.8f)) g.DrawEllipse(p, rc);
                    using (Pen x = new Pen(Color.White, 3.2f)
                    { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    {
                        int cx = Width / 2, cy = Height / 2, m = 8;
                        g.DrawLine(x, cx - m, cy - m, cx + m, cy + m);
                        g.DrawLine(x, cx + m, cy - m, cx - m, cy + m);
                    }
                }
            }
        }

        // “+” 添加格子：已经选了 ≥1 张但还没满 5 张时，附在缩略格最后
        private sealed class AddTile : Control
        {
            /// <summary>
            /// Hot is set from outside during a drag. Mouse enter and leave change the same flag
            /// directly, so either path lights the tile.
            /// </summary>
            private bool _hot;

            internal bool Hot
            {
                get { return _hot; }
                // The setter repaints only when the value actually changes, because drag events
                // fire it repeatedly.
                set { if (_hot == value) return; _hot = value; Invalidate(); }
            }

            internal AddTile()
            {
                Size = new Size(KmFeedbackForm.ShotBox, KmFeedbackForm.ShotBox);
                Margin = new Padding(0, 0, 6, 0);
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = KmFeedbackForm.ClrPage;
                Cursor = Cursors.Hand;
            }

            /// <summary>
            /// Re-registers as a drop target whenever its handle is created, for example when the
            /// flow panel creates it on being added.
            /// </summary>
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                KmFeedbackForm.MakeDropTarget(this);
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
                Color line = _hot ? KmFeedbackForm.ClrAccent : Color.FromArgb(199, 210, 224);
                using (System.Drawing.Drawing2D.GraphicsPath path = KmFeedbackForm.RoundPath(rc, 6))
                using (SolidBrush b = new SolidBrush(_hot ? Color.FromArgb(239, 246, 255) : Color.White))
                    g.FillPath(b, path);
                using (System.Drawing.Drawing2D.GraphicsPath path2 = KmFeedbackForm.RoundPath(rc, 6))
                using (Pen p = new Pen(line, 1.4f))
                {
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    p.DashPattern = new float[] { 4f, 3f };
                    p.Alignment = System.Drawing.Drawing2D.PenAlignment.Center;
                    g.DrawPath(p, path2);
                }
                // m = 14 gives a 28-pixel plus sign in the same colour as the dashed outline.
                int cx = Width / 2, cy = Height / 2, m = 14;
                using (Pen plus = new Pen(line, 2.6f)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round
                })
                {
                    g.DrawLine(plus, cx - m, cy, cx + m, cy);
                    g.DrawLine(plus, cx, cy - m, cx, cy + m);
                }
            }
        }

        // 无截图时的大拖放区域（点击选择 / 拖图进来）
        private sealed class ShotDropZone : Panel
        {
            /// <summary>
            /// A panel that paints itself: a dashed outline, an upload arrow and two lines of text.
            /// It turns blue while Hot, which is set on mouse hover and during an accepted drag.
            /// </summary>
            private bool _hot;

            internal bool Hot
            {
                get { return _hot; }
                set { if (_hot == value) return; _hot = value; Invalidate(); }
            }

            internal ShotDropZone()
            {
                BackColor = Color.FromArgb(248, 250, 253);
                Cursor = Cursors.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                AllowDrop = true;
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                KmFeedbackForm.MakeDropTarget(this);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Color bg = _hot ? Color.FromArgb(239, 245, 255) : Color.FromArgb(248, 250, 253);
                using (SolidBrush b = new SolidBrush(bg))
                    g.FillRectangle(b, ClientRectangle);
                Color line = _hot ? KmFeedbackForm.ClrTag : Color.FromArgb(199, 210, 224);
                using (Pen p = new Pen(line, 1.4f))
                {
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    p.DashPattern = new float[] { 4f, 3f };
                    p.Alignment = System.Drawing.Drawing2D.PenAlignment.Center;
                    // The rectangle is inset by 1 pixel and drawn 3 pixels smaller, so the
                    // 1.4-pixel dashed pen stays within the client area.
                    g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
                }

                // 上方一个向上的箭头（上传）
                float cx = Width / 2f;
                // The arrow shaft runs from y = 14 to 34 with its head at the top. The base line
                // at y = 39 sits above the first text line, which starts at y = 46.
                float cy = 14f;
                Color arrow = _hot ? KmFeedbackForm.ClrTag : Color.FromArgb(134, 154, 184);
                using (Pen ap = new Pen(arrow, 2.4f)
                { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                {
                    g.DrawLine(ap, cx, cy + 20f, cx, cy);
                    g.DrawLine(ap, cx - 6.5f, cy + 6.5f, cx, cy);
                    g.DrawLine(ap, cx + 6.5f, cy + 6.5f, cx, cy);
                    g.DrawLine(ap, cx - 11f, cy + 25f, cx + 11f, cy + 25f);
                }

                Font f1 = UiFonts.Ui("微软雅黑", 9f, FontStyle.Bold);
                TextRenderer.DrawText(g, "点击或拖拽上传截图", f1,
                    new Rectangle(0, 46, Width, 26), KmFeedbackForm.ClrHead,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                Font f2 = UiFonts.Ui("微软雅黑", 7.5f);
                TextRenderer.DrawText(g, "支持 JPG / PNG / GIF / WebP，单张 ≤5MB", f2,
                    new Rectangle(0, 74, Width, 20), KmFeedbackForm.ClrSub,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// A painted, non-focusable button. Setting Selectable off and TabStop false means it is
        /// pressed only with the mouse. Its gradient shows four states, checked in order: disabled,
        /// pressed, hovered, normal.
        /// </summary>
        private sealed class GradientButton : Control
        {
            private bool _hot;
            private bool _down;

            internal GradientButton()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.Selectable, false);
                BackColor = Color.White;
                Font = UiFonts.Ui("微软雅黑", 9f, FontStyle.Bold);
                ForeColor = Color.White;
                Cursor = Cursors.Hand;
                TabStop = false;
            }

            /// <summary>
            /// Repaints on text change, which is how the busy label set by SetBusy shows up.
            /// </summary>
            protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
            /// <summary>
            /// Leaving the button also clears the pressed state, so releasing the mouse outside
            /// does not leave it drawn pressed.
            /// </summary>
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; _down = false; Invalidate(); }
            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } }
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _down = false; Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // BackColor is painted first, so the rounded gradient's corners show it.
                using (SolidBrush pageBrush = new SolidBrush(BackColor))
                    g.FillRectangle(pageBrush, ClientRectangle);

                Color c1, c2;
                if (!Enabled) { c1 = Color.FromArgb(169, 180, 196); c2 = Color.FromArgb(189, 199, 214); }
                else if (_down) { c1 = Color.FromArgb(47, 146, 214); c2 = Color.FromArgb(6, 115, 201); }
                else if (_hot) { c1 = Color.FromArgb(85, 183, 238); c2 = Color.FromArgb(15, 151, 247); }
                else { c1 = Color.FromArgb(63, 169, 230); c2 = Color.FromArgb(7, 140, 245); }

                Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
                if (rc.Width > 1 && rc.Height > 1)
                {
                    using (System.Drawing.Drawing2D.GraphicsPath path = KmFeedbackForm.RoundPath(rc, 8))
                    using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(
                        rc, c1, c2, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                        g.FillPath(b, path);
                }

                TextRenderer.DrawText(g, Text, Font, ClientRectangle, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}

/*
 * Handles mouse and key input for a borderless main window that draws its own chrome and pages, so
 * every click is hit-tested against fixed rectangles. OnFormMouseDown checks areas in a fixed
 * order and returns at the first match: the VIP badge, the update hint, the window buttons, the
 * drag zone, a sidebar click that aborts a running task, sidebar navigation, the download-page
 * controls, and finally the handler for the current _page. The page handlers change shared option
 * arrays and state flags, then invalidate only what changed. Mouse moves keep a set of hover flags
 * that drive the cursor and partial repaints, and the wheel scrolls the two list pages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App {
  public partial class MainForm : Form {
    private void OnFormMouseDown(object sender, MouseEventArgs e) {
      // Only the left button does anything; other buttons return before any hit test.
      if (e.Button != MouseButtons.Left) return;
      // VIP口令门未解锁时：单击会被下面的 CY 拖动分支吞掉, 徽章根本收不到事件 -> 不得继续往下走
      if (_page == 0 && VipBadgeIsDoubleClick(e.Location)) { try { OpenVipEntry(); } catch {} return; }
      // The update hint is clickable only on the home page, after a successful check that reports
      // an update, and outside a VIP session; if the update dialog returns true, the whole
      // application exits.
      if (_softUpd != null && _softUpd.Ok && _softUpd.HasUpdate && !KmVipSession.Active && _page == 0
          && RcUpdateHint.Contains(e.Location)) {       // 更新提示文案可点
        try { if (KmUpdateBox.ShowUpdate(this, _softUpd)) Application.Exit(); } catch {}
        return;
      }
      // A single click on the admin version area is not handled here and falls through to the
      // later checks; only a double click in a VIP session opens the entry.
      if (KmVipSession.Active && RcAdminVer.Contains(e.Location) && AdminVerIsDoubleClick(e.Location)) { try { OpenVipEntry(); } catch {} return; }  // 双击VIP管理
      if (RcMin.Contains(e.Location)) { WindowState = FormWindowState.Minimized; return; }
      if (RcClose.Contains(e.Location)) { Close(); return; }
      if (RcSite.Contains(e.Location)) { try { Process.Start("https://www.reinstall-tool.example"); } catch { } return; }   // 官网
      if (FeedbackVisible() && RcFeedback.Contains(e.Location)) {          // 问题反馈
        try { KmFeedbackForm.ShowFeedback(this,_softVer!=null?_softVer.DisplayText():""); } catch {}
        return; }
      // 标题栏拖动区域: 左侧(x<800)高 CY, 右侧高 50px
      if ((e.X < 800 && e.Y <= CY) || (e.X >= 800 && e.Y <= 50)) {
        // ReleaseCapture followed by a non-client left-button-down with HTCAPTION makes Windows
        // run its own window drag, which stands in for the missing title bar.
        try { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); }
        catch { }
        return;
      }
      // 任务运行中点侧边栏切到其它页面 = 取消安装
      bool pausedPick = PausedSelectPageClickable();
      // While a long task runs and the engine has not finished, a sidebar click that changes
      // section cancels the install instead of navigating. In the paused-on-select-page case this
      // block is skipped, and the click navigates normally.
      if (LongTaskRunning() && !_engineDone && !pausedPick) {
        int nav = -1;
        for (int i = 0; i < 4; i++) if (NavRects[i].Contains(e.Location)) { nav = i; break; }
        if (nav >= 0) {
          // If the task is already aborting or paused, the click is not treated as a cancel and
          // falls through to plain navigation below.
          bool navActive = !_aborting && !_paused;                           // 已暂停/已取消: 视为已判定
          // 点的就是当前所在页面所属的导航项时不算切换
          bool nonAbort = (nav == 0 && _page >= 0 && _page <= 3) || (nav == 1 && (_page == 4 || _page == 5)) || (nav == 2 && _page == 6) || (nav == 3 && _page == 7);
          if (navActive && !nonAbort) { AbortInstall(); return; }
        }
      }
      // Each sidebar item clears _phNav and opens the first page of its section; item 1 also
      // refreshes the local PE state on entry.
      for (int i = 0; i < 4; i++) if (NavRects[i].Contains(e.Location)) {
        if (i == 0) { _phNav = -1; SetPage(0); }
        else if (i == 1) { _phNav = -1; SetPage(4); RefreshLocalPeState(); }
        else if (i == 2) { _phNav = -1; SetPage(6); }
        else if (i == 3) { _phNav = -1; SetPage(7); }
        else { _phNav = i; SetPage(-1); _placeholderTitle = NavName(i); _placeholderTip = "该功能模块即将上线, 敬请期待"; }
        // A full Invalidate is used because both the sidebar highlight and the content area
        // change.
        Invalidate(); return;
      }
      // 下载页控件(自动重启/暂停/重新选择)优先交给下载页处理
      if (DownloadCtrlClickable(e.Location)) { OnInstallClick(e.Location); return; }
      // Page -1 and any other value have no handler, so the click is ignored there.
      if (_page == 0) OnHomeClick(e.Location);
      else if (_page == 1) OnSelectClick(e.Location);
      else if (_page == 2 || _page == 3) OnInstallClick(e.Location);   // 下载中 / 引擎结束
      else if (_page == 4) OnUsbClick(e.Location);
      else if (_page == 5) OnUsbSysPickClick(e.Location);
      else if (_page == 6) OnBackupClick(e.Location);
      else if (_page == 7) OnDataBackupClick(e.Location);
    }
    // 侧边栏导航项名称
    string NavName(int i) { switch (i) { case 0: return "一键装机"; case 1: return "U盘启动"; case 2: return "备份还原"; default: return "备份资料"; } }
    /// <summary>
    /// Every page change goes through here so the ISO bar is updated and only the content area is
    /// repainted.
    /// </summary>
    void SetPage(int p) {
      _page = p;
      UpdateIsoBar();
      if (p == 4) {
        if (_usbFresh) _usbFresh = false;
        // Entering the USB page clears the fresh flag and marks a paint as pending with an atomic
        // write. Errors from the config pull are swallowed so the page still opens.
        Interlocked.Exchange(ref _usbPaintPending,1);
        try { PullConfigOnEnterUsbPage(); } catch {}
      }
      Invalidate(RcContent);
    }
    // 启动后台预热 WMI 型号+盘-逻辑映射(线程池执行, 不阻塞点击)
    void BeginUsbWmiWarmup() {
      // Does nothing while a warmup is in flight or the caches are already warm.
      if (_usbWmiBusy || UsbWmiWarm()) return;
      _usbWmiBusy = true;
      ThreadPool.QueueUserWorkItem(delegate {
        try {
          Dictionary<char, string> mm = UsbExternalModelsRaw();
          Dictionary<char, int> dm = AllVolumeDiskIndexMapRaw();
          // Both maps are built completely before their references are assigned, so a reader sees
          // either the old map or the new one, never one that is half filled.
          _usbExtCache = mm; _usbDiskMapCache = dm;     // 整体换引用
        } catch {}
        finally { _usbWmiBusy = false; }
        // This runs after the busy flag is cleared, even when the WMI queries threw, so the drive
        // list is re-enumerated in either case.
        try { ScanUsbDrives(); } catch {}               // 暖好后补一次重新枚举
      });
    }
    void TryUnlockVip() {
      // With the gate off there is no password to check; the method unlocks and returns.
      if (!VipGateOn) { _vipUnlocked = true; Invalidate(RcContent); return; }
      string typed = _vipInput == null ? "" : _vipInput;
      // A null input is compared as "", and any exception from the comparison counts as a
      // mismatch.
      bool ok = false; try { ok = KmVipSession.PasswordMatches(_vipPwd, typed); } catch { ok = false; }
      if (ok) {
        _vipUnlocked = true; _vipFocus = false; _vipBad = false; _vipTyped = false;
        // Refreshing the home status right after unlocking replaces the locked view with the
        // buttons that match the current hardware and state.
        AppendDiag("VIP口令门: 解锁成功"); RefreshHomeStatus();        // 立刻按当前硬件/状态刷出真实按钮
      } else {
        _vipUnlocked = false; _vipBad = true;
        AppendDiag("VIP口令门: 解锁失败(" + (string.IsNullOrEmpty(typed) ? "空输入" : "密码不匹配") + ")");
        // The alert text depends on whether the input was empty or wrong.
        try { KmConfirmBox.AlertCountdown(this, "解锁密码", "密码错误",
                string.IsNullOrEmpty(typed) ? "请输入解锁密码。" : "请输入正确的解锁密码。", 320, 3); } catch {}
        // After the alert the input is cleared, the error flag is reset and focus is returned to
        // the box, so the user can retype at once.
        _vipInput = ""; _vipBad = false; _vipFocus = true; _vipTyped = false;
        // Activate brings the form back to the front after the modal alert, so key events reach
        // HandleVipKey again.
        Activate();                                                    // 保持输入可用, 方便用户直接重输
      }
      Invalidate(RcContent);
    }
    // 聚焦态吃掉所有打字键, 不让它们变快捷键
    bool HandleVipKey(KeyEventArgs e) {
      // Returning false lets the key through as a normal key or shortcut. Past this line every key
      // returns true and is consumed.
      if (!VipGateOn || _vipUnlocked || !_vipFocus) return false;         // 未聚焦时放行
      bool changed = false;
      // Both Enter and Tab submit; Tab does not move focus.
      if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab) { TryUnlockVip(); return true; }
      if (e.KeyCode == Keys.Escape) { _vipFocus = false; Invalidate(RcContent); return true; }
      // Backspace removes one character, while Delete clears the whole input.
      if (e.KeyCode == Keys.Back) { if (_vipInput.Length > 0) { _vipInput = _vipInput.Substring(0, _vipInput.Length - 1); changed = true; } }
      else if (e.KeyCode == Keys.Delete) { if (_vipInput.Length > 0) { _vipInput = ""; changed = true; } }
      else { char c = VipCharOf(e); if (c != 0 && _vipInput.Length < 64) { _vipInput += c; changed = true; } }
      // Any edit clears the error state; _vipTyped stays true only while the input is non-empty.
      if (changed) { _vipBad = false; _vipTyped = _vipInput.Length > 0; Invalidate(RcContent); }
      return true;
    }
    /// <summary>
    /// Maps unmodified keys to password characters: top-row and numpad digits, and A–Z as lowercase
    /// letters, because Shift is never read. For example, Keys.D7 gives '7' and Keys.Q gives 'q'.
    /// Alt or Ctrl combinations and all other keys give '\0', which HandleVipKey ignores; input is
    /// capped at 64 characters there.
    /// </summary>
    static char VipCharOf(KeyEventArgs e) {
      if (e.Alt || e.Control) return '\0';
      Keys k = e.KeyCode;
      if (k >= Keys.D0 && k <= Keys.D9) return (char)('0' + (k - Keys.D0));
      if (k >= Keys.A && k <= Keys.Z) return (char)('a' + (k - Keys.A));
      if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return (char)('0' + (k - Keys.NumPad0));
      return '\0';
    }
    // ---- 页面点击 ----
    void OnHomeClick(Point p) {
      // VIP口令门(未解锁态): 口令输入框/解锁按钮
      if (VipGateOn && !_vipUnlocked) {
        // Clicking the box focuses it and marks it as typed even before any key is pressed.
        if (RcVipInput.Contains(p)) { _vipFocus = true; _vipBad = false; _vipTyped = true; Invalidate(RcContent); return; }
        if (RcVipLock.Contains(p)) { TryUnlockVip(); return; }
        // A click anywhere else leaves input mode but still goes on to the checks below.
        _vipFocus = false;                                          // 点了别处 = 退出输入
      }
      // 检测未完成时点一键装机/PE不放行 -> 底部状态提示等待; PE方案按钮也不可点
      if (!_homeReady) {
        if (RcInstall.Contains(p) || RcPE.Contains(p)) {
          // The wait message is chosen by the first unmet condition: hardware detection, then the
          // network, then the config load.
          string waitMsg = !_hwDone ? "正在检测硬件信息, 请稍候..." : (!_netOk ? "网络未连接, 无法下载资源" : "系统配置加载失败, 请检查网络");
          // When the VIP state is known and the gate is on, no status text is set; the view is
          // only repainted.
          if (_vipKnown && VipGateOn) { Invalidate(); return; }
          SetStatus(waitMsg); Invalidate(); return; }
        // Until the home page is ready, the two PE scheme buttons ignore clicks.
        if (new Rectangle(578,425,65,20).Contains(p) || new Rectangle(648,425,65,20).Contains(p)) return;
      }
      // VIP口令门: 已解锁态才放行一键装机/PE
      if (VipGateOn && !_vipUnlocked && (RcInstall.Contains(p) || RcPE.Contains(p))) { _vipBad = true; Invalidate(RcContent); return; }
      // 未解锁时PE方案按钮也不可用
      if (VipGateOn && !_vipUnlocked && (new Rectangle(578,425,65,20).Contains(p) || new Rectangle(648,425,65,20).Contains(p))) { _vipBad = true; Invalidate(RcContent); return; }
      // Install opens the select page (1), and PE starts a PE-only install directly.
      if (RcInstall.Contains(p)) SetPage(1);
      else if (RcPE.Contains(p)) { StartPeOnly(); }   // 仅装PE
      else if (_rcManual.Contains(p)) {
        // The new directory is applied only on OK with a non-empty path; it is also copied into
        // _infoTexts[8] for display, and the dialog is disposed in finally.
        var form = new DirSetForm(_downloadDir); try { if (form.ShowDialog(this) == DialogResult.OK && form.SelectedDir.Length > 0) { _downloadDir = form.SelectedDir; _infoTexts[8] = _downloadDir; Invalidate(); } } finally { form.Dispose(); }
      }
      else if (RcDownloadDirValue.Contains(p)) {
        // 下载目录路径: 整行可点 -> 打开/创建资源下载路径文件夹
        if (_downloadDir.Length > 0) { try { if (!Directory.Exists(_downloadDir)) Directory.CreateDirectory(_downloadDir); Process.Start("explorer.exe", _downloadDir); } catch { } }
      }
      else if (new Rectangle(578,425,65,20).Contains(p)) { _pe = 0; Invalidate(); }   // PE圆点按钮
      else if (new Rectangle(648,425,65,20).Contains(p)) { _pe = 1; Invalidate(); }
    }
    void OnSelectClick(Point p) {
      if (RcBack.Contains(p)) { SetPage(0); return; }
      // 勾选「装完清空其它硬盘」需二次确认
      if (new Rectangle(505,192,150,20).Contains(p) && !_optMsdn[2]) {
        // Only turning the option on asks for confirmation, with No as the default button. When it
        // is already on, the click reaches the ToggleCheck below and turns it off without a
        // prompt.
        DialogResult r = MessageBox.Show(this, "「装完清空其它硬盘」开启后,系统安装完成时,将清除系统盘外的所有其它硬盘上的全部数据?\r\n\r\n（若下载目录(KMOS)里有驱动软件，该盘将保留 KMOS 文件夹、只清其余文件，防止安装后无网络；没有驱动软件则连下载目录一起清空。）\r\n\r\n是否确认开启?",
          "清空其它硬盘 - 确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (r == DialogResult.Yes) { _optMsdn[2] = true; SyncOptMoreWithMsdn(); Invalidate(RcContent); }
        // Returning here keeps the ToggleCheck below from flipping the flag straight back.
        return;
      }
      // 「高级设置」开关
      if (new Rectangle(615,162,100,20).Contains(p)) { _optMore = !_optMore; Invalidate(RcContent); return; }
      // 「高级自定义装机」独立窗口
      if (RcOptMoreSet.Contains(p)) { OpenOptMoreDialog(); return; }
      // Each call flips one flag when p falls inside that flag's 20px-high box at (x, y) with the
      // given width.
      ToggleCheck(ref _optCommon,0,125,162,p,150); ToggleCheck(ref _optCommon,1,285,162,p,190);
      ToggleCheck(ref _optCommon,2,125,192,p,150); ToggleCheck(ref _optCommon,3,285,192,p,190);
      ToggleCheck(ref _optMsdn,   0,505,162,p,105); ToggleCheck(ref _optMsdn,2,505,192,p,150); ToggleCheck(ref _optMsdn,3,665,192,p,130);
      // Runs after every toggle so wipe and index 3 stay mirrored into the advanced options.
      SyncOptMoreWithMsdn();
      // 合集切换
      for (int i=0;i<CatNames.Length;i++) {
        // Category tabs are 73px wide on an 80px pitch; for example, tab 2 spans x 175–248. A
        // click resets the scroll and selects the first row, or -1 for an empty category, unless
        // that tab is already shown at scroll 0.
        if (new Rectangle(15+i*80,225,73,26).Contains(p)) {
          if (_cat!=i || _scroll!=0) { _cat=i; _scroll=0; _selRow=_cats[i].Count>0?0:-1; Invalidate(RcContent); }
          return; }
      }
      for (int i=0;i<PeNames.Length;i++) {
        // The PE tabs use the same 80px pitch, starting at x 625.
        if (new Rectangle(625+i*80,225,73,26).Contains(p)) { if (_pe!=i) { _pe=i; Invalidate(RcContent); } return; }
      }
      var list=_cats[_cat];
      // Four rows are visible, each 80px tall from y 258, and row r shows item _scroll+r. For
      // example, with _scroll 3, a click at y 350 hits r 1 and selects item 4.
      for (int r=0;r<4;r++) {
        int idx=_scroll+r;
        if (idx>=list.Count) break;
        Rectangle rowRect=new Rectangle(0,258+r*80,800,80);
        if (rowRect.Contains(p)) {
          _selRow=idx;
          // Only the 108×36 button inside a row starts the install; a click elsewhere on the row
          // just selects it.
          if (new Rectangle(670,rowRect.Y+22,108,36).Contains(p)) StartInstall(list[idx]);
          Invalidate(RcContent); return;
        }
      }
    }
    // 下载页(进度/校验/暂停态)当前点的是否为页面控件: 自动重启 / 暂停下载 / 重新选择系统
    bool DownloadCtrlClickable(Point p) {
      // 任何异常视为不可点
      try {
        // Only the download pages 2 and 3 have these controls.
        if (_page != 2 && _page != 3) return false;
        return RcAutoReboot.Contains(p) || RcPauseBtn.Contains(p) || RcReselect.Contains(p);
      } catch { return false; }
    }
    // 暂停态且在选择页
    bool PausedSelectPageClickable() { try { return _paused && _page == 1; } catch { return false; } }
    void OnInstallClick(Point p) {
      // The auto-reboot toggle is handled before the verifying check, so it works in every state.
      if (RcAutoReboot.Contains(p)) { _autoReboot=!_autoReboot; Invalidate(RcAutoReboot); return; }      // 自动重启: 校验/下载/暂停均可点
      // During verification, pause and reselect clicks are only logged.
      if (_verifying) { if (RcPauseBtn.Contains(p)||RcReselect.Contains(p)) { AppendDiag("下载页: 校验中, 暂不支持「暂停下载 / 重新选择系统」(自动重启可勾)"); return; } }
      if (RcPauseBtn.Contains(p)) {
        // 下载引擎已结束：本按钮变成「PE系统」确认, 不再暂停/继续
        if (_engineDone) { ShowPeConfirm(); return; }
        // Pausing kills the current child process, but not while verifying; resuming only clears
        // the flag.
        _paused=!_paused;
        // 暂停 = 杀掉当前子进程
        if (_paused && !_verifying) ProcessRunner.KillCurrent();
        Invalidate(); return;
      }
      if (RcReselect.Contains(p)) { AbortInstall(); return; }     // 取消=返回选择
      if (RcPathValue.Contains(p)) {                              // 下载路径行: 打开/创建下载目录
        // _progValues[3] holds the download path shown on this row, the same value the hover check
        // tests for being non-empty.
        string dir = _progValues[3];
        if (dir.Length > 0) { try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); Process.Start("explorer.exe", dir); } catch { } }
      }
    }
    /// <summary>
    /// The hit box is width by 20px at (x, y), with a default width of 220.
    /// </summary>
    void ToggleCheck(ref bool[] arr,int idx,int x,int y,Point p,int width=220) { if (new Rectangle(x,y,width,20).Contains(p)) { arr[idx]=!arr[idx]; Invalidate(RcContent); } }
    // 把选择页的开关同步到「高级自定义装机」开关
    void SyncOptMoreWithMsdn() {
      // Advanced option indexes 5 and 6 mirror the select page's _optMsdn[2] and _optMsdn[3].
      _optMoreCheck[5]=_optMsdn[2];                                                     // 装完清空其它硬盘
      _optMoreCheck[6]=_optMsdn[3];
    }
    // 独立「高级自定义装机」窗口, 关闭后把开关同步回选择页
    void OpenOptMoreDialog() {
      // Syncing first lets the dialog open with the current page state, and the clone keeps the
      // live array unchanged until the dialog closes.
      SyncOptMoreWithMsdn();
      var check = (bool[])_optMoreCheck.Clone();
      int plan = _optMorePowerPlan;
      bool applied;
      using (var f = new OptMoreForm(check, plan)) {
        f.ShowDialog(this);                            // 模态; 关闭时把窗口内已改动的开关送回
        // The results are read back however the dialog was closed; Applied only decides whether
        // the advanced switch is turned on.
        check = (bool[])f.Check.Clone(); plan = f.PowerPlan;
        applied = f.Applied;
      }
      // Copies the first 15 entries back, so both arrays must hold at least 15.
      for (int i = 0; i < 15; i++) _optMoreCheck[i] = check[i];
      // The mirrored flags flow back to the select page, which is the reverse of
      // SyncOptMoreWithMsdn.
      _optMsdn[2] = _optMoreCheck[5]; _optMsdn[3] = _optMoreCheck[6];
      _optMorePowerPlan = plan;
      if (applied) _optMore = true;
      Invalidate(RcContent);
    }
    private void OnFormMouseMove(object sender, MouseEventArgs e) {
      UpdateHoverTip(e.Location);                       // 悬浮提示
      int navHover = -1;
      // There is no break, so if nav rectangles overlapped, the last match would win.
      for (int i = 0; i < 4; i++) { if (NavRects[i].Contains(e.Location)) navHover = i; }
      bool installHover = (_page == 0 && RcInstall.Contains(e.Location)), peHover = (_page == 0 && RcPE.Contains(e.Location));
      // These hover conditions repeat the click guards, such as a non-empty path, so the hand
      // cursor appears only where a click would act.
      bool pathHover = (_page == 2 && RcPathValue.Contains(e.Location) && _progValues[3].Length > 0);
      bool dirHover = (_page == 0 && RcDownloadDirValue.Contains(e.Location) && _downloadDir.Length > 0);   // 下载目录路径行可点 -> 打开下载目录
      bool manualHover = (_page == 0 && _rcManual.Contains(e.Location));
      bool setHover = (_page == 1 && RcOptMoreSet.Contains(e.Location));    // 「高级设置」按钮
      bool vipLockHover = (_page==0 && VipGateOn && !_vipUnlocked && (RcVipLock.Contains(e.Location) || RcVipInput.Contains(e.Location)));  // VIP口令门: [解锁]按钮/口令输入框
      bool refreshHover = (_page==4 && RcRefreshBtn.Contains(e.Location));   // 刷新列表按钮
      bool bkBtnBackupHover = (_page==6 && RcBkBtnBackup.Contains(e.Location));     // 备份按钮
      bool bkBtnRestoreHover = (_page==6 && RcBkBtnRestore.Contains(e.Location));   // 还原按钮
      bool bkPathLHover = (_page==6 && (RcBkPathL.Contains(e.Location)||RcBkFolderL.Contains(e.Location)));   // 左侧路径/文件夹图标
      bool bkPathRHover = (_page==6 && (RcBkPathR.Contains(e.Location)||RcBkFolderR.Contains(e.Location)||RcBkFmtGho.Contains(e.Location)||RcBkFmtWim.Contains(e.Location)||RcBkChkDrv.Contains(e.Location)||RcBkAuto.Contains(e.Location)||RcBkManual.Contains(e.Location)||RcBkPe7.Contains(e.Location)||RcBkPe10.Contains(e.Location)));   // 右侧路径/文件夹图标/格式与方式选项
      // 「资料备份」页(7) 四项交互
      bool dbBtnBackupHover=(_page==7 && RcDbBtnBackup.Contains(e.Location));
      bool dbBtnRestoreHover=(_page==7 && RcDbBtnRestore.Contains(e.Location));
      bool dbPathLHover=(_page==7 && (RcDbPathL.Contains(e.Location)||RcDbFolderL.Contains(e.Location)));
      bool dbPathRHover=(_page==7 && (RcDbPathR.Contains(e.Location)||RcDbFolderR.Contains(e.Location)||DbHit(RcDbChkDocL,RcDbTxtDocL,e.Location)||DbHit(RcDbChkDeskL,RcDbTxtDeskL,e.Location)||DbHit(RcDbChkFavL,RcDbTxtFavL,e.Location)||DbHit(RcDbChkOvrL,RcDbTxtOvrL,e.Location)||DbHit(RcDbChkDocR,RcDbTxtDocR,e.Location)||DbHit(RcDbChkDeskR,RcDbTxtDeskR,e.Location)||DbHit(RcDbChkFavR,RcDbTxtFavR,e.Location)||DbHit(RcDbChkOvrR,RcDbTxtOvrR,e.Location)));
      // The cursor and the repaint are updated only when at least one tracked hover flag changes,
      // which keeps ordinary mouse moves cheap.
      if (navHover!=_hoverNav || installHover!=_hoverInstall || peHover!=_hoverPE || pathHover!=_hoverPath || dirHover!=_hoverDir || manualHover!=_hoverManual || bkBtnBackupHover!=_hoverBkBtnBackup || bkBtnRestoreHover!=_hoverBkBtnRestore || setHover!=_hoverOptMoreSet || bkPathLHover!=_hoverBkPathL || bkPathRHover!=_hoverBkPathR || dbBtnBackupHover!=_hoverDbBtnBackup || dbBtnRestoreHover!=_hoverDbBtnRestore || dbPathLHover!=_hoverDbPathL || dbPathRHover!=_hoverDbPathR || refreshHover!=_hoverRefresh || vipLockHover!=_vipHoverLock) {
        Cursor = (navHover>=0 || installHover || peHover || pathHover || dirHover || manualHover || bkBtnBackupHover || bkBtnRestoreHover || bkPathLHover || bkPathRHover || dbBtnBackupHover || dbBtnRestoreHover || dbPathLHover || dbPathRHover || refreshHover || vipLockHover || setHover || RcMin.Contains(e.Location) || RcClose.Contains(e.Location) || (KmVipSession.Active && RcAdminVer.Contains(e.Location)) || _rcManual.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;   // 「自定义」悬浮也走手型
        // The dirty area collects every area that is hovered now or was hovered before, so both
        // the highlight that appears and the one that goes away are repainted.
        Rectangle dirty = Rectangle.Empty;
        for (int i = 0; i < 4; i++) if (i == navHover || i == _hoverNav) dirty = Union(dirty, NavRects[i]);
        if (installHover || _hoverInstall) dirty = Union(dirty, RcInstall);
        if (peHover || _hoverPE) dirty = Union(dirty, RcPE);
        if (pathHover || _hoverPath) dirty = Union(dirty, RcPathValue);
        if (dirHover || _hoverDir) dirty = Union(dirty, RcDownloadDirValue);
        if (manualHover || _hoverManual) dirty = Union(dirty, _rcManual);
        // 「高级设置」按钮区
        if (setHover || _hoverOptMoreSet) dirty = Union(dirty, RcOptMoreSet);
        // 备份还原页: 备份/还原按钮与左右路径区
        if (bkBtnBackupHover || _hoverBkBtnBackup) dirty = Union(dirty, RcBkBtnBackup);
        if (bkBtnRestoreHover || _hoverBkBtnRestore) dirty = Union(dirty, RcBkBtnRestore);
        if (bkPathLHover || _hoverBkPathL) dirty = Union(dirty, Union(RcBkPathL, RcBkFolderL));
        if (bkPathRHover || _hoverBkPathR) dirty = Union(dirty, Union(RcBkPathR, RcBkFolderR));
        // 资料备份页 按钮
        if (dbBtnBackupHover || _hoverDbBtnBackup) dirty = Union(dirty, RcDbBtnBackup);
        if (dbBtnRestoreHover || _hoverDbBtnRestore) dirty = Union(dirty, RcDbBtnRestore);
        // U盘页 刷新按钮区
        if (refreshHover || _hoverRefresh) dirty = Union(dirty, RcRefreshBtn);
        // VIP口令门: 输入框/[解锁]按钮
        if (vipLockHover || _vipHoverLock) dirty = Union(dirty, Union(RcVipLock, RcVipInput));
        // The new flags are stored only after the dirty area is built, because it reads the old
        // flags.
        _hoverNav=navHover; _hoverInstall=installHover; _hoverPE=peHover; _hoverPath=pathHover; _hoverDir=dirHover; _hoverManual=manualHover; _hoverOptMoreSet=setHover; _hoverBkBtnBackup=bkBtnBackupHover; _hoverBkBtnRestore=bkBtnRestoreHover; _hoverBkPathL=bkPathLHover; _hoverBkPathR=bkPathRHover; _hoverDbBtnBackup=dbBtnBackupHover; _hoverDbBtnRestore=dbBtnRestoreHover; _hoverDbPathL=dbPathLHover; _hoverDbPathR=dbPathRHover; _hoverRefresh=refreshHover; _vipHoverLock=vipLockHover;
        // If no rectangle was added, as happens for the data-backup path areas, the whole dynamic
        // region is repainted instead.
        if (!dirty.IsEmpty) InvalidateDyn(dirty); else InvalidateDyn();
      }
    }
    private void OnFormMouseWheel(object sender, MouseEventArgs e) {
      if (_page==1) {
        // Scrolling is clamped to 0..Count-4; for example, 10 items give a maximum of 6. Each
        // wheel event moves one row whatever its Delta, and a negative Delta scrolls down.
        int maxScroll=Math.Max(0,_cats[_cat].Count-4);
        _scroll=Math.Max(0,Math.Min(maxScroll,_scroll+(e.Delta<0?1:-1)));
        // Keep the selection from sitting above the visible rows. A selection below them, or none
        // (-1), is left as it is.
        if (_selRow>=0 && _selRow<_scroll) _selRow=_scroll;
      } else if (_page==5) {
        int maxS=Math.Max(0,_usbSysList.Count-4);
        _usbSysScroll=Math.Max(0,Math.Min(maxS,_usbSysScroll+(e.Delta<0?1:-1)));
        // When the selection is moved up to the first visible row, the selected entry is updated
        // with it.
        if (_usbSysSel>=0 && _usbSysSel<_usbSysScroll) { _usbSysSel=_usbSysScroll; _usbSysEntry=_usbSysList[_usbSysSel]; }
      } else return;
      Invalidate();
    }
    /// <summary>
    /// Uses binary thresholds with culture-formatted decimals; for example, 1536 gives "1.5 KB" and
    /// 5368709120 gives "5.00 GB". Values below 1024, negatives included, are printed as plain
    /// bytes.
    /// </summary>
    static string FormatBytes(long b) {
      if (b>=1024L*1024*1024) { double gb=b/1073741824.0; return gb.ToString("0.00")+" GB"; }
      if (b>=1024L*1024) { double mb=b/1048576.0; return mb.ToString("0.0")+" MB"; }
      if (b>=1024L) return (b/1024.0).ToString("0.0")+" KB";
      return b+" B";
    }
    /// <summary>
    /// Uses the same binary thresholds as FormatBytes; for example, 2621440 gives "2.5 MB/s".
    /// </summary>
    static string FormatSpeed(double bps) {
      if (bps>=1024.0*1024) { double mbs=bps/1048576.0; return mbs.ToString("0.0")+" MB/s"; }
      if (bps>=1024.0) return (bps/1024.0).ToString("0.0")+" KB/s";
      return bps.ToString("0")+" B/s";
    }
    // 系统所在盘符非写死: 跟随 Windows 目录所在盘
    static string SysDriveName() { try { string dr=Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); if (dr.Length>=2 && dr[1]==':') return dr[0]+"盘"; } catch {} return "C盘"; }
    // PE方案: 物理内存<2GB 时固定用第一个方案, 否则(或探测失败)用用户所选方案
    int ResolvePeIndex() { try { ulong tm=SysMemory.TotalBytes; if (tm>0 && tm<(1UL<<31)) return 0; } catch {} return _pe; }
    /// <summary>
    /// Under 2 GB of physical memory (1UL&lt;&lt;31 bytes), index 0 is forced whatever _pe holds,
    /// so this is the scheme name actually used, not necessarily the one selected.
    /// </summary>
    string PeNameLower() { return PeNames[ResolvePeIndex()].ToLowerInvariant(); }
  }
}

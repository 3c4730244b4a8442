/*
 * Lets the user pick one of a controller's programs and either show it as a normal window or
 * stretch it borderless across a monitor, restoring the window's old look afterwards. Bootstrap
 * creates and disposes the panel. SwitchPanel reads program rows from the controller object by
 * reflection and drives the WindowDisplay calls. WindowDisplay keeps each changed window's
 * original style, extended style and placement in a static dictionary, and tracks at most one
 * fullscreen window at a time. A one-second timer, a tray icon and a global hotkey keep the panel
 * up to date and reachable after it is hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BigPlatformLauncher.MultiPlatform
{
 /// <summary>
 /// Holds at most one panel; Attach replaces the field without disposing a previous panel, and
 /// Detach disposes it, which also restores every changed window.
 /// </summary>
 public static class Bootstrap
 {
  static SwitchPanel panel;
  public static void Attach(object controller){panel=new SwitchPanel(controller);panel.Show();}
  public static void Detach(){if(panel!=null){panel.Dispose();panel=null;}}
  /// <summary>
  /// Returns the arguments unchanged.
  /// </summary>
  public static string WindowArguments(string arguments)=>arguments;
 }

 public static class WindowDisplay
 {
  public struct Point{public int X,Y;}public struct Rect{public int Left,Top,Right,Bottom;}
  public struct Placement{public int Length,Flags,Show;public Point Min,Max;public Rect Normal;}
  /// <summary>
  /// Pid is stored so a handle that Windows later reuses for another process's window is not
  /// treated as the saved window.
  /// </summary>
  sealed class Saved{public uint Pid;public int Style,ExStyle;public Placement Placement;}
  static readonly Dictionary<IntPtr,Saved> saved=new Dictionary<IntPtr,Saved>();
  public static IntPtr FullscreenWindow{get;private set;}
  [DllImport("user32.dll")]public static extern bool IsWindow(IntPtr h);
  [DllImport("user32.dll")]public static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
  [DllImport("user32.dll")]public static extern int GetWindowLong(IntPtr h,int index);
  [DllImport("user32.dll")]static extern int SetWindowLong(IntPtr h,int index,int value);
  [DllImport("user32.dll")]public static extern bool GetWindowPlacement(IntPtr h,ref Placement p);
  [DllImport("user32.dll")]static extern bool SetWindowPlacement(IntPtr h,ref Placement p);
  [DllImport("user32.dll")]public static extern bool GetWindowRect(IntPtr h,out Rect r);
  [DllImport("user32.dll")]static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int w,int height,uint flags);
  [DllImport("user32.dll")]public static extern bool ShowWindow(IntPtr h,int command);
  [DllImport("user32.dll")]public static extern bool SetForegroundWindow(IntPtr h);
  /// <summary>
  /// True only for the tracked fullscreen handle when it still exists, has saved state and belongs
  /// to the same process that owned it when saved.
  /// </summary>
  public static bool IsFullscreen(IntPtr h){Saved s;uint pid;return h!=IntPtr.Zero&&h==FullscreenWindow&&saved.TryGetValue(h,out s)&&IsWindow(h)&&GetWindowThreadProcessId(h,out pid)!=0&&pid==s.Pid;}
  /// <summary>
  /// Writes back GWL_STYLE (-16), GWL_EXSTYLE (-20) and placement only if the handle still belongs
  /// to the saved process. The final SetWindowPos keeps size, position and z-order, forces a frame
  /// recalculation and does not activate the window. The entry is removed and the fullscreen marker
  /// cleared even when the window is gone.
  /// </summary>
  public static void Restore(IntPtr h){Saved s;if(!saved.TryGetValue(h,out s))return;uint pid;if(IsWindow(h)&&GetWindowThreadProcessId(h,out pid)!=0&&pid==s.Pid){SetWindowLong(h,-16,s.Style);SetWindowLong(h,-20,s.ExStyle);SetWindowPlacement(h,ref s.Placement);SetWindowPos(h,IntPtr.Zero,0,0,0,0,0x0001|0x0002|0x0004|0x0020|0x0010);}saved.Remove(h);if(FullscreenWindow==h)FullscreenWindow=IntPtr.Zero;}
  /// <summary>
  /// Iterates over a copy of the keys because Restore removes entries from the dictionary.
  /// </summary>
  public static void RestoreAll(){foreach(var h in new List<IntPtr>(saved.Keys))Restore(h);}
  /// <summary>
  /// Switching to a different window first restores all others, so only one window is ever
  /// stripped. State is captured only when the window is not already fullscreen; otherwise a second
  /// call would save the borderless style as the original. ShowWindow(9) un-minimizes the window
  /// before its placement is read. The caption, system menu, sizing frame, min/max boxes and edge
  /// styles are removed, and the window is then sized to the bounds. If that fails, the window is
  /// rolled back and an exception is thrown.
  /// </summary>
  public static void Fullscreen(IntPtr h,Rectangle bounds){if(!IsWindow(h))throw new InvalidOperationException("平台窗口尚未就绪，请稍后重试。");if(FullscreenWindow!=h)RestoreAll();if(!IsFullscreen(h)){ShowWindow(h,9);Placement placement=new Placement();placement.Length=Marshal.SizeOf(typeof(Placement));uint pid;if(!GetWindowPlacement(h,ref placement)||GetWindowThreadProcessId(h,out pid)==0)throw new InvalidOperationException("无法读取平台窗口位置。");saved[h]=new Saved{Pid=pid,Style=GetWindowLong(h,-16),ExStyle=GetWindowLong(h,-20),Placement=placement};}Saved s=saved[h];SetWindowLong(h,-16,s.Style&~(0x00080000|0x00040000|0x00020000|0x00010000|0x00800000|0x00400000));SetWindowLong(h,-20,s.ExStyle&~(0x00000200|0x00000100|0x00000001));if(!SetWindowPos(h,IntPtr.Zero,bounds.X,bounds.Y,bounds.Width,bounds.Height,0x0040|0x0020)){Restore(h);throw new InvalidOperationException("无法切换平台到大屏。");}FullscreenWindow=h;SetForegroundWindow(h);}
 }

 sealed class SwitchPanel:Form
 {
  readonly ListView list=new ListView();
  readonly ComboBox screens=new ComboBox();
  readonly Label status=new Label();
  readonly Timer timer=new Timer();
  readonly NotifyIcon tray=new NotifyIcon();
  readonly object controller;
  bool busy,registered;
  /// <summary>
  /// Identifier passed to RegisterHotKey and matched against WParam in WndProc.
  /// </summary>
  const int hotKey=19280;
  [DllImport("user32.dll")]static extern bool RegisterHotKey(IntPtr h,int id,uint modifiers,uint key);
  [DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr h,int id);
  internal SwitchPanel(object controller)
  {
   this.controller=controller;Text="平台多开与大屏切换";Font=new Font("Microsoft YaHei UI",10F);ClientSize=new Size(590,420);MinimumSize=new Size(540,360);StartPosition=FormStartPosition.CenterScreen;TopMost=true;
   var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14),RowCount=4,ColumnCount=1};
   root.RowStyles.Add(new RowStyle(SizeType.Absolute,36));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,46));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
   // Item 0 means the monitor the window is currently on. Item n maps to Screen.AllScreens[n-1],
   // as captured when the panel was built.
   screens.DropDownStyle=ComboBoxStyle.DropDownList;screens.Dock=DockStyle.Fill;screens.Items.Add("大屏位置：所选平台当前显示器");foreach(var screen in Screen.AllScreens)screens.Items.Add("大屏位置："+screen.DeviceName+(screen.Primary?"（主屏）":""));screens.SelectedIndex=0;root.Controls.Add(screens,0,0);
   list.Dock=DockStyle.Fill;list.View=View.Details;list.FullRowSelect=true;list.MultiSelect=false;list.HideSelection=false;list.Columns.Add("平台",245);list.Columns.Add("状态",140);list.Columns.Add("进程",80);root.Controls.Add(list,0,1);
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};AddButton(buttons,"窗口打开",async(s,e)=>await OpenSelected(false));AddButton(buttons,"切到大屏",async(s,e)=>await OpenSelected(true));AddButton(buttons,"全部恢复窗口",(s,e)=>{WindowDisplay.RestoreAll();RefreshRows();});root.Controls.Add(buttons,0,2);
   status.Dock=DockStyle.Fill;status.Text="平台独立运行，切换保留进度。关闭面板后可从托盘重新打开。";root.Controls.Add(status,0,3);Controls.Add(root);
   // The tray icon keeps the panel reachable after closing it, since a user close only hides the
   // form.
   tray.Icon=SystemIcons.Application;tray.Text="平台多开与大屏切换";tray.Visible=true;tray.DoubleClick+=delegate{Reveal();};tray.ContextMenuStrip=new ContextMenuStrip();tray.ContextMenuStrip.Items.Add("打开切换面板",null,delegate{Reveal();});tray.ContextMenuStrip.Items.Add("全部恢复窗口",null,delegate{WindowDisplay.RestoreAll();});
   // Ticks are skipped while an open or switch is in progress, so the list is not rebuilt under
   // it.
   timer.Interval=1000;timer.Tick+=delegate{if(!busy)RefreshRows();};timer.Start();RefreshRows();
  }
  void Reveal(){Show();WindowDisplay.ShowWindow(Handle,5);WindowState=FormWindowState.Normal;Activate();RefreshRows();}
  /// <summary>
  /// Registered once the handle exists, with Ctrl+Alt, no auto-repeat and F10. If registration
  /// fails, the status keeps the tray hint.
  /// </summary>
  protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);registered=RegisterHotKey(Handle,hotKey,0x4003,0x79);if(registered)status.Text="Ctrl + Alt + F10 呼出切换面板。切换保留各平台进度。";}
  /// <summary>
  /// Handles WM_HOTKEY for this panel's own id only.
  /// </summary>
  protected override void WndProc(ref Message m){if(m.Msg==0x0312&&m.WParam.ToInt32()==hotKey)Reveal();base.WndProc(ref m);}
  /// <summary>
  /// A user close is cancelled and the form hidden; closes for other reasons such as shutdown go
  /// ahead.
  /// </summary>
  protected override void OnFormClosing(FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}base.OnFormClosing(e);}
  protected override void Dispose(bool disposing){if(disposing){if(registered)UnregisterHotKey(Handle,hotKey);timer.Dispose();tray.Dispose();WindowDisplay.RestoreAll();}base.Dispose(disposing);}
  void AddButton(Control parent,string text,EventHandler click){var button=new Button{Text=text,AutoSize=true,Height=34};button.Click+=click;parent.Controls.Add(button);}
  /// <summary>
  /// Looks methods up by name on the controller, including non-public ones, so a renamed or
  /// overloaded method fails here at runtime.
  /// </summary>
  object Call(string name,params object[] args){return controller.GetType().GetMethod(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Invoke(controller,args);}
  static object Get(object value,string name){return value.GetType().GetProperty(name).GetValue(value,null);}
  object FindRow(string id){foreach(var row in (IEnumerable)Call("GetProgramRows"))if((string)Get(row,"Id")==id)return row;return null;}
  /// <summary>
  /// Returns Zero when the row is null, has no process id, or the process has exited
  /// (GetProcessById throws ArgumentException). The window lookup is delegated by reflection to a
  /// static method in the controller's assembly.
  /// </summary>
  IntPtr WindowFor(object row){if(row==null)return IntPtr.Zero;int pid=(int)Get(row,"ProcessId");if(pid<=0)return IntPtr.Zero;try{using(var process=Process.GetProcessById(pid)){var native=controller.GetType().Assembly.GetType("BigPlatformLauncher.Interop.NativeMethods");return(IntPtr)native.GetMethod("FindProcessWindow",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[]{process});}}catch(ArgumentException){return IntPtr.Zero;}}
  /// <summary>
  /// The selection is preserved by the Id stored in each item's Tag, not by index, because every
  /// item is recreated. The status column prefers fullscreen, then a found window, then the
  /// controller's own State text.
  /// </summary>
  void RefreshRows(){try{var selected=list.SelectedItems.Count==0?null:(string)list.SelectedItems[0].Tag;list.BeginUpdate();list.Items.Clear();foreach(var row in (IEnumerable)Call("GetProgramRows")){var id=(string)Get(row,"Id");var handle=WindowFor(row);var item=new ListViewItem((string)Get(row,"DisplayName"));item.Tag=id;item.SubItems.Add(WindowDisplay.IsFullscreen(handle)?"大屏显示中":handle!=IntPtr.Zero?"窗口运行中":(string)Get(row,"State"));item.SubItems.Add(Convert.ToString(Get(row,"ProcessId")));list.Items.Add(item);item.Selected=selected==id;}}catch(Exception e){status.Text="刷新失败："+e.GetBaseException().Message;}finally{list.EndUpdate();}}
  async Task OpenSelected(bool full)
  {
   // The busy flag blocks repeated clicks and timer refreshes while the await below is pending.
   if(busy||list.SelectedItems.Count==0)return;var id=(string)list.SelectedItems[0].Tag;busy=true;
   try
   {
    status.Text="正在准备平台…";IntPtr handle=WindowFor(FindRow(id));
    // The controller is asked to start or activate the program only when no window exists, and the
    // window is then looked up again.
    if(handle==IntPtr.Zero){await (Task)Call("ActivateOrStartApplicationAsync",id);handle=WindowFor(FindRow(id));}
    if(handle==IntPtr.Zero)throw new InvalidOperationException("平台尚未启动成功，请查看启动器提示。");
    if(full)
    {
     // Example: SelectedIndex 0 gives index -1, so the window's current monitor is used;
     // SelectedIndex 2 gives AllScreens[1]. An index past a since-shrunk monitor list also falls
     // back to the current monitor.
     var screensList=Screen.AllScreens;int index=screens.SelectedIndex-1;var bounds=index>=0&&index<screensList.Length?screensList[index].Bounds:Screen.FromHandle(handle).Bounds;WindowDisplay.Fullscreen(handle,bounds);Hide();
    }
    else{WindowDisplay.Restore(handle);WindowDisplay.ShowWindow(handle,9);WindowDisplay.SetForegroundWindow(handle);}
    status.Text="已切换。Ctrl + Alt + F10 可重新呼出面板。";
   }
   catch(Exception e){status.Text=e.GetBaseException().Message;Reveal();}
   finally{busy=false;RefreshRows();}
  }
 }
}

/*
 * Draws a custom caption bar for a borderless form and supplies the Win32 handling that replaces
 * the native frame. WindowChrome docks a 28-pixel panel with three owner-drawn buttons. It drags
 * the window by sending a caption click and refits it to the monitor work area whenever it is
 * maximized. ChromeNative.Handle takes a form's window message: it removes the non-client area,
 * limits maximizing to the work area and sorts mouse positions into resize edges and caption. The
 * Assert methods are runtime self-checks that throw on failure.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TALVELIA {
/// <summary>
/// english keeps the last language so the owner's Resize handler can refresh names; fitting stops
/// FitWorkingArea from re-entering, since moving the window raises Resize again.
/// </summary>
internal sealed class WindowChrome:Panel{public static readonly Color CaptionColor=Color.FromArgb(232,237,242);private readonly Form owner;private readonly CaptionButton minimize,maximize,close;private readonly ToolTip tips=new ToolTip();private bool english,fitting;
public WindowChrome(Form form){owner=form;Height=28;Dock=DockStyle.Top;BackColor=CaptionColor;DoubleBuffered=true;
minimize=new CaptionButton("min");maximize=new CaptionButton("max");close=new CaptionButton("close");
Controls.Add(minimize);Controls.Add(maximize);Controls.Add(close);
minimize.Click+=delegate{owner.WindowState=FormWindowState.Minimized;};maximize.Click+=delegate{ToggleMaximize();};close.Click+=delegate{owner.Close();};
// After a maximize the window is snapped to the work area, then the glyph and accessible names
// switch between maximize and restore.
owner.Resize+=delegate{if(owner.WindowState==FormWindowState.Maximized&&!fitting){fitting=true;try{ChromeNative.FitWorkingArea(owner.Handle);}finally{fitting=false;}}maximize.Symbol=owner.WindowState==FormWindowState.Maximized?"restore":"max";maximize.Invalidate();UpdateLanguage(english);};Resize+=delegate{LayoutButtons();};MouseDoubleClick+=delegate(object sender,MouseEventArgs e){if(e.Button==MouseButtons.Left)ToggleMaximize();};
// Releasing capture and sending 0xA1 (WM_NCLBUTTONDOWN) with HTCAPTION (2) lets the system move
// the window as if the native caption had been pressed.
MouseDown+=delegate(object sender,MouseEventArgs e){if(e.Button==MouseButtons.Left){ChromeNative.ReleaseCapture();ChromeNative.SendMessage(owner.Handle,0xA1,new IntPtr(2),IntPtr.Zero);}};
LayoutButtons();}
private void ToggleMaximize(){owner.WindowState=owner.WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;}
/// <summary>
/// Three 46-pixel buttons fill the rightmost 138 pixels, the same width ChromeNative.Handle keeps
/// out of the drag area.
/// </summary>
private void LayoutButtons(){int w=46;minimize.SetBounds(Width-w*3,0,w,Height);maximize.SetBounds(Width-w*2,0,w,Height);close.SetBounds(Width-w,0,w,Height);}
/// <summary>
/// Tooltips reuse each button's accessible name; the maximize button reads Restore while the form
/// is maximized.
/// </summary>
public void UpdateLanguage(bool value){english=value;minimize.AccessibleName=value?"Minimize":"最小化";maximize.AccessibleName=owner.WindowState==FormWindowState.Maximized?(value?"Restore":"还原"):(value?"Maximize":"最大化");close.AccessibleName=value?"Close":"关闭";foreach(Button b in new Button[]{minimize,maximize,close})tips.SetToolTip(b,b.AccessibleName);}
/// <summary>
/// Clicks maximize, restore and minimize for real, pumping messages after each so WindowState
/// settles. Then it renders the panel and checks that the pixel at x=20 has the caption color,
/// leaving the form in Normal state.
/// </summary>
public void AssertActions(){maximize.PerformClick();Application.DoEvents();if(owner.WindowState!=FormWindowState.Maximized)throw new Exception("Maximize did not work");ChromeNative.AssertWorkingArea(owner.Handle);maximize.PerformClick();Application.DoEvents();if(owner.WindowState!=FormWindowState.Normal)throw new Exception("Restore did not work");minimize.PerformClick();Application.DoEvents();if(owner.WindowState!=FormWindowState.Minimized)throw new Exception("Minimize did not work");owner.WindowState=FormWindowState.Normal;Application.DoEvents();using(Bitmap image=new Bitmap(Width,Height)){DrawToBitmap(image,new Rectangle(0,0,Width,Height));Color pixel=image.GetPixel(20,Height/2);if(pixel.ToArgb()!=CaptionColor.ToArgb())throw new Exception("Gray caption did not render");}}
protected override void Dispose(bool disposing){if(disposing)tips.Dispose();base.Dispose(disposing);}
/// <summary>
/// On hover, close turns red with a white glyph and the others turn light gray. The restore glyph
/// draws a back square, fills the front square with the background to hide the overlap, then
/// outlines it.
/// </summary>
private sealed class CaptionButton:Button{public string Symbol;private bool hover;public CaptionButton(string symbol){Symbol=symbol;FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;TabStop=true;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(hover?(Symbol=="close"?Color.FromArgb(220,62,47):Color.FromArgb(216,223,232)):CaptionColor);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;float x=Width/2f,y=Height/2f;using(Pen pen=new Pen(hover&&Symbol=="close"?Color.White:Color.FromArgb(100,110,122),1f)){if(Symbol=="min")e.Graphics.DrawLine(pen,x-5,y+3,x+5,y+3);else if(Symbol=="max")e.Graphics.DrawRectangle(pen,x-4.5f,y-4.5f,9,9);else if(Symbol=="restore"){e.Graphics.DrawRectangle(pen,x-2.5f,y-4.5f,7,7);using(Brush b=new SolidBrush(hover?Color.FromArgb(216,223,232):CaptionColor))e.Graphics.FillRectangle(b,x-4.5f,y-2.5f,7,7);e.Graphics.DrawRectangle(pen,x-4.5f,y-2.5f,7,7);}else{e.Graphics.DrawLine(pen,x-4,y-4,x+4,y+4);e.Graphics.DrawLine(pen,x+4,y-4,x-4,y+4);}}if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,new Rectangle(5,5,Width-10,Height-10));}}
}
internal static class ChromeNative{
 /// <summary>
 /// Sequential layouts mirror the Win32 RECT, POINT, MINMAXINFO and MONITORINFO structures for
 /// marshaling.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] struct Rect{public int Left,Top,Right,Bottom;}
 [StructLayout(LayoutKind.Sequential)] struct Point{public int X,Y;}
 [StructLayout(LayoutKind.Sequential)] struct MinMaxInfo{public Point Reserved,MaxSize,MaxPosition,MinTrack,MaxTrack;}
 /// <summary>
 /// Size must be set to the structure size before GetMonitorInfo, as every caller here does.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)] struct MonitorInfo{public int Size;public Rect Monitor;public Rect Work;public int Flags;}
 /// <summary>
 /// Every caller passes 2, MONITOR_DEFAULTTONEAREST, so a monitor is always returned.
 /// </summary>
 [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr window,int flags);
 [DllImport("user32.dll", CharSet=CharSet.Auto)] static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorInfo info);
 [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window,out Rect rect);
 /// <summary>
 /// Callers catch EntryPointNotFoundException, so systems without these functions skip the DPI
 /// switch.
 /// </summary>
 [DllImport("user32.dll")] static extern IntPtr GetWindowDpiAwarenessContext(IntPtr window);
 [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
 [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int width,int height,int flags);
 [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window,int index);
 [DllImport("user32.dll")] public static extern bool ReleaseCapture();
 [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,IntPtr lParam);
 /// <summary>
 /// Switches this thread to the window's DPI awareness so window and monitor rectangles share one
 /// coordinate space. It moves the window onto the work area only when the two differ, then
 /// restores the previous context. 0x0014 is SWP_NOZORDER | SWP_NOACTIVATE.
 /// </summary>
 public static void FitWorkingArea(IntPtr window){IntPtr previous=IntPtr.Zero;try{previous=SetThreadDpiAwarenessContext(GetWindowDpiAwarenessContext(window));}catch(EntryPointNotFoundException){}try{MonitorInfo info=new MonitorInfo();info.Size=Marshal.SizeOf(typeof(MonitorInfo));Rect bounds;if(!GetMonitorInfo(MonitorFromWindow(window,2),ref info)||!GetWindowRect(window,out bounds))return;if(bounds.Left!=info.Work.Left||bounds.Top!=info.Work.Top||bounds.Right!=info.Work.Right||bounds.Bottom!=info.Work.Bottom)SetWindowPos(window,IntPtr.Zero,info.Work.Left,info.Work.Top,info.Work.Right-info.Work.Left,info.Work.Bottom-info.Work.Top,0x0014);}finally{if(previous!=IntPtr.Zero)SetThreadDpiAwarenessContext(previous);}}
 /// <summary>
 /// Same DPI handling as FitWorkingArea; throws if the window rectangle reaches past any side of
 /// the work area, listing both rectangles.
 /// </summary>
 public static void AssertWorkingArea(IntPtr window){IntPtr previous=IntPtr.Zero;try{previous=SetThreadDpiAwarenessContext(GetWindowDpiAwarenessContext(window));}catch(EntryPointNotFoundException){}try{Rect bounds;MonitorInfo info=new MonitorInfo();info.Size=Marshal.SizeOf(typeof(MonitorInfo));if(!GetWindowRect(window,out bounds)||!GetMonitorInfo(MonitorFromWindow(window,2),ref info))throw new Exception("Could not read window work area");if(bounds.Left<info.Work.Left||bounds.Top<info.Work.Top||bounds.Right>info.Work.Right||bounds.Bottom>info.Work.Bottom)throw new Exception("Maximized window exceeds native work area: "+bounds.Left+","+bounds.Top+","+bounds.Right+","+bounds.Bottom+" vs "+info.Work.Left+","+info.Work.Top+","+info.Work.Right+","+info.Work.Bottom);}finally{if(previous!=IntPtr.Zero)SetThreadDpiAwarenessContext(previous);} }
 /// <summary>
 /// Index -16 is GWL_STYLE; 0x00C40000 covers WS_CAPTION and WS_THICKFRAME.
 /// </summary>
 public static void AssertNoNativeFrame(IntPtr window){if((GetWindowLong(window,-16)&0x00C40000)!=0)throw new Exception("Native thick sizing frame is still present");}
 /// <summary>
 /// Returns true when the message is answered here and false to leave it to default processing. For
 /// WM_GETMINMAXINFO (0x24) it places the maximized window on the work area, with MaxPosition
 /// relative to the monitor origin, and takes the minimum track size from form.MinimumSize.
 /// </summary>
 public static bool Handle(Form form,ref Message message,int captionHeight){
  // Answering WM_NCCALCSIZE (0x83) with zero makes the client area cover the whole window,
  // removing the native frame.
  if(message.Msg==0x0083){message.Result=IntPtr.Zero;return true;}
  // Reserve exactly the visible work area.
  if(message.Msg==0x24){MinMaxInfo info=(MinMaxInfo)Marshal.PtrToStructure(message.LParam,typeof(MinMaxInfo));MonitorInfo monitor=new MonitorInfo();monitor.Size=Marshal.SizeOf(typeof(MonitorInfo));if(GetMonitorInfo(MonitorFromWindow(message.HWnd,2),ref monitor)){info.MaxPosition.X=monitor.Work.Left-monitor.Monitor.Left;info.MaxPosition.Y=monitor.Work.Top-monitor.Monitor.Top;info.MaxSize.X=monitor.Work.Right-monitor.Work.Left;info.MaxSize.Y=monitor.Work.Bottom-monitor.Work.Top;}info.MinTrack.X=form.MinimumSize.Width;info.MinTrack.Y=form.MinimumSize.Height;Marshal.StructureToPtr(info,message.LParam,false);message.Result=IntPtr.Zero;return true;}
  // WM_NCHITTEST (0x84) packs screen coordinates as signed 16-bit halves, so points left of or
  // above the primary monitor stay negative; hit starts as HTCLIENT (1).
  if(message.Msg==0x84){long v=message.LParam.ToInt64();System.Drawing.Point p=form.PointToClient(new System.Drawing.Point((short)(v&0xFFFF),(short)((v>>16)&0xFFFF)));int hit=1;
   // Only in Normal state, a 6-pixel band along each side yields codes 10–17; corners win, e.g.
   // client point (3,3) gives 13, top-left.
   if(form.WindowState==FormWindowState.Normal){bool left=p.X<6,right=p.X>=form.ClientSize.Width-6,top=p.Y<6,bottom=p.Y>=form.ClientSize.Height-6;if(top)hit=left?13:right?14:12;else if(bottom)hit=left?16:right?17:15;else if(left)hit=10;else if(right)hit=11;}
   // Inside the caption height, everything left of the 138-pixel button strip reports HTCAPTION
   // (2) and drags the window; the buttons stay client area.
   if(hit==1&&p.Y>=0&&p.Y<captionHeight){if(p.X<form.ClientSize.Width-138)hit=2;}
   // Plain client points return false so normal mouse handling goes on.
   if(hit!=1){message.Result=new IntPtr(hit);return true;}}
  return false;}
}
}

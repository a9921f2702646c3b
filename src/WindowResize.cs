/*
 * Resizes a frameless form by hand from the edge hit codes 10–17 that ChromeNative.Handle reports.
 * A press on an edge records the starting bounds and screen point and captures the mouse. Each
 * move recomputes bounds from the original rectangle and the total offset, and release or lost
 * capture ends the drag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;


namespace TALVELIA {
internal sealed class WindowResize {
 readonly Form owner;bool resizing;int edge;Rectangle original;Point anchor;
 public WindowResize(Form owner){this.owner=owner;}
 /// <summary>
 /// Left and top edges keep the opposite side fixed; e.g. start (100,200,960,904) with dx 24 on
 /// edge 10 gives width 936 and X 124. Sizes never drop below minimum.
 /// </summary>
 public static Rectangle ResizeBounds(Rectangle start,int dx,int dy,int hit,Size minimum){
  bool left=hit==10||hit==13||hit==16,right=hit==11||hit==14||hit==17,top=hit==12||hit==13||hit==14,bottom=hit==15||hit==16||hit==17;
  int width=Math.Max(minimum.Width,start.Width+(left?-dx:right?dx:0)),height=Math.Max(minimum.Height,start.Height+(top?-dy:bottom?dy:0));
  return new Rectangle(left?start.Right-width:start.X,top?start.Bottom-height:start.Y,width,height);
 }
 /// <summary>
 /// Splits lParam into signed 16-bit X and Y.
 /// </summary>
 static Point Position(IntPtr value){long v=value.ToInt64();return new Point((short)(v&0xFFFF),(short)((v>>16)&0xFFFF));}
 static Cursor EdgeCursor(int hit){if(hit==10||hit==11)return Cursors.SizeWE;if(hit==12||hit==15)return Cursors.SizeNS;if(hit==13||hit==17)return Cursors.SizeNWSE;return Cursors.SizeNESW;}
 public bool Handle(ref Message message){
  // WM_SETCURSOR: the hit code sits in lParam's low word.
  if(message.Msg==0x20){int hit=(int)(message.LParam.ToInt64()&0xFFFF);if(hit>=10&&hit<=17&&owner.WindowState==FormWindowState.Normal){Cursor.Current=EdgeCursor(hit);message.Result=new IntPtr(1);return true;}}
  if(message.Msg==0xA1){int hit=message.WParam.ToInt32();if(hit>=10&&hit<=17&&owner.WindowState==FormWindowState.Normal){original=owner.Bounds;anchor=Position(message.LParam);edge=hit;resizing=true;owner.Capture=true;Cursor.Current=EdgeCursor(hit);message.Result=IntPtr.Zero;return true;}}
  // Mouse moves come in client coordinates and are turned into screen coordinates before the
  // offset from anchor is taken.
  if(message.Msg==0x200&&resizing){Point now=owner.PointToScreen(Position(message.LParam));Rectangle next=ResizeBounds(original,now.X-anchor.X,now.Y-anchor.Y,edge,owner.MinimumSize);if(owner.Bounds!=next)owner.Bounds=next;message.Result=IntPtr.Zero;return true;}
  if(message.Msg==0x202&&resizing){resizing=false;owner.Capture=false;message.Result=IntPtr.Zero;return true;}
  // WM_CAPTURECHANGED (0x215) and WM_CANCELMODE (0x1F) end a drag but still go on to default
  // handling.
  if(message.Msg==0x215||message.Msg==0x1F)resizing=false;return false;
 }
}
}

/*
 * Two self-painted WinForms controls in a dark red theme. One is a flat button whose gradient
 * brightens under the cursor. The other is a bar that fills from the left in proportion to a value
 * from 0 to 100.
 */
using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Windows.Forms;
namespace Dorteto {
 /// <summary>
 /// Hover is worked out from the cursor position during painting, so the colour changes only when
 /// the button repaints. Primary buttons get a red gradient and a 19pt font. Disabled text is drawn
 /// gray, and the focus box is inset by 4 px.
 /// </summary>
 internal class FlatButton : Button { public bool Primary; public FlatButton(string text,int x,int y,int w,int h,bool primary=false){Text=text;SetBounds(x,y,w,h);Primary=primary;FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;Font=new Font("Segoe UI",primary?19:10,FontStyle.Bold);ForeColor=Color.FromArgb(235,230,231);BackColor=Color.FromArgb(24,23,29);TabStop=true;} protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;bool hover=ClientRectangle.Contains(PointToClient(Cursor.Position));Color a=Primary?Color.FromArgb(hover?191:151,26,51):Color.FromArgb(hover?43:27,27,34);using(var b=new LinearGradientBrush(ClientRectangle,a,Primary?Color.FromArgb(96,12,32):Color.FromArgb(20,20,27),0f))g.FillRectangle(b,ClientRectangle);using(var p=new Pen(Primary?Color.FromArgb(214,69,87):Color.FromArgb(66,57,66)))g.DrawRectangle(p,0,0,Width-1,Height-1);TextRenderer.DrawText(g,Text,Font,ClientRectangle,Enabled?ForeColor:Color.Gray,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);if(Focused)ControlPaint.DrawFocusRectangle(g,new Rectangle(4,4,Width-8,Height-8));}}
 /// <summary>
 /// Value is clamped and invalidated on each set, so 150 is stored as 100 and triggers a repaint.
 /// Double buffering keeps repaints from flickering.
 /// </summary>
 internal class DortetoProgress : Control { private int current; public int Value {get{return current;}set{current=Math.Max(0,Math.Min(100,value));Invalidate();}} public DortetoProgress(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);TabStop=false;AccessibleName="Update progress";}
 /// <summary>
 /// Nothing is drawn below 3 px. The fill width is (Width-2)*current/100, so width 202 at 50 gives
 /// 100 px. The gradient spans the full inner width, so colours stay fixed as the bar grows.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){Rectangle r=ClientRectangle;if(r.Width<3||r.Height<3)return;using(var b=new SolidBrush(Color.FromArgb(24,15,23)))e.Graphics.FillRectangle(b,r);int w=(int)((r.Width-2)*current/100.0);if(w>0){var inner=new Rectangle(1,1,w,r.Height-2);using(var b=new LinearGradientBrush(new Rectangle(1,1,Math.Max(2,r.Width-2),r.Height-2),Color.FromArgb(96,12,32),Color.FromArgb(191,38,64),0f))e.Graphics.FillRectangle(b,inner);}using(var p=new Pen(Color.FromArgb(119,43,58)))e.Graphics.DrawRectangle(p,0,0,r.Width-1,r.Height-1);}}
}

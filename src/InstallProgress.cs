/*
 * Draws a 3-pixel dark bar in which a light segment sweeps left to right, repeating every 1.4
 * seconds while Active is true. The timer only triggers repaints, and the stopwatch alone sets the
 * segment's position, so a late tick doesn't slow the sweep.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
namespace Drift.Setup {
 internal sealed class InstallProgress:Control {
  private readonly Timer animation=new Timer {Interval=16};
  private readonly Stopwatch clock=new Stopwatch();
  public bool Active {
   set { if(value){clock.Restart();animation.Start();} else {animation.Stop();clock.Reset();} Invalidate(); }
  }
  public InstallProgress() { Height=3;DoubleBuffered=true;animation.Tick+=delegate{Invalidate();}; }
  protected override void OnPaint(PaintEventArgs e) {
   e.Graphics.Clear(Color.FromArgb(42,42,42));if(!clock.IsRunning)return;
   // The segment is a fifth of the width but at least 30 pixels, and x runs from -segment to
   // Width. For example, Width 200 at 0.7 s gives segment 40, phase 0.5, x = 240*0.5-40 = 80.
   int segment=Math.Max(30,Width/5);double phase=(clock.Elapsed.TotalSeconds%1.4)/1.4;int x=(int)((Width+segment)*phase)-segment;
   using(SolidBrush bar=new SolidBrush(Color.FromArgb(240,240,240)))e.Graphics.FillRectangle(bar,x,0,segment,Height);
  }
  protected override void Dispose(bool disposing) {
   if(disposing)animation.Dispose();
   base.Dispose(disposing);
  }
 }
}

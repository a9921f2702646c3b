/*
 * Turns parsed backend progress into one overall upgrade percentage, and checks that parsing, the
 * state rules and the window resize math as a self-test. UpgradeProgressState is driven by Reset,
 * then Start, then Accept calls, then Finish. Accept maps writing to 0–80 and verifying to 80–99,
 * so only Finish can reach 100. ProgressTests.Run feeds characters through BackendOutputBuffer,
 * steps the state machine, runs this executable as a child process and checks
 * WindowResize.ResizeBounds, counting the passing checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TALVELIA {
/// <summary>
/// Plain carrier for one report passed to UpgradeProgressState.Accept; Percent is clamped there,
/// not here.
/// </summary>
internal sealed class UpgradeProgress{public UpgradeStage Stage;public int Percent;public bool Indeterminate;}

internal sealed class UpgradeProgressState{
 public UpgradeStage Stage{get;private set;}public int Percent{get;private set;}public bool Indeterminate{get;private set;}
 public void Reset(){Stage=UpgradeStage.Idle;Percent=0;Indeterminate=false;}
 public void Start(){Stage=UpgradeStage.Checking;Percent=0;Indeterminate=true;}
 public void Accept(UpgradeProgress next){
  // Once Finish has run, late reports are ignored until Reset, so a finished or failed run is
  // never moved.
  if(Stage==UpgradeStage.Completed || Stage==UpgradeStage.Failed)return;
  // Only the three active stages are taken; a report of Idle, Completed or Failed is dropped.
  if(next.Stage!=UpgradeStage.Checking && next.Stage!=UpgradeStage.Writing && next.Stage!=UpgradeStage.Verifying)return;
  // Verifying is one-way: a late Writing report after verification began is dropped instead of
  // moving the bar back.
  if(Stage==UpgradeStage.Verifying && next.Stage!=UpgradeStage.Verifying)return;
  Stage=next.Stage;Indeterminate=next.Indeterminate;
  int value=Math.Max(0,Math.Min(100,next.Percent));
  // Writing spans 0–80 and Verifying 80–99, e.g. Writing 50 gives 50*80/100 = 40 and Verifying 100
  // gives 80+19 = 99; Checking maps to 0.
  int overall=Stage==UpgradeStage.Writing?value*80/100:(Stage==UpgradeStage.Verifying?80+value*19/100:0);
  // Percent never decreases within one run.
  Percent=Math.Max(Percent,overall);
 }
 /// <summary>
 /// Success shows 100; failure keeps the value reached but caps it at 99 so it never reads as
 /// complete.
 /// </summary>
 public void Finish(bool success){Stage=success?UpgradeStage.Completed:UpgradeStage.Failed;Indeterminate=false;Percent=success?100:Math.Min(99,Percent);}
}

internal static class ProgressTests{
 static int count;
 /// <summary>
 /// Throws on the first failing check, so Run stops there; count holds the passes so far.
 /// </summary>
 static void Check(bool value,string name){if(!value)throw new Exception(name);count++;Console.WriteLine("PASS "+name);}
 public static int Run(string root){
  List<BackendProgress> updates=new List<BackendProgress>();List<string> logs=new List<string>();
  BackendOutputBuffer buffer=new BackendOutputBuffer(delegate(string line){logs.Add(line);},delegate(BackendProgress value){updates.Add(value);});
  // The '|' triggers a parse of "Writing |", which reports 0%; nothing is logged because no line
  // ending has arrived.
  string opening="Writing | ";foreach(char value in opening)buffer.Feed(value);Check(updates.Count==1&&updates[0].Percent==0&&logs.Count==0,"无换行管道开始实时进度");
  // 25 '#' marks with no percent field count 2% each, giving 50.
  string half=new string('#',25);foreach(char value in half)buffer.Feed(value);Check(updates[updates.Count-1].Percent==50&&logs.Count==0,"无换行写入50%实时更新");
  string completed=new string('#',25)+" | 100% 6.96s\n";foreach(char value in completed)buffer.Feed(value);Check(logs.Count==1&&logs[0].StartsWith("Writing | ")&&updates[updates.Count-1].Percent==100,"保留完整后端进度日志");
  // '\r' ends the line like '\n', and Reading maps to Verifying.
  string verify="Reading | ########## | 20% 0.5s\r";foreach(char value in verify)buffer.Feed(value);Check(updates[updates.Count-1].Stage==UpgradeStage.Verifying&&updates[updates.Count-1].Percent==20,"回读校验进度与回车格式");
  // 999 fits the three-digit field but is over 100, so Parse returns null.
  Check(BackendProgress.Parse("Device signature = 1E 95 0F")==null&&BackendProgress.Parse("Writing | ## | 999%")==null,"无关日志与非法进度不能驱动进度条");

  UpgradeProgressState state=new UpgradeProgressState();state.Start();Check(state.Indeterminate&&state.Percent==0,"检查阶段仅显示等待动画");
  state.Accept(new UpgradeProgress{Stage=UpgradeStage.Writing,Percent=50});Check(state.Percent==40&&!state.Indeterminate,"实际写入百分比映射到升级进度");
  state.Accept(new UpgradeProgress{Stage=UpgradeStage.Verifying,Percent=100});Check(state.Percent==99&&state.Stage!=UpgradeStage.Completed,"校验100%仍等待最终结果");
  state.Accept(new UpgradeProgress{Stage=UpgradeStage.Writing,Percent=0});Check(state.Percent==99&&state.Stage==UpgradeStage.Verifying,"迟到写入进度不倒退校验阶段");
  state.Finish(false);state.Accept(new UpgradeProgress{Stage=UpgradeStage.Verifying,Percent=100});Check(state.Percent<100&&state.Stage==UpgradeStage.Failed,"失败与迟到进度不能显示升级完成");
  state.Reset();state.Start();state.Finish(true);Check(state.Percent==100&&state.Stage==UpgradeStage.Completed&&!state.Indeterminate,"确认成功后才显示100%");
  state.Reset();Check(state.Percent==0&&state.Stage==UpgradeStage.Idle,"项目端口切换清除旧进度");

  string exe=Assembly.GetExecutingAssembly().Location;bool sawLine=false,live=false;int last=-1;
  // Starts this same executable with a fake-process argument; live becomes true only if a nonzero
  // progress arrives before any full output line.
  BackendResult result=new ProcessBackendRunner().Run(exe,"--fake-process progress",root,10000,delegate(string value){sawLine=true;},delegate(BackendProgress value){if(value.Percent>0&&!sawLine)live=true;last=value.Percent;});
  Check(result.ExitCode==0&&!result.OutputIncomplete&&!result.TimedOut&&live&&last==100,"真实子进程管道在换行前传递进度");
  Rectangle start=new Rectangle(100,200,960,904);
  // Moves each edge 10–17 by (24,18) and checks the minimum size, that left-side edges keep Right
  // fixed and that top edges keep Bottom fixed.
  for(int edge=10;edge<=17;edge++){Rectangle r=WindowResize.ResizeBounds(start,24,18,edge,new Size(800,720));bool wide=r.Width>=800&&r.Height>=720&&(edge==10||edge==13||edge==16?r.Right==start.Right:true)&&(edge==12||edge==13||edge==14?r.Bottom==start.Bottom:true);Check(wide,"无原生粗框边缘缩放 "+edge);}
  // Dragging the top-left corner 2000 pixels inward would give a negative size; both sides clamp
  // to the minimum while the bottom-right corner stays put.
  Rectangle clamped=WindowResize.ResizeBounds(start,2000,2000,13,new Size(800,720));Check(clamped.Size==new Size(800,720)&&clamped.Right==start.Right&&clamped.Bottom==start.Bottom,"缩放最小尺寸与对侧锚点保持");
  return count;
 }
}
}

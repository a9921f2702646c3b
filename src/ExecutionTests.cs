/*
 * Self-test harness for the AVR upgrade path. A scripted fake runner replays probe and write
 * output in eleven modes. The checks assert that only a clean run succeeds, that the working
 * directory is removed, that a failed probe never leads to a write, and that writes use a locked,
 * hash-checked snapshot. Further checks cover probe-only runs, a refused project, a tampered tools
 * folder, real process launch and progress reporting. Run returns how many checks passed.
 */
using System;using System.Diagnostics;using System.IO;using System.Reflection;using System.Text;
namespace TALVELIA{internal static class ExecutionTests{private sealed class FakeRunner:IBackendRunner{public int Calls;public string Job;public int Count;public bool Locked;public bool ProbeSafe;public bool WriteSafe;public string ExpectedHash;public string Mode="ok";
/// <summary>
/// A call counts as a write only when its arguments contain " -U "; any other call is the probe,
/// and ProbeSafe records whether it has -n and -N but no -e. Job keeps the working directory so the
/// caller can later check that it was deleted.
/// </summary>
public BackendResult Run(string exe,string args,string directory,int timeout,Action<string> output,Action<BackendProgress> progress){Calls++;Job=directory;var writing=args.Contains(" -U ");ProbeSafe=!writing&&args.Contains(" -n")&&args.Contains(" -N")&&!args.Contains(" -e");
// WriteSafe needs -D and -N and rejects -V, -F and any eeprom, lock: or fuse: argument.
if(writing){WriteSafe=args.Contains(" -D")&&args.Contains(" -N")&&!args.Contains(" -V")&&!args.Contains(" -F")&&!args.Contains("eeprom")&&!args.Contains("lock:")&&!args.Contains("fuse:");
// The snapshot handed to the runner must hash to the parsed firmware's hash, or the whole suite
// fails.
var snapshot=Path.Combine(directory,"application.hex");Check(Product.Hash(File.ReadAllBytes(snapshot))==ExpectedHash,"执行器使用经过校验的固件快照");
// Opening the snapshot for writing should fail while it is held; that IOException sets Locked,
// which the write check requires.
try{using(File.Open(snapshot,FileMode.Open,FileAccess.Write,FileShare.ReadWrite)){}}catch(IOException){Locked=true;}}
// "throw" fails on the first call, so no write can follow; "timeout" affects only the probe.
if(Mode=="throw")throw new IOException("测试启动失败");if(Mode=="timeout"&&!writing)return new BackendResult{TimedOut=true,ExitCode=-1};
// "wrong" prints a different signature, and "probe-error" adds an error line after a correct
// signature.
output(Mode=="wrong"?"Device signature = 0x1e9307":"Device signature = 1E 95 0F (ATmega328P)");if(Mode=="probe-error"&&!writing)output("error: failed");
if(writing){output("writing "+Count+" bytes to flash");if(progress!=null){progress(new BackendProgress{Stage=UpgradeStage.Writing,Percent=48});
// "no-verify" omits the verified line, "wrong-count" reports one byte short (a 100-byte image
// gives "99 bytes of flash verified"), and "write-error" adds an error after it.
progress(new BackendProgress{Stage=UpgradeStage.Writing,Percent=100});progress(new BackendProgress{Stage=UpgradeStage.Verifying,Percent=100});}if(Mode!="no-verify")output((Mode=="wrong-count"?Count-1:Count)+" bytes of flash verified");if(Mode=="write-error")output("error: verification mismatch");}
// The last three write modes differ from "ok" only in these result flags: exit code 1, TimedOut or
// OutputIncomplete.
return new BackendResult{ExitCode=Mode=="exit-error"&&writing?1:0,TimedOut=Mode=="write-timeout"&&writing,OutputIncomplete=Mode=="truncated"&&writing};}}
/// <summary>
/// A failed check throws with its name and stops the suite; count tallies passes only.
/// </summary>
static void Check(bool value,string name){if(!value)throw new Exception(name);count++;Console.WriteLine("PASS "+name);}static int count;
public static int Run(string hex,string root){var project=HubCatalog.Load()[0];var firmware=ApprovedFirmware.Parse(project,hex,File.ReadAllBytes(hex));
foreach(var mode in new[]{"ok","wrong","probe-error","timeout","no-verify","wrong-count","write-error","exit-error","write-timeout","truncated","throw"}){
var fake=new FakeRunner{Mode=mode,Count=firmware.Count,ExpectedHash=firmware.Hash};var success=false;
// Only "throw" may escape as an IOException; in any other mode it is rethrown and the run fails.
try{success=AvrExecution.Run(project,"COM5",57600,firmware,root,fake,x=>{}).Success;}
catch(IOException){if(mode!="throw")throw;}
// Success must hold for "ok" alone, and the working directory must be gone in every mode,
// including "throw".
Check(success==(mode=="ok"),"执行器结果 "+mode);Check(!Directory.Exists(fake.Job),"执行器清理临时目录 "+mode);
if(mode=="wrong"||mode=="probe-error"||mode=="timeout"||mode=="throw")Check(fake.Calls==1,"探测失败绝不写入 "+mode);
// A second call is the write, which needs both the locked snapshot and write-safe arguments.
if(fake.Calls==2)Check(fake.Locked&&fake.WriteSafe,"快照写保护与应用升级参数 "+mode);}
// Null firmware means probe only: it must succeed with one call and probe-safe arguments.
var probeFake=new FakeRunner();Check(AvrExecution.Run(project,"COM5",57600,null,root,probeFake,x=>{}).Success&&probeFake.Calls==1&&probeFake.ProbeSafe,"只检查设备不产生写入");
// The second catalog project must be refused with InvalidOperationException before any backend
// call.
var unsupportedFake=new FakeRunner();var unsupported=false;try{AvrExecution.Run(HubCatalog.Load()[1],"COM5",115200,null,root,unsupportedFake,x=>{});}catch(InvalidOperationException){unsupported=true;}
Check(unsupported&&unsupportedFake.Calls==0,"未开放项目不能调用后端");
// Do not modify the real build manifest. Exercise manifest verification through a disposable Tools layout.
var tamperRoot=Path.Combine(Path.GetTempPath(),"TALVELIA_Test_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(Path.Combine(tamperRoot,"backend"));
// SHA256SUMS.txt matches the modified executable, so the rejection has to come from a digest
// outside that file.
try{File.WriteAllText(Path.Combine(tamperRoot,"backend","avrdude.exe"),"modified");File.WriteAllText(Path.Combine(tamperRoot,"backend","SHA256SUMS.txt"),Product.Hash(Encoding.UTF8.GetBytes("modified"))+"  avrdude.exe");
var tamperFake=new FakeRunner();var tamperFailed=false;try{AvrExecution.Run(project,"COM5",57600,null,tamperRoot,tamperFake,x=>{});}catch(IOException){tamperFailed=true;}
Check(tamperFailed&&tamperFake.Calls==0,"篡改组件和外置摘要仍被内置摘要拒绝");}
finally{File.Delete(Path.Combine(tamperRoot,"backend","avrdude.exe"));File.Delete(Path.Combine(tamperRoot,"backend","SHA256SUMS.txt"));Directory.Delete(Path.Combine(tamperRoot,"backend"));Directory.Delete(tamperRoot);}
// Real process launch, quoted output and exit-code behavior with argv[1] implemented offline.
string selfPath=Assembly.GetExecutingAssembly().Location;
foreach(var mode in new[]{"ok","fail","timeout"}){
// The test binary relaunches itself with --fake-process; the timeout case gets 200 ms instead of
// 10 s so that it expires.
var output=new StringBuilder();var result=new ProcessBackendRunner().Run(selfPath,"--fake-process "+mode,root,mode=="timeout"?200:10000,x=>output.AppendLine(x));
// For ok and fail, lines from both stdout and stderr must arrive, and the exit code must be 0 or
// 7.
var expected=mode=="timeout"?result.TimedOut:!result.TimedOut&&!result.OutputIncomplete&&result.ExitCode==(mode=="fail"?7:0)&&output.ToString().Contains("offline stdout")&&output.ToString().Contains("offline stderr");
Check(expected,"进程读取与退出处理 "+mode);
}
// The release convention succeeds only after stable output plus process exit 0.
foreach(var mode in new[]{"ok","no-verify","wrong-count","exit-error"}){
var fake=new FakeRunner{Mode=mode,Count=firmware.Count,ExpectedHash=firmware.Hash};var progress=new UpgradeProgressState();progress.Start();
var result=AvrExecution.Run(project,"COM5",57600,firmware,root,fake,x=>{},next=>progress.Accept(next));
// The fake sends Writing 100 and Verifying 100, yet the state must stay at 99 until Finish is
// called.
Check(progress.Percent==99&&progress.Stage==UpgradeStage.Verifying,"进度反馈不代替升级结果 "+mode);
Check(result.FirmwareVersion==(mode=="ok"?firmware.Version:null),"校验成功才报告完整固件版本 "+mode);
progress.Finish(result.Success);
// Finish decides the end state: only "ok" reaches 100 and Completed, and every other mode stays
// under 100 and ends Failed.
Check(mode=="ok"?progress.Percent==100&&progress.Stage==UpgradeStage.Completed:progress.Percent<100&&progress.Stage==UpgradeStage.Failed,"校验结果决定完成进度 "+mode);
}
return count;}}}

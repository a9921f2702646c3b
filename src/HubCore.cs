/*
 * Runs an offline self-test harness for a firmware upgrade hub, plus the real pieces it exercises:
 * a process runner that streams a backend tool's output, a copier that checks the bundled avrdude
 * files against hashes embedded in the assembly, and the AVR upgrade sequence. Main also acts as a
 * fake backend child process when its first argument is --fake-process, so tests can launch this
 * same executable as the backend. AvrExecution.Run copies the verified backend into a fresh temp
 * folder, writes a re-parsed firmware snapshot and locks all three files. It then runs a
 * connection probe followed by a write run, and judges each run from its transcript, exit code and
 * upload report. ProcessBackendRunner serialises output callbacks under one lock and stops
 * forwarding them once Run returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TALVELIA
{
    internal static class HubTests
    {
        /// <summary>
        /// Running total of passed checks; Check increments it, and Main also adds the pass counts
        /// returned by the other test suites.
        /// </summary>
        static int count;
        static void Check(bool passed, string name)
        {
            // A failed check throws with its name as the message, so the first failure ends Main
            // through the outer catch, which prints the exception and returns 1.
            if (!passed) throw new Exception(name);
            count++;
            Console.WriteLine("PASS " + name);
        }
        static void Reject(Action action, string name)
        {
            // Passes only when the action throws one of the four listed exception types; any other
            // exception escapes Reject and aborts the run, and no exception at all makes Check
            // fail.
            bool rejected = false;
            try { action(); }
            catch (ArgumentException) { rejected = true; }
            catch (InvalidOperationException) { rejected = true; }
            catch (FormatException) { rejected = true; }
            catch (IOException) { rejected = true; }
            Check(rejected, name);
        }
        public static int Main(string[] args)
        {
            try
            {
                // Fake progress mode writes half a progress bar to stderr, flushes, pauses 150 ms
                // and then finishes the line, so a reader receives one line in two pieces.
                if (args.Length == 2 && args[0] == "--fake-process" && args[1] == "progress")
                {
                    Console.Error.Write("Writing | ");
                    Console.Error.Flush();
                    Console.Error.Write(new string('#', 25));
                    Console.Error.Flush();
                    System.Threading.Thread.Sleep(150);
                    Console.Error.WriteLine(new string('#', 25) + " | 100% 0.2s");
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--fake-process")
                {
                    Console.WriteLine("offline stdout");
                    Console.Error.WriteLine("offline stderr");
                    // Any other fake mode writes one line to each stream; "timeout" sleeps 2 s
                    // before exiting, "fail" exits with 7 and every other mode exits with 0.
                    if (args[1] == "timeout") Thread.Sleep(2000);
                    return args[1] == "fail" ? 7 : 0;
                }
                // args[0] must be the released HEX file, and catalog[0] must be the profile whose
                // recorded hash matches it.
                byte[] raw = File.ReadAllBytes(args[0]);
                ProjectProfile[] catalog = HubCatalog.Load();
                ProjectProfile p = catalog[0];
                Check(Product.Hash(raw) == p.App.Sha256, "正式HEX基线");
                Check(ApprovedFirmware.Parse(p, args[0], raw).Count > 0, "正式固件可解析");
                Check(p.App.Version == "TALVELIA_舱门收放_V1.1_2026W42_20261013_BUTTON_SETTINGS_2",
                    "完整版本与正式发行清单一致");
                // The version comes from the profile, so renaming the file must not change it.
                Check(ApprovedFirmware.Parse(p, "Renamed_V9.9.hex", raw).Version == p.App.Version,
                    "文件改名不能改变正式固件版本");
                HubSession session = new HubSession();
                session.Select(p, "COM5", 57600);
                Reject(delegate { session.Import(args[0], raw); }, "未检测禁止导入");
                // BeginDetection returns a generation token; CompleteDetection accepts a result
                // only for the current token, so after the port changes the old token is refused.
                int generation = session.BeginDetection();
                Check(session.CompleteDetection(generation, true), "当前检测结果接收");
                Check(!session.Ready(), "仅连接成功未选固件仍禁止升级");
                session.Import(args[0], raw);
                Check(session.Ready(), "设备与固件就绪后无需勾选");
                session.Select(p, "COM6", 57600);
                Check(!session.Ready() && !session.Detected && session.Firmware == null,
                    "COM切换清除资格");
                Check(!session.CompleteDetection(generation, true), "迟到检测结果拒绝");
                generation = session.BeginDetection();
                session.CompleteDetection(generation, true);
                session.Import(args[0], raw);
                session.Select(p, "COM6", 115200);
                Check(!session.Ready(), "波特率切换清除资格");
                Reject(delegate { session.BeginDetection(); }, "不允许的波特率拒绝");
                session.Select(p, "COM5", 57600);
                generation = session.BeginDetection();
                session.CompleteDetection(generation, true);
                session.Import(args[0], raw);
                // Flipping one bit of byte 20 changes the content; Import must reject it and also
                // drop the firmware that was previously accepted.
                byte[] tampered = (byte[])raw.Clone();
                tampered[20] ^= 1;
                Reject(delegate { session.Import(args[0], tampered); }, "损坏固件拒绝");
                Check(!session.Ready() && session.Firmware == null, "失败导入撤销旧资格");
                Reject(delegate { ApprovedFirmware.Parse(p, "unknown.bin", raw); }, "HEX BIN隔离");
                // For every other catalog profile, switching clears readiness; disabled profiles
                // refuse detection, enabled ones return a positive token, and every one of them
                // refuses to parse this HEX as a BIN.
                foreach (ProjectProfile other in catalog)
                {
                    if (!object.ReferenceEquals(other, p))
                    {
                        // Profiles with no baud list are selected with baud 0.
                        session.Select(other, "COM5", other.Bauds.Length == 0 ? 0 : other.Bauds[0]);
                        Check(!session.Ready(), other.Id + "项目切换清除资格");
                        if (!other.Enabled) Reject(delegate { session.BeginDetection(); }, other.Id + "待确认项目禁检测");
                        else Check(session.BeginDetection() > 0, other.Id + "BIN项目允许连接");
                        Reject(delegate { ApprovedFirmware.Parse(other, "image.bin", raw); }, other.Id + "待确认项目禁导入");
                    }
                }
                session.Select(p, "COM5", 57600);
                generation = session.BeginDetection();
                session.CompleteDetection(generation, true);
                session.Import(args[0], raw);
                session.Invalidate();
                Check(!session.Ready(), "刷新清除资格");
                session.Select(p, null, 57600);
                Reject(delegate { session.BeginDetection(); }, "未选择COM拒绝");
                // A port string carrying an extra argument must fail validation rather than reach
                // a command line.
                Reject(delegate { HubPlan.Validate(p, "COM5 --force", 57600); }, "COM参数注入拒绝");
                Reject(delegate { HubCatalog.Resolve("C:/catalog", "../file.bin"); }, "目录越界拒绝");
                // A probe plan without an image must use avrdude's -n mode and contain no -U
                // memory operation and no -e erase.
                string avr = HubPlan.Avr(p, "COM5", 57600, "C:/backend/avrdude.conf", null);
                Check(avr.Contains(" -n") && !avr.Contains("-U") && !avr.Contains("-e"), "AVR检查不写入");
                Check(Detection.Avr("Device signature = 1E 95 0F (ATmega328P)", 0) &&
                      Detection.Avr("Device signature = 0x1e950f", 0),
                    "兼容真实8.3与旧签名格式");
                Check(!Detection.Avr("Device signature = 0x1e950f\nerror: failed", 0), "错误日志不能通过检测");
                Check(!Detection.Security("Chip is ESP32-S3\nSecure Boot: Disabled", 0), "安全状态不完整拒绝");
                Check(!Detection.Security("Chip is ESP32-S3\nSecure Boot: Enabled\nFlash Encryption: Disabled", 0), "安全启动设备拒绝");
                Check(!Detection.Verify("", 0, 1), "退出码不能代替校验");
                // EspReport needs both write evidence and the hash-verified line, and success also
                // depends on the exit code being 0.
                EspReport report = new EspReport();
                report.Feed("Wrote 644432 bytes");
                Check(!report.Success(0), "写入缺少校验证据拒绝");
                report.Feed("Hash of data verified.");
                Check(report.Success(0) && !report.Success(1), "ESP校验和退出码同时要求");
                // The signature is read with a progress bar before writing starts; that bar is not
                // the read-back.
                UploadReport upload = new UploadReport(1024);
                upload.Feed("Reading | " + new string('#', 50) + " | 100% 0.01s");
                upload.Feed("avrdude: writing 1024 bytes to flash");
                upload.Feed("Writing | " + new string('#', 25) + " | 50% 0.10s");
                Check(upload.Stage == "正在写入固件" && upload.Progress == 24, "签名读取进度不算作回读校验");
                // A 32-byte test image with two header bytes set so that it parses for the test
                // profile; later clones change byte 12 (expected to fail the chip check) or byte
                // 24 (same chip, different digest).
                byte[] bin = new byte[32]; bin[0] = 0xE9; bin[12] = 9;
                ProjectProfile esp = new ProjectProfile
                {
                    Id = "test-esp",
                    Family = "esp",
                    Enabled = true,
                    Chip = "esp32s3",
                    FlashMode = "dio",
                    FlashFreq = "80m",
                    FlashSize = "16MB",
                    AppLimit = 64,
                    Bauds = new int[] { 115200 },
                    Files = new FirmwareFile[] { new FirmwareFile { Role = "app", Length = 32, Sha256 = Product.Hash(bin), Offset = 65536 } }
                };
                // Count is the image length, 32 bytes here.
                Check(ApprovedFirmware.Parse(esp, "test.bin", bin).Count == 32, "测试ESP镜像解析");
                Reject(delegate { ApprovedFirmware.Parse(esp, "test.hex", bin); }, "BIN不能伪装HEX");
                byte[] wrongChip = (byte[])bin.Clone(); wrongChip[12] = 0;
                Reject(delegate { ApprovedFirmware.Parse(esp, "test.bin", wrongChip); }, "ESP芯片不符拒绝");
                byte[] wrongProject = (byte[])bin.Clone(); wrongProject[24] = 1;
                Reject(delegate { ApprovedFirmware.Parse(esp, "test.bin", wrongProject); }, "同芯片跨项目摘要不符拒绝");
                session.Select(esp, "COM7", 115200);
                generation = session.BeginDetection();
                session.CompleteDetection(generation, true);
                session.Import("test.bin", bin);
                Check(session.Ready(), "测试ESP导入资格");
                session.Select(p, "COM5", 57600);
                Check(!session.Ready() && session.Firmware == null, "ESP切换AVR清除资格");
                // The ESP plan refuses whole-chip erase and eFuse commands, and a write_flash plan
                // must keep the image's flash mode and add no force option.
                Reject(delegate { HubPlan.Esp(esp, "COM7", 115200, false, "erase_all", null); }, "禁止ESP整片擦除");
                Reject(delegate { HubPlan.Esp(esp, "COM7", 115200, false, "burn_efuse", null); }, "禁止eFuse命令");
                string write = HubPlan.Esp(esp, "COM7", 115200, false, "write_flash", "0x10000 \"C:/application.bin\"");
                Check(write.Contains("--flash_mode keep") && !write.Contains("--force") && !write.Contains("erase_all"), "应用写入保持镜像头且无强制选项");
                // Names that are not COM ports are dropped and the rest sort by number, so COM3
                // comes before COM12, which a plain string sort would reverse.
                string[] ports = HubPlan.SortPorts(new string[] { "COM12", "bad", "COM3" });
                Check(ports.Length == 2 && ports[0] == "COM3" && ports[1] == "COM12", "端口过滤与数字排序");
                count += BinTests.Run(AppDomain.CurrentDomain.BaseDirectory);
                count += ExecutionTests.Run(args[0], AppDomain.CurrentDomain.BaseDirectory);
                count += ProgressTests.Run(AppDomain.CurrentDomain.BaseDirectory);
                Check(HubLanguage.Text("升级完成，回读校验通过", true) == "Upgrade complete. Read-back verification passed.", "英文升级结果准确翻译");
                Check(HubLanguage.Text("Device signature = 1E 95 0F", true) == "Device signature = 1E 95 0F", "原始后端日志保持原文");
                // The following Check(true, ...) calls only record a pass; reaching them means the
                // preceding LanguageTests call returned without throwing.
                LanguageTests.CheckForm(raw);
                Check(true, "中英文往返保留升级资格与左对齐布局");
                // Under Mono the window state follows the window manager asynchronously, so the
                // chrome check runs only on Windows.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    LanguageTests.CheckChrome();
                    Check(true, "自绘灰色顶部栏及最小化最大化恢复与窗口命中");
                }
                // Each of the five progress states is rendered and checked in turn.
                foreach (string state in new string[] {
                    "progress-writing", "progress-verify", "progress-complete",
                    "progress-failed", "english-progress-verify" })
                {
                    LanguageTests.CheckProgress(state);
                    Check(true, "进度界面数值与填充 " + state);
                }
                LanguageTests.CheckLayout();
                Check(true, "连续30次缩放合并为一次布局且白底对齐");
                LanguageTests.CheckFirmwareFlow(raw, false);
                Check(true, "升级保留固件信息及成功完整版本日志与连接提示");
                LanguageTests.CheckFirmwareFlow(raw, true);
                Check(true, "英文连接提示与固件版本完整显示");
                Console.WriteLine("PASSED " + count + " offline checks; injected fake runner only, no serial/backend calls.");
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
        }
    }

    /// <summary>
    /// TimedOut is set when the first wait expired and the process was killed; OutputIncomplete is
    /// set when either stream failed to drain within 5 s after exit or a reader threw.
    /// </summary>
    internal sealed class BackendResult
    {
        public int ExitCode;
        public bool TimedOut;
        public bool OutputIncomplete;
    }

    internal sealed class ProcessBackendRunner : IBackendRunner
    {
        /// <summary>
        /// Overload without a progress callback.
        /// </summary>
        public BackendResult Run(string executable, string arguments, string workingDirectory, int timeout, Action<string> output)
        {
            return Run(executable, arguments, workingDirectory, timeout, output, null);
        }
        /// <summary>
        /// Starts the process with both streams redirected and reads each on its own background
        /// thread through BackendOutputBuffer. It waits up to timeout milliseconds, kills the
        /// process on expiry, then gives both readers 5 s to finish.
        /// </summary>
        public BackendResult Run(string executable, string arguments, string workingDirectory, int timeout, Action<string> output, Action<BackendProgress> progress)
        {
            using (Process process = new Process())
            using (ManualResetEvent stdoutDone = new ManualResetEvent(false))
            using (ManualResetEvent stderrDone = new ManualResetEvent(false))
            {
                // The gate keeps the two reader threads from calling output or progress at the
                // same time and guards the accepting and streamFailed flags; accepting turns false
                // in the finally block, so lines arriving after Run returns are dropped.
                object gate = new object();
                bool accepting = true;
                bool streamFailed = false;
                process.StartInfo = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // avrdude is pointed at the configuration file in the working directory through
                // its environment variable.
                process.StartInfo.EnvironmentVariables["AVRDUDE_CONF"] = Path.Combine(workingDirectory, "avrdude.conf");
                Action<string> emit = delegate(string line)
                {
                    lock (gate) { if (accepting) output(line); }
                };
                Action<BackendProgress> update = delegate(BackendProgress value)
                {
                    lock (gate) { if (accepting && progress != null) progress(value); }
                };
                Action<TextReader, ManualResetEvent> pump = delegate(TextReader reader, ManualResetEvent done)
                {
                    try
                    {
                        new BackendOutputBuffer(emit, update).Read(reader);
                    }
                    catch (Exception)
                    {
                        // A reader exception is recorded as incomplete output instead of ending
                        // the thread unobserved.
                        lock (gate) { if (accepting) streamFailed = true; }
                    }
                    finally
                    {
                        // The event is set only while accepting, so a late reader never touches
                        // the wait handles after the using blocks have disposed them.
                        lock (gate) { if (accepting) done.Set(); }
                    }
                };
                try
                {
                    if (!process.Start()) throw new IOException("无法启动升级组件。");
                    Thread stdout = new Thread(delegate() { pump(process.StandardOutput, stdoutDone); });
                    stdout.IsBackground = true;
                    Thread stderr = new Thread(delegate() { pump(process.StandardError, stderrDone); });
                    stderr.IsBackground = true;
                    stdout.Start();
                    stderr.Start();
                    // timeout is in milliseconds; the AVR caller passes 30000 for the probe and
                    // 180000 for the write.
                    bool exited = process.WaitForExit(timeout);
                    if (!exited)
                    {
                        process.Kill();
                        // If the killed process still has not exited after 5 s, Run throws instead
                        // of returning a result.
                        if (!process.WaitForExit(5000)) throw new IOException("升级组件停止失败，请关闭软件并重新连接设备。");
                    }
                    // After exit, each stream has 5 s to reach end of file; if it does not, the
                    // result is marked incomplete.
                    bool drained = WaitHandle.WaitAll(new WaitHandle[] { stdoutDone, stderrDone }, 5000);
                    lock (gate)
                    {
                        // The result is built under the gate so that streamFailed is read
                        // consistently with the reader threads.
                        return new BackendResult { ExitCode = process.ExitCode, TimedOut = !exited, OutputIncomplete = (!drained || streamFailed) };
                    }
                }
                finally
                {
                    // Stops forwarding first, then kills the process if it is still running, for
                    // example when an exception skipped the normal wait; HasExited throws
                    // InvalidOperationException when the process was never started, and that is
                    // ignored.
                    lock (gate) { accepting = false; }
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                    }
                    catch (InvalidOperationException) { }
                }
            }
        }
    }

    internal static class BackendBundle
    {
        /// <summary>
        /// Each manifest line holds a hash and a file name separated by two spaces; blank lines are
        /// skipped. Only avrdude.exe and avrdude.conf are accepted, each exactly once; the source
        /// under root/backend is hashed, written to destination, re-read and hashed again.
        /// </summary>
        public static void CopyVerified(string root, string destination)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TALVELIA.BackendHashes"))
            {
                if (stream == null) throw new IOException("缺少内置组件摘要。");
                using (StreamReader reader = new StreamReader(stream))
                {
                    HashSet<string> seen = new HashSet<string>();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (String.IsNullOrWhiteSpace(line)) continue;
                        string[] pair = line.Split(new string[] { "  " }, StringSplitOptions.None);
                        // A line that splits into anything other than two parts, names another
                        // file, or repeats a name aborts the copy.
                        if (pair.Length != 2 || (pair[1] != "avrdude.exe" && pair[1] != "avrdude.conf") || !seen.Add(pair[1]))
                            throw new IOException("组件目录不正确。");
                        byte[] bytes = File.ReadAllBytes(Path.Combine(root, "backend", pair[1]));
                        if (Product.Hash(bytes) != pair[0]) throw new IOException("升级组件损坏，请重新完整解压：" + pair[1]);
                        string destinationPath = Path.Combine(destination, pair[1]);
                        File.WriteAllBytes(destinationPath, bytes);
                        // Re-reading the written copy confirms the destination holds exactly the
                        // bytes that were verified.
                        if (Product.Hash(File.ReadAllBytes(destinationPath)) != pair[0])
                            throw new IOException("升级组件复制校验失败。");
                    }
                    // A manifest with fewer than two valid entries is rejected after the loop.
                    if (seen.Count != 2) throw new IOException("升级组件不完整。");
                }
            }
        }
    }

    /// <summary>
    /// Result of one AVR run; FirmwareVersion is set only when an upgrade succeeded.
    /// </summary>
    internal sealed class AvrOutcome
    {
        public bool Success;
        public string Message;
        public string FirmwareVersion;
    }

    internal static class AvrExecution
    {
        public static AvrOutcome Run(ProjectProfile project, string port, int baud, ApprovedFirmware firmware, string root, IBackendRunner runner, Action<string> output)
        {
            // Overload without a progress callback.
            return Run(project, port, baud, firmware, root, runner, output, null);
        }
        /// <summary>
        /// Validates the request, reparses the firmware, stages the backend and image, probes the
        /// device, and, only when firmware is given, writes it and judges the result. A null
        /// firmware makes this a connection check alone.
        /// </summary>
        public static AvrOutcome Run(ProjectProfile project, string port, int baud, ApprovedFirmware firmware, string root, IBackendRunner runner, Action<string> output, Action<UpgradeProgress> progress)
        {
            // Progress is reported only when a callback was supplied.
            Action<UpgradeStage, int, bool> notify = delegate(UpgradeStage stage, int percent, bool unknown)
            {
                if (progress != null) progress(new UpgradeProgress { Stage = stage, Percent = percent, Indeterminate = unknown });
            };
            notify(UpgradeStage.Checking, 0, true);
            HubPlan.Validate(project, port, baud);
            // Only the one AVR project id and family pass; every other profile is refused here,
            // even when enabled in the catalog.
            if (project.Id != "talvelia-door-v11" || project.Family != "avr") throw new InvalidOperationException("本工程版仅开放舱门收放升级。");
            // The firmware is re-parsed from its own snapshot under a fixed .hex name, so the
            // content is checked against the profile again and the extension check always treats
            // it as HEX.
            if (firmware != null) firmware = ApprovedFirmware.Parse(project, "application.hex", firmware.Snapshot());
            // A new GUID folder per run keeps concurrent or leftover runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "TALVELIA_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                BackendBundle.CopyVerified(root, folder);
                string avrdude = Path.Combine(folder, "avrdude.exe");
                string conf = Path.Combine(folder, "avrdude.conf");
                string image = Path.Combine(folder, "application.hex");
                // Hold verified files while backend processes run; reject replacement.
                if (firmware != null) File.WriteAllBytes(image, firmware.Snapshot());
                // FileShare.Read lets other processes read these files but not write or delete
                // them while the handles are open; lockThree is null when there is no image, which
                // a using statement accepts.
                using (FileStream lockOne = File.Open(avrdude, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream lockTwo = File.Open(conf, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream lockThree = firmware == null ? null : File.Open(image, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The image is re-hashed after it is locked, so the bytes the backend reads
                    // are the ones that were verified.
                    if (firmware != null && Product.Hash(File.ReadAllBytes(image)) != firmware.Hash) throw new IOException("固件快照校验失败。");
                    StringBuilder transcript = new StringBuilder();
                    bool overflow = false;
                    Action<string> collect = delegate(string line)
                    {
                        // The transcript is capped at 4194304 characters; past that, lines are
                        // neither stored nor forwarded, and the overflow flag fails the run.
                        if (transcript.Length + line.Length > 4194304) { overflow = true; return; }
                        transcript.AppendLine(line);
                        output(line);
                    };
                    output("正在连接…");
                    // The probe runs without an image and with no progress callback, under a 30 s
                    // limit.
                    BackendResult first = runner.Run(avrdude, HubPlan.Avr(project, port, baud, conf, null), folder, 30000, collect, null);
                    if (first.TimedOut) return new AvrOutcome { Message = "连接超时，请检查连接后重试。" };
                    // The probe succeeds only when both streams drained, nothing overflowed, and
                    // Detection.Avr accepts the transcript together with the exit code.
                    if (first.OutputIncomplete || overflow || !Detection.Avr(transcript.ToString(), first.ExitCode))
                        return new AvrOutcome { Message = "连接未成功。" + UploadReport.Explain(transcript.ToString()) };
                    if (firmware == null) return new AvrOutcome { Success = true, Message = "连接成功" };
                    // The transcript is cleared so the write run is judged on its own output only.
                    transcript.Length = 0;
                    UploadReport report = new UploadReport(firmware.Count);
                    // Backend progress is shown only after writing starts, either from a line
                    // containing "writing " (case-insensitive) or from a Writing-stage progress
                    // value, so an earlier signature-read bar is not reported as write progress.
                    bool writingSeen = false;
                    Action<string> parse = delegate(string line)
                    {
                        collect(line);
                        report.Feed(line);
                        if (line.IndexOf("writing ", StringComparison.OrdinalIgnoreCase) >= 0 && !writingSeen)
                        {
                            writingSeen = true;
                            notify(UpgradeStage.Writing, 0, true);
                        }
                    };
                    Action<BackendProgress> backendProgress = delegate(BackendProgress value)
                    {
                        if (value.Stage == UpgradeStage.Writing) writingSeen = true;
                        if (writingSeen) notify(value.Stage, value.Percent, false);
                    };
                    notify(UpgradeStage.Writing, 0, true);
                    output("正在升级，请保持连接…");
                    // The write run gets 180 s and both the line parser and the progress handler.
                    BackendResult second = runner.Run(avrdude, HubPlan.Avr(project, port, baud, conf, image), folder, 180000, parse, backendProgress);
                    // Success requires no timeout, complete output, no overflow, UploadReport
                    // accepting the exit code, and Detection.Avr accepting the transcript.
                    bool success = !second.TimedOut && !second.OutputIncomplete && !overflow && report.Success(second.ExitCode) && Detection.Avr(transcript.ToString(), second.ExitCode);
                    return new AvrOutcome
                    {
                        Success = success,
                        FirmwareVersion = success ? firmware.Version : null,
                        Message = success ? "升级完成，回读校验通过" : (second.TimedOut ? "升级超时，未完成校验。请保持电机断开，重新检查设备。" : "升级未完成。" + UploadReport.Explain(transcript.ToString()))
                    };
                }
            }
            finally
            {
                // Only the three known file names are deleted, and IO or access errors are
                // ignored; the folder is then removed non-recursively, so any other leftover file
                // keeps it in place without an error.
                foreach (string name in new string[] { "avrdude.exe", "avrdude.conf", "application.hex" })
                {
                    try { string path = Path.Combine(folder, name); if (File.Exists(path)) File.Delete(path); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                try { Directory.Delete(folder, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}

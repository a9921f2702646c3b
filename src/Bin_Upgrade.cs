/*
 * Flashes a BIN application image onto an ESP-family device through an external flashing tool, and
 * includes a test harness for that path. HubExecution.Run picks the path by profile family.
 * BinExecution.Run copies the hash-checked tool and the profile's non-app files into a fresh temp
 * job folder and holds read handles on them. It then runs the tool in a fixed order: security
 * info, flash id, a verify of the baseline files, and only then a write and a read-back verify of
 * the application. A failed check returns an unsuccessful outcome, and the finally block closes
 * the handles and removes the job folder. BinTests drives all of this with a scripted fake runner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace TALVELIA
{
    internal static class BinBackendBundle
    {
        /// <summary>
        /// Reads the expected digest from an embedded resource and requires it to be 64 lowercase
        /// hex characters. The digest must also equal Product.Hash of the tool shipped under
        /// root/backend. The bytes are then written into the job folder and the written file is
        /// hashed again, so the returned path points at a copy that matched both before and after
        /// the write. A missing resource or any mismatch throws IOException.
        /// </summary>
        public static string CopyVerified(string root, string job)
        {
            string expected;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TALVELIA.BinBackendHash"))
            {
                if (stream == null) throw new IOException("BIN升级组件摘要缺失。");
                using (StreamReader reader = new StreamReader(stream)) expected = reader.ReadToEnd().Trim();
            }
            // 只限定安装包解压目录内的第三方交付文件。
            byte[] bytes = File.ReadAllBytes(Path.Combine(root, "backend", Path.GetFileName("esptool.exe")));
            if (!Regex.IsMatch(expected, "^[0-9a-f]{64}$") || Product.Hash(bytes) != expected)
                throw new IOException("BIN升级组件损坏，请完整解压。");
            string exe = Path.Combine(job, "esptool.exe");
            File.WriteAllBytes(exe, bytes);
            // Re-reading from disk catches a copy whose stored content differs from the bytes that
            // were just checked.
            if (Product.Hash(File.ReadAllBytes(exe)) != expected) throw new IOException("BIN升级组件复制校验失败。");
            return exe;
        }
    }

    internal static class BinExecution
    {
        /// <summary>
        /// Device-check failures return an AvrOutcome with Success false and no version. Invalid
        /// plan input, a family other than "esp", firmware for another project and bad bundle files
        /// throw instead. A null firmware turns the run into a connection probe: three tool runs,
        /// no write, and the last verify ends with a hard reset.
        /// </summary>
        public static AvrOutcome Run(ProjectProfile p, string port, int baud,
            ApprovedFirmware firmware, string root, IBackendRunner runner,
            Action<string> output, Action<UpgradeProgress> progress)
        {
            HubPlan.Validate(p, port, baud);
            if (p.Family != "esp") throw new InvalidOperationException("升级协议不匹配。");
            if (firmware != null)
            {
                // The re-parsed snapshot under the fixed name "application.bin" replaces the
                // caller's object, so later steps use bytes that were checked again after the
                // snapshot was taken.
                if (firmware.ProjectId != p.Id)
                    throw new IOException("固件与所选项目不匹配。");
                // 快照在队列锁定后固定，在途升级不会因用户换文件而串包。
                firmware = ApprovedFirmware.Parse(p, "application.bin", firmware.Snapshot());
            }
            // A GUID-named folder keeps each run's files apart. Cleanup deletes only the files
            // listed in created and then removes the folder non-recursively, so anything else left
            // inside keeps the folder on disk.
            string job = Path.Combine(Path.GetTempPath(), "TALVELIA_BIN_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(job);
            // created lists every file written here for cleanup; locks holds read handles opened
            // with FileShare.Read only, so no other writer can change these files until the run
            // ends.
            List<string> created = new List<string>();
            List<FileStream> locks = new List<FileStream>();
            try
            {
                // 后端组件必须快照到独立临时目录；用户目录里的同签名文件不能成为启动源。
                string exe = BinBackendBundle.CopyVerified(root, job);
                created.Add(exe);
                // 快照后继续持有只读句柄；校验至启动EXE完成，阻止第二进程触碰同一路径。
                locks.Add(new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read));
                List<string> flash = new List<string>();
                int boot = 0;
                int table = 0;
                // Every non-app file must be a bootloader, partitions or ota-selector. Each is
                // read through HubCatalog.ReadVerified, saved as <role>.bin and added as a pair
                // for the baseline verify. A repeated role hits the File.Exists check because the
                // name comes from the role. Example: roles bootloader, partitions, ota-selector
                // and app give three pairs with boot = table = 1.
                foreach (FirmwareFile file in p.Files)
                {
                    if (file.Role == "app") continue;
                    if (file.Role != "bootloader" && file.Role != "partitions" &&
                        file.Role != "ota-selector") throw new IOException("BIN项目组件不完整。");
                    if (file.Role == "bootloader") boot++;
                    if (file.Role == "partitions") table++;
                    byte[] bytes = HubCatalog.ReadVerified(root, file);
                    string temp = Path.Combine(job, file.Role + ".bin");
                    if (File.Exists(temp)) throw new IOException("BIN项目组件重复。");
                    File.WriteAllBytes(temp, bytes);
                    created.Add(temp);
                    locks.Add(new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read));
                    flash.Add(HubPlan.Pair(file, temp));
                }
                if (boot != 1 || table != 1) throw new IOException("BIN项目缺少同源引导文件或分区表。");
                string imageTemp = Path.Combine(job, "application.bin");
                if (firmware != null)
                {
                    // 快照仅保存在本次升级任务临时目录，完成或取消后立即清理。
                    File.WriteAllBytes(imageTemp, firmware.Snapshot());
                    created.Add(imageTemp);
                    locks.Add(new FileStream(imageTemp, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                // transcript, result and overflow are shared by the process and ok delegates, so
                // ok always judges the most recent tool run.
                string transcript = "";
                BackendResult result = null;
                bool overflow = false;
                // A null progress callback becomes a no-op, so notify can be called without
                // checks.
                Action<UpgradeStage, int, bool> notify = progress == null
                    ? (Action<UpgradeStage, int, bool>)delegate { }
                    : delegate(UpgradeStage stage, int value, bool unknown)
                {
                    progress(new UpgradeProgress { Stage = stage, Percent = value, Indeterminate = unknown });
                };
                // Any "--after hard_reset" from HubPlan.Esp becomes "--after no_reset" and is
                // restored only when finish is true, so the device is reset only after the last
                // step. write_flash gets a 240000 timeout and every other action gets 60000.
                Action<string, string, bool, Action<string>> process =
                    delegate(string action, string files, bool finish, Action<string> track)
                {
                    StringBuilder text = new StringBuilder();
                    overflow = false;
                    string arguments = HubPlan.Esp(p, port, baud, action == "get_security_info", action, files);
                    arguments = arguments.Replace("--after hard_reset", "--after no_reset");
                    if (finish) arguments = arguments.Replace("--after no_reset", "--after hard_reset");
                    result = runner.Run(exe, arguments, job, action == "write_flash" ? 240000 : 60000,
                        delegate(string line)
                    {
                        // Once the collected text would pass 4194304 characters, this and later
                        // lines are dropped and are not passed to output or track; overflow then
                        // fails the step.
                        if (text.Length + line.Length > 4194304) { overflow = true; return; }
                        text.AppendLine(line);
                        output(line);
                        if (track != null) track(line);
                    }, null);
                    transcript = text.ToString();
                };
                // A step passes only with a result, exit code 0, no timeout, complete output, no
                // overflow and no fatal text found by Detection.Fatal; each caller then adds its
                // own parser check.
                Func<bool> ok = delegate
                {
                    return result != null && result.ExitCode == 0 && !result.TimedOut &&
                        !result.OutputIncomplete && !overflow && !Detection.Fatal(transcript);
                };
                notify(UpgradeStage.Checking, 0, true);
                output("正在连接…");
                process("get_security_info", null, false, null);
                // The || short-circuits, so result.ExitCode is read only after ok() has confirmed
                // that result is not null.
                if (!ok() || !Detection.Security(transcript, result.ExitCode))
                    return Fail("设备型号或安全状态不适用于当前BIN固件。");
                process("flash_id", null, false, null);
                // The reported physical size is compared with the profile's FlashSize; an
                // unreadable size such as "Unknown" fails, as the tests check.
                if (!ok() || !Detection.CapacityAtLeast(transcript, p.FlashSize))
                    return Fail("设备存储容量不足或无法确认。");
                // Compares every baseline pair against the device and expects flash.Count matches.
                // When probing, this is the final step and therefore ends with a hard reset.
                process("verify_flash", string.Join(" ", flash.ToArray()), firmware == null, null);
                if (!ok() || !Detection.Verify(transcript, result.ExitCode, flash.Count))
                    return Fail("设备基础固件与所选项目不一致，请使用对应项目工程初始化后重试。");
                if (firmware == null) return new AvrOutcome { Success = true, Message = "连接成功" };

                EspReport report = new EspReport();
                notify(UpgradeStage.Writing, 0, true);
                output("正在升级，请保持连接…");
                // Each line feeds EspReport, and "Writing at ... ( N %)" becomes Writing progress
                // when N is at most 100. For example, "Writing at 0x00020000... ( 51 %)" reports
                // 51.
                process("write_flash", HubPlan.Pair(p.App, imageTemp), false, delegate(string line)
                {
                    report.Feed(line);
                    Match progressValue = Regex.Match(line, @"Writing at.*\(\s*([0-9]{1,3})\s*%\)");
                    int value;
                    if (progressValue.Success && int.TryParse(progressValue.Groups[1].Value, out value) && value <= 100)
                        notify(UpgradeStage.Writing, value, false);
                });
                // The transcript must also say "Wrote <firmware.Count> bytes", so a write of any
                // other size fails; the "count" test mode prints 1 to exercise this.
                if (!ok() || !report.Success(result.ExitCode) || !Regex.IsMatch(transcript,
                    @"Wrote\s+" + firmware.Count + @"\s+bytes\b"))
                    return Fail("BIN写入未完成或校验失败，请保持连接后重试。");
                notify(UpgradeStage.Verifying, 0, true);
                // The read-back verify covers only the app pair and expects exactly one match. As
                // the final step, it restores the hard reset.
                process("verify_flash", HubPlan.Pair(p.App, imageTemp), true, null);
                if (!ok() || !Detection.Verify(transcript, result.ExitCode, 1))
                    return Fail("BIN回读校验未通过，升级未完成。");
                notify(UpgradeStage.Verifying, 100, false);
                return new AvrOutcome { Success = true, Message = "升级完成，回读校验通过", FirmwareVersion = firmware.Version };
            }
            finally
            {
                // The handles are disposed before deleting, because they do not share Delete
                // access and File.Delete on these files would fail while they are open.
                foreach (FileStream lockedFile in locks)
                    lockedFile.Dispose();
                foreach (string created_ in created)
                    try { File.Delete(created_); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                // Cleanup errors are swallowed so they cannot replace the returned outcome or an
                // exception already in flight.
                try { Directory.Delete(job, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Leaves Success false and FirmwareVersion null, which the tests require of every failure.
        /// </summary>
        private static AvrOutcome Fail(string message)
        {
            return new AvrOutcome { Message = message };
        }
    }

    internal static class HubExecution
    {
        /// <summary>
        /// Families other than "esp" go to AvrExecution with the same arguments unchanged.
        /// </summary>
        public static AvrOutcome Run(ProjectProfile p, string port, int baud,
            ApprovedFirmware firmware, string root, IBackendRunner runner,
            Action<string> output, Action<UpgradeProgress> progress)
        {
            if (p.Family != "esp")
                return AvrExecution.Run(p, port, baud, firmware, root, runner, output, progress);
            return BinExecution.Run(p, port, baud, firmware, root, runner, output, progress);
        }
    }

    internal static class BinTests
    {
        /// <summary>
        /// Counts passed checks and is returned by Run; it is static, so it keeps growing across
        /// calls.
        /// </summary>
        private static int count;

        /// <summary>
        /// The first failed check throws with its name and ends the test run.
        /// </summary>
        private static void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            count++;
            Console.WriteLine("PASS BIN " + name);
        }

        /// <summary>
        /// For each enabled esp profile, checks file lengths, that flipping one bit of the last
        /// byte makes Parse throw FormatException, and a full upgrade through the fake. It then
        /// replays each failure mode on the first profile and checks the probe path, progress,
        /// capacity parsing and a UI flow. Exactly 8 such profiles are expected.
        /// </summary>
        public static int Run(string root)
        {
            int total = 0;
            ProjectProfile sample = null;
            foreach (ProjectProfile p in HubCatalog.Load())
            {
                if (!p.Enabled || p.Family != "esp") continue;
                total++;
                if (sample == null) sample = p;
                byte[] bytes = HubCatalog.ReadVerified(root, p.App);
                ApprovedFirmware firmware = ApprovedFirmware.Parse(p, Path.GetFileName(p.App.Path), bytes);
                Check(firmware.Version.StartsWith("TALVELIA_") && firmware.Count == p.App.Length,
                    p.Name + " BIN/完整版本匹配");
                foreach (FirmwareFile f in p.Files)
                    Check(HubCatalog.ReadVerified(root, f).Length == f.Length, p.Name + " " + f.Role + " 同源摘要");
                byte[] changed = (byte[])bytes.Clone();
                changed[changed.Length - 1] ^= 1;
                bool rejected = false;
                try { ApprovedFirmware.Parse(p, "image.bin", changed); }
                catch (FormatException) { rejected = true; }
                Check(rejected, p.Name + " 拒绝被修改文件");

                // Baseline = Files.Length - 1 matches flash.Count because the app file is skipped,
                // so the fake prints one OK line per baseline pair.
                Fake fake = new Fake { Size = firmware.Count, Baseline = p.Files.Length - 1 };
                AvrOutcome outcome = HubExecution.Run(p, "COM19", 115200, firmware, root, fake, delegate(string line) { }, null);
                Check(outcome.Success && outcome.FirmwareVersion == firmware.Version && fake.Writes == 1,
                    p.Name + " 完整升级路径");
                // Locked shows the fake could not open application.bin for writing mid-run; the
                // deleted job folder shows cleanup ran.
                Check(fake.Locked && !Directory.Exists(fake.Job), p.Name + " 固件快照锁定及清理");
            }
            Check(total == 8, "八个项目接入升级目录");

            ProjectProfile profile = sample;
            ApprovedFirmware ok = ApprovedFirmware.Parse(profile, "app.bin", HubCatalog.ReadVerified(root, profile.App));
            // Each mode makes the fake misreport one step. Every mode must end without success or
            // version and with the job folder removed. The listed early modes must also fail
            // before any write, while "throw" lets an IOException escape Run.
            foreach (string mode in new string[] { "chip", "security", "missing-security", "capacity", "baseline", "verify-missing", "write-evidence", "write-error", "count", "verify", "exit", "timeout", "incomplete", "throw" })
            {
                Fake fake = new Fake { Mode = mode, Size = ok.Count, Baseline = profile.Files.Length - 1 };
                AvrOutcome outcome = null;
                try { outcome = BinExecution.Run(profile, "COM19", 115200, ok, root, fake, delegate(string line) { }, null); }
                catch (IOException) { if (mode != "throw") throw; }
                Check(outcome == null || (!outcome.Success && outcome.FirmwareVersion == null), "失败不报告版本完成 " + mode);
                if (Array.IndexOf(new string[] { "chip", "security", "missing-security", "capacity", "baseline", "verify-missing", "timeout", "incomplete", "throw" }, mode) >= 0)
                    Check(fake.Writes == 0, "前置检查失败不写入 " + mode);
                Check(!Directory.Exists(fake.Job), "失败清理 " + mode);
            }

            // A probe must use three calls with no write, and its third call, the baseline verify,
            // must carry the hard reset.
            Fake probe = new Fake { Baseline = profile.Files.Length - 1 };
            Check(BinExecution.Run(profile, "COM19", 115200, null, root, probe, delegate(string line) { }, null).Success &&
                probe.Writes == 0 && probe.Calls == 3, "连接仅三项读取/比对");
            Check(probe.Args[2].Contains("--after hard_reset"), "连接结束恢复应用运行");
            int max = 0;
            bool verify = false;
            Fake realAmount = new Fake { Size = ok.Count, Baseline = profile.Files.Length - 1 };
            BinExecution.Run(profile, "COM19", 115200, ok, root, realAmount, delegate(string line) { },
                delegate(UpgradeProgress p)
            {
                if (p.Stage == UpgradeStage.Writing) max = Math.Max(max, p.Percent);
                if (p.Stage == UpgradeStage.Verifying) verify = true;
            });
            // The fake prints only a 51 % line, so the highest Writing value must be 51.
            Check(max == 51 && verify != false, "真实写入百分比与校验阶段");

            Check(Detection.CapacityAtLeast("Detected flash size: 8MB", "2MB") &&
                !Detection.CapacityAtLeast("Detected flash size: Unknown", "2MB"),
                "配置容量与物理容量区分");
            Exception error = null;
            // Windows Forms needs an STA thread. The UI check waits up to 20000 ms, and an
            // exception caught on that thread is rethrown here.
            Thread thread = new Thread(delegate()
            {
                try { using (HubForm form = new HubForm(true, "cockpit")) form.AssertBinFlow(root); }
                catch (Exception ex) { error = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(20000)) throw new Exception("BIN UI timeout");
            if (error != null) throw error;
            Check(true, "BIN型号选择/占位/文件信息/完整版本日志/中英文");
            return count;
        }

        /// <summary>
        /// Scripted runner: records the job folder, the call count and the arguments. It chooses
        /// output by the action found in the arguments and by Mode, and sets exit code, timeout and
        /// incomplete flags per Mode.
        /// </summary>
        private sealed class Fake : IBackendRunner
        {
            public string Job;
            public int Calls;
            public int Writes;
            public int Size;
            public int Baseline;
            public string Mode = "ok";
            public bool Locked;
            public List<string> Args = new List<string>();
            public BackendResult Run(string exe, string args, string dir, int timeout,
                Action<string> output, Action<BackendProgress> progress)
            {
                Job = dir;
                Calls++;
                Args.Add(args);
                if (Mode == "throw") throw new IOException("offline injected failure");
                // The surrounding spaces match the action names only as separate arguments.
                bool write = args.Contains(" write_flash ");
                bool verify = args.Contains(" verify_flash ");
                if (args.Contains("get_security_info"))
                {
                    output(Mode == "chip" ? "Chip is ESP32-C3" : "Chip is ESP32-S3 (revision v0.2)");
                    output(Mode == "security" ? "Secure Boot: Enabled" : "Secure Boot: Disabled");
                    if (Mode != "missing-security") output("Flash Encryption: Disabled");
                }
                else if (args.Contains("flash_id"))
                    output(Mode == "capacity" ? "Detected flash size: 1MB" : "Detected flash size: 16MB");
                else if (write)
                {
                    Writes++;
                    // The write must target only the app offset 0x10000, with no bootloader or
                    // partition offsets and no force or erase flags.
                    Check(args.Contains("--flash_mode keep") && args.Contains(" 0x10000 ") &&
                        !args.Contains(" 0x0 ") && !args.Contains(" 0x8000 ") &&
                        !args.Contains("--force") && !args.Contains("erase"), "只写应用地址");
                    // Opening for write fails with IOException while BinExecution holds its
                    // read-only-share handle, which sets Locked.
                    try { using (File.Open(Path.Combine(dir, "application.bin"), FileMode.Open,
                        FileAccess.Write, FileShare.ReadWrite)) { } }
                    catch (IOException) { Locked = true; }
                    output("Writing at 0x00020000... ( 51 %)");
                    output("Wrote " + (Mode == "count" ? 1 : Size) + " bytes (12345 compressed) at 0x00010000");
                    if (Mode != "write-evidence") output("Hash of data verified.");
                    if (Mode == "write-error") output("A fatal error occurred: failed");
                }
                else if (verify)
                {
                    bool app = args.Contains("application.bin");
                    int lines = app ? 1 : Baseline;
                    // && binds tighter than ||, so this means an app verify in "verify" mode or a
                    // baseline verify in "baseline" mode.
                    if (app && Mode == "verify" || !app && Mode == "baseline")
                        output("-- verify FAILED (digest mismatch)");
                    else if (Mode != "verify-missing")
                        for (int i = 0; i < lines; i++) output("-- verify OK (digest matched)");
                }
                // Exit code 1 is returned only for a write in "exit" mode.
                return new BackendResult { ExitCode = Mode == "exit" && write ? 1 : 0, TimedOut = Mode == "timeout", OutputIncomplete = Mode == "incomplete" };
            }
        }
    }
}

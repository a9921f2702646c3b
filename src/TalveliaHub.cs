/*
 * Loads a project catalog embedded in the assembly, checks a user's firmware against it, and
 * builds the command lines and log checks for the two upgrade families, "avr" and "esp".
 * HubCatalog.Load yields ProjectProfile records. A HubSession holds the chosen project, port and
 * baud, and Import accepts firmware only after a passing detection, with ApprovedFirmware.Parse
 * checking its length, type and hash against the catalog's app record. HubPlan turns a profile
 * into uploader arguments, Detection and EspReport read the uploader output, and Components checks
 * helper files against a SHA256SUMS.txt beside them. Select, Invalidate and BeginDetection all
 * bump the session revision and drop both detection and firmware.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Web.Script.Serialization;

namespace TALVELIA {
    /// <summary>
    /// Offset is the flash address that HubPlan.Pair writes. Length and Sha256 are the expected
    /// file size and lowercase SHA-256 hex of the file at Path.
    /// </summary>
    sealed class FirmwareFile {
        public string Role { get; set; } public string Version { get; set; } public string Path { get; set; } public string Sha256 { get; set; }
        public int Offset { get; set; } public int Length { get; set; }
    }
    sealed class ProjectProfile {
        public string Id { get; set; } public string Name { get; set; } public string Family { get; set; } public string Hardware { get; set; }
        public string Group { get; set; } public string Status { get; set; } public string Note { get; set; }
        public bool Enabled { get; set; } public int[] Bauds { get; set; }
        public string Chip { get; set; } public string FlashSize { get; set; } public string FlashMode { get; set; } public string FlashFreq { get; set; }
        public int AppLimit { get; set; } public FirmwareFile[] Files { get; set; }
        /// <summary>
        /// Returns the first file whose Role is "app". A profile without one throws here, which
        /// also makes HubCatalog.Load fail for an enabled project with no app entry.
        /// </summary>
        public FirmwareFile App { get { foreach (FirmwareFile f in Files) if (f.Role == "app") return f;
            throw new InvalidOperationException("项目缺少应用固件。"); } }
        /// <summary>
        /// In a list, disabled projects show their Status after a separator.
        /// </summary>
        public override string ToString() { return Name + (Enabled ? "" : "  ·  " + Status); }
    }

    static class HubCatalog {
        public const string Version = "0.2.0";
        public const string CockpitEntry = "TALVELIA RC座舱项目";
        /// <summary>
        /// Reads the catalog JSON embedded as resource "TALVELIA.Catalog". Ids must be unique across
        /// all projects, including disabled ones. Disabled projects only need non-null Files and
        /// Bauds.
        /// </summary>
        public static ProjectProfile[] Load() {
            using (Stream embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("TALVELIA.Catalog"))
            using (StreamReader reader = new StreamReader(embedded, Encoding.UTF8)) {
                ProjectProfile[] projects = new JavaScriptSerializer().Deserialize<ProjectProfile[]>(reader.ReadToEnd());
                HashSet<string> identifiers = new HashSet<string>();
                foreach (ProjectProfile p in projects) {
                    // Runs for every project, disabled ones included. A repeated Id (HashSet.Add
                    // returns false), null Files or Bauds, or an enabled project with no baud
                    // rates fails the whole load.
                    if (!identifiers.Add(p.Id) || p.Files == null || p.Bauds == null || (p.Enabled && p.Bauds.Length == 0))
                        throw new IOException("项目目录不完整。");
                    if (!p.Enabled) continue;
                    if (p.Family != "avr" && p.Family != "esp") throw new IOException("未知升级协议。");
                    if (p.Family == "esp") {
                        if (p.Chip != "esp32s3" || !Regex.IsMatch(p.FlashMode ?? "", "^(qio|qout|dio|dout)$") ||
                            !Regex.IsMatch(p.FlashFreq ?? "", "^(80m|40m|26m|20m)$") || p.AppLimit <= 0)
                            throw new IOException("座舱升级参数不完整。");
                    }
                    // The hash must be exactly 64 lowercase hex digits, the form Product.Hash
                    // returns, so an uppercase catalog hash fails here instead of never matching
                    // later. Only esp projects compare the app length with AppLimit.
                    if (string.IsNullOrWhiteSpace(p.App.Version) || p.AppLimit <= 0 || p.App.Length <= 0 ||
                        (p.Family == "esp" && p.App.Length > p.AppLimit) ||
                        !Regex.IsMatch(p.App.Sha256 ?? "", "^[0-9a-f]{64}$")) throw new IOException("固件发行记录不完整。");
                }
                return projects;
            }
        }
        public static string Resolve(string root, string relative) {
            // Rejects rooted paths and any text containing "..", even inside a name such as
            // a..b.bin, before combining.
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains("..")) throw new IOException("项目文件路径不合法。");
            // Ending baseDir with a separator makes the prefix test exact: with root C:\Hub, a
            // path under C:\Hub2 does not start with C:\Hub\. Example: relative fw\app.bin gives
            // C:\Hub\fw\app.bin.
            string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(baseDir, relative));
            if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) throw new IOException("项目文件越界。");
            return path;
        }
        public static byte[] ReadVerified(string root, FirmwareFile f) {
            string path = Resolve(root, f.Path);
            // The size is compared with Length before reading, so a file of the wrong size is
            // refused without loading it.
            if (!File.Exists(path) || new FileInfo(path).Length != f.Length) throw new IOException("项目组件缺失或长度不符：" + f.Role);
            byte[] raw = File.ReadAllBytes(path);
            if (Product.Hash(raw) != f.Sha256) throw new IOException("项目组件损坏或被替换：" + f.Role);
            return raw;
        }
    }

    sealed class ApprovedFirmware {
        /// <summary>
        /// Holds a private copy of the bytes plus the project Id, version and hash they were
        /// approved for. Count is the HEX data byte count for avr and the file length for esp.
        /// </summary>
        private readonly byte[] bytes; public readonly string ProjectId, Hash, Version; public readonly int Count;
        private ApprovedFirmware(ProjectProfile p, byte[] raw, int count) { ProjectId = p.Id; Version = p.App.Version ?? ""; bytes = (byte[])raw.Clone(); Hash = Product.Hash(raw); Count = count; }
        /// <summary>
        /// Returns a fresh copy each time, so callers can change it without altering the approved
        /// bytes.
        /// </summary>
        public byte[] Snapshot() { return (byte[])bytes.Clone(); }
        public static ApprovedFirmware Parse(ProjectProfile p, string path, byte[] raw) {
            if (!p.Enabled) throw new InvalidOperationException("此项目仅归档，资料待确认，不能升级。");
            // The length must equal the catalog's app Length exactly, and the 4 MiB bound applies
            // on top of that.
            if (raw == null || raw.Length != p.App.Length || raw.Length > 4 * 1024 * 1024) throw new FormatException("固件长度与当前项目发行记录不符。");
            int count;
            if (p.Family == "avr") {
                if (!string.Equals(Path.GetExtension(path), ".hex", StringComparison.OrdinalIgnoreCase)) throw new FormatException("当前项目需要HEX文件。");
                // HexImage.Parse also holds addresses under Product.ApplicationLimit and throws on
                // any malformed record. Bytes counts data bytes, not file bytes.
                count = HexImage.Parse(raw).Bytes;
            } else {
                if (!string.Equals(Path.GetExtension(path), ".bin", StringComparison.OrdinalIgnoreCase)) throw new FormatException("当前项目需要BIN文件。");
                // Needs at least 24 bytes, fixed values at offsets 0, 12 and 13, and a size within
                // AppLimit.
                if (raw.Length < 24 || raw[0] != 0xE9 || raw[12] != 9 || raw[13] != 0 || raw.Length > p.AppLimit) throw new FormatException("不是此项目的有效应用镜像。");
                count = raw.Length;
            }
            // The hash is compared last, against the selected project's record, so a well-formed
            // image approved for another project is refused here.
            if (Product.Hash(raw) != p.App.Sha256) throw new FormatException("文件未匹配此项目已批准版本，禁止跨项目或导入未知文件。");
            return new ApprovedFirmware(p, raw, count);
        }
    }

    static class HubPlan {
        /// <summary>
        /// Shared by Avr and Esp. The project must be enabled, the port must be COM1 to COM99999
        /// with no leading zero, and baud must be one of the project's listed rates.
        /// </summary>
        public static void Validate(ProjectProfile p, string port, int baud) {
            if (!p.Enabled) throw new InvalidOperationException("此项目尚未开放升级。");
            if (!Regex.IsMatch(port ?? "", "^COM[1-9][0-9]{0,4}$")) throw new ArgumentException("请选择当前设备的COM端口。");
            if (Array.IndexOf(p.Bauds, baud) < 0) throw new ArgumentException("波特率不适用于当前项目。");
        }
        public static string Avr(ProjectProfile p, string port, int baud, string config, string image) {
            Validate(p, port, baud);
            if (p.Family != "avr") throw new ArgumentException("升级协议不匹配。");
            // Port and baud go in unquoted because Validate has already limited them to a COM name
            // and a listed integer. Config and the image path pass through Quote, which refuses
            // quotes and line breaks.
            string write = "-C " + UploadPlan.Quote(config) + " -p atmega328p -c arduino -P " + port + " -b " + baud.ToString(CultureInfo.InvariantCulture) + " -N -D -v";
            // With a null image the arguments end in -n and carry no -U operation, so no flash
            // write is requested. Otherwise the image is written as an Intel HEX file.
            return image == null ? write + " -n" : write + " -U " + UploadPlan.Quote("flash:w:" + image + ":i");
        }
        public static string Esp(ProjectProfile p, string port, int baud, bool auto, string action, string files) {
            Validate(p, port, baud);
            if (p.Family != "esp") throw new ArgumentException("升级协议不匹配。");
            if (action != "get_security_info" && action != "flash_id" && action != "verify_flash" && action != "write_flash") throw new ArgumentException("不允许此操作。");
            // auto replaces the catalog chip with "auto". Only write_flash ends with hard_reset;
            // the other three actions use no_reset.
            string command = "--chip " + (auto ? "auto" : p.Chip) + " --port " + port + " --baud " + baud.ToString(CultureInfo.InvariantCulture) +
                " --before default_reset --after " + (action == "write_flash" ? "hard_reset" : "no_reset") + " " + action;
            // verify_flash gets the catalog's mode, frequency and size, while write_flash passes
            // keep for all three.
            if (action == "verify_flash") command += " --flash_mode " + p.FlashMode + " --flash_freq " + p.FlashFreq + " --flash_size " + p.FlashSize;
            if (action == "write_flash") command += " --flash_mode keep --flash_freq keep --flash_size keep";
            // files is appended as given. Pair builds entries in the form 0x10000 "C:\fw\app.bin".
            return command + (string.IsNullOrEmpty(files) ? "" : " " + files);
        }
        public static string Pair(FirmwareFile f, string absolute) {
            if (!Path.IsPathRooted(absolute) || f.Offset < 0) throw new ArgumentException("镜像路径或地址不合法。");
            // Offset is written as lowercase hex after 0x, so Offset 65536 becomes 0x10000,
            // followed by the quoted absolute path.
            return "0x" + f.Offset.ToString("x", CultureInfo.InvariantCulture) + " " + UploadPlan.Quote(absolute);
        }
        public static string[] SortPorts(string[] names) {
            List<string> ports = new List<string>();
            foreach (string name in names) if (Regex.IsMatch(name, "^COM[1-9][0-9]{0,4}$")) ports.Add(name);
            // Sorts by the number after COM, so COM3 comes before COM10, the reverse of ordinal
            // string order. Names that fail the pattern, such as COM0 or LPT1, are dropped first,
            // so int.Parse always sees at most five digits.
            ports.Sort((a, b) => int.Parse(a.Substring(3)).CompareTo(int.Parse(b.Substring(3))));
            return ports.ToArray();
        }
    }

    static class Detection {
        /// <summary>
        /// Needs exit code 0, a device signature line in either the 0x1e950f or the spaced 1e 95 0f
        /// form, and none of the Fatal phrases anywhere in the log.
        /// </summary>
        public static bool Avr(string log, int exit) { return exit == 0 && Regex.IsMatch(log ?? "", @"device signature\s*=\s*(?:0x1e950f\b|1e[ \t]+95[ \t]+0f\b)", RegexOptions.IgnoreCase) && !Fatal(log); }
        public static bool Security(string log, int exit) {
            // Passes only when the log names an ESP32-S3, shows both Secure Boot and Flash
            // Encryption as Disabled, and shows neither as Enabled.
            return exit == 0 && Regex.IsMatch(log ?? "", @"Chip is ESP32-S3\b") && Regex.IsMatch(log, @"Secure Boot:\s*Disabled\b") &&
                Regex.IsMatch(log, @"Flash Encryption:\s*Disabled\b") && !Regex.IsMatch(log, @"(?:Secure Boot|Flash Encryption):\s*Enabled\b") && !Fatal(log);
        }
        public static bool Capacity(string log, int exit, string size) { return exit == 0 && Regex.IsMatch(log ?? "", @"Detected flash size:\s*" + Regex.Escape(size) + @"\b", RegexOptions.IgnoreCase) && !Fatal(log); }
        /// <summary>
        /// Compares megabyte counts: a log reporting 16MB passes a minimum of 8MB. A minimum not in
        /// the form NMB, or 0MB, always fails. Unlike Capacity, it does not take an exit code.
        /// </summary>
        public static bool CapacityAtLeast(string log, string minimum) {
            Match detected = Regex.Match(log ?? "", @"Detected flash size:\s*([0-9]+)MB\b", RegexOptions.IgnoreCase);
            Match required = Regex.Match(minimum ?? "", "^([0-9]+)MB$");
            int actual, required_mb;
            return detected.Success && required.Success && int.TryParse(detected.Groups[1].Value, out actual) &&
                int.TryParse(required.Groups[1].Value, out required_mb) && actual >= required_mb && required_mb > 0 && !Fatal(log);
        }
        /// <summary>
        /// The count of digest-matched lines must equal expected exactly, so with two images both
        /// must match, and a third match also fails.
        /// </summary>
        public static bool Verify(string log, int exit, int expected) { return exit == 0 && !Fatal(log) && Regex.Matches(log ?? "", @"-- verify OK \(digest matched\)").Count == expected; }
        /// <summary>
        /// Case-insensitive phrase search. Any match anywhere in the text counts, and EspReport
        /// applies it to each line.
        /// </summary>
        public static bool Fatal(string log) { return Regex.IsMatch(log ?? "", @"fatal error|error:|verify FAILED|digest mismatch|verification error|verification mismatch|content mismatch|invalid device signature|signature mismatch", RegexOptions.IgnoreCase); }
    }

    sealed class EspReport {
        /// <summary>
        /// Feed is called once per output line. Failed, Written and Verified only ever turn on, and
        /// Progress never goes down.
        /// </summary>
        public bool Written, Verified, Failed; public string Stage = "连接设备"; public int Progress;
        public void Feed(string line) {
            if (line == null) return;
            Failed |= Detection.Fatal(line);
            if (line.Contains("Writing at")) Stage = "正在写入固件";
            if (Regex.IsMatch(line, @"Wrote [1-9][0-9]* bytes")) Written = true;
            if (line.Contains("Hash of data verified.")) { Verified = true; Progress = 99; Stage = "写入校验完成"; }
            Match match = Regex.Match(line, @"\(([0-9]{1,3}) %\)");
            int value;
            if (match.Success && int.TryParse(match.Groups[1].Value, out value) && value <= 100)
                Progress = Math.Max(Progress, value * 90 / 100);
        }
        /// <summary>
        /// Needs a zero exit, at least one Wrote line with a nonzero count, a verified hash line
        /// and no fatal line.
        /// </summary>
        public bool Success(int exit) { return exit == 0 && Written && Verified && !Failed; }
    }

    static class Components {
        /// <summary>
        /// Every non-blank line of SHA256SUMS.txt beside the file must be a 64-digit lowercase
        /// hash, two spaces and a bare filename. Each listed file is hashed, and the requested file
        /// must itself be listed, so any bad or missing entry fails the whole call.
        /// </summary>
        public static string Checked(string root, string relative) {
            string path = HubCatalog.Resolve(root, relative);
            string sums = Path.Combine(Path.GetDirectoryName(path), "SHA256SUMS.txt");
            if (!File.Exists(sums)) throw new IOException("升级组件不完整，请完整解压。");
            bool self = false;
            foreach (string line in File.ReadAllLines(sums)) {
                if (line.Trim().Length == 0) continue;
                string[] parts = line.Split(new[] { "  " }, StringSplitOptions.None);
                // Splitting on two spaces means a line with a single space, or a name containing
                // two spaces, does not give exactly two parts and is refused.
                if (parts.Length != 2 || !Regex.IsMatch(parts[0], "^[0-9a-f]{64}$") || Path.GetFileName(parts[1]) != parts[1] || parts[1].Contains("..")) throw new IOException("组件校验表不合法。");
                string item = Path.Combine(Path.GetDirectoryName(path), parts[1]);
                if (!File.Exists(item) || Product.Hash(File.ReadAllBytes(item)) != parts[0]) throw new IOException("升级组件损坏：" + parts[1]);
                self |= parts[1] == Path.GetFileName(path);
            }
            if (!self) throw new IOException("升级组件未列入校验表。");
            return path;
        }
    }

    /// <summary>
    /// Revision acts as a token. Example: BeginDetection returns 5, then the user picks another
    /// port (Revision 6) before the old probe finishes. CompleteDetection(5, true) then returns
    /// false and Detected stays false.
    /// </summary>
    sealed class HubSession {
        public ProjectProfile Project { get; private set; }
        public string Port { get; private set; }
        public int Baud { get; private set; }
        public int Revision { get; private set; }
        public bool Detected { get; private set; }
        public ApprovedFirmware Firmware { get; private set; }
        public void Select(ProjectProfile project, string port, int baud) { Project = project; Port = port; Baud = baud; Invalidate(); }
        public void Invalidate() { Revision++; Detected = false; Firmware = null; }
        public int BeginDetection() { Invalidate(); if (Project == null) throw new InvalidOperationException("请先选择项目。"); HubPlan.Validate(Project, Port, Baud); return Revision; }
        public bool CompleteDetection(int revision, bool passed) { if (revision != Revision) return false; Detected = passed; Firmware = null; return passed; }
        /// <summary>
        /// Firmware is cleared before the checks, so a failed import never leaves an earlier file
        /// approved.
        /// </summary>
        public void Import(string path, byte[] raw) { Firmware = null; if (!Detected) throw new InvalidOperationException("请先连接设备。"); Firmware = ApprovedFirmware.Parse(Project, path, raw); }
        /// <summary>
        /// Also requires that the firmware was approved for the current project Id.
        /// </summary>
        public bool Ready() { return Detected && Firmware != null && Project != null && Project.Enabled && Firmware.ProjectId == Project.Id; }
    }
}

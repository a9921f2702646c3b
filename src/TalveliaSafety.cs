/*
 * Holds the fixed product constants and the checks for one approved HEX firmware. Product.Hash
 * gives the lowercase SHA-256 hex compared as plain text across the program. HexImage.Parse
 * validates an Intel HEX file and counts its data bytes. UploadPlan builds the uploader arguments
 * and refuses unapproved images, and UploadReport reads the uploader output line by line,
 * accepting a read-back only when its byte count equals the count given at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TALVELIA {
    static class Product {
        public const string ToolVersion = "0.1.0";
        public const string FirmwareVersion = "V1.1 / 2026W42 / 20261013";
        public const string FirmwareHash =
            "ef2a28bc5e158f43107f73fc33d418fd26e220ae60ef9daab17ce5993350bdfc";
        public const int ApplicationLimit = 30 * 1024; // End of 32 KB minus bootloader.
        public const int Baud = 57600;
        /// <summary>
        /// Returns 64 lowercase hex digits with no separators.
        /// </summary>
        public static string Hash(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    sealed class HexImage {
        private readonly byte[] source;
        public readonly int Bytes, HighestAddress;
        public readonly string Hash;
        private HexImage(byte[] raw, int count, int high) {
            source = (byte[])raw.Clone(); Bytes = count; HighestAddress = high; Hash = Product.Hash(raw);
        }
        public byte[] Snapshot() { return (byte[])source.Clone(); }
        /// <summary>
        /// Compares the hash of the whole file text, so a HEX with the same data but different line
        /// endings is not approved.
        /// </summary>
        public bool Approved { get { return Hash == Product.FirmwareHash; } }

        public static HexImage Parse(byte[] raw) {
            if (raw == null || raw.Length == 0 || raw.Length > 512 * 1024) throw new FormatException("固件文件为空或过大。");
            foreach (byte b in raw) if (b > 127) throw new FormatException("HEX必须为ASCII文本。");
            // Splitting on both CR and LF with empty entries removed accepts CRLF, LF or CR
            // endings.
            string[] rows = Encoding.ASCII.GetString(raw).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool eofSeen = false; long segment = 0; int count = 0, high = -1;
            HashSet<int> used = new HashSet<int>();
            foreach (string rowText in rows) {
                string row = rowText.Trim();
                if (row.Length == 0) continue;
                if (eofSeen) throw new FormatException("HEX结束记录之后仍有内容。");
                // The shortest record is a colon plus five bytes as ten hex digits (count, two
                // address bytes, type, checksum), so it has 11 characters and an odd total length.
                if (row.Length < 11 || row[0] != ':' || ((row.Length - 1) % 2) != 0) throw new FormatException("HEX记录格式错误。");
                byte[] item = new byte[(row.Length - 1) / 2];
                int sum = 0;
                for (int i = 0; i < item.Length; i++) {
                    if (!byte.TryParse(row.Substring(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out item[i]))
                        throw new FormatException("HEX包含非法字符。");
                    sum += item[i];
                }
                // The count byte must fit the row, so a count of 16 needs 21 bytes. All bytes, the
                // checksum included, must sum to 0 modulo 256.
                if (item.Length != item[0] + 5 || (sum & 255) != 0) throw new FormatException("HEX长度或校验和错误。");
                int offset = (item[1] << 8) | item[2], length = item[0];
                switch (item[3]) {
                case 0:
                    for (int i = 0; i < length; i++) {
                        // segment comes from the last type 2 or 4 record. Each address must stay
                        // below Product.ApplicationLimit and may appear only once.
                        long address = segment + offset + i;
                        if (address < 0 || address >= Product.ApplicationLimit) throw new FormatException("HEX越过应用区，禁止覆盖Bootloader。");
                        if (!used.Add((int)address)) throw new FormatException("HEX有重叠地址。");
                        count++; high = Math.Max(high, (int)address);
                    }
                    break;
                case 1:
                    if (length != 0 || offset != 0) throw new FormatException("HEX结束记录错误。"); eofSeen = true; break;
                case 2: case 4:
                    if (length != 2 || offset != 0) throw new FormatException("HEX地址记录错误。");
                    // Type 2 multiplies the value by 16 and type 4 by 65536. For example, type 2
                    // with 10 00 gives 4096 * 16 = 65536, so any data record after it fails the
                    // limit.
                    segment = (((uint)item[4] << 8) | item[5]) * (item[3] == 2 ? 16L : 65536L); break;
                case 3: case 5:
                    // Start-address records are checked for shape and otherwise ignored.
                    if (length != 4 || offset != 0) throw new FormatException("HEX入口记录错误。"); break;
                default: throw new FormatException("不支持的HEX记录类型。");
                }
            }
            // Needs an end record, at least one data byte, and data at address 0.
            if (!eofSeen || count == 0 || !used.Contains(0)) throw new FormatException("HEX缺少结束记录或复位入口。");
            return new HexImage(raw, count, high);
        }
    }

    static class UploadPlan {
        public static string Quote(string text) {
            // Reject quotes and line breaks rather than letting an unusual file path alter the
            // avrdude command. No artificial filename or path length restriction is applied.
            if (string.IsNullOrEmpty(text) || text.IndexOf('"') >= 0 || text.IndexOf('\r') >= 0 || text.IndexOf('\n') >= 0) throw new ArgumentException("参数不合法。");
            return "\"" + text + "\"";
        }
        /// <summary>
        /// Unlike HubPlan.Avr, this uses the fixed Product.Baud and always writes. Both paths must
        /// be absolute.
        /// </summary>
        public static string Arguments(string port, string config, string snapshot) {
            if (port == null || !Regex.IsMatch(port, "^COM[1-9][0-9]{0,4}$", RegexOptions.CultureInvariant))
                throw new ArgumentException("请选择有效的COM端口。");
            if (!Path.IsPathRooted(config) || !Path.IsPathRooted(snapshot)) throw new ArgumentException("文件路径必须是绝对路径。");
            return "-C " + Quote(config) + " -p atmega328p -c arduino -P " + port + " -b " + Product.Baud +
                " -D -v -U " + Quote("flash:w:" + snapshot + ":i");
        }
        /// <summary>
        /// The image check comes first, so an unapproved file fails whether or not the user has
        /// confirmed.
        /// </summary>
        public static void RequireApproved(HexImage image, bool confirmed) {
            if (image == null || !image.Approved) throw new InvalidOperationException("固件不匹配当前DAYAW正式版本。诊断版和其他固件不能导入。");
            if (!confirmed) throw new InvalidOperationException("请先确认电机、外部供电已断开，并松开按钮。");
        }
    }

    sealed class UploadReport {
        public bool Written, Verified, Fatal; public string Stage = "等待连接";
        /// <summary>
        /// Until a writing line moves Stage off its starting value, percentages are ignored.
        /// </summary>
        private readonly int expectedBytes; public int Progress;
        public UploadReport(int bytes) { expectedBytes = bytes; }
        public void Feed(string line) {
            if (string.IsNullOrEmpty(line)) return;
            string normalized = line.ToLowerInvariant();
            // Match the specific fatal diagnostics emitted by the supported avrdude path.
            // Do not treat expected flash page size, erase/write, or verify lines as errors.
            if (normalized.Contains("error:") || normalized.Contains("verification error") ||
                normalized.Contains("verification mismatch") || normalized.Contains("signature mismatch") ||
                normalized.Contains("content mismatch")) Fatal = true;
            if (normalized.Contains("writing") || normalized.Contains("write flash")) Stage = "正在写入固件";
            // A read bar before writing starts is the signature read, not the read-back.
            if (Stage != "等待连接" && (normalized.Contains("verifying") || normalized.Contains("reading on-chip flash") ||
                normalized.Contains("reading |"))) Stage = "正在回读校验";
            // Written turns on at the write-start line (with an optional parenthesised note) or at
            // the bytes-of-flash-written summary.
            Match writeStart = Regex.Match(normalized, @"\bwriting ([1-9][0-9]*) bytes? (?:\([^)]*\) )?to flash\b");
            if (Regex.IsMatch(normalized, @"\b[1-9][0-9]* bytes of flash written\b") || writeStart.Success) Written = true;
            Match verified = Regex.Match(normalized, @"\b([1-9][0-9]*) bytes of flash verified\b");
            int count;
            // A verified line with a different count, such as 1000 when 1024 were expected, leaves
            // Verified false.
            if (verified.Success && int.TryParse(verified.Groups[1].Value, out count) && count == expectedBytes) {
                Verified = true; Stage = "校验完成"; Progress = 99;
            }
            Match percent = Regex.Match(normalized, @"\b([0-9]{1,3})%", RegexOptions.CultureInvariant);
            int progress;
            if (Stage != "等待连接" && percent.Success && int.TryParse(percent.Groups[1].Value, out progress) && progress <= 100) {
                // Writing maps 0–100% to 0–49 and verifying to 50–99, so 100% while verifying
                // gives 99; bars before writing starts are not counted. Math.Max keeps the bar
                // from moving back.
                int mapped = Stage == "正在回读校验" ? 50 + progress * 49 / 100 : progress * 49 / 100;
                Progress = Math.Max(Progress, mapped);
            }
        }
        /// <summary>
        /// Needs exit 0, a write line, a verified line with the expected count and no fatal line.
        /// </summary>
        public bool Success(int exitCode) { return exitCode == 0 && Written && Verified && !Fatal; }
        /// <summary>
        /// Checks the categories in a fixed order and returns the first match, so a log with both
        /// timeout and signature text gets the no-response message. Anything unmatched gets the
        /// generic not-completed message.
        /// </summary>
        public static string Explain(string log) {
            string lower = (log ?? "").ToLowerInvariant();
            if (lower.Contains("access is denied") || lower.Contains("access denied") || lower.Contains("permission denied")) return "端口被占用或没有访问权限。关闭串口监视器、XLoader等软件后重试。";
            if (lower.Contains("can't open device") || lower.Contains("cannot open") || lower.Contains("no such file")) return "无法打开设备端口。检查USB数据线、驱动与当前COM号。";
            if (lower.Contains("not in sync") || lower.Contains("programmer is not responding") || lower.Contains("timeout")) return "设备没有按当前升级协议响应。检查连接；不要自行改参数，请保留日志联系售后。";
            if (lower.Contains("signature")) return "设备型号或芯片签名不匹配。已禁止跳过签名检查。";
            if (lower.Contains("verification") || lower.Contains("content mismatch")) return "写入后的回读校验未通过。不要连接电机运行，请重新升级或联系售后。";
            return "升级未完成，不能视为成功。请保存日志；电机保持断开，联系售后。";
        }
    }
}

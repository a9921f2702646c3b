// Stand-in for esptool 4.12, which cannot be had here. It takes the arguments that HubPlan.Esp
// builds and works on a simulated ESP32-S3 board: a file named after the port (COM7) in the folder
// TALVELIA_DEVICES (default: TALVELIA_devices in the temp folder) holding the board's whole flash.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

static class Esptool
{
    const int MiB = 1024 * 1024;

    static int Main(string[] args)
    {
        string chip = "auto", port = null, after = "hard_reset", action = null;
        List<string> rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (action == null && args[i] == "--chip") chip = args[++i];
            else if (action == null && args[i] == "--port") port = args[++i];
            else if (action == null && args[i] == "--after") after = args[++i];
            else if (action == null && (args[i] == "--baud" || args[i] == "--before")) i++;
            else if (action == null) action = args[i];
            else if (args[i].StartsWith("--flash_")) i++;
            else rest.Add(args[i]);
        }
        Console.WriteLine("esptool stand-in (for esptool v4.12.0)");
        Console.WriteLine("Serial port " + port);
        string board = Path.Combine(Environment.GetEnvironmentVariable("TALVELIA_DEVICES") ??
            Path.Combine(Path.GetTempPath(), "TALVELIA_devices"), port ?? "");
        if (port == null || !File.Exists(board)) return Fatal("Could not open " + port + ", the port doesn't exist");
        long size = new FileInfo(board).Length;
        Console.WriteLine("Connecting....");
        // Only a board whose flash is a whole number of MiB is an ESP32-S3; any other gives no answer.
        if (size < MiB || size % MiB != 0) return Fatal("Failed to connect to ESP32-S3: No serial data received.");
        if (chip != "auto" && chip != "esp32s3") return Fatal("This chip is ESP32-S3, not " + chip + ".");
        Console.WriteLine("Chip is ESP32-S3 (QFN56)");
        int status;
        switch (action)
        {
            case "get_security_info":
                Console.WriteLine("Secure Boot: Disabled");
                Console.WriteLine("Flash Encryption: Disabled");
                status = 0; break;
            case "flash_id":
                Console.WriteLine("Detected flash size: " + size / MiB + "MB");
                status = 0; break;
            case "verify_flash": status = Verify(board, rest); break;
            case "write_flash": status = Write(board, size, rest); break;
            default: return Fatal("unknown command " + action);
        }
        if (status == 0) Console.WriteLine(after == "hard_reset" ? "Hard resetting via RTS pin..." : "Staying in bootloader.");
        return status;
    }

    static int Fatal(string message)
    {
        Console.WriteLine("A fatal error occurred: " + message);
        return 2;
    }

    /// <summary>Address and file pairs, such as 0x10000 "C:/job/application.bin".</summary>
    static List<KeyValuePair<long, string>> Pairs(List<string> rest)
    {
        List<KeyValuePair<long, string>> pairs = new List<KeyValuePair<long, string>>();
        for (int i = 0; i + 1 < rest.Count; i += 2)
            pairs.Add(new KeyValuePair<long, string>(long.Parse(rest[i].Substring(2), NumberStyles.HexNumber), rest[i + 1]));
        return pairs;
    }

    static byte[] Read(string board, long address, int length)
    {
        using (FileStream flash = File.OpenRead(board))
        {
            byte[] data = new byte[length];
            flash.Position = address;
            int read = 0, step;
            while (read < length && (step = flash.Read(data, read, length - read)) > 0) read += step;
            return data;
        }
    }

    static int Verify(string board, List<string> rest)
    {
        bool failed = false;
        foreach (KeyValuePair<long, string> pair in Pairs(rest))
        {
            byte[] file = File.ReadAllBytes(pair.Value);
            Console.WriteLine(string.Format("Verifying 0x{0:x} ({0}) bytes @ 0x{1:x8} in flash against {2}...", file.Length, pair.Key, pair.Value));
            bool same = file.SequenceEqual(Read(board, pair.Key, file.Length));
            Console.WriteLine(same ? "-- verify OK (digest matched)" : "-- verify FAILED (digest mismatch)");
            failed |= !same;
        }
        return failed ? Fatal("Verify failed.") : 0;
    }

    static int Write(string board, long size, List<string> rest)
    {
        foreach (KeyValuePair<long, string> pair in Pairs(rest))
        {
            byte[] file = File.ReadAllBytes(pair.Value);
            if (pair.Key + file.Length > size)
                return Fatal(string.Format("File {0} (length {1}) at offset {2} will not fit in {3}MB flash.", pair.Value, file.Length, pair.Key, size / MiB));
            using (FileStream flash = new FileStream(board, FileMode.Open, FileAccess.Write))
                for (int done = 0; done < file.Length; done += 4096)
                {
                    int block = Math.Min(4096, file.Length - done);
                    flash.Position = pair.Key + done;
                    flash.Write(file, done, block);
                    Console.WriteLine(string.Format("Writing at 0x{0:x8}... ({1} %)", pair.Key + done, (done + block) * 100 / file.Length));
                }
            Console.WriteLine(string.Format("Wrote {0} bytes at 0x{1:x8}.", file.Length, pair.Key));
            if (!file.SequenceEqual(Read(board, pair.Key, file.Length))) return Fatal("MD5 of file does not match data in flash!");
            Console.WriteLine("Hash of data verified.");
        }
        return 0;
    }
}

// Stand-in for AVRDUDE 8.3, which cannot be had here. It takes the arguments that HubPlan.Avr
// builds and works on a simulated ATmega328P board: a file named after the port (COM5) in the
// folder TALVELIA_DEVICES (default: TALVELIA_devices in the temp folder) holding the board's flash.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

static class Avrdude
{
    static int Main(string[] args)
    {
        string conf = Environment.GetEnvironmentVariable("AVRDUDE_CONF"), part = null, port = null, update = null;
        bool noWrite = false, noErase = false;
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "-C": conf = value; i++; break;
                case "-p": part = value; i++; break;
                case "-P": port = value; i++; break;
                case "-U": update = value; i++; break;
                case "-c": case "-b": i++; break;
                case "-n": noWrite = true; break;
                case "-D": noErase = true; break;
            }
        }
        string id = null, desc = null, signature = null; int size = 0;
        // The configuration holds part blocks; each block's id, desc, signature and flash size
        // are read, and the block whose id is the -p part is kept.
        foreach (string line in File.ReadAllLines(conf))
        {
            Match field = Regex.Match(line, @"^\s*(id|desc|signature|size)\s*=\s*""?([^"";]*)""?;");
            if (!field.Success) continue;
            string name = field.Groups[1].Value, text = field.Groups[2].Value.Trim();
            if (name == "id") { if (id == part) break; id = text; desc = signature = null; size = 0; }
            else if (name == "desc") desc = text;
            else if (name == "signature") signature = text.Replace("0x", "").ToUpperInvariant();
            else size = int.Parse(text, CultureInfo.InvariantCulture);
        }
        if (id != part || signature == null || size <= 0) return Fail("part " + part + " is not defined in " + conf);
        string board = Path.Combine(Environment.GetEnvironmentVariable("TALVELIA_DEVICES") ??
            Path.Combine(Path.GetTempPath(), "TALVELIA_devices"), port ?? "");
        if (port == null || !File.Exists(board)) return Fail("cannot open port " + port + ": no such file or directory");
        byte[] flash = File.ReadAllBytes(board);
        // A board whose flash is not this part's size is of another kind and gives no answer.
        if (flash.Length != size) return Fail("programmer is not responding; not in sync on " + port);
        Console.Error.WriteLine("avrdude: AVR device initialized and ready to accept instructions");
        Bar("Reading");
        Console.Error.WriteLine("avrdude: Device signature = " + signature + " (" + desc + ")");
        if (noWrite || update == null) { Console.Error.WriteLine("avrdude: no-write mode, flash left as it is"); return 0; }
        Match operation = Regex.Match(update, "^flash:w:(.+):i$");
        if (!operation.Success) return Fail("unsupported memory operation " + update);
        SortedDictionary<int, byte> image;
        try { image = ReadHex(operation.Groups[1].Value, size); }
        catch (FormatException error) { return Fail(error.Message); }
        if (!noErase) for (int i = 0; i < flash.Length; i++) flash[i] = 0xFF;
        Console.Error.WriteLine("avrdude: writing " + image.Count + " bytes to flash");
        Bar("Writing");
        foreach (KeyValuePair<int, byte> item in image) flash[item.Key] = item.Value;
        File.WriteAllBytes(board, flash);
        Console.Error.WriteLine("avrdude: " + image.Count + " bytes of flash written");
        Console.Error.WriteLine("avrdude: verifying flash memory against " + operation.Groups[1].Value);
        Bar("Reading");
        byte[] back = File.ReadAllBytes(board);
        foreach (KeyValuePair<int, byte> item in image)
            if (back[item.Key] != item.Value)
                return Fail(string.Format("verification mismatch at 0x{0:x4}: device 0x{1:x2} != file 0x{2:x2}", item.Key, back[item.Key], item.Value));
        Console.Error.WriteLine("avrdude: " + image.Count + " bytes of flash verified");
        Console.Error.WriteLine("avrdude done.  Thank you.");
        return 0;
    }

    static int Fail(string message)
    {
        Console.Error.WriteLine("avrdude error: " + message);
        return 1;
    }

    /// <summary>A progress bar of 50 marks, each written as it is reached.</summary>
    static void Bar(string stage)
    {
        Console.Error.Write(stage + " | ");
        for (int i = 0; i < 50; i++) { Console.Error.Write('#'); Console.Error.Flush(); }
        Console.Error.WriteLine(" | 100% 0.01s");
    }

    /// <summary>Intel HEX records 00 (data), 01 (end), 02/04 (segment/linear base), 03/05 (start).</summary>
    static SortedDictionary<int, byte> ReadHex(string path, int size)
    {
        SortedDictionary<int, byte> image = new SortedDictionary<int, byte>();
        long baseAddress = 0;
        foreach (string text in File.ReadAllLines(path))
        {
            string line = text.Trim();
            if (line.Length == 0) continue;
            if (line.Length < 11 || line[0] != ':' || line.Length % 2 == 0) throw new FormatException("invalid record in " + path);
            byte[] record = new byte[(line.Length - 1) / 2];
            int sum = 0;
            for (int i = 0; i < record.Length; i++) { record[i] = byte.Parse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber); sum += record[i]; }
            if (record.Length != record[0] + 5 || (sum & 0xFF) != 0) throw new FormatException("checksum or length error in " + path);
            int offset = (record[1] << 8) | record[2];
            switch (record[3])
            {
                case 0:
                    for (int i = 0; i < record[0]; i++)
                    {
                        long address = baseAddress + offset + i;
                        if (address >= size) throw new FormatException(string.Format("address 0x{0:x} is out of flash range", address));
                        image[(int)address] = record[4 + i];
                    }
                    break;
                case 1: return image;
                case 2: baseAddress = ((record[4] << 8) | record[5]) * 16L; break;
                case 4: baseAddress = ((record[4] << 8) | record[5]) * 65536L; break;
            }
        }
        throw new FormatException("no end record in " + path);
    }
}

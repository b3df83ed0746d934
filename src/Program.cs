/*
 * Converts macro text to stored bytes and back, packs several macros into one fixed-size buffer,
 * and self-tests that codec, the bundled layout and keycode files, profile save and load, and
 * keyboard transfers against an in-memory device. Encode is the single validator: Decode
 * re-encodes the text it rebuilds, and Pack encodes each macro before placing it. The fake device
 * records its writes so the tests can check their order and recovery after failures.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DuckyManager;

public static class MacroCodec
{
    /// <summary>
    /// Printable ASCII is stored as its own byte, while braces groups, newlines, tabs and umlauts
    /// become 3-byte key events (1, operation, code) with operation 1 tap, 2 press and 3 release;
    /// waits become 1, 4, decimal digits, then 124. The 4096 limit counts input characters, not
    /// output bytes.
    /// </summary>
    public static byte[] Encode(string text)
    {
        if (text.Length > 4096) throw new InvalidDataException("Macro is too long.");

        var output = new List<byte>();
        void Key(byte operation, byte code) =>
            output.AddRange([1, operation, code]);

        // Keys pressed with {down:...} and not yet released; consulted by up, by shortcuts and
        // once more at the end.
        var held = new HashSet<byte>();
        // Running total across all waits, so many small waits cannot add up past 5000 ms.
        var blockedMilliseconds = 0;
        for (var index = 0; index < text.Length;)
        {
            var character = text[index];
            // A doubled brace is a literal {, stored as its ASCII byte 123, which Decode turns
            // back into {{.
            if (character == '{' && index + 1 < text.Length && text[index + 1] == '{')
            {
                output.Add(123);
                index += 2;
            }
            else if (character == '{')
            {
                var close = text.IndexOf('}', index + 1);
                if (close < 0) throw new InvalidDataException("Missing } in macro.");

                var content = text[(index + 1)..close];
                index = close + 1;
                var parts = content.Split(':', 2);
                var command = parts[0].ToLowerInvariant();
                if (parts.Length == 2 && command == "wait")
                {
                    // The sum grows only after the value parsed and lies in 0-1000; six
                    // {wait:1000} pass five times and throw on the sixth at 6000 ms.
                    if (!int.TryParse(parts[1], out var milliseconds)
                        || milliseconds is < 0 or > 1000
                        || (blockedMilliseconds += milliseconds) > 5000)
                        throw new InvalidDataException(
                            "Waits must be 0-1000 ms each and at most 5000 ms in total.");

                    output.AddRange([1, 4]);
                    // The parsed number is re-formatted, so stored digits are canonical rather
                    // than the text as typed.
                    output.AddRange(Encoding.ASCII.GetBytes(milliseconds.ToString()));
                    output.Add(124);
                    continue;
                }

                if (parts.Length == 2 && (command is "tap" or "down" or "up"))
                {
                    var code = KeyCodes.Basic(parts[1]);
                    // HashSet Add and Remove return false for a second press or for releasing a
                    // key not held, which these checks rely on.
                    if (command == "down" && !held.Add(code))
                        throw new InvalidDataException("Key already held in macro.");
                    if (command == "up" && !held.Remove(code))
                        throw new InvalidDataException("Key released without being held.");

                    Key(command == "tap" ? (byte)1 : command == "down" ? (byte)2 : (byte)3, code);
                    continue;
                }

                // Any other group is a shortcut of at most five distinct keys joined by +, none of
                // them currently held.
                var codes = content.Split('+').Select(KeyCodes.Basic).ToArray();
                if (codes.Length > 5 || codes.Distinct().Count() != codes.Length || codes.Any(held.Contains))
                    throw new InvalidDataException("Invalid shortcut.");

                // Presses all but the last key, taps the last, then releases the pressed keys in
                // reverse order; {Ctrl+C} gives 1,2,0xE0, 1,1,0x06, 1,3,0xE0 as the self-test
                // asserts.
                foreach (var code in codes[..^1]) Key(2, code);
                Key(1, codes[^1]);
                foreach (var code in codes[..^1].Reverse()) Key(3, code);
            }
            else if (character == '\r')
            {
                // Dropped so a CRLF line ending gives a single newline tap.
                index++;
            }
            else if (character == '\n') { Key(1, 40); index++; }
            else if (character == '\t') { Key(1, 43); index++; }
            else if (character is >= ' ' and <= '~') { output.Add((byte)character); index++; }
            else if ("äöüßÄÖÜ".Contains(character))
            {
                // Uppercase umlauts wrap the tap in a press and release of code 225; ß is
                // lowercase and reaches 45 through the default arm without it.
                var shift = char.IsUpper(character);
                var code = char.ToLowerInvariant(character) switch
                {
                    'ä' => 52, 'ö' => 51, 'ü' => 47, _ => 45
                };
                if (shift) Key(2, 225);
                Key(1, (byte)code);
                if (shift) Key(3, 225);
                index++;
            }
            else throw new InvalidDataException("Unsupported macro character. Use a named key or shortcut.");
        }

        // Text such as {down:Ctrl} alone fails here.
        if (held.Count != 0) throw new InvalidDataException("Every key held with {down:...} needs a matching {up:...}.");
        return output.ToArray();
    }

    /// <summary>
    /// Rebuilds editable text from one stored macro, stopping at the first 0 byte or the span's
    /// end: key events come back as groups with the raw code in hex, waits as {wait:N}, byte 123 as
    /// {{ and other printable bytes as themselves. Any other byte throws InvalidDataException.
    /// </summary>
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        var text = new StringBuilder();
        for (var index = 0; index < bytes.Length; index++)
        {
            var value = bytes[index];
            if (value == 0) break;
            if (value == 1)
            {
                if (++index >= bytes.Length) throw new InvalidDataException("Truncated macro command.");
                var operation = bytes[index];
                if (operation is >= 1 and <= 3)
                {
                    if (++index >= bytes.Length) throw new InvalidDataException("Truncated macro key.");
                    text.Append('{')
                        .Append(operation == 2 ? "down:" : operation == 1 ? "tap:" : "up:")
                        .Append($"0x{bytes[index]:X2}")
                        .Append('}');
                }
                else if (operation == 4)
                {
                    var delay = new StringBuilder();
                    // Collects ASCII digits 48-57 and leaves index on the first non-digit, which
                    // must be the 124 terminator; the for loop's increment then steps past it.
                    // [1,4,'1','0'] ends before a terminator and [1,4,'1','0','A'] has the wrong
                    // one, so both throw.
                    while (++index < bytes.Length && bytes[index] is >= 48 and <= 57)
                        delay.Append((char)bytes[index]);
                    if (delay.Length == 0 || index >= bytes.Length || bytes[index] != 124)
                        throw new InvalidDataException("Invalid stored macro delay.");

                    text.Append("{wait:").Append(delay).Append('}');
                }
                else throw new InvalidDataException("Unsupported macro command.");
            }
            else if (value == 123) text.Append("{{");
            else if (value is >= 32 and <= 126) text.Append((char)value);
            else throw new InvalidDataException("Unsupported stored macro data.");
        }

        // The encoded result is discarded; stored bytes that decode but break Encode's rules throw
        // here instead of reaching the caller.
        Encode(text.ToString());
        return text.ToString();
    }

    /// <summary>
    /// Encodes each macro, ends it with a 0 byte and zero-fills the rest of the buffer. The total
    /// must stay below size, so at least one zero byte trails the data; sixteen "x" macros need 32
    /// bytes and are refused for size 16.
    /// </summary>
    public static byte[] Pack(string[] macros, int size)
    {
        var encoded = macros.SelectMany(m => Encode(m).Concat(new byte[] { 0 })).ToArray();
        if (encoded.Length >= size)
            throw new InvalidDataException($"Macros need {encoded.Length + 1} bytes but the keyboard has {size}.");

        var output = new byte[size];
        encoded.CopyTo(output, 0);
        return output;
    }
}

internal static class SelfTests
{
    /// <summary>
    /// Runs the checks in sequence and stops at the first failure, which escapes as an exception;
    /// the returned text counts the checks passed. Reject treats only InvalidDataException as the
    /// expected failure, so any other exception ends the run too.
    /// </summary>
    public static string Run()
    {
        var assertions = 0;
        void Check(bool ok, string name) { assertions++; if (!ok) throw new Exception("FAIL: " + name); }
        void Reject(Action action, string name)
        {
            var failed = false;
            try { action(); } catch (InvalidDataException) { failed = true; }
            Check(failed, name);
        }

        foreach (var sample in new[] { "Hello Z Y!", "{Ctrl+C}{wait:100}{Ctrl+V}", "äöüßÄÖÜ", "literal {{brace}", "{down:Ctrl}{tap:C}{up:Ctrl}" })
        {
            var encoded = MacroCodec.Encode(sample);
            // The re-encoded bytes must match exactly; the text can differ because Decode writes
            // keys as hex codes.
            Check(MacroCodec.Encode(MacroCodec.Decode(encoded)).SequenceEqual(encoded), "macro round trip");
        }
        Check(MacroCodec.Encode("{Ctrl+C}").SequenceEqual(new byte[] { 1, 2, 0xE0, 1, 1, 0x06, 1, 3, 0xE0 }), "Ctrl+C wire format");
        Check(MacroCodec.Encode("{wait:100}").SequenceEqual(new byte[] { 1, 4, (byte)'1', (byte)'0', (byte)'0', 124 }), "delay terminator");
        Reject(() => MacroCodec.Encode("{down:Ctrl}"), "held key rejected");
        Reject(() => MacroCodec.Encode("{wait:1001}"), "long blocking delay rejected");
        Reject(() => MacroCodec.Encode("{up:Ctrl}"), "unmatched release rejected");
        Reject(() => MacroCodec.Decode([1, 4, (byte)'1', (byte)'0']), "truncated stored delay rejected");
        Reject(() => MacroCodec.Decode([1, 4, (byte)'1', (byte)'0', (byte)'A']), "invalid delay separator rejected");
        Reject(() => MacroCodec.Pack(Enumerable.Repeat("x", 16).ToArray(), 16), "macro overflow rejected");

        var layout = JsonSerializer.Deserialize<KeySpec[]>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "layout.json")))!;
        Check(layout.Length == 109 && layout.Select(x => x.Index).Distinct().Count() == 109, "ISO key count and uniqueness");
        Check(layout.Any(x => x.Index == 65 && x.defaultCode == "KC_NUBS"), "ISO extra key");
        Check(layout.Any(x => x.Index == 60 && x.defaultCode == "KC_NUHS"), "ISO hash key");
        var profile = Profile.Default(layout);
        profile.Macros[0] = "{Ctrl+C}";
        var firmware = JsonSerializer.Deserialize<Dictionary<string, ushort>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "keycodes.json")))!;
        // Every built-in keycode except the MO( entries must equal its value in the bundled
        // keycodes.json table.
        foreach (var pair in KeyCodes.Qmk.Where(x => !x.Key.StartsWith("MO(")))
            Check(firmware[pair.Key] == pair.Value, "firmware keycode " + pair.Key);
        Check(profile.Keys[38] == 28 && profile.Keys[66] == 29, "German positional Y/Z");
        Check(profile.Keys[92] == 0x5221, "Fn layer remains accessible");
        Check(profile.Keys[158] == firmware["RM_TOGG"] && profile.Keys[209] == firmware["GU_TOGG"],
            "offline Fn shortcuts match firmware");

        // A unique temporary folder holds the saved profile and the backups written by Apply; the
        // finally block deletes it even when a check throws.
        var directory = Path.Combine(Path.GetTempPath(), "ducky-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var file = Path.Combine(directory, "profile.json");
            profile.Save(file);
            var copy = Profile.Read(file);
            Check(copy.Keys.SequenceEqual(profile.Keys) && copy.Macros.SequenceEqual(profile.Macros), "profile round trip");

            var keyboard = new FakeKeyboard();
            using var device = new KeyboardDevice();
            device.ConnectTest(keyboard.Exchange);
            Check(device.Connected && device.MacroSize == 800 && device.Effects.Count == 2, "versioned handshake");
            device.Apply(profile, directory);
            var loaded = device.Read();
            Check(loaded.Keys.SequenceEqual(profile.Keys), "keymap chunk upload and readback");
            Check(MacroCodec.Encode(loaded.Macros[0]).SequenceEqual(MacroCodec.Encode(profile.Macros[0])), "macro upload and readback");
            Check(Directory.GetFiles(directory, "before-*.json").Length == 1, "backup before writes");
            // The first recorded write must put 255 into the last macro byte, and a later write
            // must put 0 there.
            Check(keyboard.WriteOrder.First() == "macro:799:1:255"
                && keyboard.WriteOrder.Contains("macro:799:1:0"),
                "macro sentinel brackets upload");

            using var unknown = new KeyboardDevice();
            var wrong = new FakeKeyboard { WrongIdentity = true };
            var refused = false;
            try { unknown.ConnectTest(wrong.Exchange); } catch (IOException) { refused = true; }
            // An identity mismatch must raise IOException while connecting, leave the device
            // disconnected and record no writes.
            Check(refused && !unknown.Connected && wrong.WriteOrder.Count == 0, "unknown firmware cannot be written");

            using var failing = new KeyboardDevice();
            var fault = new FakeKeyboard { FailKeyWrite = true };
            failing.ConnectTest(fault.Exchange);
            refused = false;
            try { failing.Apply(profile, directory); } catch (IOException) { refused = true; }
            // A failed key write must disconnect the device, leave the last macro byte at 255 and
            // reach the fake exactly once.
            Check(refused && !failing.Connected && fault.Macros[^1] == 255, "interrupted transfer leaves macros disabled");
            Check(fault.KeyWriteCount == 1, "failed command not retried");

            using var interrupted = new KeyboardDevice();
            var macroFault = new FakeKeyboard { FailMacroWrite = true };
            interrupted.ConnectTest(macroFault.Exchange);
            refused = false;
            try { interrupted.Apply(profile, directory); } catch (IOException) { refused = true; }
            Check(refused && macroFault.Macros[^1] == 255, "partial macro command remains disabled");

            // Reconnecting to the partly written fake must still allow a read that reports the
            // incomplete upload with every macro empty.
            interrupted.ConnectTest(macroFault.Exchange);
            var recovered = interrupted.Read();
            Check(recovered.MacroUploadIncomplete && recovered.Macros.All(x => x == ""),
                "interrupted macros do not block recovery connection");

            macroFault.FailMacroWrite = false;
            // With the fault cleared, applying the saved profile again must restore the macros and
            // clear the incomplete flag.
            interrupted.Apply(profile, directory);
            var repaired = interrupted.Read();
            Check(!repaired.MacroUploadIncomplete
                && MacroCodec.Encode(repaired.Macros[0]).SequenceEqual(MacroCodec.Encode(profile.Macros[0])),
                "saved profile repairs interrupted macro storage");
        }
        finally
        {
            Directory.Delete(directory, true);
        }

        return $"PASS: {assertions} assertions. Simulated device only; no hardware commands sent.";
    }

    /// <summary>
    /// In-memory device: Exchange drops the report's first byte, reads a command byte, a big-endian
    /// offset, a count and data from byte 4 onward, fills the reply in place and returns it with a
    /// 0 byte prepended. The public flags inject identity or write failures.
    /// </summary>
    private sealed class FakeKeyboard
    {
        public bool WrongIdentity, FailKeyWrite, FailMacroWrite;
        public int KeyWriteCount;
        public byte[] Keys = new byte[1024], Macros = new byte[800];
        public List<string> WriteOrder = [];
        /// <summary>
        /// Values returned by command 8 and replaced by command 7 when byte 1 is 3; setting 4
        /// carries hue and saturation together.
        /// </summary>
        private byte brightness = 128, effect = 1, speed = 128, hue = 21, saturation = 200;
        public byte[] Exchange(byte[] report)
        {
            // Slicing copies the array, so the caller's report is untouched; offset and count are
            // decoded for every command though only reads and writes use them.
            var payload = report[1..];
            var offset = (payload[1] << 8) | payload[2];
            var count = payload[3];
            switch (payload[0])
            {
                case 1: payload[1] = 0; payload[2] = 13; break;
                case 17: payload[1] = 4; break;
                case 12: payload[1] = 16; break;
                case 13: payload[1] = 3; payload[2] = 32; break;
                case 18: Array.Copy(Keys, offset, payload, 4, count); break;
                case 14: Array.Copy(Macros, offset, payload, 4, count); break;
                case 19:
                    // Counted before the simulated failure so the test can prove the command was
                    // sent once and not retried.
                    KeyWriteCount++;
                    if (FailKeyWrite) throw new IOException("Simulated disconnect.");
                    WriteOrder.Add("keys");
                    Array.Copy(payload, 4, Keys, offset, count);
                    break;
                case 15:
                    // Only the chunk at offset 0 fails, after its first two bytes are overwritten;
                    // writes at other offsets, such as the last byte, still go through.
                    if (FailMacroWrite && offset == 0)
                    {
                        Macros[0] = 1;
                        Macros[1] = 99; // Stale byte after the controlled disable.
                        throw new IOException("Simulated partial macro disconnect.");
                    }
                    // Recorded as offset, count and first data byte, the form the sentinel check
                    // matches.
                    WriteOrder.Add($"macro:{offset}:{count}:{payload[4]}");
                    Array.Copy(payload, 4, Macros, offset, count);
                    break;
                case 8:
                    if (payload[1] == 0 && payload[2] == 16)
                    {
                        Encoding.ASCII.GetBytes(WrongIdentity ? "WRONG!" : "DKISO1")
                            .CopyTo(payload, 3);
                        payload[9] = 1;
                        payload[10] = 4; payload[11] = 8; payload[12] = 16; payload[13] = 109;
                    }
                    else if (payload[1] == 0 && payload[2] == 17)
                    {
                        payload[4] = 2;
                        payload[5] = payload[3];
                        Encoding.ASCII.GetBytes(payload[3] == 0 ? "Off" : "Solid color").CopyTo(payload, 6);
                    }
                    else if (payload[1] == 3)
                    {
                        payload[3] = payload[2] switch
                        {
                            1 => brightness,
                            2 => effect,
                            3 => speed,
                            4 => hue,
                            _ => throw new Exception()
                        };
                        if (payload[2] == 4) payload[4] = saturation;
                    }
                    else throw new Exception("Unexpected protocol command: " + payload[0]);
                    break;
                case 7:
                    if (payload[1] == 3)
                    {
                        switch (payload[2])
                        {
                            case 1: brightness = payload[3]; break;
                            case 2: effect = payload[3]; break;
                            case 3: speed = payload[3]; break;
                            case 4:
                                hue = payload[3];
                                saturation = payload[4];
                                break;
                        }
                    }
                    else throw new Exception("Unexpected protocol command: " + payload[0]);
                    break;
                case 9:
                    break;
                default:
                    throw new Exception("Unexpected protocol command: " + payload[0]);
            }
            return new byte[] { 0 }.Concat(payload).ToArray();
        }
    }
}

using System.Globalization;
using System.IO;

namespace DuckyManager;

public static class KeyCodes
{
    /// <summary>
    /// Firmware names and their 16-bit keycodes: every code the layout uses, the layer keys and
    /// the Fn-layer defaults. keycodes.json holds the firmware's own copy of the same numbers.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ushort> Qmk = Build();

    // Macro words that are not firmware names. Each stands for the left-hand key.
    private static readonly Dictionary<string, byte> Words = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ctrl"] = 0xE0, ["Shift"] = 0xE1, ["Alt"] = 0xE2, ["Win"] = 0xE3, ["Enter"] = 0x28
    };

    private static Dictionary<string, ushort> Build()
    {
        var codes = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
        {
            ["KC_NO"] = 0x0000, ["KC_TRNS"] = 0x0001
        };
        // The HID usages run in blocks: letters, digits 1-9 then 0, F1-F12, keypad 1-9 then 0.
        for (var letter = 'A'; letter <= 'Z'; letter++) codes["KC_" + letter] = (ushort)(0x04 + letter - 'A');
        for (var digit = 1; digit <= 10; digit++) codes["KC_" + digit % 10] = (ushort)(0x1D + digit);
        for (var number = 1; number <= 12; number++) codes["KC_F" + number] = (ushort)(0x39 + number);
        for (var digit = 1; digit <= 10; digit++) codes["KC_P" + digit % 10] = (ushort)(0x58 + digit);
        // Names whose codes follow each other from the first one given.
        void Run(ushort first, params string[] names)
        {
            for (var index = 0; index < names.Length; index++) codes[names[index]] = (ushort)(first + index);
        }
        Run(0x28, "KC_ENT", "KC_ESC", "KC_BSPC", "KC_TAB", "KC_SPC", "KC_MINS", "KC_EQL", "KC_LBRC", "KC_RBRC");
        Run(0x32, "KC_NUHS", "KC_SCLN", "KC_QUOT", "KC_GRV", "KC_COMM", "KC_DOT", "KC_SLSH", "KC_CAPS");
        Run(0x46, "KC_PSCR", "KC_SCRL", "KC_PAUS", "KC_INS", "KC_HOME", "KC_PGUP", "KC_DEL", "KC_END", "KC_PGDN",
            "KC_RGHT", "KC_LEFT", "KC_DOWN", "KC_UP", "KC_NUM", "KC_PSLS", "KC_PAST", "KC_PMNS", "KC_PPLS", "KC_PENT");
        Run(0x63, "KC_PDOT", "KC_NUBS", "KC_APP");
        Run(0xE0, "KC_LCTL", "KC_LSFT", "KC_LALT", "KC_LGUI", "KC_RCTL", "KC_RSFT", "KC_RALT", "KC_RGUI");
        Run(0xA8, "KC_MUTE", "KC_VOLU", "KC_VOLD");
        codes["KC_CALC"] = 0xB2;
        for (var layer = 1; layer <= 3; layer++) codes[$"MO({layer})"] = (ushort)(0x5220 + layer);
        codes["RM_TOGG"] = 0x7842;
        codes["GU_TOGG"] = 0x700B;
        return codes;
    }

    /// <summary>
    /// The one-byte code a macro stores for a key name: a hex code as Decode writes it (0x06), a
    /// firmware name with or without KC_ in any case, or Ctrl, Shift, Alt, Win and Enter.
    /// </summary>
    public static byte Basic(string name)
    {
        if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && byte.TryParse(name.AsSpan(2), NumberStyles.AllowHexSpecifier, null, out var hex))
            return hex;
        if (Words.TryGetValue(name, out var word)) return word;
        // Names such as MO(1) have codes above 255 and cannot be stored in a macro.
        if ((Qmk.TryGetValue(name, out var code) || Qmk.TryGetValue("KC_" + name, out code)) && code <= 0xFF)
            return (byte)code;
        throw new InvalidDataException($"Unknown macro key \"{name}\".");
    }
}

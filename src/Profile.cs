using System.IO;
using System.Linq;
using System.Text.Json;

namespace DuckyManager;

/// <summary>
/// Everything written to the keyboard: the keymap of 4 layers, the 16 macros and the lighting.
/// </summary>
public sealed class Profile
{
    public const int Layers = 4, MatrixSize = 128, MacroCount = 16;

    /// <summary>Keycodes by layer * 128 + KeySpec.Index.</summary>
    public ushort[] Keys { get; set; } = [];
    public string[] Macros { get; set; } = [];
    public byte Brightness { get; set; }
    public byte Effect { get; set; }
    public byte Speed { get; set; }
    public byte Hue { get; set; }
    public byte Saturation { get; set; }

    /// <summary>Set when the keyboard's macro storage still holds the mark of a cut-off upload.</summary>
    public bool MacroUploadIncomplete { get; set; }

    /// <summary>A profile with every key KC_NO and every macro empty.</summary>
    internal static Profile Blank() => new()
    {
        Keys = new ushort[Layers * MatrixSize],
        Macros = Enumerable.Repeat("", MacroCount).ToArray()
    };

    /// <summary>
    /// The layout's own codes on layer 0, the Fn defaults on layer 1 and transparent keys above
    /// layer 0 elsewhere, so each layer falls through to the one below.
    /// </summary>
    public static Profile Default(KeySpec[] layout)
    {
        var profile = Blank();
        profile.Brightness = 128;
        profile.Effect = 1;
        profile.Speed = 128;
        profile.Saturation = 255;
        foreach (var key in layout)
        {
            profile.Keys[key.Index] = KeyCodes.Qmk[key.defaultCode];
            for (var layer = 1; layer < Layers; layer++)
                profile.Keys[layer * MatrixSize + key.Index] = KeyCodes.Qmk["KC_TRNS"];
            if (key.fnCode != null) profile.Keys[MatrixSize + key.Index] = KeyCodes.Qmk[key.fnCode];
        }
        return profile;
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));

    public static Profile Read(string path)
    {
        Profile? profile;
        try { profile = JsonSerializer.Deserialize<Profile>(File.ReadAllText(path)); }
        catch (JsonException ex) { throw new InvalidDataException("The file is not a keyboard profile.", ex); }
        if (profile is not { Keys.Length: Layers * MatrixSize, Macros.Length: MacroCount })
            throw new InvalidDataException("The file is not a keyboard profile: it needs 512 keys and 16 macros.");
        return profile;
    }
}

namespace DuckyManager;

/// <summary>
/// One physical key from layout.json. The member names are the JSON names.
/// </summary>
public sealed class KeySpec
{
    /// <summary>Place in the 8 x 16 key matrix: row * 16 + column.</summary>
    public int Index { get; set; }

    /// <summary>Firmware name of the code the key sends on layer 0.</summary>
    public string defaultCode { get; set; } = "";

    /// <summary>Firmware name of the key's Fn-layer default, for the few keys that have one.</summary>
    public string? fnCode { get; set; }

    /// <summary>The label printed on the German keycap.</summary>
    public string Label { get; set; } = "";

    /// <summary>Position and width in key units, for drawing the keyboard.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 1;
}

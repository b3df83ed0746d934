using System.IO;
using System.Linq;
using System.Text;
using HidSharp;

namespace DuckyManager;

/// <summary>
/// The keyboard's raw HID interface. Every report is 33 bytes: the report ID 0, then a 32-byte
/// payload whose first byte is the command. Replies have the same layout.
/// </summary>
public sealed class KeyboardDevice : IDisposable
{
    private const int ReportLength = 33, ChunkSize = 28, KeymapBytes = Profile.Layers * Profile.MatrixSize * 2;

    private HidStream? stream;
    private Func<byte[], byte[]>? exchange;

    public bool Connected => exchange != null;
    public int MacroSize { get; private set; }
    public List<string> Effects { get; private set; } = [];

    /// <summary>
    /// Opens the keyboard's raw HID interface (usage page 0xFF60, usage 0x61) and checks that it
    /// is the expected firmware.
    /// </summary>
    public void Connect()
    {
        Close();
        var device = DeviceList.Local.GetHidDevices().FirstOrDefault(IsRawInterface)
            ?? throw new IOException("No keyboard found. Check that it is plugged in.");
        HidStream opened;
        try { opened = device.Open(); }
        catch (Exception ex) { throw new IOException("The keyboard could not be opened: " + ex.Message, ex); }

        opened.ReadTimeout = 1000;
        stream = opened;
        Start(report =>
        {
            opened.Write(report);
            var reply = new byte[ReportLength];
            opened.Read(reply);
            return reply;
        });
    }

    private static bool IsRawInterface(HidDevice device)
    {
        try
        {
            return device.GetReportDescriptor().DeviceItems
                .Any(item => item.Usages.GetAllValues().Contains(0xFF60_0061u));
        }
        catch (Exception)
        {
            // A device whose descriptor cannot be read is not the keyboard.
            return false;
        }
    }

    /// <summary>Connects through the given exchange in place of the HID stream.</summary>
    public void ConnectTest(Func<byte[], byte[]> exchange)
    {
        Close();
        Start(exchange);
    }

    // The handshake only reads. Any answer that is not the expected firmware leaves the device
    // disconnected before anything is written.
    private void Start(Func<byte[], byte[]> exchange)
    {
        this.exchange = exchange;
        Effects = [];
        try
        {
            var version = Send(1);
            if (((version[1] << 8) | version[2]) != 13) throw new IOException("Unsupported keyboard protocol version.");

            var identity = Send(8, 0, 16);
            if (Encoding.ASCII.GetString(identity, 3, 6) != "DKISO1"
                || !identity.AsSpan(9, 5).SequenceEqual(new byte[] { 1, Profile.Layers, 8, 16, 109 }))
                throw new IOException("This is not a supported keyboard.");
            if (Send(17)[1] != Profile.Layers || Send(12)[1] != Profile.MacroCount)
                throw new IOException("The keyboard reports an unexpected layer or macro count.");

            var size = Send(13);
            MacroSize = (size[1] << 8) | size[2];
            // Each effect reply gives the number of effects, its index and a zero-ended name.
            for (int index = 0, count = 1; index < count; index++)
            {
                var effect = Send(8, 0, 17, (byte)index);
                count = effect[4];
                var end = Array.IndexOf(effect, (byte)0, 6);
                if (index < count) Effects.Add(Encoding.ASCII.GetString(effect, 6, (end < 0 ? effect.Length : end) - 6));
            }
        }
        catch
        {
            Close();
            throw;
        }
    }

    /// <summary>Reads the keymap, the macros and the lighting from the keyboard.</summary>
    public Profile Read()
    {
        var profile = Profile.Blank();
        var keymap = ReadChunks(18, KeymapBytes);
        for (var index = 0; index < profile.Keys.Length; index++)
            profile.Keys[index] = (ushort)((keymap[2 * index] << 8) | keymap[2 * index + 1]);

        var macros = ReadChunks(14, MacroSize);
        // A last byte of 255 marks an upload that was cut off, so the rest is not decoded.
        if (macros[^1] == 255) profile.MacroUploadIncomplete = true;
        else
        {
            var start = 0;
            for (var slot = 0; slot < Profile.MacroCount && start < macros.Length; slot++)
            {
                var end = Array.IndexOf(macros, (byte)0, start);
                if (end < 0) end = macros.Length;
                profile.Macros[slot] = MacroCodec.Decode(macros.AsSpan(start, end - start));
                start = end + 1;
            }
        }

        profile.Brightness = Send(8, 3, 1)[3];
        profile.Effect = Send(8, 3, 2)[3];
        profile.Speed = Send(8, 3, 3)[3];
        var color = Send(8, 3, 4);
        profile.Hue = color[3];
        profile.Saturation = color[4];
        return profile;
    }

    /// <summary>
    /// Writes a profile after saving the keyboard's current state to backupDirectory. The last
    /// macro byte is set to 255 first and back to 0 last, so a cut-off upload leaves the macros
    /// disabled instead of half written.
    /// </summary>
    public void Apply(Profile profile, string backupDirectory)
    {
        if (!Connected) throw new IOException("Connect the keyboard before writing to it.");
        // Packing first means a bad macro is refused before anything is written.
        var macros = MacroCodec.Pack(profile.Macros, MacroSize);
        Directory.CreateDirectory(backupDirectory);
        Read().Save(Path.Combine(backupDirectory, $"before-{DateTime.Now:yyyyMMdd-HHmmss-fffffff}.json"));

        Write(15, MacroSize - 1, [255]);
        Write(19, 0, profile.Keys.SelectMany(code => new[] { (byte)(code >> 8), (byte)code }).ToArray());
        Write(15, 0, macros[..^1]);
        Send(7, 3, 1, profile.Brightness);
        Send(7, 3, 2, profile.Effect);
        Send(7, 3, 3, profile.Speed);
        Send(7, 3, 4, profile.Hue, profile.Saturation);
        Send(9, 3);
        Write(15, MacroSize - 1, [0]);
    }

    private byte[] ReadChunks(byte command, int length)
    {
        var data = new byte[length];
        for (var offset = 0; offset < length; offset += ChunkSize)
        {
            var count = Math.Min(ChunkSize, length - offset);
            Array.Copy(Send(command, (byte)(offset >> 8), (byte)offset, (byte)count), 4, data, offset, count);
        }
        return data;
    }

    private void Write(byte command, int start, byte[] data)
    {
        for (var offset = 0; offset < data.Length; offset += ChunkSize)
        {
            var count = Math.Min(ChunkSize, data.Length - offset);
            var at = start + offset;
            Send([command, (byte)(at >> 8), (byte)at, (byte)count, .. data.AsSpan(offset, count)]);
        }
    }

    // Sends one report and returns the reply's payload, so index 0 is the command. A failed
    // exchange is not retried: the device is disconnected and the caller gets an IOException.
    private byte[] Send(params byte[] payload)
    {
        if (exchange == null) throw new IOException("The keyboard is not connected.");
        var report = new byte[ReportLength];
        payload.CopyTo(report, 1);
        byte[] reply;
        try { reply = exchange(report); }
        catch (IOException)
        {
            Close();
            throw;
        }
        catch (Exception ex)
        {
            Close();
            throw new IOException("The keyboard did not answer: " + ex.Message, ex);
        }
        if (reply.Length < ReportLength || reply[1] != payload[0])
        {
            Close();
            throw new IOException("The keyboard gave an invalid reply.");
        }
        return reply[1..];
    }

    private void Close()
    {
        exchange = null;
        stream?.Dispose();
        stream = null;
    }

    public void Dispose() => Close();
}

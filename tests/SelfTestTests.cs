/*
 * xUnit tests that run the whole self-test suite and then check macro key-name parsing, the
 * rejection of JSON that is not a profile, and that Apply refuses to run without a connection
 * before it creates the backup folder.
 */
using System.IO;
using Xunit;

namespace DuckyManager.Tests;

public class SelfTestTests
{
    // The --self-test job: the codec, layout, profile and device protocol against FakeKeyboard.
    [Fact]
    public void SelfTestPasses() =>
        Assert.StartsWith("PASS:", SelfTests.Run());

    [Fact]
    public void MacroKeyNames()
    {
        // C is 0x04 + 2 = 0x06, so the hex form and the name must give the same bytes.
        Assert.Equal(MacroCodec.Encode("{tap:0x06}"), MacroCodec.Encode("{tap:C}"));
        // The lookup ignores case, and the KC_ prefix is optional.
        Assert.Equal(MacroCodec.Encode("{Kc_F5}"), MacroCodec.Encode("{f5}"));
        // Three bytes per entry: E1, E2 and E3 in order with one prefix, Enter with another, then
        // the three again in reverse order with a third.
        Assert.Equal(new byte[] { 1, 2, 0xE1, 1, 2, 0xE2, 1, 2, 0xE3, 1, 1, 0x28, 1, 3, 0xE3, 1, 3, 0xE2, 1, 3, 0xE1 },
            MacroCodec.Encode("{Shift+Alt+Win+Enter}"));
        Assert.Throws<InvalidDataException>(() => MacroCodec.Encode("{Ctrl+Nope}"));
        // Layer keys have two-byte codes that a macro cannot hold.
        Assert.Throws<InvalidDataException>(() => MacroCodec.Encode("{tap:MO(1)}"));
    }

    [Fact]
    public void ReadRefusesFilesThatAreNotProfiles()
    {
        var file = Path.GetTempFileName();
        try
        {
            // Covers an empty object whose arrays stay empty, text that is not JSON, and arrays of
            // the wrong length.
            foreach (var text in new[] { "{}", "not json", "{\"Keys\":[1,2],\"Macros\":[]}" })
            {
                File.WriteAllText(file, text);
                Assert.Throws<InvalidDataException>(() => Profile.Read(file));
            }
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ApplyWritesNothingWhileDisconnected()
    {
        using var device = new KeyboardDevice();
        var directory = Path.Combine(Path.GetTempPath(), "ducky-test-" + Guid.NewGuid().ToString("N"));
        // The connection check is the first thing Apply does, so no backup folder may appear.
        Assert.Throws<IOException>(() => device.Apply(Profile.Blank(), directory));
        Assert.False(Directory.Exists(directory));
    }
}

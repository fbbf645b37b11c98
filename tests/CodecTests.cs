/*
 * Runs the frame codecs, the colour-order helpers, the DMX mono fold and the session store as
 * plain unit tests that need no board and no app. Each test feeds small hand-built byte arrays or
 * files, checks the round trip and expects InvalidDataException or JsonException on bad input.
 */
namespace parcheo.Tests;

public class CodecTests
{
    [Fact]
    public void RunsAreEncodedAndDecoded()
    {
        // 300 bytes made of the group 1, 2, 3 repeated 100 times, so each 3-byte group repeats the
        // one before it.
        var runs = Enumerable.Repeat(new byte[] { 1, 2, 3 }, 100).SelectMany(b => b).ToArray();
        var encoded = NanoFrameCodec.Encode(runs, 3);
        // The first encoded byte marks the form chosen: 1 for this run-coded frame, 0 for the raw
        // noise below.
        Assert.Equal(1, encoded[0]);
        Assert.Equal(runs, NanoFrameCodec.Decode(encoded, 3, runs.Length));
        // Data without repeats goes raw.
        var noise = Enumerable.Range(0, 30).Select(i => (byte)i).ToArray();
        Assert.Equal(0, NanoFrameCodec.Encode(noise, 3)[0]);
        Assert.Equal(noise, NanoFrameCodec.Decode(NanoFrameCodec.Encode(noise, 3), 3, noise.Length));
        // Four bytes don't split into groups of 3, so Encode refuses them.
        Assert.Throws<InvalidDataException>(() => NanoFrameCodec.Encode(new byte[4], 3));
    }

    [Theory]
    [InlineData(new byte[] { })]
    [InlineData(new byte[] { 7, 1, 2, 3 })]
    [InlineData(new byte[] { 0, 1, 2 })]
    [InlineData(new byte[] { 1, 0, 0, 1, 2, 3 })]
    [InlineData(new byte[] { 1, 3, 0, 1, 2, 3 })]
    [InlineData(new byte[] { 1, 1, 0, 1, 2 })]
    public void MalformedRunsAreRefused(byte[] data) => Assert.Throws<InvalidDataException>(() => NanoFrameCodec.Decode(data, 3, 6));

    [Fact]
    public void LzRepeatsAreEncodedAndDecoded()
    {
        // 3000 bytes where every seventh is its own index cast to a byte and the rest are 9, so
        // long repeats give the LZ encoder something to shorten.
        var frame = Enumerable.Range(0, 3000).Select(i => (byte)(i % 7 == 0 ? i : 9)).ToArray();
        var encoded = NanoFrameLz.Encode(frame);
        Assert.True(encoded.Length < frame.Length);
        Assert.Equal(frame, NanoFrameLz.Decode(encoded, frame.Length));
        // A single byte still round-trips.
        Assert.Equal(new byte[] { 5 }, NanoFrameLz.Decode(NanoFrameLz.Encode([5]), 1));
    }

    [Theory]
    [InlineData(new byte[] { 1, 0, 5 })]
    [InlineData(new byte[] { 2, 0x80, 0, 0 })]
    [InlineData(new byte[] { 2, 0, 5, 0x81, 5, 0 })]
    [InlineData(new byte[] { 2, 3, 5 })]
    [InlineData(new byte[] { 2, 0, 5 })]
    public void MalformedLzIsRefused(byte[] data) => Assert.Throws<InvalidDataException>(() => NanoFrameLz.Decode(data, 4));

    [Fact]
    public void ColourOrdersAndWhites()
    {
        Assert.Equal(24, PixelOrders.For(4).Count);
        Assert.Equal(60, PixelOrders.For(5).Count);
        Assert.Equal("RGBW", PixelOrders.For(4)[0]);
        Assert.False(PixelOrders.Valid("RRB"));
        // R=10, G=20, B=30 laid out in GRBW order give 20, 10, 30, and W stays 0 until ApplyWhites
        // sets it to the first white given, 40.
        var grbw = PixelOrders.FromRgb([10, 20, 30], "GRBW");
        Assert.Equal(new byte[] { 20, 10, 30, 0 }, grbw);
        PixelOrders.ApplyWhites(grbw, "GRBW", [40, 50]);
        Assert.Equal(new byte[] { 20, 10, 30, 40 }, grbw);
        // A single white is refused here, and so is a 2-byte input that isn't a whole RGB pixel.
        Assert.Throws<InvalidDataException>(() => PixelOrders.ApplyWhites(grbw, "GRBW", [40]));
        Assert.Throws<InvalidDataException>(() => PixelOrders.FromRgb([1, 2], "RGB"));
    }

    [Fact]
    public void DmxMonoKeepsTheBrightestValueOnOneChannel()
    {
        var data = new byte[] { 10, 90, 30, 5, 1, 2 };
        // In each group of 3 the largest value moves to the last channel and the rest become 0:
        // 10, 90, 30 gives 0, 0, 90 and 5, 1, 2 gives 0, 0, 5.
        DmxChannels.Mono(data, 3);
        Assert.Equal(new byte[] { 0, 0, 90, 0, 0, 5 }, data);
        Assert.Throws<InvalidDataException>(() => DmxChannels.Mono(data, 4));
        Assert.Throws<InvalidDataException>(() => DmxChannels.Mono(new byte[4], 1));
    }

    [Fact]
    public void SessionStoreFallsBackToTheBackupThenTheTemporaryFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "session.json");
        Assert.Equal("{}", SessionStore.Read(path));
        SessionStore.Write(path, "{\"a\":1}");
        SessionStore.Write(path, "{\"a\":2}");
        // The second write leaves the first content in the .bak file.
        Assert.Equal("{\"a\":1}", File.ReadAllText(path + ".bak"));
        // Invalid JSON is refused on write, so the damaged main file below is put there by hand.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => SessionStore.Write(path, "{broken"));
        File.WriteAllText(path, "{broken");
        // With the main file damaged, Read falls back to .bak; once .bak is gone it takes .tmp;
        // with neither, and the main file still damaged, it returns the default passed in.
        Assert.Equal("{\"a\":1}", SessionStore.Read(path));
        File.Delete(path + ".bak");
        File.WriteAllText(path + ".tmp", "{\"a\":3}");
        Assert.Equal("{\"a\":3}", SessionStore.Read(path));
        File.Delete(path + ".tmp");
        Assert.Equal("[]", SessionStore.Read(path, "[]"));
    }
}

using System.Net;

namespace parcheo.Tests;

[Collection("platform")]
public class DeviceLinkTests
{
    [Fact]
    public async Task ConnectReadsTheBoardAndItsStatus()
    {
        using var board = Loopback.Board();
        var device = await DeviceLink.Connect("127.0.0.1");
        // Connect reads the id, name and type from the board at that address and marks the link as
        // not using a USB cable.
        Assert.Equal((board.Id, "DRARIZA nano", "DRARIZA_NANO_PIXEL", false), (device.Id, device.Name, device.Type, device.UsesUsbCable));
        using var status = await DeviceLink.Status(device);
        Assert.Equal(43, status.RootElement.GetProperty("firmwareVersion").GetInt32());
        // A board with no scenes reports its whole capacity as free.
        Assert.Equal(board.CapacityBytes, status.RootElement.GetProperty("availableBytes").GetInt64());
    }

    [Fact]
    public async Task AStoredSceneTakesSpaceUntilItIsDeleted()
    {
        using var board = Loopback.Board();
        var device = Loopback.Device(board);
        long sent = 0;
        // The progress callback keeps the last byte count, which is compared below with the
        // board's free space.
        await DeviceLink.Upload(device, Loopback.SceneFile(3, "Apertura", 5000), 3, (done, total) => sent = done);
        using (var scenes = await DeviceLink.Scenes(device))
        {
            var scene = scenes.RootElement.GetProperty("scenes")[0];
            Assert.Equal((3, "Apertura", 3), (scene.GetProperty("slot").GetInt32(), scene.GetProperty("name").GetString(), scene.GetProperty("selected").GetInt32()));
            // Free space drops by exactly the bytes sent, and slot 3, the one just stored, is also
            // the selected one.
            Assert.Equal(board.CapacityBytes - sent, scenes.RootElement.GetProperty("availableBytes").GetInt64());
        }
        await DeviceLink.Command(device, "play-scene", "slot", "3");
        Assert.Equal(3, board.PlayingSlot);
        await DeviceLink.Command(device, "delete-scene", "slot", "3");
        using (var scenes = await DeviceLink.Scenes(device))
        {
            // Deleting the scene that was playing empties the list, frees the whole capacity again
            // and sets the playing slot back to 0.
            Assert.Equal(0, scenes.RootElement.GetProperty("scenes").GetArrayLength());
            Assert.Equal(board.CapacityBytes, scenes.RootElement.GetProperty("availableBytes").GetInt64());
            Assert.Equal(0, scenes.RootElement.GetProperty("playingSlot").GetInt32());
        }
    }

    [Fact]
    public async Task TheBoardsRefusalReachesTheCaller()
    {
        using var board = Loopback.Board();
        var device = Loopback.Device(board);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceLink.Command(device, "play-scene", "slot", "7"));
        // The board's own message about the missing slot 7 reaches the caller as the exception
        // text.
        Assert.Equal("La escena E07 no existe.", error.Message);
        board.CapacityBytes = 1000;
        // With only 1000 bytes free, a scene holding 5000 frame bytes is refused for lack of
        // space.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceLink.Upload(device, Loopback.SceneFile(1, "Grande", 5000), 1, (_, _) => { }));
        Assert.Contains("espacio", error.Message);
        var plain = Path.GetTempFileName();
        File.WriteAllText(plain, "not a scene");
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceLink.Upload(device, plain, 1, (_, _) => { }));
        // A file without the XRCNANO2 magic is refused with a message that names it.
        Assert.Contains("XRCNANO2", error.Message);
        await DeviceLink.Command(device, "hold");
        Assert.True(board.Held);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ALiveFrameIsConfirmed(bool reliable)
    {
        using var board = Loopback.Board();
        board.Reliable = reliable;
        // The 2300-byte frame sent below equals 500 × 3 + 200 × 4: three bytes per LED for the
        // WS2811 output and four for the SK6812 output in GRBW order.
        PixelOutputSettings[] outputs = [new() { ChipType = "WS2811" }, new() { ChipType = "SK6812", ColorOrder = "GRBW" }];
        using var stream = await DeviceLink.OpenLiveStream(Loopback.Device(board), outputs, 500, 200, default);
        var pixels = Enumerable.Range(0, 2300).Select(i => (byte)i).ToArray();
        await stream.Frame(pixels, default);
        await stream.Frame(pixels, default);
        // Polls for up to 50 × 20 ms, one second, until both frames have arrived.
        for (int i = 0; i < 50 && board.FramesReceived < 2; i++) await Task.Delay(20);
        Assert.Equal(2, board.FramesReceived);
        Assert.Equal(pixels, board.LastFrame);
        // A 10-byte frame doesn't match the stream's frame size and is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => stream.Frame(new byte[10], default));
    }

    [Fact]
    public async Task AStreamThatNobodyAnswersFails()
    {
        // Binds the live port 4211 and never answers, so the reliable stream gets no confirmation
        // and fails with an IOException.
        using var silent = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 4211));
        using var stream = new NanoLiveStream(IPAddress.Loopback, new byte[16], 30, 33, reliable: true);
        var error = await Assert.ThrowsAsync<IOException>(() => stream.Frame(new byte[30], default));
        Assert.Contains("no confirmó", error.Message);
    }

    [Fact]
    public async Task AStreamPicksUpAgainWhenTheControllerComesBack()
    {
        // The same stream object is used for both attempts, so the test checks that it recovers
        // without being reopened.
        using var stream = new NanoLiveStream(IPAddress.Loopback, new byte[16], 30, 33, reliable: true);
        // Nothing listens on 4211 yet: the frame's parts are refused, and it fails.
        await Assert.ThrowsAnyAsync<Exception>(() => stream.Frame(new byte[30], default));
        using var controller = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 4211));
        _ = Task.Run(async () => { var part = await controller.ReceiveAsync(); await controller.SendAsync(part.Buffer[..20], part.RemoteEndPoint); });
        await stream.Frame(new byte[30], default);
    }

    [Fact]
    public async Task ConfigureIdentityRenamesTheBoard()
    {
        using var board = Loopback.Board();
        // The name is trimmed and the id is kept, and the board stores the new access point
        // password.
        var renamed = await DeviceLink.ConfigureIdentity(Loopback.Device(board), " Escenario ", "secreto-ap");
        Assert.Equal(("Escenario", board.Id), (renamed.Name, renamed.Id));
        Assert.Equal("secreto-ap", board.Password);
        // A 5-character password is refused with a message that gives the 8 to 63 range.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceLink.ConfigureIdentity(renamed, "Escenario", "corta"));
        Assert.Contains("8 a 63", error.Message);
    }

    [Fact]
    public async Task DiscoveryFindsTheBoard()
    {
        using var board = Loopback.Board();
        var found = new List<string>();
        await DeviceLink.Discover(found.Add, default, ["127.0.0.9"]);
        Assert.Equal("127.0.0.9", found[0]);
        Assert.Contains("127.0.0.1", found);
    }
}

public class InterfaceRoutingTests
{
    [Fact]
    public void EachInterfaceTakesTwoOfTheFourOutputs()
    {
        // Outputs 1 to 4 hold 10, 4, 2 and 0 LEDs; interface 1 takes the first two, and interface
        // 2 takes the last two, starting at output offset 2.
        int[] counts = [10, 4, 2, 0];
        Assert.Equal([10, 4], InterfaceRouting.Counts(counts, 1));
        Assert.Equal([2, 0], InterfaceRouting.Counts(counts, 2));
        Assert.Equal(2, InterfaceRouting.Offset(2));
        var frame = Enumerable.Range(0, 48).Select(i => (byte)i).ToArray();
        // At 3 bytes per LED, interface 2 starts after 10 + 4 = 14 LEDs, at byte 42, and covers
        // its 2 + 0 LEDs, bytes 42 to 47.
        Assert.Equal(Enumerable.Range(42, 6).Select(i => (byte)i), InterfaceRouting.Slice(frame, counts, 2, 3));
        // At 2 bytes per LED, interface 1 covers 10 + 4 LEDs, 28 bytes.
        Assert.Equal(28, InterfaceRouting.Slice(frame, counts, 1, 2).Length);
    }
}

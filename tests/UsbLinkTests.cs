/*
 * Checks the USB link to the board and the framing of its messages. A port named in
 * PARCHEO_USB_PORTS is found and then fails the device check on connect. Encode and Decode refuse
 * malformed nonces, oversized frames and replies that carry a different nonce.
 */
using System.Text;
using StandIn;
using UsbPixel.Nano;

namespace parcheo.Tests;

/// <summary>
/// Tests in the platform collection run one at a time, which matters here because the environment
/// variable is process-wide.
/// </summary>
[Collection("platform")]
public class UsbLinkTests
{
    [Fact]
    public async Task TheStandInsPortIsFoundAndRefusedAtTheCheck()
    {
        using var board = Loopback.Board();
        using var usb = new UsbSide(board);
        // PARCHEO_USB_PORTS makes Find list this loopback port; the finally block clears it again
        // for other tests.
        Environment.SetEnvironmentVariable("PARCHEO_USB_PORTS", usb.PortName);
        try
        {
            var ports = await UsbPixelLink.Find();
            Assert.Contains(ports, p => p.Id == usb.PortName);
            using var link = new UsbPixelLink();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The ten-second token bounds the attempt, which must fail with IOException and leave
            // the link out of Live mode.
            var error = await Assert.ThrowsAsync<IOException>(() => link.Connect(usb.PortName, timeout.Token));
            Assert.Equal("El dispositivo no pasó la verificación DRARIZA USB.", error.Message);
            Assert.NotEqual(UsbPixelMode.Live, link.Mode);
        }
        finally { Environment.SetEnvironmentVariable("PARCHEO_USB_PORTS", null); }
    }
}

public class UsbProtocolTests
{
    static readonly string Nonce = new('a', 32);

    [Fact]
    public void EncodeRefusesABadNonceAndAnOversizedFrame()
    {
        var key = new byte[32];
        // The encoded frame starts with the nonce.
        Assert.StartsWith(Nonce, Encoding.UTF8.GetString(DrarizaWinUsbProtocol.Encode(key, Nonce, "{}")));
        Assert.Throws<InvalidDataException>(() => DrarizaWinUsbProtocol.Encode(key, new string('a', 31), "{}"));
        // 'a' passes and 'g' fails, which fits a nonce of 32 hexadecimal characters; 31 characters
        // fail too.
        Assert.Throws<InvalidDataException>(() => DrarizaWinUsbProtocol.Encode(key, new string('g', 32), "{}"));
        // A 16384-character body is too large, and the error is an IOException rather than
        // InvalidDataException.
        Assert.Throws<IOException>(() => DrarizaWinUsbProtocol.Encode(key, Nonce, new string(' ', 16384)));
    }

    [Fact]
    public void DecodeRefusesAnOversizedReplyAndAForeignNonce()
    {
        var key = new byte[32];
        // A 2048-byte reply is refused as too large.
        Assert.Throws<InvalidDataException>(() => DrarizaWinUsbProtocol.Decode(key, Nonce, new byte[2048]));
        var foreign = Encoding.UTF8.GetBytes($"{{\"nonce\":\"{new string('b', 32)}\",\"proof\":\"{new string('0', 64)}\",\"body\":\"{{}}\"}}");
        // A reply naming a different nonce fails the check.
        var error = Assert.Throws<IOException>(() => DrarizaWinUsbProtocol.Decode(key, Nonce, foreign));
        Assert.Contains("verificación", error.Message);
    }
}

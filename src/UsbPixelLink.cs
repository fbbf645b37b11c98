using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using parcheo;

namespace UsbPixel.Nano;

public enum UsbPixelMode { Unknown, Scenes, Live }

/// <summary>
/// The USB serial link to a DRARIZA nano board. A request is one line, a JSON body made by
/// DrarizaWinUsbProtocol.Encode; the reply is one line that Decode checks, in which the board proves
/// itself with the signing key.
/// </summary>
public sealed class UsbPixelLink : IDisposable
{
    const int Baud = 921600;
    readonly byte[] key = SigningKey();
    SerialPort? port;

    public UsbPixelMode Mode { get; private set; }
    public int FrameInterval { get; private set; } = 33;

    /// <summary>
    /// The key comes from the PARCHEO_USB_KEY setting, in hex, which the program never fills. An empty
    /// key is no key: a random one that no board shares stands in, so every reply fails the check.
    /// </summary>
    static byte[] SigningKey() => Environment.GetEnvironmentVariable("PARCHEO_USB_KEY") is { Length: > 0 } hex
        ? Convert.FromHexString(hex) : RandomNumberGenerator.GetBytes(32);

    /// <summary>The serial ports of this machine, and those that PARCHEO_USB_PORTS lists, separated by ';'.</summary>
    public static Task<UsbPixelPort[]> Find() => Task.FromResult(SerialPort.GetPortNames()
        .Concat((Environment.GetEnvironmentVariable("PARCHEO_USB_PORTS") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        .Distinct().Select(name => new UsbPixelPort(name, name)).ToArray());

    /// <summary>Opens the port and greets the board; returns its name.</summary>
    public async Task<string> Connect(string portId, CancellationToken token)
    {
        port?.Dispose();
        port = new SerialPort(portId, Baud);
        port.Open();
        using var reply = await Request(new { command = "hello" }, token);
        Mode = reply.RootElement.GetProperty("mode").GetString() == "live" ? UsbPixelMode.Live : UsbPixelMode.Scenes;
        return reply.RootElement.GetProperty("name").GetString()!;
    }

    /// <summary>Switches the board to live frames; it answers with its frame interval.</summary>
    public async Task PrepareLive(CancellationToken token)
    {
        using var reply = await Request(new { command = "live" }, token);
        FrameInterval = reply.RootElement.GetProperty("interval").GetInt32();
        Mode = UsbPixelMode.Live;
    }

    public async Task Frame(string json, CancellationToken token) => (await Send(json, token)).Dispose();

    Task<JsonDocument> Request(object body, CancellationToken token) => Send(JsonSerializer.Serialize(body), token);

    async Task<JsonDocument> Send(string body, CancellationToken token)
    {
        var stream = (port ?? throw new InvalidOperationException("El puerto USB no está abierto.")).BaseStream;
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        await stream.WriteAsync(DrarizaWinUsbProtocol.Encode(key, nonce, body).Append((byte)'\n').ToArray(), token);
        // Decode refuses a reply past 2047 bytes, so reading stops one byte after that.
        var reply = new List<byte>();
        var buffer = new byte[1];
        while (reply.Count < 2048)
        {
            if (await stream.ReadAsync(buffer, token) == 0) throw new IOException("El dispositivo USB cerró la conexión.");
            if (buffer[0] == '\n') break;
            reply.Add(buffer[0]);
        }
        return DrarizaWinUsbProtocol.Decode(key, nonce, reply.ToArray());
    }

    public void Dispose() => port?.Dispose();
}

using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace parcheo;

/// <summary>
/// The Wi-Fi link to a DRARIZA nano board: HTTP with JSON bodies on the board's port for status, scenes,
/// commands, uploads and identity; live frames go by UDP to port 4211 through NanoLiveStream, and
/// discovery asks by UDP on port 4210. A refusal comes back as {"ok":false,"error":…} and is thrown
/// with the board's own message.
/// </summary>
internal static class DeviceLink
{
    const int DiscoveryPort = 4210;
    const string DiscoveryProbe = "DRARIZA_DISCOVER";
    static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    static readonly string? host = Environment.GetEnvironmentVariable("PARCHEO_BOARD_HOST");

    /// <summary>The board's HTTP port; PARCHEO_BOARD_PORT moves it.</summary>
    public static int Port { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("PARCHEO_BOARD_PORT"), out var port) ? port : 80;
    /// <summary>The board's own access point, tried beside discovery; PARCHEO_BOARD_HOST replaces it.</summary>
    public static string AccessPoint { get; set; } = host ?? "192.168.4.1";
    /// <summary>Where discovery asks: the local broadcast, or the host that PARCHEO_BOARD_HOST names.</summary>
    public static string DiscoveryAddress { get; set; } = host ?? "255.255.255.255";

    public static async Task<DrarizaDevice> Connect(string address, CancellationToken token = default)
    {
        using var status = await Get(address, "status", token);
        return Identity(address, status.RootElement);
    }

    public static Task<JsonDocument> Status(DrarizaDevice device) => Get(device.Address, "status", default);

    public static Task<JsonDocument> Scenes(DrarizaDevice device) => Get(device.Address, "scenes", default);

    /// <summary>Sends a command such as "stop" or "play-scene" with an optional argument, "slot" and "3".</summary>
    public static async Task Command(DrarizaDevice device, string command, string? key = null, string? value = null)
    {
        var body = new Dictionary<string, string> { ["command"] = command };
        if (key is not null) body[key] = value ?? "";
        (await Post(device.Address, "command", JsonContent.Create(body), default)).Dispose();
    }

    /// <summary>Stores a scene file in a slot; progress gets the bytes sent and the total.</summary>
    public static async Task Upload(DrarizaDevice device, string file, int slot, Action<long, long> progress) =>
        (await Post(device.Address, $"upload?slot={slot}", new UploadContent(file, progress), default)).Dispose();

    /// <summary>
    /// Opens a live session for two outputs of countA and countB LEDs. The board answers with the
    /// session's key, its frame interval and whether it confirms every part of a frame.
    /// </summary>
    public static async Task<NanoLiveStream> OpenLiveStream(DrarizaDevice device, PixelOutputSettings[] outputs, int countA, int countB, CancellationToken token)
    {
        int[] counts = [countA, countB];
        var request = new
        {
            outputs = outputs.Select((o, i) => new { chip = o.ChipType, order = o.ColorOrder, channels = o.ColorOrder.Length, count = counts[i] })
        };
        using var session = await Post(device.Address, "live", JsonContent.Create(request), token);
        var root = session.RootElement;
        int expected = outputs.Select((o, i) => o.ColorOrder.Length * counts[i]).Sum();
        return new NanoLiveStream(IPAddress.Parse(device.Address), Convert.FromBase64String(root.GetProperty("key").GetString()!),
            expected, root.GetProperty("interval").GetInt32(), root.GetProperty("reliable").GetBoolean());
    }

    /// <summary>One frame as a JSON message, for when no stream is open.</summary>
    public static async Task LiveFrame(DrarizaDevice device, string json, CancellationToken token) =>
        (await Post(device.Address, "frame", new StringContent(json, Encoding.UTF8, "application/json"), token)).Dispose();

    /// <summary>Renames the board and its access point; an empty password keeps the current one.</summary>
    public static async Task<DrarizaDevice> ConfigureIdentity(DrarizaDevice device, string name, string password)
    {
        using var status = await Post(device.Address, "identity", JsonContent.Create(new { name = name.Trim(), password }), default);
        return Identity(device.Address, status.RootElement);
    }

    /// <summary>
    /// Reports the known addresses, then asks three times on the discovery address and reports every
    /// board that answers within three seconds.
    /// </summary>
    public static async Task Discover(Action<string> found, CancellationToken token, IEnumerable<string> known)
    {
        foreach (var address in known) found(address);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        using var window = CancellationTokenSource.CreateLinkedTokenSource(token);
        window.CancelAfter(TimeSpan.FromSeconds(3));
        var probe = Encoding.ASCII.GetBytes(DiscoveryProbe);
        var target = new IPEndPoint(IPAddress.Parse(DiscoveryAddress), DiscoveryPort);
        var asking = Task.Run(async () =>
        {
            for (int i = 0; i < 3 && !window.IsCancellationRequested; i++)
            {
                await udp.SendAsync(probe, target, window.Token);
                await Task.Delay(700, window.Token);
            }
        }, window.Token);
        try
        {
            while (true)
            {
                var reply = await udp.ReceiveAsync(window.Token);
                if (Encoding.ASCII.GetString(reply.Buffer).StartsWith("DRARIZA_NANO", StringComparison.Ordinal))
                    found(reply.RemoteEndPoint.Address.ToString());
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        try { await asking; } catch (OperationCanceledException) { }
    }

    static DrarizaDevice Identity(string address, JsonElement status) => new(
        status.GetProperty("id").GetString()!, status.GetProperty("name").GetString()!, address,
        status.GetProperty("type").GetString()!, status.TryGetProperty("transport", out var transport) ? transport.GetString()! : "WIFI");

    static Task<JsonDocument> Get(string address, string path, CancellationToken token) =>
        Send(new HttpRequestMessage(HttpMethod.Get, Url(address, path)), token);

    static Task<JsonDocument> Post(string address, string path, HttpContent content, CancellationToken token) =>
        Send(new HttpRequestMessage(HttpMethod.Post, Url(address, path)) { Content = content }, token);

    static Uri Url(string address, string path) => new($"http://{address}:{Port}/{path}");

    /// <summary>A request gets 8 seconds, an upload as long as it takes.</summary>
    static async Task<JsonDocument> Send(HttpRequestMessage request, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (request.Content is not UploadContent) timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using (request)
        using (var response = await http.SendAsync(request, timeout.Token))
        {
            var body = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(timeout.Token), default, timeout.Token);
            if (response.IsSuccessStatusCode) return body;
            using (body)
                throw new InvalidOperationException(body.RootElement.TryGetProperty("error", out var error)
                    ? error.GetString() : $"La tarjeta respondió {(int)response.StatusCode}.");
        }
    }

    sealed class UploadContent(string file, Action<long, long> progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await using var source = File.OpenRead(file);
            var buffer = new byte[16384];
            long sent = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read));
                progress(sent += read, source.Length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = new FileInfo(file).Length;
            return true;
        }
    }
}

/// <summary>
/// A patch has four outputs and a board two: interface n drives outputs 2n−1 and 2n, so interface 2
/// takes C and D.
/// </summary>
public static class InterfaceRouting
{
    public static int[] Counts(int[] all, int number) => all.Skip(Offset(number)).Take(2).ToArray();

    /// <summary>Index of the interface's first output among the four.</summary>
    public static int Offset(int number) => (number - 1) * 2;

    /// <summary>
    /// The interface's part of a frame that holds the four outputs one after another, bytesPerPixel
    /// bytes for each LED. Counts [10, 4, 2, 0] at 3 bytes give interface 2 bytes 42 to 47.
    /// </summary>
    public static byte[] Slice(byte[] data, int[] counts, int number, int bytesPerPixel)
    {
        int offset = Offset(number);
        int start = counts.Take(offset).Sum() * bytesPerPixel;
        return data.AsSpan(start, Counts(counts, number).Sum() * bytesPerPixel).ToArray();
    }
}

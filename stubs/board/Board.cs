// Stand-in for the DRARIZA nano LED controller board, which is a device and is not rebuilt here. It
// speaks the wire format of the app's DeviceLink (HTTP with JSON bodies on its port, discovery by UDP
// on 4210, live frames by UDP on 4211) on one address of this machine, keeps its state in memory and
// answers every request from that state.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed record Scene(int Slot, string Name, string Id, long Bytes, int Page, DateTime Saved, string[] Cues);

public sealed class Board : IDisposable
{
    const int Part = 1152, Header = 24;
    readonly HttpListener http = new();
    readonly UdpClient discovery, live;
    readonly CancellationTokenSource lifetime = new();
    readonly object gate = new();
    byte[]? key;
    int expected;
    uint frame, completed;
    int mask;
    byte[] pending = [];

    public string Id { get; }
    public string Name { get; private set; } = "DRARIZA nano";
    public string Password { get; private set; } = "drariza-nano";
    public int FirmwareVersion { get; set; } = 43;
    /// <summary>0 stores and plays scenes (M1), 1 takes live frames by Wi-Fi (M2), 2 by USB (M3).</summary>
    public int Mode { get; set; } = 1;
    public string NetworkMode { get; set; } = "LOCAL";
    public long CapacityBytes { get; set; } = 8 * 1024 * 1024;
    /// <summary>Whether live sessions confirm every part of a frame, or only keep the stream alive.</summary>
    public bool Reliable { get; set; } = true;
    /// <summary>Whether the board answers discovery probes.</summary>
    public bool Discoverable { get; set; } = true;
    public SortedDictionary<int, Scene> Scenes { get; } = [];
    public int PlayingSlot { get; private set; }
    public bool Held { get; private set; }
    public int FramesReceived { get; private set; }
    public byte[] LastFrame { get; private set; } = [];
    public int Port { get; }
    public event Action<string>? Log;

    long Available => CapacityBytes - Scenes.Values.Sum(s => s.Bytes);

    /// <summary>A board keeps its id across restarts; without one it makes up its own.</summary>
    public Board(string host, int port, string? id = null)
    {
        Id = id ?? "NANO-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        Port = port;
        var address = IPAddress.Parse(host);
        http.Prefixes.Add($"http://{host}:{port}/");
        http.Start();
        discovery = new UdpClient(new IPEndPoint(address, 4210));
        live = new UdpClient(new IPEndPoint(address, 4211));
        _ = Serve();
        _ = Answer(discovery, Discovered);
        _ = Answer(live, Frame);
    }

    async Task Serve()
    {
        while (!lifetime.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await http.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    async Task Handle(HttpListenerContext context)
    {
        var response = context.Response;
        object reply;
        try
        {
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            lock (gate) reply = Route(context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath, context.Request.QueryString["slot"], body.ToArray());
            response.StatusCode = 200;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or FormatException or KeyNotFoundException)
        {
            reply = new { ok = false, error = ex.Message };
            response.StatusCode = 400;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    object Route(string request, string? slot, byte[] body) => request switch
    {
        "GET /status" => Status(),
        "GET /scenes" => new
        {
            scenes = Scenes.Values.Select(s => new { slot = s.Slot, name = s.Name, id = s.Id, bytes = s.Bytes, selected = s.Page, saved = s.Saved, cues = s.Cues }),
            availableBytes = Available, capacityBytes = CapacityBytes, playingSlot = PlayingSlot
        },
        "POST /command" => Command(JsonNode.Parse(body)!.AsObject()),
        "POST /upload" => Upload(int.Parse(slot ?? ""), body),
        "POST /live" => OpenLive(JsonNode.Parse(body)!["outputs"]!.AsArray()),
        "POST /frame" => Received(Convert.FromBase64String(JsonNode.Parse(body)!["data"]!.GetValue<string>())),
        "POST /identity" => Rename(JsonNode.Parse(body)!.AsObject()),
        _ => throw new InvalidOperationException("Ruta desconocida: " + request)
    };

    object Status() => new
    {
        id = Id, name = Name, type = "DRARIZA_NANO_PIXEL", transport = "WIFI", firmwareVersion = FirmwareVersion, mode = Mode,
        networkMode = NetworkMode, storageReady = true, outputReady = true, availableBytes = Available, capacityBytes = CapacityBytes,
        live = key is not null && !Held
    };

    object Command(JsonObject body)
    {
        var command = body["command"]?.GetValue<string>();
        int Stored()
        {
            var slot = int.TryParse(body["slot"]?.GetValue<string>(), out var n) ? n : 0;
            return Scenes.ContainsKey(slot) ? slot : throw new InvalidOperationException($"La escena E{slot:00} no existe.");
        }
        switch (command)
        {
            case "hold": Held = true; break;
            case "release-hold": Held = false; break;
            case "scene": Stored(); break;
            case "play-scene": PlayingSlot = Stored(); break;
            case "delete-scene":
                var deleted = Stored();
                Scenes.Remove(deleted);
                if (PlayingSlot == deleted) PlayingSlot = 0;
                break;
            case "stop": PlayingSlot = 0; break;
            default: throw new InvalidOperationException("Orden desconocida: " + command);
        }
        Log?.Invoke($"orden {command}{(body["slot"] is { } s ? " " + s : "")}");
        return new { ok = true };
    }

    object Upload(int slot, byte[] body)
    {
        if (slot is < 1 or > 99) throw new InvalidOperationException("Ranura inválida.");
        if (body.Length < 12 || Encoding.ASCII.GetString(body, 0, 8) != "XRCNANO2") throw new InvalidOperationException("El archivo no es una escena XRCNANO2.");
        int length = BitConverter.ToInt32(body, 8);
        if (length < 2 || 12 + length > body.Length) throw new InvalidOperationException("Cabecera de escena incompleta.");
        var header = JsonNode.Parse(body.AsSpan(12, length))!;
        var cues = header["cueLists"]!.AsArray();
        if (body.Length > Available + (Scenes.TryGetValue(slot, out var old) ? old.Bytes : 0)) throw new InvalidOperationException("No hay espacio para esta escena.");
        Scenes[slot] = new Scene(slot, cues[0]!["name"]!.GetValue<string>(), cues[0]!["id"]!.GetValue<string>(), body.Length,
            header["page"]!.GetValue<int>(), DateTime.UtcNow, cues.Select(c => c!["name"]!.GetValue<string>()).ToArray());
        Log?.Invoke($"escena E{slot:00} guardada: {Scenes[slot].Name}, {body.Length} bytes");
        return new { ok = true };
    }

    object OpenLive(JsonArray outputs)
    {
        key = RandomNumberGenerator.GetBytes(16);
        expected = outputs.Sum(o => o!["channels"]!.GetValue<int>() * o["count"]!.GetValue<int>());
        frame = completed = 0;
        Held = false;
        Log?.Invoke($"LIVE abierto: {expected} bytes por fotograma, {(Reliable ? "con confirmación por partes" : "sencillo")}");
        return new { key = Convert.ToBase64String(key), interval = 33, reliable = Reliable };
    }

    internal object Received(byte[] pixels)
    {
        lock (gate)
        {
            LastFrame = pixels;
            if (++FramesReceived % 100 == 1) Log?.Invoke($"fotogramas recibidos: {FramesReceived}");
        }
        return new { ok = true };
    }

    internal void Note(string line) => Log?.Invoke(line);

    object Rename(JsonObject body)
    {
        var name = body["name"]?.GetValue<string>() ?? "";
        var password = body["password"]?.GetValue<string>() ?? "";
        if (name.Length is < 1 or > 32) throw new InvalidOperationException("El nombre debe tener de 1 a 32 caracteres.");
        if (password.Length is > 0 and (< 8 or > 63)) throw new InvalidOperationException("La contraseña AP debe tener de 8 a 63 caracteres.");
        Name = name;
        if (password.Length > 0) Password = password;
        Log?.Invoke("nombre: " + name);
        return Status();
    }

    async Task Answer(UdpClient udp, Func<byte[], IEnumerable<byte[]>> reply)
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                var packet = await udp.ReceiveAsync(lifetime.Token);
                byte[][] answers;
                lock (gate) answers = reply(packet.Buffer).ToArray();
                foreach (var answer in answers) await udp.SendAsync(answer, packet.RemoteEndPoint, lifetime.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { }
        }
    }

    IEnumerable<byte[]> Discovered(byte[] probe)
    {
        if (Discoverable && Encoding.ASCII.GetString(probe) == "DRARIZA_DISCOVER") yield return Encoding.ASCII.GetBytes("DRARIZA_NANO_PIXEL " + Id);
    }

    /// <summary>
    /// A part carries the key, the frame number, its offset and the frame length. A reliable session
    /// answers each part with the mask of parts held and the length, and a whole frame with key and
    /// frame number; a plain one only answers a whole frame, which keeps the stream alive.
    /// </summary>
    IEnumerable<byte[]> Frame(byte[] packet)
    {
        if (key is null || packet.Length <= Header || !packet.AsSpan(0, 16).SequenceEqual(key)) yield break;
        var number = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(16));
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(20)), length = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(22));
        if (length != expected || offset + packet.Length - Header > length || offset % Part != 0) yield break;
        if (number == completed && Reliable) { yield return Ack(number, null); yield break; }
        if (number != frame) { frame = number; mask = 0; pending = new byte[length]; }
        packet.AsSpan(Header).CopyTo(pending.AsSpan(offset));
        mask |= 1 << (offset / Part);
        if (Reliable) yield return Ack(number, mask);
        if (mask != (1 << ((length + Part - 1) / Part)) - 1 || number == completed) yield break;
        completed = number;
        if (!Held) Received(pending);
        yield return Ack(number, null);
    }

    byte[] Ack(uint number, int? parts)
    {
        var ack = new byte[parts is null ? 20 : Header];
        key!.CopyTo(ack, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(ack.AsSpan(16), number);
        if (parts is { } held)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(ack.AsSpan(20), (ushort)held);
            BinaryPrimitives.WriteUInt16LittleEndian(ack.AsSpan(22), (ushort)expected);
        }
        return ack;
    }

    public void Dispose()
    {
        lifetime.Cancel();
        http.Close();
        discovery.Dispose();
        live.Dispose();
    }
}

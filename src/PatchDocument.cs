using System.Text.Json;
using System.Text.Json.Serialization;

namespace parcheo;

/// <summary>A point or an offset in patch units.</summary>
public readonly record struct V(float X, float Y)
{
    [JsonIgnore] public float Length => MathF.Sqrt(X * X + Y * Y);
    public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y);
    public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y);
    public static V operator *(V a, float factor) => new(a.X * factor, a.Y * factor);
}

/// <summary>A Bezier node with its incoming and outgoing handles.</summary>
public class Anchor
{
    public V Position { get; set; }
    public V Incoming { get; set; }
    public V Outgoing { get; set; }

    /// <summary>
    /// A corner node: both handles sit on the node, so the segments on either side are straight.
    /// </summary>
    public static Anchor At(V position) => new() { Position = position, Incoming = position, Outgoing = position };
}

/// <summary>One LED: its wiring address (output letter and number) and its place on the canvas.</summary>
public class LedPoint
{
    public int Number { get; set; }
    public string Output { get; set; } = "A";
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>Fraction of the figure's path, 0 to 1; without it LEDs are evenly spaced.</summary>
    public float? PathPosition { get; set; }
    public bool BreakAfter { get; set; }
}

/// <summary>Chip and colour order of one output.</summary>
public class PixelOutputSettings
{
    public string ChipType { get; set => field = value ?? "Sin especificar"; } = "Sin especificar";
    /// <summary>One letter per channel, so its length is the channel count.</summary>
    public string ColorOrder { get; set => field = value ?? "RGB"; } = "RGB";
    /// <summary>The one channel, 1 to 3, that a "DMX mono" output keeps lit.</summary>
    public int MonoChannel { get; set; } = 1;
    [JsonIgnore] public bool IsDmx => ChipType is "DMX512" or "DMX mono";
    /// <summary>
    /// A pixel output drives up to 1024 LEDs whatever its channels; a DMX output fills one 512-channel
    /// universe, so RGB gives 170 fixtures and RGBW 128.
    /// </summary>
    [JsonIgnore] public int Capacity => IsDmx ? 512 / ColorOrder.Length : OutputCapacity.PixelsPerOutput;
    [JsonIgnore] public string GeometryKind => IsDmx ? "dmx512" : "pixel";
    /// <summary>The signal on the wire: a DMX universe, or an LED chain at 400 or 800 kbit/s.</summary>
    [JsonIgnore] public string Protocol => IsDmx ? "dmx512" : ChipType == "WS2811 400k" ? "ws2811-400k" : "ws2811-800k";
    /// <summary>The key of OutputProfileCatalog: the protocol and the channels of each LED.</summary>
    [JsonIgnore] public string Profile => $"{Protocol}:{ColorOrder.Length}";
    [JsonIgnore] public string Name => ChipType;
    [JsonIgnore] public string Mapping => ColorOrder;
    /// <summary>For each channel its colour in RGBW order, so "GRBW" gives 1, 0, 2, 3.</summary>
    [JsonIgnore] public int[] MappingTable => ColorOrder.Select(c => "RGBW".IndexOf(c)).ToArray();
}

public sealed record OutputSpec(double FrameIntervalMicroseconds);
public sealed record OutputProfile(string Name, OutputSpec Spec);

public static class OutputProfileCatalog
{
    /// <summary>
    /// The time a full output takes to send one frame. An LED chain sends 8 bits per channel for
    /// 1024 LEDs, at 1.25 µs a bit (2.5 µs at 400k), then latches for 300 µs: RGB at 800k takes
    /// 31,020 µs. A DMX universe sends 513 slots of 44 µs after a 100 µs break and mark.
    /// </summary>
    public static OutputProfile For(string profile)
    {
        var parts = profile.Split(':');
        int channels = int.Parse(parts[1]);
        double interval = parts[0] == "dmx512" ? 513 * 44 + 100
            : OutputCapacity.PixelsPerOutput * channels * 8 * (parts[0] == "ws2811-400k" ? 2.5 : 1.25) + 300;
        return new OutputProfile(profile, new OutputSpec(interval));
    }
}

/// <summary>A patch: the area, its outputs and the figures whose LEDs are wired to them.</summary>
public class PatchDocument
{
    public string Name { get; set; } = "Sin título";
    public float Width { get; set; } = 1000;
    public float Height { get; set; } = 1000;
    /// <summary>Block mode: every LED takes one whole cell.</summary>
    public bool Blocks { get; set; }
    public int OutputCount { get; set; } = 2;
    public string? ChipType { get; set; }
    public string? ColorOrder { get; set; }
    /// <summary>Settings per output, one entry for each of the OutputCount outputs.</summary>
    public List<PixelOutputSettings> Outputs { get; set; } = [new(), new()];
    public bool AllowOverlap { get; set; }
    public List<VectorFigure> Figures { get; set; } = [];

    /// <summary>
    /// Reads a patch and checks it. Besides a serialized document this takes an earlier file's forms:
    /// a bare array of figures, or an object whose member names differ in letter case. The output list
    /// is padded or trimmed to OutputCount.
    /// </summary>
    public static PatchDocument Read(string json)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        using var parsed = JsonDocument.Parse(json);
        var document = parsed.RootElement.ValueKind == JsonValueKind.Array
            ? new PatchDocument { Figures = parsed.RootElement.Deserialize<List<VectorFigure>>(options)! }
            : parsed.RootElement.Deserialize<PatchDocument>(options);
        if (document?.Figures is null || document.Outputs is null || document.Name is null || document.Outputs.Any(o => o is null))
            throw new InvalidDataException("No es un parcheo DRARIZA.");
        if (!float.IsFinite(document.Width) || !float.IsFinite(document.Height) || document.Width <= 0 || document.Height <= 0
            || document.Width > 100000 || document.Height > 100000)
            throw new InvalidDataException("Las dimensiones del parcheo no son válidas.");
        foreach (var figure in document.Figures) Check(figure);
        // SetCount also refuses an LED on an output past the count.
        if (!OutputCapacity.SetCount(document, document.OutputCount))
            throw new InvalidDataException("Las salidas del parcheo no son válidas.");
        return document;
    }

    static void Check(VectorFigure? figure)
    {
        static bool Finite(V p) => float.IsFinite(p.X) && float.IsFinite(p.Y);
        if (figure?.Nodes is null || figure.Leds is null
            || figure.Nodes.Any(n => n is null || !Finite(n.Position) || !Finite(n.Incoming) || !Finite(n.Outgoing))
            || figure.Leds.Any(p => p is null || p.Output is null || p.Number < 1 || !float.IsFinite(p.X) || !float.IsFinite(p.Y)))
            throw new InvalidDataException("El parcheo contiene una figura inválida.");
        if (figure.FreeShape is not null) Check(figure.FreeShape);
    }
}

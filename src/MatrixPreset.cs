/*
 * Lays out LED matrix figures and checks them against per-output pixel limits. Outputs are named
 * by single letters from A, and each takes its capacity from its settings. OutputCapacity reports
 * which pixel numbers on an output are used or free, and whether new settings still hold them.
 * MatrixPreset.Create turns grid settings into a figure of anchor nodes and numbered LEDs in
 * wiring order, and gives each LED its place along the path as a fraction.
 * MatrixGenerationPlacement.TryCreate runs these checks in order and builds the figure at the
 * origin. Only then does it hand the figure to PatchPlacement, working on a probe document sized
 * to fit.
 */
namespace parcheo;

public static class OutputCapacity
{
    public const int PixelsPerOutput = 1024;
    /// <summary>
    /// Letter names for the first count outputs; for example, count 3 gives A, B, C.
    /// </summary>
    public static List<string> Names(int count) => Enumerable.Range(0, count).Select(i => ((char)('A' + i)).ToString()).ToList();
    /// <summary>
    /// Accepts exactly one character from A up to the count-th letter, so null, empty, longer or
    /// lowercase names fail.
    /// </summary>
    public static bool Valid(string name, int count) => name is { Length: 1 } && name[0] >= 'A' && name[0] < 'A' + count;
    public static int Limit(PatchDocument doc, string output)
    {
        // An invalid name has no room at all.
        if (!Valid(output, doc.OutputCount)) return 0;
        var i = output[0] - 'A';
        // An index past the stored Outputs list falls back to the capacity of settings built from
        // the document-wide chip type and color order.
        return i < doc.Outputs.Count ? doc.Outputs[i].Capacity : new PixelOutputSettings { ChipType = doc.ChipType, ColorOrder = doc.ColorOrder }.Capacity;
    }
    public static bool CanUse(PatchDocument doc, string output, PixelOutputSettings settings, out string error)
    {
        // This is the highest pixel number in use on this output, or 0 when there is none, through
        // DefaultIfEmpty. Numbers start at 1, so this is how many pixels the new settings must
        // hold.
        var count = doc.Figures.SelectMany(f => f.Leds).Where(p => p.Output == output).Select(p => p.Number).DefaultIfEmpty().Max();
        // output[0] - 64 turns the letter into a 1-based output number, so A gives 1. An empty
        // error string doubles as the success flag.
        error = count > settings.Capacity ? $"Salida {output[0] - 64}: {settings.ChipType} {settings.ColorOrder} admite {settings.Capacity} píxeles. Reasigna o elimina los píxeles superiores antes de cambiar el tipo." : "";
        return error.Length == 0;
    }
    public static List<int> Free(PatchDocument doc, string output)
    {
        if (!Valid(output, doc.OutputCount)) return new();
        // Free numbers run from 1 to the output's limit and skip any number already taken by an
        // LED on any figure.
        var used = doc.Figures.SelectMany(f => f.Leds).Where(p => p.Output == output).Select(p => p.Number).ToHashSet();
        return Enumerable.Range(1, Limit(doc, output)).Where(n => !used.Contains(n)).ToList();
    }
    public static bool SetCount(PatchDocument doc, int count)
    {
        // Rejects counts outside 1..16, and any count that would leave an existing LED on an
        // output letter that no longer exists.
        if (count is < 1 or > 16 || doc.Figures.SelectMany(f => f.Leds).Any(p => !Valid(p.Output, count))) return false;
        doc.OutputCount = count; doc.Outputs ??= new();
        while (doc.Outputs.Count < count) doc.Outputs.Add(new() { ChipType = doc.ChipType ?? "Sin especificar", ColorOrder = doc.ColorOrder ?? "RGB" });
        // The list is padded above with defaults, or with fallbacks when the document values are
        // null, and trimmed here, so its length ends equal to OutputCount.
        if (doc.Outputs.Count > count) doc.Outputs.RemoveRange(count, doc.Outputs.Count - count);
        return true;
    }
}
public class MatrixPreset
{
    public string Name { get; set; } = "Pista 8 × 8 · snake";
    public int Columns { get; set; } = 8;
    public int Rows { get; set; } = 8;
    public float PitchX { get; set; } = 30;
    public float PitchY { get; set; } = 30;
    public bool Snake { get; set; } = true;
    public bool ByColumns { get; set; }
    public int Corner { get; set; }
    public int? StartPosition { get; set; }
    /// <summary>
    /// StartPosition picks a cell of a 3×3 grid over the matrix, numbered 0..8 row by row.
    /// Columns*Rows is computed as a long before it is compared with maxPixels.
    /// </summary>
    public bool Valid(int maxPixels = OutputCapacity.PixelsPerOutput) => Columns is >= 1 and <= 1024 && Rows is >= 1 and <= 1024 && (long)Columns * Rows <= maxPixels &&
        float.IsFinite(PitchX) && float.IsFinite(PitchY) && PitchX is > 0 and <= 100000 && PitchY is > 0 and <= 100000 && Corner is >= 0 and < 4 && StartPosition is null or >= 0 and <= 8;
    public VectorFigure Create(V first, int maxPixels = OutputCapacity.PixelsPerOutput)
    {
        if (!Valid(maxPixels) || !float.IsFinite(first.X) || !float.IsFinite(first.Y)) throw new InvalidDataException("Módulo inválido; máximo 1024 píxeles.");
        // The stored settings are a JSON round-trip copy of this preset, so later edits to the
        // preset leave the figure unchanged.
        var f = new VectorFigure { Name = Name, Matrix = new() { Settings = System.Text.Json.JsonSerializer.Deserialize<MatrixPreset>(System.Text.Json.JsonSerializer.Serialize(this))!, Origin = first } };
        // Corner 1 negates X offsets, 2 negates Y offsets, 3 negates both and 0 negates neither.
        var sx = Corner is 1 or 3 ? -1 : 1;
        var sy = Corner is 2 or 3 ? -1 : 1;
        var outer = ByColumns ? Columns : Rows;
        var inner = ByColumns ? Rows : Columns;
        for (var o = 0; o < outer; o++) for (var n = 0; n < inner; n++)
            {
                var i = Snake && o % 2 == 1 ? inner - 1 - n : n;
                var x = ByColumns ? o : i;
                var y = ByColumns ? i : o;
                // Corner starts are reached by mirroring indices: 2 flips columns, 6 flips rows
                // and 8 flips both.
                if (StartPosition is 0 or 2 or 6 or 8) { if (StartPosition is 2 or 8) x = Columns - 1 - x; if (StartPosition is 6 or 8) y = Rows - 1 - y; }
                // LEDs are numbered 1, 2, ... in the order their nodes are added.
                f.Nodes.Add(Anchor.At(first + new V(sx * x * PitchX, sy * y * PitchY))); f.Leds.Add(new() { Number = f.Leds.Count + 1 });
            }
        // For edge midpoints and the centre (1, 3, 4, 5, 7), the node list is rotated so that cell
        // comes first, while LED numbers stay 1..N.
        if (StartPosition is int start and not (0 or 2 or 6 or 8))
        {
            // start % 3 and start / 3 pick zero, half or full span on each axis. For 8 columns,
            // start 4 gives round(7 × 1 / 2) = 4, so X is 4 × 30 = 120.
            var targetX = sx * MathF.Round((Columns - 1) * (start % 3) / 2f) * PitchX;
            var targetY = sy * MathF.Round((Rows - 1) * (start / 3) / 2f) * PitchY;
            // Allows 0.01 of rounding error. The order is kept when nothing matches or the match
            // is already first.
            var index = f.Nodes.FindIndex(n => (n.Position - first - new V(targetX, targetY)).Length < .01f);
            if (index > 0) f.Nodes = f.Nodes.Skip(index).Concat(f.Nodes.Take(index)).ToList();
        }
        var total = 0f; var lengths = new float[f.Nodes.Count];
        // lengths[i] is the path length walked up to node i, so lengths[0] stays 0.
        for (var i = 1; i < f.Nodes.Count; i++) { total += (f.Nodes[i].Position - f.Nodes[i - 1].Position).Length; lengths[i] = total; }
        // The fraction of the whole path. A single node gives total 0, so its position is 0.
        for (var i = 0; i < f.Leds.Count; i++) f.Leds[i].PathPosition = total > 0 ? lengths[i] / total : 0;
        f.Rebuild();
        return f;
    }
}
public static class MatrixGenerationPlacement
{
    public static bool TryCreate(PatchDocument document, MatrixPreset preset, string port, PixelOutputSettings settings, V center,
        out VectorFigure? figure, out V area, out string error)
    {
        // area holds the document size on every failure path.
        figure = null; area = new(document.Width, document.Height); error = "";
        if (!OutputCapacity.Valid(port, document.OutputCount)) { error = "Elige una salida disponible."; return false; }
        // CanUse checks that the LEDs already on this port still fit the new settings.
        // preset.Valid then checks the matrix alone against the same capacity.
        if (!OutputCapacity.CanUse(document, port, settings, out error)) return false;
        if (!preset.Valid(settings.Capacity)) { error = $"Salida {port[0] - 64}: máximo {settings.Capacity} LEDs para {settings.ChipType} {settings.ColorOrder}."; return false; }
        // The padded working list takes the new settings at the port's index, so the probe sees
        // the changed capacity while document.Outputs stays unchanged.
        var outputs = new List<PixelOutputSettings>(document.Outputs);
        while (outputs.Count < document.OutputCount) outputs.Add(new() { ChipType = document.ChipType, ColorOrder = document.ColorOrder });
        outputs[port[0] - 'A'] = settings;
        // The probe grows to the matrix extent plus one on any axis where the document is smaller.
        var candidate = preset.Create(new V(0, 0), settings.Capacity);
        foreach (var point in candidate.Leds) point.Output = port;
        var bounds = SelectionEditing.Bounds(new[] { candidate });
        var probe = new PatchDocument
        {
            Width = Math.Max(document.Width, bounds.Max.X - bounds.Min.X + 1),
            Height = Math.Max(document.Height, bounds.Max.Y - bounds.Min.Y + 1),
            Figures = document.Figures, Outputs = outputs, OutputCount = document.OutputCount,
            AllowOverlap = document.AllowOverlap, Blocks = document.Blocks
        };
        // Measured on the probe so it uses the new capacity. For example, capacity 1024 with 1000
        // numbers taken leaves 24, too few for an 8 × 8 matrix.
        var free = OutputCapacity.Free(probe, port).Count;
        if (candidate.Leds.Count > free)
        {
            error = $"Salida {port[0] - 64}: quedan {free} LEDs disponibles y la matriz necesita {candidate.Leds.Count}.";
            return false;
        }
        // AutoPlace runs only when AllocateWhole succeeds. Either failure returns false with no
        // figure.
        if (!PatchPlacement.AllocateWhole(probe, candidate, out error, true) ||
            !PatchPlacement.AutoPlace(probe, candidate, center, out error)) return false;
        // area reports the probe size, which may be larger than the document.
        figure = candidate; area = new(probe.Width, probe.Height);
        return true;
    }
}

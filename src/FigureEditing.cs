namespace parcheo;

public static class PixelEditing
{
    /// <summary>
    /// Gives the figure count LEDs, evenly spaced along its path and numbered on from its first LED.
    /// The later LEDs of that output move by the difference, so the output stays continuous:
    /// growing A1–A10 to 12 LEDs turns a figure at A11–A20 into A13–A22. Nothing changes on refusal.
    /// </summary>
    public static bool Resize(PatchDocument doc, VectorFigure figure, int count, out string error)
    {
        error = "";
        if (figure.Locked) { error = "Desbloquea la figura para editarla."; return false; }
        if (count is < 1 or > OutputCapacity.PixelsPerOutput) { error = "La cantidad debe estar entre 1 y 1024."; return false; }
        var ports = figure.Leds.Select(p => p.Output).Distinct().ToList();
        if (ports.Count > 1) { error = "El recorrido requiere una sola salida por figura."; return false; }
        var output = ports.FirstOrDefault() ?? "A";
        var others = doc.Figures.Where(f => f != figure).SelectMany(f => f.Leds).Where(p => p.Output == output).ToList();
        // A figure without LEDs starts after the last address of output A.
        int first = figure.Leds.Count > 0 ? figure.Leds.Min(p => p.Number) : FigureFactory.NextAddress(doc, output);
        int last = figure.Leds.Count > 0 ? figure.Leds.Max(p => p.Number) : first - 1;
        int shift = first + count - 1 - last;
        if (others.Any(p => p.Number >= first && p.Number <= last)) { error = "Ese rango físico ya está asignado."; return false; }
        var later = others.Where(p => p.Number > last).ToList();
        int limit = OutputCapacity.Limit(doc, output);
        if (first + count - 1 > limit || later.Any(p => p.Number + shift > limit))
        { error = $"La salida {output[0] - 64} admite {limit} píxeles: no caben {count} en esta figura."; return false; }
        foreach (var led in later) led.Number += shift;
        // A reversed figure keeps its numbers running against the path.
        figure.Leds = Enumerable.Range(0, count).Select(i => new LedPoint
            { Output = output, Number = figure.WiringReversed ? first + count - 1 - i : first + i }).ToList();
        figure.Rebuild();
        return true;
    }
}

public static class FigureFactory
{
    /// <summary>
    /// A drag from start to end gives a straight line, or with ellipse the closed ellipse inscribed in
    /// the box they span, as four Bezier nodes from the top, clockwise. LEDs are added by the caller.
    /// </summary>
    public static VectorFigure FromDrag(V start, V end, bool ellipse = false)
    {
        if (!ellipse) return new VectorFigure { Name = "Línea", Nodes = [Anchor.At(start), Anchor.At(end)] };
        var c = (start + end) * .5f;
        float rx = Math.Abs(end.X - start.X) / 2, ry = Math.Abs(end.Y - start.Y) / 2;
        // Handles of 0.5523 times the radius make each quarter a close fit to a circular arc.
        const float k = .5523f;
        Anchor Node(float x, float y, float dx, float dy) => new()
        {
            Position = c + new V(x, y), Incoming = c + new V(x - dx, y - dy), Outgoing = c + new V(x + dx, y + dy)
        };
        return new VectorFigure
        {
            // Radii equal but for float rounding of the coordinates, as a squared drag gives, make a circle.
            Name = MathF.Abs(rx - ry) <= 1e-5f * (c.Length + MathF.Max(rx, ry)) ? "Círculo" : "Óvalo", Closed = true,
            Nodes = [Node(0, -ry, k * rx, 0), Node(rx, 0, 0, k * ry), Node(0, ry, -k * rx, 0), Node(-rx, 0, 0, -k * ry)]
        };
    }

    /// <summary>The number after the highest one used on the output, so 1 on an empty output.</summary>
    public static int NextAddress(PatchDocument doc, string output) =>
        doc.Figures.SelectMany(f => f.Leds).Where(p => p.Output == output).Select(p => p.Number).DefaultIfEmpty().Max() + 1;

    /// <summary>
    /// LEDs that fit the path at the given spacing: an open path of length 100 at spacing 25 holds 5,
    /// a closed one 4, because its last gap closes the loop.
    /// </summary>
    public static int CountBySpacing(VectorFigure figure, float spacing)
    {
        var gaps = (int)MathF.Round(figure.PathLength() / spacing);
        return figure.Closed ? Math.Max(1, gaps) : gaps + 1;
    }
}

public static class FigureOutputEditing
{
    /// <summary>
    /// Moves every LED of the figure to another output, where they take its lowest free numbers in
    /// their wiring order. Nothing changes when the output is not there or has too little room.
    /// </summary>
    public static bool Move(PatchDocument doc, VectorFigure figure, string output, out string message)
    {
        message = "";
        if (figure.Locked) { message = "Desbloquea la figura para editarla."; return false; }
        if (!OutputCapacity.Valid(output, doc.OutputCount)) { message = "Elige una salida disponible."; return false; }
        // The figure's own LEDs do not take room from the output it moves to.
        var rest = new PatchDocument { OutputCount = doc.OutputCount, ChipType = doc.ChipType, ColorOrder = doc.ColorOrder, Outputs = doc.Outputs, Figures = doc.Figures.Where(f => f != figure).ToList() };
        var free = OutputCapacity.Free(rest, output);
        if (free.Count < figure.Leds.Count)
        { message = $"La salida {output[0] - 64} tiene {free.Count} LEDs libres y la figura necesita {figure.Leds.Count}."; return false; }
        var leds = figure.Leds.OrderBy(p => p.Number).ToList();
        for (int i = 0; i < leds.Count; i++) { leds[i].Output = output; leds[i].Number = free[i]; }
        return true;
    }
}

/// <summary>The corners of a closed outline.</summary>
public sealed record ShapePath(IReadOnlyList<V> Corners);

public static class VectorShapes
{
    /// <summary>A star as wide as width, its points on the outer circle and its notches ratio times nearer the centre.</summary>
    public static ShapePath RegularStar(float width, int points, float ratio) =>
        Around(width, points * 2, i => i % 2 == 0 ? 1 : 1 / ratio);

    public static ShapePath RegularPolygon(float width, int sides) => Around(width, sides, _ => 1);

    /// <summary>Corners on a circle of diameter width, the first straight up, clockwise.</summary>
    static ShapePath Around(float width, int corners, Func<int, float> reach) =>
        new(Enumerable.Range(0, corners).Select(i =>
        {
            float angle = -MathF.PI / 2 + i * 2 * MathF.PI / corners, r = width / 2 * reach(i);
            return new V(width / 2 + MathF.Cos(angle) * r, width / 2 + MathF.Sin(angle) * r);
        }).ToList());

    public static VectorFigure FromPath(ShapePath path, string name) =>
        new() { Name = name, Closed = true, Nodes = path.Corners.Select(Anchor.At).ToList() };

    /// <summary>Spreads count LEDs, numbered from 1, evenly around the figure.</summary>
    public static void FitLedCount(VectorFigure figure, int count)
    {
        figure.Leds = Enumerable.Range(1, count).Select(n => new LedPoint { Number = n }).ToList();
        figure.Rebuild();
    }

    public static void FitSpacing(VectorFigure figure, float spacing) =>
        FitLedCount(figure, FigureFactory.CountBySpacing(figure, spacing));
}

/// <summary>Tells a double tap: a second press soon enough and near enough to the first.</summary>
public sealed class DoubleTapTracker
{
    const long Window = 400;
    V? previous;
    long at;

    /// <summary>True for the second press of a pair; that press does not start another pair.</summary>
    public bool Press(V position, long now, float tolerance)
    {
        bool twice = previous is { } first && now - at <= Window && (position - first).Length <= tolerance;
        previous = twice ? null : position;
        at = now;
        return twice;
    }

    public void Reset() => previous = null;
}

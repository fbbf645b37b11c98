/*
 * Copies figures into a document and provides the geometry the selection tools use. Paste clones
 * the source through a JSON round trip and hands grouped figures and matrix figures to
 * PatchPlacement. For everything else it snaps the clones to cells when the document uses blocks,
 * gives each LED a free address on its output and drops the LEDs that don't fit. It then offsets
 * the figures, rejects overlaps and gives groups fresh ids. Bounds, Rotate and Intersects serve
 * the selection box, rotation and marquee hit tests.
 */
namespace parcheo;

public static class SelectionEditing
{
    public static (V Min, V Max) Bounds(IEnumerable<VectorFigure> figures)
    {
        // Figures with a Matrix are measured by their node positions and all others by their
        // flattened path; with no points both corners are a default-constructed V.
        var points = figures.SelectMany(f => f.Matrix == null ? f.Flatten(true) : f.Nodes.Select(n => n.Position)).ToList();
        return points.Count == 0 ? (new V(), new V()) : (new V(points.Min(p => p.X), points.Min(p => p.Y)), new V(points.Max(p => p.X), points.Max(p => p.Y)));
    }
    public static V Rotate(V point, V pivot, float degrees)
    {
        // This is the standard 2D rotation about the pivot; for example, point (1,0) about (0,0)
        // by 90 degrees gives (0,1).
        V d = point - pivot; float r = degrees * MathF.PI / 180f;
        return pivot + new V(d.X * MathF.Cos(r) - d.Y * MathF.Sin(r), d.X * MathF.Sin(r) + d.Y * MathF.Cos(r));
    }
    public static bool Intersects(VectorFigure figure, V a, V b)
    {
        // Normalizing the corners lets the marquee be dragged in any direction.
        float left = Math.Min(a.X, b.X), right = Math.Max(a.X, b.X), top = Math.Min(a.Y, b.Y), bottom = Math.Max(a.Y, b.Y);
        var points = figure.Flatten(true);
        // Any flattened vertex inside the rectangle is a hit without testing segments.
        if (points.Any(p => p.X >= left && p.X <= right && p.Y >= top && p.Y <= bottom)) return true;
        for (int i = 1; i < points.Count; i++)
        {
            // Each segment p0 + u·d for u in [0,1] is clipped against the four edges. Clip narrows
            // [u0,u1] and fails once the interval is empty. A segment parallel to an edge passes
            // only if p0 lies inside that edge's slab.
            V p0 = points[i - 1], d = points[i] - p0; float u0 = 0, u1 = 1;
            bool Clip(float direction, float distance) { if (Math.Abs(direction) < .000001f) return distance >= 0; float u = distance / direction; if (direction < 0) u0 = Math.Max(u0, u); else u1 = Math.Min(u1, u); return u0 <= u1; }
            if (Clip(-d.X, p0.X - left) && Clip(d.X, right - p0.X) && Clip(-d.Y, p0.Y - top) && Clip(d.Y, bottom - p0.Y)) return true;
        }
        return false;
    }
    public static bool Paste(PatchDocument destination, IEnumerable<VectorFigure> source, V offset, out List<VectorFigure> added, out string error)
    {
        added = []; error = "";
        var copied = source.ToList();
        if (copied.Count == 0) { error = "No hay figuras copiadas."; return false; }
        PatchDocument clone;
        // Serializing and reading back yields new figure objects, so later edits never touch the
        // source; a read failure becomes an error.
        try { clone = PatchDocument.Read(System.Text.Json.JsonSerializer.Serialize(new PatchDocument { OutputCount = 16, Figures = copied })); }
        catch (Exception) { error = "Las figuras copiadas no contienen un parcheo válido."; return false; }
        // Grouped selections are placed as a whole at their bounds' top-left plus the offset,
        // inside a temporary document that shares the destination's size and Blocks.
        if (clone.Figures.Any(f => f.GroupId != null)) return PatchPlacement.PasteAt(destination, new PatchDocument { Width = destination.Width, Height = destination.Height, Blocks = destination.Blocks, OutputCount = 16, Figures = clone.Figures }, Bounds(clone.Figures).Item1 + offset, out added, out error);
        // Matrix figures go to the destination centre, and offset is ignored.
        if (clone.Figures.Any(f => f.Matrix != null)) return PatchPlacement.PasteModules(destination, clone.Figures, new V(destination.Width / 2, destination.Height / 2), out added, out error);
        if (destination.Blocks)
        {
            offset = LayoutEditing.Snap(offset, 1);
            for (int k = 0; k < clone.Figures.Count; k++)
            {
                var original = clone.Figures[k];
                MatrixEditing.Infer(original);
                // A figure that doesn't fit the cells aborts the paste before the destination is
                // changed.
                if (!MatrixEditing.ToCells(destination, original, out var arranged)) { error = "Las figuras no caben en las celdas del área principal."; return false; }
                clone.Figures[k] = arranged;
            }
            var (low, high) = Bounds(clone.Figures);
            if (high.X - low.X > destination.Width - 1 || high.Y - low.Y > destination.Height - 1) { error = "La selección es mayor que el área principal."; return false; }
            // Clamp so the shifted bounds stay within [0.5, size − 0.5]; with width 10, low.X 2
            // and high.X 5, offset.X is limited to [−1, 4].
            offset = new V(Math.Clamp(offset.X, MathF.Ceiling(.5f - low.X), MathF.Floor(destination.Width - .5f - high.X)), Math.Clamp(offset.Y, MathF.Ceiling(.5f - low.Y), MathF.Floor(destination.Height - .5f - high.Y)));
        }
        // Total before trimming, used for the partial-placement message.
        int wanted = clone.Figures.Sum(f => f.Leds.Count);
        // Stores each LED's fraction along its path before LEDs are renumbered or removed below.
        foreach (var figure in clone.Figures) for (int i = 0; i < figure.Leds.Count; i++) figure.Leds[i].PathPosition = figure.LedFraction(i);
        var kept = new HashSet<LedPoint>();
        foreach (string port in clone.Figures.SelectMany(f => f.Leds).Select(p => p.Output).Distinct())
        {
            var originalLeds = clone.Figures.SelectMany(f => f.Leds).Where(p => p.Output == port).OrderBy(p => p.Number).ToList();
            var free = OutputCapacity.Free(destination, port);
            int count = Math.Min(originalLeds.Count, free.Count);
            // Per output, LEDs in number order take the port's free addresses in order; with 5
            // LEDs and 3 free, the last two get no address and are not kept.
            for (int i = 0; i < count; i++) { originalLeds[i].Number = free[i]; kept.Add(originalLeds[i]); }
        }
        foreach (var figure in clone.Figures)
        {
            // FreeShape LEDs are filtered only when they align index-for-index with Leds.
            if (figure.FreeShape?.Leds.Count == figure.Leds.Count) figure.FreeShape.Leds = figure.FreeShape.Leds.Where((_, i) => kept.Contains(figure.Leds[i])).ToList();
            figure.Leds.RemoveAll(p => !kept.Contains(p));
            if (figure.Leds.Count == 0) continue;
            figure.Locked = false; figure.Name += " · copia"; figure.Transform(p => p + offset); added.Add(figure);
        }
        if (added.Count == 0) { error = "Las salidas de estas figuras están llenas o no están habilitadas."; return false; }
        // The overlap check runs before the destination is modified, and added is cleared on
        // failure.
        if (PatchPlacement.BlockedOverlap(destination, added, null)) { added.Clear(); error = "El pegado superpone píxeles. Libera espacio o habilita superposición."; return false; }
        var groups = new Dictionary<string, string>();
        // Each old group id maps to one new id, so pasted groups stay together but apart from the
        // originals.
        foreach (var f in added) if (f.GroupId is { } old) { if (!groups.TryGetValue(old, out string? next)) groups[old] = next = Guid.NewGuid().ToString("N"); f.GroupId = next; }
        destination.Figures.AddRange(added);
        // On success, error carries the status message.
        error = kept.Count < wanted ? $"Se colocaron {kept.Count} de {wanted} LEDs: se alcanzó el límite de las salidas." : $"{kept.Count} LEDs colocados con direcciones nuevas.";
        return true;
    }
    public static bool ResizeArea(PatchDocument document, float width, float height)
    {
        // Sizes must be finite and within 10 to 100000; otherwise the document is left unchanged.
        if (!float.IsFinite(width) || !float.IsFinite(height) || width < 10 || width > 100000 || height < 10 || height > 100000) return false;
        document.Width = width; document.Height = height; return true;
    }
}

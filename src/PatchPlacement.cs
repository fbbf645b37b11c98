/*
 * Copies figures into a patch document and places them without disturbing what is already there.
 * PasteAt and PasteModules clone each source figure, give it fresh group ids, renumber its LEDs
 * with AllocateWhole against a trial copy of the destination, and then move the clones. Only after
 * every check passes are the clones appended to the destination. PasteAt moves the whole copy by
 * one offset from the clicked point, while PasteModules hands each module to AutoPlace. Overlaps
 * and BlockedOverlap compare integer cells, and only BlockedOverlap honours each figure's overlap
 * setting.
 */
namespace parcheo;
public static class PatchPlacement
{
    /// <summary>
    /// The source figures are never modified. If a check fails, false is returned with a message in
    /// error and the destination's Figures are left as they were. On success, error holds a
    /// confirmation message instead.
    /// </summary>
    public static bool PasteAt(PatchDocument destination, PatchDocument source, V target, out List<VectorFigure> added, out string error)
    {
        added = new(); error = "";
        // The trial shares the destination's settings but has its own Outputs and Figures
        // collections. Each allocation therefore sees the numbers taken by earlier copies in this
        // same paste.
        var trial = new PatchDocument {
            Width=destination.Width,Height=destination.Height,Blocks=destination.Blocks,
            OutputCount=destination.OutputCount,ChipType=destination.ChipType,ColorOrder=destination.ColorOrder,
            Outputs=new(destination.Outputs),AllowOverlap=destination.AllowOverlap,Figures=new(destination.Figures)};
        // All figures that shared a group in the source get one common new id, for example two
        // figures in group g1 both receive the same fresh GUID. The copy never joins the original
        // group.
        var groups = new Dictionary<string,string>();
        foreach (var original in source.Figures)
        {
            var f = ContourEditing.Clone(original); f.Locked = false;
            if (f.GroupId is {} old)
            {
                if (!groups.TryGetValue(old,out var mapped)) groups[old]=mapped=Guid.NewGuid().ToString("N");
                f.GroupId=mapped;
            }
            // Cell conversion happens only when vector figures are pasted into a block document.
            // ToCells may also reject a figure outright.
            if (destination.Blocks && !source.Blocks
                && !MatrixEditing.ToCells(trial,f,out f)) { error="La selección no cabe en el área."; return false; }
            // Passing true keeps every LED on its original output and only changes its number.
            if (!AllocateWhole(trial,f,out error,true)) { added.Clear(); return false; }
            trial.Figures.Add(f); added.Add(f);
        }
        if (added.Count==0) { error="No hay figuras copiadas."; return false; }
        var b = SelectionEditing.Bounds(added);
        var delta = target - b.Min;
        if (destination.Blocks)
        {
            // Bounds run between LED centres, so a copy spanning n columns measures n-1. With
            // Width 10, a span of up to 9 (ten columns) is accepted, and the .001 absorbs float
            // error.
            if (b.Max.X-b.Min.X>destination.Width-1+.001f || b.Max.Y-b.Min.Y>destination.Height-1+.001f)
            { added.Clear(); error="La selección es mayor que el área."; return false; }
            // The clicked cell becomes the top-left of the whole copy.
            delta=new V(MathF.Floor(target.X)+.5f,MathF.Floor(target.Y)+.5f)-b.Min;
            delta=LayoutEditing.ClampCells(delta,b.Min,b.Max,destination.Width,destination.Height);
        }
        foreach (var f in added) f.Transform(p=>p+delta);
        // The check runs against the destination, not the trial, because the trial still holds the
        // clones at their unmoved positions.
        if (BlockedOverlap(destination,added))
        { added.Clear(); error="Ese lugar ya tiene píxeles. Elige otro punto o permite superposición."; return false; }
        destination.Figures.AddRange(added);
        error="Selección pegada con su tamaño y recorrido originales.";
        return true;
    }
    /// <summary>
    /// Every LED of the figure must fit, or none is renumbered. LEDs are sorted by current Number
    /// and the i-th one takes free[i]. For example, numbers 7, 2, 5 with free [10, 11, 12] become
    /// 12, 10, 11. Without preserveOutput, the first port able to hold all LEDs receives the whole
    /// figure.
    /// </summary>
    public static bool AllocateWhole(PatchDocument doc, VectorFigure figure, out string error,
        bool preserveOutput=false)
    {
        error="";
        if (!preserveOutput)
        {
            foreach (var port in OutputCapacity.Names(doc.OutputCount))
            {
                var free=OutputCapacity.Free(doc,port);
                if (free.Count<figure.Leds.Count) continue;
                var leds=figure.Leds.OrderBy(p=>p.Number).ToList();
                for (int i=0;i<leds.Count;i++) { leds[i].Output=port; leds[i].Number=free[i]; }
                return true;
            }
            error="No queda espacio para el módulo completo en las dos salidas.";
            return false;
        }
        // A figure with no LEDs still checks output A, which needs zero free numbers.
        var ports=figure.Leds.Select(p=>p.Output).Distinct().ToList();
        if (ports.Count==0) ports.Add("A");
        // Every port is checked before any LED is renumbered, so a failure leaves the figure
        // unchanged.
        foreach (var port in ports)
            if(!OutputCapacity.Valid(port,doc.OutputCount)
               || OutputCapacity.Free(doc,port).Count
                  < figure.Leds.Count(p=>p.Output==port))
            { error="La salida original no tiene espacio para esta copia. Libera píxeles o cambia la salida de la figura."; return false; }
        foreach (var port in ports)
        {
            var free=OutputCapacity.Free(doc,port);
            var leds=figure.Leds.Where(p=>p.Output==port).OrderBy(p=>p.Number).ToList();
            for(int i=0;i<leds.Count;i++) leds[i].Number=free[i];
        }
        return true;
    }
    public static bool Overlaps(PatchDocument doc, IEnumerable<VectorFigure> incoming,
        IEnumerable<VectorFigure>? excluded=null)
    {
        // Incoming LEDs are added to the same set as existing ones, so two incoming LEDs in one
        // cell also count as an overlap. An empty incoming sequence returns false.
        var skip=(excluded??[]).ToHashSet();
        var points=doc.Figures.Where(f=>!skip.Contains(f)).SelectMany(f=>f.Leds)
            .Select(p=>(ContourEditing.Cell(p.X),ContourEditing.Cell(p.Y))).ToHashSet();
        foreach(var p in incoming.SelectMany(f=>f.Leds))
            if(!points.Add((ContourEditing.Cell(p.X),ContourEditing.Cell(p.Y)))) return true;
        return false;
    }
    public static bool BlockedOverlap(PatchDocument doc, IEnumerable<VectorFigure> incoming,
        IEnumerable<VectorFigure>? excluded=null)
    {
        var skip=(excluded??[]).ToHashSet();
        // Each cell maps to true if any LED already there belongs to a figure that forbids
        // overlap. A figure's own AllowOverlap, when set, overrides the document's.
        var points=new Dictionary<(int,int),bool>();
        foreach(var f in doc.Figures.Where(f=>!skip.Contains(f)))
            foreach(var p in f.Leds)
            {
                var cell=(ContourEditing.Cell(p.X),ContourEditing.Cell(p.Y));
                points[cell]=points.GetValueOrDefault(cell)
                    || !(f.AllowOverlap??doc.AllowOverlap);
            }
        foreach(var f in incoming)
            foreach(var p in f.Leds)
            {
                var cell=(ContourEditing.Cell(p.X),ContourEditing.Cell(p.Y));
                bool blocked=!(f.AllowOverlap??doc.AllowOverlap);
                // A shared cell blocks if either the newcomer or an occupant forbids overlap. When
                // both allow it, the cell is kept and marked with the newcomer's setting.
                if(points.TryGetValue(cell,out bool occupied) && (blocked || occupied)) return true;
                points[cell]=blocked;
            }
        return false;
    }
    public static bool AutoPlace(PatchDocument doc, VectorFigure figure, V preferred, out string error)
    {
        error = "";
        var b = SelectionEditing.Bounds([figure]);
        // Width and height are counted in cells, so a span of 3 between centres gives w = 4. maxX
        // and maxY are the largest top-left offsets that still fit.
        float w = b.Max.X - b.Min.X + 1, h = b.Max.Y - b.Min.Y + 1;
        if (w > doc.Width + .001f || h > doc.Height + .001f) { error = "La figura es mayor que el área del parcheo."; return false; }
        float maxX = Math.Max(0, MathF.Floor(doc.Width - w)), maxY = Math.Max(0, MathF.Floor(doc.Height - h));
        // Occupancy is integer-cell so overlap checks are independent of float
        // rendering noise.
        var occupied = doc.Figures.SelectMany(f => f.Leds)
            .Select(p => (ContourEditing.Cell(p.X), ContourEditing.Cell(p.Y))).ToHashSet();
        // Each offset is measured from the bounds minimum plus .5, so adding an integer top-left
        // lands on a cell centre. The LED at Min with top (4, 2) lands at (4.5, 2.5).
        var points = figure.Leds.Select(p => new V(p.X - b.Min.X + .5f, p.Y - b.Min.Y + .5f)).ToList();
        // The preferred point is treated as the centre. With preferred (10, 6), w 4 and h 2, the
        // top-left is (8, 5) before clamping.
        V chosen = new(Math.Clamp(MathF.Round(preferred.X - w / 2), 0, maxX),
            Math.Clamp(MathF.Round(preferred.Y - h / 2), 0, maxY));
        bool Try(V top) => points.All(p => !occupied.Contains(
            (ContourEditing.Cell(p.X + top.X), ContourEditing.Cell(p.Y + top.Y))));
        // Prefer positions right of or below existing figures. Any free cell remains a
        // valid fallback in compact layouts.
        var rights = doc.Figures.Select(f => SelectionEditing.Bounds([f]).Max.X + .5f).Append(0)
            .Select(v => Math.Clamp(MathF.Ceiling(v), 0, maxX)).Distinct();
        var bottoms = doc.Figures.Select(f => SelectionEditing.Bounds([f]).Max.Y + .5f).Append(0)
            .Select(v => Math.Clamp(MathF.Ceiling(v), 0, maxY)).Distinct();
        bool ok = Try(chosen);
        // Because Where is lazy and ok is captured, the outer loop stops as soon as a position is
        // found.
        foreach (var y in bottoms.Where(y => !ok))
            foreach (var x in rights)
                if (Try(new(x, y))) { chosen = new(x, y); ok = true; break; }
        if (!ok)
        {
            // The counter rises once per tried column, capping the whole scan at 100000 attempts
            // on large areas.
            int iterations = 0;
            for (float y = 0; y <= maxY && !ok && iterations < 100000; y++)
                for (float x = 0; x <= maxX && iterations++ < 100000; x++)
                    if (Try(new(x, y))) { chosen = new(x, y); ok = true; break; }
        }
        // When nothing fits but the document allows overlap, the figure keeps the
        // preferred-centred position.
        if (!ok && !doc.AllowOverlap) { error = "No hay espacio libre. Amplía el área o permite superponer píxeles."; return false; }
        figure.Transform(p => p + chosen + new V(.5f, .5f) - b.Min);
        return true;
    }
    /// <summary>
    /// Every module is cell-converted whenever the destination uses blocks, and each is auto-placed
    /// in the trial so later modules avoid earlier ones.
    /// </summary>
    public static bool PasteModules(PatchDocument destination, IEnumerable<VectorFigure> source,
        V preferred, out List<VectorFigure> added, out string error)
    {
        added = new(); error = "";
        var trial = new PatchDocument {
            Width=destination.Width,Height=destination.Height,Blocks=destination.Blocks,
            OutputCount=destination.OutputCount,ChipType=destination.ChipType,ColorOrder=destination.ColorOrder,
            Outputs=new(destination.Outputs),AllowOverlap=destination.AllowOverlap,Figures=new(destination.Figures)};
        var groups = new Dictionary<string, string>();
        foreach (var original in source)
        {
            var f = ContourEditing.Clone(original); f.Locked = false;
            if (f.GroupId is { } old)
            {
                if (!groups.TryGetValue(old, out var mapped)) groups[old] = mapped = Guid.NewGuid().ToString("N");
                f.GroupId = mapped;
            }
            if (destination.Blocks
                && !MatrixEditing.ToCells(trial,f,out f))
            { added.Clear(); error="El módulo no cabe en el área."; return false; }
            if (!AllocateWhole(trial,f,out error,true) || !AutoPlace(trial, f, preferred, out error)) { added.Clear(); return false; }
            trial.Figures.Add(f); added.Add(f);
            // The next module is aimed just past this one: a maximum of (12, 4) gives preferred
            // (14, 6), which AutoPlace treats as a centre.
            preferred = SelectionEditing.Bounds([f]).Max + new V(2, 2);
        }
        destination.Figures.AddRange(added);
        error=$"{added.Count} módulos completos colocados. Numeración continua por salida.";
        return true;
    }
}

/*
 * Models a path of cubic Bezier anchors with pixels laid along it, and edits it while keeping
 * pixels tied to the path. Flatten samples the curve into a polyline that the measuring, searching
 * and placing routines walk; because each segment yields a fixed number of samples, a polyline
 * index maps back to a node segment and a local parameter. Each pixel has an optional path
 * fraction, falling back to even spacing, and Rebuild turns fractions into coordinates, so edits
 * change Nodes and fractions first and rebuild last. Cuts insert a node by de Casteljau
 * subdivision and rescale pixel fractions onto each piece.
 */
using System.Text.Json;

namespace parcheo;

// A Bezier path with LEDs placed along it.
public class VectorFigure
{
    // Each Bezier segment is flattened into this many steps.
    const int Steps = 48;
    /// <summary>
    /// Cut and AddNodeAt refuse to insert a node once Nodes reaches this count.
    /// </summary>
    const int MaximumNodes = 3998;

    public string Name { get; set; } = "Figura";
    public List<Anchor> Nodes { get; set; } = new();
    public List<LedPoint> Leds { get; set; } = new();
    public bool Closed { get; set; }
    public bool WiringReversed { get; set; }
    /// <summary>
    /// Null defers to the document-wide setting, as DragCollisionIndex reads it.
    /// </summary>
    public bool? AllowOverlap { get; set; }
    /// <summary>
    /// When set, Flatten returns the node positions as they are, with no curves.
    /// </summary>
    public TextPatchSettings? TextPatch { get; set; }
    public string? GroupId { get; set; }
    public bool Locked { get; set; }
    public VectorFigure? FreeShape { get; set; }
    /// <summary>
    /// When this or TextPatch is set and pixel and node counts match, Rebuild puts pixel i on node
    /// i instead of spacing pixels along the path.
    /// </summary>
    public MatrixPlacement? Matrix { get; set; }

    /// <summary>
    /// Sums the flattened polyline's piece lengths, which approximates arc length; zero or one node
    /// gives 0.
    /// </summary>
    public float PathLength()
    {
        var points = Flatten();
        float length = 0;
        for (int index = 1; index < points.Count; index++) length += (points[index] - points[index - 1]).Length;
        return length;
    }

    /// <summary>
    /// A saved PathPosition wins; otherwise a closed path divides by Count so the last pixel stops
    /// short of the start (4 pixels: 0, 0.25, 0.5, 0.75), while an open one divides by Count - 1 so
    /// both ends are reached (0, 1/3, 2/3, 1).
    /// </summary>
    public float LedFraction(int index) =>
        Leds[index].PathPosition ?? (Leds.Count > 1 ? (float)index / (Closed ? Leds.Count : Leds.Count - 1) : 0f);

    /// <summary>
    /// Index of the pixel with the lowest Number, the first one on ties, or -1 when there are none.
    /// </summary>
    public int StartLedIndex =>
        Leds.Count == 0 ? -1 : Leds.FindIndex(p => p.Number == Leds.Min(v => v.Number));

    // Renumbers the LEDs so the wiring starts at index and runs in the chosen direction.
    public bool ChooseStart(int index, bool reverse)
    {
        // Renumbering only shuffles numbers within one chain, so pixels spread over several
        // outputs are refused.
        if (index < 0 || index >= Leds.Count || Leds.Select(p => p.Output).Distinct().Count() != 1) return false;
        if (!Closed && index != 0 && index != Leds.Count - 1) return false;
        // On an open path the start must be an end, and the end chosen fixes the direction,
        // overriding the requested one.
        if (!Closed) reverse = index == Leds.Count - 1;
        // The sorted existing numbers are handed out walking from index; with numbers 10 to 13,
        // index 2 and reverse, pixel 2 gets 10, 1 gets 11, 0 gets 12 and 3 gets 13.
        int[] numbers = Leds.Select(p => p.Number).Order().ToArray();
        for (int step = 0; step < Leds.Count; step++)
            Leds[(index + (reverse ? -step : step) + Leds.Count) % Leds.Count].Number = numbers[step];
        WiringReversed = reverse;
        return true;
    }

    public bool ReverseOrder()
    {
        if (Leds.Count == 0) return false;
        // A closed path keeps its start pixel and flips direction; an open path moves the start to
        // the other end, and ChooseStart derives the direction from that end.
        return ChooseStart(Closed ? StartLedIndex : StartLedIndex == 0 ? Leds.Count - 1 : 0, !WiringReversed);
    }

    public float NearestFraction(V position, out float distance)
    {
        // With no nodes the loop never runs, so the result is 0 with distance left at
        // float.MaxValue.
        var points = Flatten();
        float total = PathLength();
        float travelled = 0, best = 0;
        distance = float.MaxValue;
        if (points.Count == 1)
        {
            distance = (position - points[0]).Length;
            return 0;
        }
        for (int index = 1; index < points.Count; index++)
        {
            V segment = points[index] - points[index - 1];
            float length = segment.Length;
            // Projection parameter dot(position - p0, segment) / |segment|², clamped to the piece;
            // a zero-length piece uses its start point.
            float along = length < 1e-5f ? 0f : Math.Clamp(((position.X - points[index - 1].X) * segment.X + (position.Y - points[index - 1].Y) * segment.Y) / (length * length), 0f, 1f);
            float gap = (position - (points[index - 1] + segment * along)).Length;
            if (gap < distance)
            {
                distance = gap;
                // The first closest piece wins ties, and its travelled length plus the projected
                // part is divided by the total length.
                best = total < 1e-5f ? 0 : (travelled + length * along) / total;
            }
            travelled += length;
        }
        return best;
    }

    /// <summary>
    /// Builds a new Anchor from the three vectors, so cut pieces do not share Anchor instances.
    /// </summary>
    static Anchor CloneAnchor(Anchor node) =>
        new() { Position = node.Position, Incoming = node.Incoming, Outgoing = node.Outgoing };

    // Splits the Bezier segment at the given path fraction and returns the node index there.
    int InsertAtFraction(float fraction)
    {
        // A fraction at the start maps to node 0 without splitting; on an open path the same holds
        // for the end and the last node.
        if (fraction <= 1e-6f) return 0;
        if (!Closed && fraction >= 0.999999f) return Nodes.Count - 1;
        var points = Flatten();
        // Walks the cumulative polyline length to the piece that holds the target, and finds the
        // position within that piece.
        float target = PathLength() * fraction, travelled = 0, within = 0;
        int index = 1;
        for (; index < points.Count; index++)
        {
            float length = (points[index] - points[index - 1]).Length;
            if (travelled + length >= target)
            {
                within = length == 0 ? 0 : (target - travelled) / length;
                break;
            }
            travelled += length;
        }
        // Keeps the index in range when rounding leaves the target beyond the last point.
        index = Math.Min(index, points.Count - 1);
        // Each segment adds exactly Steps points after the first, so piece index - 1 lies in node
        // segment (index - 1) / Steps; for index 50 and within 0.5 that is segment 1 with t = 1.5
        // / 48 ≈ 0.031.
        int node = (index - 1) / Steps;
        float t = ((index - 1) % Steps + within) / Steps;
        V Lerp(V from, V to) => from + (to - from) * t;
        // Near either end of the segment the existing node is reused instead of adding a nearly
        // coincident one.
        if (t < 1e-5f) return node;
        if (t > 0.99999f) return (node + 1) % Nodes.Count;
        Anchor start = Nodes[node], end = Nodes[(node + 1) % Nodes.Count];
        // De Casteljau subdivision at t: the original handles shrink to a and c, and the new node
        // sits on the curve with handles ab and bc, so the drawn shape does not change.
        V a = Lerp(start.Position, start.Outgoing), b = Lerp(start.Outgoing, end.Incoming), c = Lerp(end.Incoming, end.Position);
        V ab = Lerp(a, b), bc = Lerp(b, c);
        start.Outgoing = a;
        end.Incoming = c;
        Nodes.Insert(node + 1, new Anchor { Position = Lerp(ab, bc), Incoming = ab, Outgoing = bc });
        return node + 1;
    }

    // A closed figure opens at the cut; an open figure is split into two pieces.
    public bool Cut(float fraction, out VectorFigure? second)
    {
        second = null;
        if (!float.IsFinite(fraction) || fraction < 0 || fraction > 1 || Nodes.Count < 2 || Nodes.Count >= MaximumNodes || Leds.Count == 0 || PathLength() < 0.001f) return false;
        // On a closed path, fraction 1 is the same place as 0.
        if (Closed && fraction >= 0.999999f) fraction = 0;
        // Fractions are read once up front, because Leds is reordered and PathPosition is
        // overwritten below.
        var placed = Leds.Select((led, index) => (Led: led, Fraction: LedFraction(index))).ToList();
        // An open cut must fall strictly inside the path and leave at least one pixel on each
        // side.
        if (!Closed && (fraction < 1e-6f || fraction > 0.999999f
            || !placed.Any(p => p.Fraction < fraction - 1e-6f)
            || !placed.Any(p => p.Fraction >= fraction - 1e-6f))) return false;
        int cut = InsertAtFraction(fraction);
        if (Closed)
        {
            // The nodes are rotated so the cut node comes first, and that node is repeated at the
            // end so the former closing segment becomes an ordinary open segment ending at the
            // cut.
            var nodes = Nodes.Skip(cut).Concat(Nodes.Take(cut)).Select(CloneAnchor).ToList();
            nodes.Add(CloneAnchor(nodes[0]));
            Nodes = nodes;
            Closed = false;
            // Pixels before the cut sort after those past it; with a cut at 0.6, a pixel at 0.2
            // sorts as 1.2, after one at 0.8.
            var ordered = placed.OrderBy(p => p.Fraction + (1e-6f + p.Fraction < fraction ? 1 : 0)).ToList();
            Leds = ordered.Select(p => p.Led).ToList();
            foreach (var (led, position) in ordered)
            {
                // The new fraction is the distance past the cut, wrapped: with a cut at 0.6, 0.8
                // becomes 0.2 and 0.2 becomes 0.6.
                float shifted = position - fraction;
                if (shifted < -1e-6f) shifted++;
                led.PathPosition = Math.Clamp(shifted, 0f, 1f);
            }
            Name = "Curva abierta";
            Rebuild();
            return true;
        }
        // Both pieces hold their own copy of the cut node, so they meet there.
        var tail = Nodes.Skip(cut).Select(CloneAnchor).ToList();
        Nodes = Nodes.Take(cut + 1).Select(CloneAnchor).ToList();
        var before = placed.Where(p => p.Fraction < fraction - 1e-6f).ToList();
        var after = placed.Where(p => p.Fraction >= fraction - 1e-6f).ToList();
        Leds = before.Select(p => p.Led).ToList();
        // Rescaled to the shorter piece: with a cut at 0.6, a pixel at 0.3 becomes 0.5.
        foreach (var (led, position) in before) led.PathPosition = Math.Clamp(position / fraction, 0f, 1f);
        // Only the listed properties are carried over; Closed, AllowOverlap, Matrix and the rest
        // keep their defaults.
        second = new VectorFigure { Name = Name + " · tramo 2", Nodes = tail, Leds = after.Select(p => p.Led).ToList(), WiringReversed = WiringReversed };
        // With a cut at 0.6, a pixel at 0.8 becomes (0.8 - 0.6) / 0.4 = 0.5.
        foreach (var (led, position) in after) led.PathPosition = Math.Clamp((position - fraction) / (1 - fraction), 0f, 1f);
        Name += " · tramo 1";
        Rebuild();
        second.Rebuild();
        return true;
    }

    public int AddNodeAt(V point)
    {
        // Returns -1 at the node cap, and may return an existing node's index when the nearest
        // spot is already a node.
        if (Nodes.Count >= MaximumNodes) return -1;
        float fraction = NearestFraction(point, out _);
        int index = InsertAtFraction(fraction);
        Rebuild();
        return index;
    }

    // Handle 1 is the incoming tangent, 2 the outgoing one, 0 the node itself.
    public (int Node, int Handle) HitControl(V point, float tolerance, int activeNode)
    {
        // Only the active node's handles are tested, and only when a handle lies more than 30% of
        // the tolerance from its node, so a handle sitting on its node does not take the node's
        // hits.
        if (activeNode >= 0 && activeNode < Nodes.Count)
        {
            Anchor node = Nodes[activeNode];
            if ((node.Incoming - node.Position).Length > tolerance * 0.3f && (point - node.Incoming).Length < tolerance)
                return (activeNode, 1);
            if ((node.Outgoing - node.Position).Length > tolerance * 0.3f && (point - node.Outgoing).Length < tolerance)
                return (activeNode, 2);
        }
        // Otherwise the nearest node within tolerance is returned, or (-1, 0) when none is close
        // enough.
        int nearest = -1;
        float best = tolerance;
        for (int index = 0; index < Nodes.Count; index++)
        {
            float distance = (point - Nodes[index].Position).Length;
            if (distance < best)
            {
                best = distance;
                nearest = index;
            }
        }
        return (nearest, 0);
    }

    public void SmoothNode(int index)
    {
        if (index < 0 || index >= Nodes.Count || Nodes.Count < 2) return;
        Anchor node = Nodes[index];
        // On an open path an end node stands in for its own missing neighbour.
        V previous = Nodes[index == 0 ? Closed ? Nodes.Count - 1 : 0 : index - 1].Position;
        V next = Nodes[index == Nodes.Count - 1 ? Closed ? 0 : index : index + 1].Position;
        V direction = next - previous;
        float length = direction.Length;
        // Both handles are set parallel to the line between the neighbours, falling back to
        // horizontal when the neighbours coincide.
        direction = length < 0.001f ? new V(1f, 0f) : direction * (1f / length);
        // Reach is a third of the shorter neighbour distance, but never below 10: neighbours 30
        // and 90 away give 10, and 60 and 90 give 20.
        float reach = Math.Max(10f, Math.Min((node.Position - previous).Length, (next - node.Position).Length) / 3f);
        node.Incoming = node.Position - direction * reach;
        node.Outgoing = node.Position + direction * reach;
        Rebuild();
    }

    public bool SplitClosedAt(float first, float last, out VectorFigure? one, out VectorFigure? two)
    {
        one = null;
        two = null;
        if (!Closed || !float.IsFinite(first) || !float.IsFinite(last) || first < 0 || first > 1 || last < 0 || last > 1) return false;
        // Length of the forward arc from first to last, wrapping: first 0.8 and last 0.3 give 0.5.
        float span = (last - first + 1) % 1;
        if (span < 1e-5f || span > 0.99999f) return false;
        // The JSON round trip gives a separate copy, so this figure is unchanged and both outputs
        // stay null when a cut fails.
        var copy = JsonSerializer.Deserialize<VectorFigure>(JsonSerializer.Serialize(this))!;
        // The first cut opens the copy at first, which moves last to span; the second cut splits
        // there into the first-to-last arc and the remainder.
        if (!copy.Cut(first, out _) || !copy.Cut(span, out var piece) || piece == null) return false;
        one = copy;
        two = piece;
        one.Name = Name + " · pieza 1";
        two.Name = Name + " · pieza 2";
        return true;
    }

    public void Translate(V delta)
    {
        // A uniform shift keeps pixels on the path, so they are moved directly instead of being
        // rebuilt.
        FreeShape?.Translate(delta);
        Matrix?.Transform(p => p + delta);
        foreach (Anchor node in Nodes)
        {
            node.Position = node.Position + delta;
            node.Incoming = node.Incoming + delta;
            node.Outgoing = node.Outgoing + delta;
        }
        foreach (LedPoint led in Leds)
        {
            led.X = led.X + delta.X;
            led.Y = led.Y + delta.Y;
        }
    }

    public void Transform(Func<V, V> change)
    {
        // An arbitrary change can alter path length, so pixels are placed again by Rebuild.
        FreeShape?.Transform(change);
        Matrix?.Transform(change);
        foreach (Anchor node in Nodes)
        {
            node.Position = change(node.Position);
            node.Incoming = change(node.Incoming);
            node.Outgoing = change(node.Outgoing);
        }
        Rebuild();
    }

    public List<V> Flatten(bool simplifyStraight = false)
    {
        var points = new List<V>();
        if (Nodes.Count == 0) return points;
        // Text figures use their nodes as the polyline, with no closing point.
        if (TextPatch != null) return Nodes.Select(n => n.Position).ToList();
        points.Add(Nodes[0].Position);
        // Without simplification the result has 1 + segments × Steps points, which
        // InsertAtFraction and ClosestSegment rely on.
        int segments = Closed ? Nodes.Count : Nodes.Count - 1;
        for (int index = 0; index < segments; index++)
        {
            Anchor start = Nodes[index], end = Nodes[(index + 1) % Nodes.Count];
            // A segment whose handles sit on its nodes is straight, so only its end point is
            // added.
            if (simplifyStraight && start.Outgoing == start.Position && end.Incoming == end.Position)
            {
                points.Add(end.Position);
                continue;
            }
            for (int step = 1; step <= Steps; step++)
            {
                float t = step / (float)Steps, u = 1f - t;
                // Cubic Bezier in Bernstein form.
                points.Add(start.Position * (u * u * u) + start.Outgoing * (3f * u * u * t) + end.Incoming * (3f * u * t * t) + end.Position * (t * t * t));
            }
        }
        return points;
    }

    // Places every LED on the path, at its saved fraction or evenly spaced.
    public void Rebuild()
    {
        if ((Matrix != null || TextPatch != null) && Leds.Count == Nodes.Count)
        {
            for (int index = 0; index < Leds.Count; index++)
            {
                Leds[index].X = Nodes[index].Position.X;
                Leds[index].Y = Nodes[index].Position.Y;
            }
            return;
        }
        var points = Flatten();
        if (points.Count == 0) return;
        // lengths[i] is the cumulative distance from the first point to point i.
        var lengths = new float[points.Count];
        for (int index = 1; index < points.Count; index++)
            lengths[index] = lengths[index - 1] + (points[index] - points[index - 1]).Length;
        float total = lengths[^1];
        int segment = 1;
        for (int index = 0; index < Leds.Count; index++)
        {
            float target = Leds[index].PathPosition is { } position
                ? total * position
                : Leds.Count > 1 ? total * index / (Closed ? Leds.Count : Leds.Count - 1) : 0f;
            while (segment < points.Count - 1 && lengths[segment] < target) segment++;
            V point = points[0];
            if (points.Count > 1)
            {
                float span = lengths[segment] - lengths[segment - 1];
                // Linear interpolation within the piece; a zero-length piece gives its start
                // point.
                point = points[segment - 1] + (points[segment] - points[segment - 1]) * (span <= 0 ? 0f : (target - lengths[segment - 1]) / span);
            }
            Leds[index].X = point.X;
            Leds[index].Y = point.Y;
        }
    }

    public V Center()
    {
        var points = Flatten();
        // Center of the flattened path's bounding box, or (500, 500) when there are no nodes.
        if (points.Count == 0) return new V(500f, 500f);
        return new V((points.Min(v => v.X) + points.Max(v => v.X)) / 2f, (points.Min(v => v.Y) + points.Max(v => v.Y)) / 2f);
    }

    public void KeepArc(int from, int to)
    {
        if (from == to || from < 0 || to < 0 || from >= Nodes.Count || to >= Nodes.Count) return;
        // On an open path the lower index comes first; on a closed path the walk wraps, so from 3
        // to 1 on five nodes keeps 3, 4, 0 and 1.
        if (!Closed && from > to) (from, to) = (to, from);
        var kept = new List<Anchor>();
        for (int index = from; ; index = (index + 1) % Nodes.Count)
        {
            kept.Add(Nodes[index]);
            if (index == to) break;
        }
        Nodes = kept;
        Closed = false;
        Name = "Arco recortado";
        // Saved fractions are kept, so pixels are spread over the shorter arc.
        Rebuild();
    }

    public void SplitAfter(int index)
    {
        // On an open path the last node has no following segment to split.
        if (index < 0 || index >= Nodes.Count || !Closed && index == Nodes.Count - 1) return;
        Anchor start = Nodes[index], end = Nodes[(index + 1) % Nodes.Count];
        // De Casteljau subdivision at t = 0.5, which halves the segment without changing its
        // shape.
        V a = (start.Position + start.Outgoing) * 0.5f;
        V b = (start.Outgoing + end.Incoming) * 0.5f;
        V c = (end.Incoming + end.Position) * 0.5f;
        V ab = (a + b) * 0.5f;
        V bc = (b + c) * 0.5f;
        start.Outgoing = a;
        end.Incoming = c;
        Nodes.Insert(index + 1, new Anchor { Position = (ab + bc) * 0.5f, Incoming = ab, Outgoing = bc });
        Rebuild();
    }

    void TrimEnd(float fraction)
    {
        int end = InsertAtFraction(fraction);
        // Nodes past the cut are dropped, and saved fractions are divided by the cut fraction so
        // each pixel keeps its spot on the shorter path.
        Nodes = Nodes.Take(end + 1).ToList();
        Closed = false;
        foreach (LedPoint led in Leds)
            led.PathPosition = fraction > 1e-6f ? Math.Clamp(led.PathPosition.GetValueOrDefault() / fraction, 0f, 1f) : 0f;
        Rebuild();
    }

    // Cuts the path between a pixel and the next one in wiring order and marks the break.
    public bool CutAfterPixel(int index, out VectorFigure? second)
    {
        second = null;
        if (Locked || index < 0 || index >= Leds.Count || Leds.Count < 2) return false;
        // The neighbour in wiring order; on an open path the pixel at the wiring end has none,
        // while a closed path wraps around.
        int next = index + (WiringReversed ? -1 : 1);
        if (!Closed && (next < 0 || next >= Leds.Count)) return false;
        next = (next + Leds.Count) % Leds.Count;
        // Both fractions are in path order whatever the wiring direction, so before is the pixel
        // that comes earlier along the path.
        float beforeFraction = LedFraction(WiringReversed ? next : index);
        float afterFraction = LedFraction(WiringReversed ? index : next);
        var copy = JsonSerializer.Deserialize<VectorFigure>(JsonSerializer.Serialize(this))!;
        // The pixel's number and output are kept so the same pixel can be found again in the copy.
        int physicalNumber = Leds[index].Number;
        string physicalOutput = Leds[index].Output;
        if (Closed)
        {
            // The copy is opened at the next pixel, then trimmed at the distance from there
            // forward to this pixel: with this pixel at 0.5 and the next at 0.75, span is 0.75, so
            // the gap between them is removed.
            float span = (beforeFraction - afterFraction + 1f) % 1f;
            if (span <= 1e-6f) return false;
            if (!copy.Cut(afterFraction, out _)) return false;
            copy.TrimEnd(span);
            copy.Name = Name + " · abierto";
        }
        else
        {
            // Cut refuses a cut at the very end, so a final pixel there is split off as a one-node
            // figure.
            if (afterFraction >= 0.999999f)
            {
                LedPoint last = copy.Leds[^1];
                second = new VectorFigure
                {
                    Name = Name + " · pieza 2",
                    Nodes = new List<Anchor> { Anchor.At(new V(last.X, last.Y)) },
                    Leds = new List<LedPoint> { last },
                    WiringReversed = WiringReversed
                };
                copy.Leds.RemoveAt(copy.Leds.Count - 1);
                // Each remaining pixel gets back its original fraction, found by number and output
                // in this figure, before TrimEnd rescales the fractions.
                foreach (LedPoint led in copy.Leds)
                    led.PathPosition = LedFraction(Leds.IndexOf(Leds.First(v => v.Number == led.Number && v.Output == led.Output)));
                last.PathPosition = 0f;
                copy.TrimEnd(beforeFraction);
            }
            else
            {
                if (!copy.Cut(afterFraction, out second) || second == null) return false;
                // The cut at the next pixel leaves the first piece ending there, so it is trimmed
                // at before / after: 0.4 and 0.5 give 0.8.
                copy.TrimEnd(afterFraction > 1e-6f ? beforeFraction / afterFraction : 0f);
            }
            copy.Name = Name + " · pieza 1";
        }
        // BreakAfter goes on the remembered pixel, looked up in both pieces.
        copy.Leds.Concat(second?.Leds ?? new List<LedPoint>())
            .First(p => p.Output == physicalOutput && p.Number == physicalNumber).BreakAfter = true;
        Nodes = copy.Nodes;
        Leds = copy.Leds;
        Closed = copy.Closed;
        Name = copy.Name;
        // Clearing Matrix makes later Rebuild calls place pixels along the path instead of on
        // nodes.
        FreeShape = null;
        Matrix = null;
        if (second != null) second.Matrix = null;
        return true;
    }

    // Returns the node segment, the position inside it and the distance to the point.
    public (int, float, float) ClosestSegment(V point)
    {
        var points = Flatten();
        int segment = -1;
        float along = 0, best = float.MaxValue;
        for (int index = 1; index < points.Count; index++)
        {
            V step = points[index] - points[index - 1];
            float length = step.Length;
            float t = length > 1e-6f ? Math.Clamp(((point.X - points[index - 1].X) * step.X + (point.Y - points[index - 1].Y) * step.Y) / (length * length), 0f, 1f) : 0f;
            float distance = (point - (points[index - 1] + step * t)).Length;
            if (distance < best)
            {
                best = distance;
                // The polyline piece maps back to a node segment and local parameter as in
                // InsertAtFraction; segment stays -1 when there are fewer than two points.
                segment = (index - 1) / Steps;
                along = ((index - 1) % Steps + t) / Steps;
            }
        }
        return (segment, along, best);
    }

    public void Bend(int segment, float t, V delta)
    {
        if (segment < 0 || segment >= Nodes.Count || !Closed && segment >= Nodes.Count - 1) return;
        t = Math.Clamp(t, 0.1f, 0.9f);
        // Both inner handles shift equally, which moves the curve point at t by 3t(1 - t) times
        // the shift; at t = 0.5 a delta of 3 needs 4. The clamp keeps that factor at 0.27 or more.
        V offset = delta * (1f / (3f * t * (1f - t)));
        Nodes[segment].Outgoing += offset;
        Nodes[(segment + 1) % Nodes.Count].Incoming += offset;
        Rebuild();
    }

    public void MoveTangent(int index, bool incoming, V position, bool linked)
    {
        if (index < 0 || index >= Nodes.Count) return;
        Anchor node = Nodes[index];
        // The opposite handle's length is measured before the move, so a linked mirror keeps it,
        // using the dragged arm's length when it was zero.
        float opposite = ((incoming ? node.Outgoing : node.Incoming) - node.Position).Length;
        if (incoming) node.Incoming = position;
        else node.Outgoing = position;
        V arm = position - node.Position;
        if (linked && arm.Length > 0.0001f)
        {
            V mirrored = node.Position - arm * ((opposite > 0.0001f ? opposite : arm.Length) / arm.Length);
            if (incoming) node.Outgoing = mirrored;
            else node.Incoming = mirrored;
        }
        Rebuild();
    }
}

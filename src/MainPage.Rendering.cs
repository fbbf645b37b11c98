/*
 * Three IDrawable painters render the editor's canvases from MainPage state. Renderer paints the
 * main canvas with the owner's Unit and Origin as the document-to-screen transform. It draws layer
 * over layer: background, grid, document frame, wires, figures with their LEDs and nodes, the
 * draft, selection handles, marquee, freehand stroke, then rulers and the pixel card, so later
 * layers cover earlier ones. MatrixPreviewDrawing builds a figure from the matrix preset the owner
 * reads and fits it into its own area with its own scale. ShapePatchPreview fits whatever figure
 * was last set through Points into its area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace parcheo;

public partial class MainPage
{
    /// <summary>
    /// Keeps no state of its own and rereads the owner's fields on every Draw, so each frame
    /// reflects the current tool, selection and drag.
    /// </summary>
    sealed class Renderer(MainPage owner) : IDrawable
    {
        /// <summary>
        /// The fill for an LED is picked by its Output letter, and any output other than A to D
        /// falls to PortOther.
        /// </summary>
        static readonly Color PortA = Color.FromArgb("#32DDD0"), PortB = Color.FromArgb("#FFB658"), PortC = Color.FromArgb("#AC87FF"), PortD = Color.FromArgb("#FF70AF"), PortOther = Color.FromArgb("#A0BCCB");
        /// <summary>
        /// WireColor joins consecutive LEDs inside one figure, while LinkColor joins LEDs of the
        /// same output that sit in different figures.
        /// </summary>
        static readonly Color WireColor = Color.FromArgb("#30504E"), LinkColor = Color.FromArgb("#8099A5");
        public void Draw(ICanvas c, RectF area)
        {
            // Unit and Origin are read once, so every helper below uses the same transform for the
            // whole frame.
            var unit = owner.Unit; var screenOrigin = owner.Origin;
            // Maps document coordinates to pixels, for example unit 4, origin (10,20) and point
            // (3,5) give (22,40).
            V Screen(V p) => screenOrigin + p * unit;
            void Line(V a, V b) { a = Screen(a); b = Screen(b); c.DrawLine(a.X, a.Y, b.X, b.Y); }
            void Dot(V p, float radius) { p = Screen(p); c.FillCircle(p.X, p.Y, radius); }
            // The 8-pixel square is centered on the point and keeps its size at any zoom.
            void Box(V p) { p = Screen(p); c.FillRectangle(p.X - 4, p.Y - 4, 8, 8); c.DrawRectangle(p.X - 4, p.Y - 4, 8, 8); }
            // The background fill happens before SaveState, and the clip set here is undone by the
            // RestoreState at the end of Draw.
            c.FillColor = Color.FromArgb("#090F19"); c.FillRectangle(area); c.SaveState(); c.ClipRectangle(area);
            c.StrokeColor = Color.FromArgb("#223044"); c.StrokeSize = 1; owner.DrawGrid(c, area);
            var origin = Screen(new(0, 0)); c.StrokeColor = Color.FromArgb("#647B96"); c.DrawRectangle(origin.X, origin.Y, owner.document.Width * unit, owner.document.Height * unit);
            // The size label sits 22 pixels above the frame, and the format shows up to two
            // decimals, such as 12.5 × 8.
            c.FontColor = Color.FromArgb("#8DA2BA"); c.FontSize = 11; c.DrawString($"{owner.document.Width:0.##} × {owner.document.Height:0.##}", origin.X, origin.Y - 22, 200, 20, HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            if (owner.showWires.IsToggled)
            {
                // During a Select-tool drag of copies the precomputed dragWireOrder is used;
                // otherwise every LED of every figure is sorted by Output, then Number.
                List<(VectorFigure f, LedPoint p)> wires = owner.dragging && owner.tool == Tool.Select && owner.dragCopies.Count > 0 && owner.dragWireOrder != null ? owner.dragWireOrder : owner.document.Figures.SelectMany(f => f.Leds.Select(p => (f, p))).OrderBy(p => p.p.Output).ThenBy(p => p.p.Number).ToList();
                for (var i = 1; i < wires.Count; i++)
                {
                    var a = wires[i - 1]; var b = wires[i];
                    // In the sorted list each output forms one contiguous run, so segments chain
                    // the LEDs of one output and never cross between outputs.
                    if (a.p.Output != b.p.Output) continue;
                    c.StrokeSize = ReferenceEquals(a.f, b.f) ? .5f : .8f; c.StrokeColor = ReferenceEquals(a.f, b.f) ? WireColor : LinkColor;
                    Line(new(a.p.X, a.p.Y), new(b.p.X, b.p.Y));
                }
            }
            foreach (var f in owner.document.Figures)
            {
                var selected = owner.selectedFigures.Contains(f);
                // The box grows by half a unit on every side so it encloses the LED cells, and
                // Math.Max keeps at least one unit, so a lone LED still gets a one-cell box.
                if (owner.blockMode) { var bounds = SelectionEditing.Bounds([f]); var a = Screen(bounds.Min); var b = Screen(bounds.Max); c.StrokeColor = Color.FromArgb(selected ? "#64ACFF" : "#456077"); c.StrokeSize = 1; var half = unit * .5f; c.DrawRectangle(a.X - half, a.Y - half, Math.Max(unit, b.X - a.X + half * 2), Math.Max(unit, b.Y - a.Y + half * 2)); }
                // Because && binds tighter than ||, the outline shows for a selected figure except
                // during a Select-tool drag, and for every figure in the Node and Cut tools.
                if (selected && (!owner.dragging || owner.tool != Tool.Select) || owner.tool is Tool.Node or Tool.Cut)
                {
                    var lines = f.Flatten(true); c.StrokeColor = Color.FromArgb("#587995"); c.StrokeSize = 1; for (var i = 1; i < lines.Count; i++) Line(lines[i - 1], lines[i]);
                }
                for (var i = 0; i < f.Leds.Count; i++)
                {
                    var p = f.Leds[i]; var p0 = new V(p.X, p.Y); var s = Screen(p0);
                    // Points more than 20 pixels outside the area are skipped, so LEDs near an
                    // edge are still drawn partly.
                    if (s.X < area.Left - 20 || s.X > area.Right + 20 || s.Y < area.Top - 20 || s.Y > area.Bottom + 20) continue;
                    c.FillColor = p.Output switch { "A" => PortA, "B" => PortB, "C" => PortC, "D" => PortD, _ => PortOther };
                    // In block mode each LED is a square 76% of a unit wide, never under one
                    // pixel.
                    if (owner.blockMode) { var q = Screen(p0); var side = Math.Max(1f, unit * .76f); c.FillRectangle(q.X - side / 2, q.Y - side / 2, side, side); }
                    else Dot(p0, 3.6f);
                    // The white ring appears only when exactly one figure is selected and this
                    // index equals selectedLed.
                    if (ReferenceEquals(f, owner.selected) && owner.selectedFigures.Count == 1 && i == owner.selectedLed) { var current = Screen(p0); c.StrokeColor = Colors.White; c.StrokeSize = 1.5f; c.DrawCircle(current.X, current.Y, 7); }
                    // Labels such as "A12" are drawn only for LEDs of the owner's selected figure.
                    if (owner.numbers.IsToggled && ReferenceEquals(f, owner.selected))
                    { var q = Screen(p0); c.FontColor = Colors.White; c.FontSize = 10; c.DrawString($"{p.Output}{p.Number}", q.X + 6, q.Y - 15, 65, 15, HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0); }
                }
                if (selected && f.Leds.Count > 0)
                {
                    // Start and end are chosen by lowest and highest Number, not by list position,
                    // and the Count check above means MinBy and MaxBy return an element.
                    var first = f.Leds.MinBy(p => p.Number)!; var last = f.Leds.MaxBy(p => p.Number)!;
                    var start = Screen(new(first.X, first.Y)); var end = Screen(new(last.X, last.Y));
                    c.StrokeColor = Color.FromArgb("#A5FFE1"); c.StrokeSize = 2; c.DrawRectangle(start.X - 7, start.Y - 7, 14, 14);
                    // The end mark is a closed triangle pointing up, 8 pixels from its center to
                    // each side.
                    c.StrokeColor = Color.FromArgb("#FFCB8C"); var arrow = new Microsoft.Maui.Graphics.PathF(); arrow.MoveTo(end.X, end.Y - 8); arrow.LineTo(end.X + 8, end.Y + 6); arrow.LineTo(end.X - 8, end.Y + 6); arrow.Close(); c.DrawPath(arrow);
                    c.FontColor = Color.FromArgb("#A5FFE1"); c.FontSize = 10; c.DrawString($"INICIO {first.Output}{first.Number}", start.X + 9, start.Y + 5, 110, 18, HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
                    if (selected) { c.FontColor = Color.FromArgb("#FFCB8C"); c.DrawString($"FIN {last.Output}{last.Number}", end.X + 9, end.Y - 22, 100, 18, HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0); }
                }
                // Nodes show on all figures in the Node tool but only on selected ones in Cut, and
                // Bezier handles appear only for the active node in the Node tool.
                if (owner.tool == Tool.Node || (selected && owner.tool == Tool.Cut))
                    for (var i = 0; i < f.Nodes.Count; i++)
                    { var n = f.Nodes[i]; c.FillColor = selected ? i == owner.node ? Color.FromArgb("#FFD080") : Colors.White : Color.FromArgb("#7694AA"); c.StrokeColor = Color.FromArgb("#147FAD"); c.StrokeSize = 1; Box(n.Position); if (selected && i == owner.node && owner.tool == Tool.Node) { c.StrokeColor = Color.FromArgb("#66BFFF"); Line(n.Position, n.Incoming); Line(n.Position, n.Outgoing); c.FillColor = Color.FromArgb("#66BFFF"); Dot(n.Incoming, 4); Dot(n.Outgoing, 4); } }
            }
            if (owner.draft != null)
            {
                // The unfinished draft is drawn above committed figures with its own outline and
                // LED colors.
                var lines = owner.draft.Flatten(true); c.StrokeColor = Color.FromArgb("#7DA2CB"); c.StrokeSize = 1; for (var i = 1; i < lines.Count; i++) Line(lines[i - 1], lines[i]); c.FillColor = Color.FromArgb("#B6FFF0"); foreach (var p in owner.draft.Leds) Dot(new(p.X, p.Y), 3.3f);
            }
            if (owner.selected != null && owner.tool == Tool.Select)
            {
                // Handles returns four corners in order plus the rotate handle, and the edge loop
                // wraps index 3 back to 0 with % 4.
                var (corners, handle) = owner.Handles(); c.StrokeColor = Color.FromArgb("#64ACFF"); c.StrokeSize = 1; c.FillColor = Colors.White;
                // In block mode corner boxes appear only when the selection holds a single item.
                for (var i = 0; i < 4; i++) { Line(corners[i], corners[(i + 1) % 4]); if (!owner.blockMode || owner.Selection.Count == 1) Box(corners[i]); }
                if (!owner.blockMode)
                {
                    // The stem runs from the midpoint of corners 0 and 1 to the handle, and eight
                    // spokes at 45-degree steps run from radius 5 to 10.
                    Line((corners[0] + corners[1]) * .5f, handle); var h = Screen(handle); c.StrokeSize = 2; c.DrawCircle(h.X, h.Y, 10); for (var i = 0; i < 8; i++) { var a = i * MathF.PI / 4; c.DrawLine(h.X + 5 * MathF.Cos(a), h.Y + 5 * MathF.Sin(a), h.X + 10 * MathF.Cos(a), h.Y + 10 * MathF.Sin(a)); } Dot(handle, 2);
                }
                var pivot = owner.RotationPivot; var hp = Screen(pivot); c.StrokeColor = Color.FromArgb("#FFD080"); c.StrokeSize = 1.5f; c.DrawCircle(hp.X, hp.Y, 6); c.DrawLine(hp.X - 11, hp.Y, hp.X + 11, hp.Y); c.DrawLine(hp.X, hp.Y - 11, hp.X, hp.Y + 11);
                // While a rotation readout exists, a line joins the pivot to the last pointer
                // position, labeled with degrees to one decimal.
                if (owner.rotationReadout is { } degrees) { Line(pivot, owner.last); c.FontColor = Color.FromArgb("#FFD080"); c.FontSize = 13; var current = Screen(owner.last); c.DrawString($"{degrees:0.0}°", current.X + 12, current.Y - 24, 100, 24, HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0); }
            }
            if (owner.marquee)
            {
                var a = Screen(owner.marqueeStart); var b = Screen(owner.marqueeEnd);
                // Normalizing with Min and Abs gives a positive rectangle whichever way the
                // marquee is dragged.
                var left = Math.Min(a.X, b.X); var top = Math.Min(a.Y, b.Y); var width = Math.Abs(a.X - b.X); var height = Math.Abs(a.Y - b.Y);
                c.FillColor = Color.FromRgba(80, 170, 255, 35); c.FillRectangle(left, top, width, height);
                c.StrokeColor = Color.FromArgb("#77C7FF"); c.StrokeSize = 1; c.DrawRectangle(left, top, width, height);
            }
            // A stroke needs at least two points to draw a segment.
            if (owner.stroke.Count > 1)
            {
                c.StrokeColor = Colors.White; c.StrokeSize = 2;
                for (var i = 1; i < owner.stroke.Count; i++) Line(owner.stroke[i - 1], owner.stroke[i]);
            }
            // Rulers and the pixel card come last so they sit above the content, still inside the
            // clip.
            owner.DrawRulers(c, area);
            owner.DrawPixelCard(c, area);
            c.RestoreState();
        }
    }

    sealed class MatrixPreviewDrawing(MainPage owner) : IDrawable
    {
        public void Draw(ICanvas c, RectF area)
        {
            // In an area under 32 by 80 pixels nothing is drawn, not even the background.
            if (area.Width < 32 || area.Height < 80) return;
            c.FillColor = Color.FromArgb("#090F19"); c.FillRectangle(area); c.SaveState(); c.ClipRectangle(area);
            // A null preset means invalid input, and the early return restores state first so
            // SaveState stays balanced.
            var prototype = owner.ReadMatrixPreset(true); c.FontColor = Colors.White; c.FontSize = 14;
            if (prototype == null) { c.DrawString("Introduce filas, columnas y separación válidas", 12, 12, Math.Max(20, area.Width - 24), 60, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0); c.RestoreState(); return; }
            var figure = prototype.Create(new V(0, 0), 16384);
            var bounds = SelectionEditing.Bounds([figure]);
            var pitchX = prototype.PitchX; var pitchY = prototype.PitchY;
            // The extent counts pitches between LEDs plus one cell, so 10 columns with pitch 2
            // give 19.
            var naturalWidth = 1 + (prototype.Columns - 1) * pitchX; var naturalHeight = 1 + (prototype.Rows - 1) * pitchY;
            // Fits the grid into the area less 60 pixels across and 110 down, with the top 55 for
            // the title and the rest for the legend, and the .001 floor keeps unit positive.
            var unit = Math.Max(.001f, Math.Min(Math.Max(1, area.Width - 60) / naturalWidth, Math.Max(1, area.Height - 110) / naturalHeight));
            var origin = new V((area.Width - naturalWidth * unit) / 2, 55 + (area.Height - 110 - naturalHeight * unit) / 2);
            // Shifts by the bounds minimum plus half a cell so LED centers land mid-cell.
            V Screen(V p) => origin + new V(p.X - bounds.Min.X + .5f, p.Y - bounds.Min.Y + .5f) * unit;
            c.DrawString($"{prototype.Columns} × {prototype.Rows} · {figure.Leds.Count} LEDs · {(prototype.Snake ? "Snake" : "Lineal")}", 8, 8, area.Width - 16, 30, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            // The grid step grows so lines stay at least .75 pixel apart, for example unit .25
            // gives a line every 3 cells.
            c.StrokeColor = Color.FromArgb("#263B50"); c.StrokeSize = 1; var visibleCell = Math.Max(1, MathF.Ceiling(.75f / unit));
            for (float x = 0; x <= naturalWidth; x += visibleCell) c.DrawLine(origin.X + x * unit, origin.Y, origin.X + x * unit, origin.Y + naturalHeight * unit);
            for (float y = 0; y <= naturalHeight; y += visibleCell) c.DrawLine(origin.X, origin.Y + y * unit, origin.X + naturalWidth * unit, origin.Y + y * unit);
            c.DrawRectangle(origin.X, origin.Y, naturalWidth * unit, naturalHeight * unit);
            c.StrokeColor = Color.FromArgb("#588078"); c.StrokeSize = 1;
            // Over 1024 LEDs the loop condition fails at once and no path is drawn.
            for (var i = 1; i < figure.Leds.Count && figure.Leds.Count <= 1024; i++)
            { var a = Screen(new(figure.Leds[i - 1].X, figure.Leds[i - 1].Y)); var b = Screen(new(figure.Leds[i].X, figure.Leds[i].Y)); c.DrawLine(a.X, a.Y, b.X, b.Y); }
            // The first LED, the last one and the rest get distinct fills, and numbers are drawn
            // only with at most 144 LEDs and cells of 15 pixels or more, at 55% of the cell size
            // and capped at 13.
            for (var i = 0; i < figure.Leds.Count; i++) { var p = Screen(new(figure.Leds[i].X, figure.Leds[i].Y)); var size = Math.Max(.7f, unit * .62f); c.FillColor = i == 0 ? Color.FromArgb("#A5FFE1") : i == figure.Leds.Count - 1 ? Color.FromArgb("#FFB658") : Color.FromArgb("#32DDD0"); if (owner.blockMode) c.FillRectangle(p.X - size / 2, p.Y - size / 2, size, size); else c.FillCircle(p.X, p.Y, size / 2); if (figure.Leds.Count <= 144 && size >= 15) { c.FontColor = Color.FromArgb("#09151D"); c.FontSize = Math.Min(13, size * .55f); c.DrawString((i + 1).ToString(), p.X - size / 2, p.Y - size / 2, size, size, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0); } }
            // The start and end marks are at least 6 pixels across.
            var start = Screen(new(figure.Leds[0].X, figure.Leds[0].Y)); var end = Screen(new(figure.Leds[^1].X, figure.Leds[^1].Y)); var mark = Math.Max(6, unit * .8f);
            c.StrokeSize = 2; c.StrokeColor = Color.FromArgb("#A5FFE1"); c.DrawRectangle(start.X - mark / 2, start.Y - mark / 2, mark, mark);
            c.StrokeColor = Color.FromArgb("#FFB658"); c.DrawLine(end.X, end.Y - mark / 2, end.X - mark / 2, end.Y + mark / 2); c.DrawLine(end.X - mark / 2, end.Y + mark / 2, end.X + mark / 2, end.Y + mark / 2); c.DrawLine(end.X + mark / 2, end.Y + mark / 2, end.X, end.Y - mark / 2);
            c.FontSize = 12; c.FontColor = Colors.White; c.DrawString($"□ Inicio: LED 1 · △ Final: LED {figure.Leds.Count}", 8, area.Height - 44, area.Width - 16, 38, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0); c.RestoreState();
        }
    }

    sealed class ShapePatchPreview : IDrawable
    {
        /// <summary>
        /// Stays null until Points is set, and Draw then paints only the background.
        /// </summary>
        public VectorFigure Figure;
        /// <summary>The LEDs to show, joined as the closed outline they follow.</summary>
        public List<LedPoint> Points { set => Figure = new VectorFigure { Closed = true, Nodes = value.Select(p => Anchor.At(new V(p.X, p.Y))).ToList(), Leds = value }; }
        /// <summary>The width and height typed in the dialog.</summary>
        public float X { get; set; }
        public float Y { get; set; }
        public void Draw(ICanvas c, RectF area)
        {
            c.FillColor = Color.FromArgb("#090F19"); c.FillRectangle(area);
            if (Figure == null) return;
            var bounds = SelectionEditing.Bounds([Figure]);
            // Fits the bounds with 15 pixels of margin per side, and Math.Max avoids dividing by
            // zero when all LEDs share a row or column.
            var scale = Math.Min((area.Width - 30) / Math.Max(1, bounds.Max.X - bounds.Min.X), (area.Height - 30) / Math.Max(1, bounds.Max.Y - bounds.Min.Y));
            var aggregateCenter = (bounds.Min + bounds.Max) * .5f;
            // Maps the center of the bounds onto the center of the area.
            V M(V v) => new(area.Center.X + (v.X - aggregateCenter.X) * scale, area.Center.Y + (v.Y - aggregateCenter.Y) * scale);
            var lines = Figure.Flatten(true);
            c.StrokeColor = Color.FromArgb("#446A77"); for (var i = 1; i < lines.Count; i++) { var a = M(lines[i - 1]); var b = M(lines[i]); c.DrawLine(a.X, a.Y, b.X, b.Y); }
            // LED dots keep a fixed 3-pixel radius at any scale.
            c.FillColor = Color.FromArgb("#32DDD0"); foreach (var p in Figure.Leds) { var q = M(new(p.X, p.Y)); c.FillCircle(q.X, q.Y, 3); }
        }
    }
}

/*
 * Unit tests for building and editing figures without the app: drag-made lines and ellipses, next
 * addresses and counts by spacing, generated stars and polygons, moving a figure to another
 * output, and double-tap detection. Each test builds figures with Shapes or the factories and
 * checks their lengths, bounds and LED numbers directly.
 */
namespace parcheo.Tests;

public class FigureEditingTests
{
    [Fact]
    public void ADragBecomesALineOrAnEllipse()
    {
        var line = FigureFactory.FromDrag(new V(0, 0), new V(30, 40));
        // A drag from (0, 0) to (30, 40) gives a line of length 50, the 3-4-5 triangle, checked to
        // 3 decimals.
        Assert.Equal(50, line.PathLength(), 3);
        var ellipse = FigureFactory.FromDrag(new V(0, 0), new V(20, 10), true);
        Assert.True(ellipse.Closed);
        var outline = ellipse.Flatten();
        // The ellipse's outline fills the dragged box exactly, 0 to 20 across and 0 to 10 down.
        Assert.Equal((0f, 20f, 0f, 10f), (outline.Min(p => p.X), outline.Max(p => p.X), outline.Min(p => p.Y), outline.Max(p => p.Y)));
        // A circle of diameter 20 is about 62.8 long.
        Assert.Equal(20 * MathF.PI, FigureFactory.FromDrag(new V(0, 0), new V(20, 20), true).PathLength(), 0);
    }

    [Fact]
    public void TheNextAddressAndTheCountBySpacing()
    {
        var document = new PatchDocument { Figures = [Shapes.Line(0, 0, 10, 0, 3, "A", 5), Shapes.Line(0, 5, 10, 5, 2, "B")] };
        // A holds three LEDs from 5, which are 5, 6 and 7, so the next is 8; B has 2, so the next
        // is 3; C is empty and starts at 1.
        Assert.Equal(8, FigureFactory.NextAddress(document, "A"));
        Assert.Equal(3, FigureFactory.NextAddress(document, "B"));
        Assert.Equal(1, FigureFactory.NextAddress(document, "C"));
        // A 100-long line at a spacing of 25 gets 5 LEDs, both ends included.
        Assert.Equal(5, FigureFactory.CountBySpacing(Shapes.Line(0, 0, 100, 0, 0), 25));
        Assert.Equal(4, FigureFactory.CountBySpacing(Shapes.Square(25, 0), 25));
    }

    [Fact]
    public void StarsAndPolygonsGetTheLedCountAskedFor()
    {
        var star = VectorShapes.FromPath(VectorShapes.RegularStar(100, 5, 2.5f), "Estrella");
        Assert.Equal(10, star.Nodes.Count);
        // Node 1 lies 20 from the centre (50, 50), which is the radius of 50 divided by the 2.5
        // passed.
        Assert.Equal(20, (star.Nodes[1].Position - new V(50, 50)).Length, 3);
        VectorShapes.FitLedCount(star, 50);
        Assert.Equal(Enumerable.Range(1, 50), Shapes.Numbers(star));
        var hexagon = VectorShapes.FromPath(VectorShapes.RegularPolygon(100, 6), "Hexágono");
        // The first hexagon node sits at the top centre, (50, 0).
        Assert.Equal((50f, 0f), (MathF.Round(hexagon.Nodes[0].Position.X, 3), MathF.Round(hexagon.Nodes[0].Position.Y, 3)));
        VectorShapes.FitSpacing(hexagon, 25);
        Assert.Equal(12, hexagon.Leds.Count);
    }

    [Fact]
    public void MovingAFigureToAnotherOutputRenumbersItThere()
    {
        var figure = Shapes.Line(0, 0, 10, 0, 3, "A", 4);
        var document = new PatchDocument { Outputs = [new(), new() { ChipType = "DMX512" }], Figures = [figure, Shapes.Line(0, 5, 10, 5, 1, "B")] };
        // B already holds one LED, so the moved figure is renumbered 2, 3, 4 there.
        Assert.True(FigureOutputEditing.Move(document, figure, "B", out _));
        Assert.Equal([2, 3, 4], Shapes.Numbers(figure));
        Assert.All(figure.Leds, p => Assert.Equal("B", p.Output));
        // The document has only outputs A and B, so C is refused.
        Assert.False(FigureOutputEditing.Move(document, figure, "C", out var error));
        Assert.Equal("Elige una salida disponible.", error);
        var big = Shapes.Line(0, 0, 10, 0, 170);
        document.Figures.Add(big);
        // 170 LEDs don't fit on the DMX512 output B; the error mentions 166, and the refused
        // figure stays on A.
        Assert.False(FigureOutputEditing.Move(document, big, "B", out error));
        Assert.Contains("166", error);
        Assert.All(big.Leds, p => Assert.Equal("A", p.Output));
    }

    [Fact]
    public void ADoubleTapIsQuickAndInPlace()
    {
        var taps = new DoubleTapTracker();
        Assert.False(taps.Press(new V(0, 0), 1000, 5));
        // The second press comes 300 later and 3 away, within the distance of 5, so it completes a
        // pair.
        Assert.True(taps.Press(new V(3, 0), 1300, 5));
        // The pair is spent: a third press starts over.
        Assert.False(taps.Press(new V(3, 0), 1400, 5));
        // Coming 600 after the press at 1400, this press doesn't count as a second tap.
        Assert.False(taps.Press(new V(3, 0), 2000, 5));
        // Only 100 later but 6 away, more than 5, so no pair.
        Assert.False(taps.Press(new V(9, 0), 2100, 5));
        taps.Reset();
        // After Reset, the press at 2200 has no earlier press to pair with.
        Assert.False(taps.Press(new V(9, 0), 2200, 5));
    }
}

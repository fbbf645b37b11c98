/*
 * Builds the test figures: Line and Square set the nodes and LEDs, then Rebuild spreads the LEDs
 * along the path, for example five LEDs on a 100-unit line land at x 0, 25, 50, 75 and 100.
 * Numbers and Xs read a figure back for comparison.
 */
namespace parcheo.Tests;

/// <summary>Small figures and documents that the tests build on.</summary>
static class Shapes
{
    public static VectorFigure Line(float x0, float y0, float x1, float y1, int leds, string output = "A", int first = 1)
    {
        var figure = new VectorFigure { Nodes = [Anchor.At(new V(x0, y0)), Anchor.At(new V(x1, y1))] };
        // LEDs are numbered upward from first in path order, all on one output.
        for (int i = 0; i < leds; i++) figure.Leds.Add(new LedPoint { Output = output, Number = first + i });
        figure.Rebuild();
        return figure;
    }

    public static VectorFigure Square(float size, int leds)
    {
        var figure = new VectorFigure { Closed = true, Nodes = [Anchor.At(new V(0, 0)), Anchor.At(new V(size, 0)), Anchor.At(new V(size, size)), Anchor.At(new V(0, size))] };
        // Square leaves each LED's output at its default.
        for (int i = 0; i < leds; i++) figure.Leds.Add(new LedPoint { Number = i + 1 });
        figure.Rebuild();
        return figure;
    }

    public static int[] Numbers(VectorFigure figure) => figure.Leds.Select(p => p.Number).ToArray();
    /// <summary>
    /// Rounding to three decimals lets exact float arrays be compared.
    /// </summary>
    public static float[] Xs(VectorFigure figure) => figure.Leds.Select(p => MathF.Round(p.X, 3)).ToArray();
}

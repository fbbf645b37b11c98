/*
 * Checks the path edits of VectorFigure: cutting, choosing the first LED, reversing, splitting a
 * closed figure, placing LEDs by path fraction and cutting after an LED. The Shapes figures spread
 * their LEDs evenly, so a square of side 10 with four LEDs has one on each corner.
 */
namespace parcheo.Tests;

public class VectorFigureTests
{
    [Fact]
    public void CuttingAnOpenFigureSplitsItsLeds()
    {
        var line = Shapes.Line(0, 0, 100, 0, 5);
        // Cutting at half the path keeps the LEDs at 0 and 25; the LED at 50 sits on the cut and
        // goes with the second piece, which keeps numbers 3 to 5.
        Assert.True(line.Cut(.5f, out var second));
        Assert.Equal([0f, 25f], Shapes.Xs(line));
        Assert.Equal([50f, 75f, 100f], Shapes.Xs(second!));
        Assert.Equal([3, 4, 5], Shapes.Numbers(second!));
        // An end, or a cut with no LED on one side, is refused.
        Assert.False(Shapes.Line(0, 0, 100, 0, 5).Cut(1, out _));
        Assert.False(Shapes.Line(0, 0, 100, 0, 1).Cut(.5f, out _));
    }

    [Fact]
    public void CuttingAClosedFigureOpensItAtTheCut()
    {
        var square = Shapes.Square(10, 4);
        // Cutting a closed figure opens it instead of making a second piece, and the LED at the
        // cut, (10, 10), becomes first in the list.
        Assert.True(square.Cut(.5f, out var second));
        Assert.Null(second);
        Assert.False(square.Closed);
        Assert.Equal([3, 4, 1, 2], Shapes.Numbers(square));
        Assert.Equal((10f, 10f), (square.Leds[0].X, square.Leds[0].Y));
    }

    [Fact]
    public void ChoosingTheStartRenumbersAlongThePath()
    {
        var square = Shapes.Square(10, 4);
        // On a closed figure, the LED at index 2 becomes number 1 and numbering runs forward; with
        // true it runs backward, so index 1 gets 2 and index 0 gets 3.
        Assert.True(square.ChooseStart(2, false));
        Assert.Equal([3, 4, 1, 2], Shapes.Numbers(square));
        Assert.True(square.ChooseStart(2, true));
        Assert.Equal([3, 2, 1, 4], Shapes.Numbers(square));
        var line = Shapes.Line(0, 0, 30, 0, 4);
        // An open figure may start only at an end: the middle LED is refused, while choosing the
        // last LED reverses the numbering and marks the wiring reversed.
        Assert.False(line.ChooseStart(1, false));
        Assert.True(line.ChooseStart(3, false));
        Assert.Equal([4, 3, 2, 1], Shapes.Numbers(line));
        Assert.True(line.WiringReversed);
        line.Leds[0].Output = "B";
        // Once the LEDs are on different outputs, a new start is refused.
        Assert.False(line.ChooseStart(0, false));
    }

    [Fact]
    public void ReversingKeepsTheStartOfAClosedFigureAndSwapsTheEndsOfAnOpenOne()
    {
        var line = Shapes.Line(0, 0, 30, 0, 4);
        // Reversing a line twice restores its numbers.
        Assert.True(line.ReverseOrder());
        Assert.Equal([4, 3, 2, 1], Shapes.Numbers(line));
        Assert.True(line.ReverseOrder());
        Assert.Equal([1, 2, 3, 4], Shapes.Numbers(line));
        var square = Shapes.Square(10, 4);
        Assert.True(square.ReverseOrder());
        // A closed figure keeps LED 1 in place and runs the rest the other way; an empty figure
        // cannot be reversed.
        Assert.Equal([1, 4, 3, 2], Shapes.Numbers(square));
        Assert.False(new VectorFigure().ReverseOrder());
    }

    [Fact]
    public void SplittingAClosedFigureGivesTwoOpenPieces()
    {
        var square = Shapes.Square(10, 8);
        // Eight LEDs on a 40-unit square sit every 5 units, so fraction .25 is LED 3 and .75 is
        // LED 7; one piece holds 3–6, and the other wraps from 7 through 1 to 2.
        Assert.True(square.SplitClosedAt(.25f, .75f, out var one, out var two));
        Assert.False(one!.Closed);
        Assert.Equal([3, 4, 5, 6], Shapes.Numbers(one));
        Assert.Equal([7, 8, 1, 2], Shapes.Numbers(two!));
        // The original stays whole; equal points and open figures are refused.
        Assert.Equal(8, square.Leds.Count);
        Assert.False(square.SplitClosedAt(.5f, .5f, out _, out _));
        Assert.False(Shapes.Line(0, 0, 10, 0, 3).SplitClosedAt(.2f, .6f, out _, out _));
    }

    [Fact]
    public void RebuildPlacesLedsAtTheirFractions()
    {
        var square = Shapes.Square(10, 4);
        Assert.Equal([0f, 10f, 10f, 0f], Shapes.Xs(square));
        var line = Shapes.Line(0, 0, 100, 0, 3);
        // The middle LED keeps its fraction .1 through the doubling, so it lands at 0.1 × 200 = 20
        // while the ends go to 0 and 200.
        line.Leds[1].PathPosition = .1f;
        line.Transform(p => p * 2);
        Assert.Equal([0f, 20f, 200f], Shapes.Xs(line));
    }

    [Fact]
    public void CuttingAfterALedBreaksTheWiringThere()
    {
        var line = Shapes.Line(0, 0, 100, 0, 5);
        // Cutting after index 1 keeps LEDs 1–2, moves 3–5 to a new figure and marks a break after
        // the kept LED.
        Assert.True(line.CutAfterPixel(1, out var second));
        Assert.Equal([1, 2], Shapes.Numbers(line));
        Assert.Equal([3, 4, 5], Shapes.Numbers(second!));
        Assert.True(line.Leds[1].BreakAfter);
        var square = Shapes.Square(10, 4);
        // On a closed figure no second piece is made and the numbers stay 1–4.
        Assert.True(square.CutAfterPixel(3, out second));
        Assert.Null(second);
        Assert.Equal([1, 2, 3, 4], Shapes.Numbers(square));
        // Nothing follows the last LED, so there is nothing to cut off.
        Assert.False(Shapes.Line(0, 0, 100, 0, 5).CutAfterPixel(4, out _));
    }
}

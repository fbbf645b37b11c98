/*
 * Checks what happens when figures from one patch are pasted, duplicated, auto-placed or dragged
 * into another. LED numbers continue on each LED's own output, overlap is refused unless the
 * document allows it, a figure can still forbid overlap itself, a full output stops the paste, and
 * a drag may not bring two LEDs into one cell. Source builds a 100 by 100 document from the given
 * figures.
 */
namespace parcheo.Tests;

public class PlacementTests
{
    static PatchDocument Source(params VectorFigure[] figures) => new() { Width = 100, Height = 100, Figures = [.. figures] };

    [Fact]
    public void PastedLedsTakeTheFreeNumbersOfTheirOwnOutput()
    {
        var destination = Source(Shapes.Line(0, 0, 20, 0, 3));
        var source = Source(Shapes.Line(0, 0, 10, 0, 2), Shapes.Line(0, 5, 10, 5, 1, "B"));
        // A already holds 1–3, so the two pasted A LEDs take 4 and 5, while the B LED starts at 1;
        // the source's first LED lands on the paste point (50, 50).
        Assert.True(PatchPlacement.PasteAt(destination, source, new V(50, 50), out var added, out _));
        Assert.Equal([4, 5], Shapes.Numbers(added[0]));
        Assert.Equal("B", added[1].Leds[0].Output);
        Assert.Equal(1, added[1].Leds[0].Number);
        Assert.Equal((50f, 50f), (added[0].Leds[0].X, added[0].Leds[0].Y));
        Assert.Equal(3, destination.Figures.Count);
    }

    [Fact]
    public void OverlapIsRefusedUnlessAllowed()
    {
        var destination = Source(Shapes.Line(50, 50, 60, 50, 2));
        var source = Source(Shapes.Line(0, 0, 10, 0, 2));
        // The pasted LED at (50, 50) falls on an LED already there, so the paste fails with an
        // error and nothing is added.
        Assert.False(PatchPlacement.PasteAt(destination, source, new V(50, 50), out _, out var error));
        Assert.Contains("píxeles", error);
        Assert.Single(destination.Figures);
        destination.AllowOverlap = true;
        Assert.True(PatchPlacement.PasteAt(destination, source, new V(50, 50), out _, out _));
        // A figure that forbids overlap wins over the document.
        destination.Figures[0].AllowOverlap = false;
        // A figure with AllowOverlap set to false blocks a new LED on top of it, even though the
        // document allows overlap.
        Assert.True(PatchPlacement.BlockedOverlap(destination, [Shapes.Line(50, 50, 51, 50, 1)]));
    }

    [Fact]
    public void AFullOutputIsRefused()
    {
        var destination = new PatchDocument { Outputs = [new() { ChipType = "DMX512" }, new()], Figures = [Shapes.Line(0, 0, 1, 0, 170)] };
        var source = Source(Shapes.Line(0, 0, 10, 0, 1));
        // A already has its 170 DMX512 LEDs, so a pasted A LED finds no space.
        Assert.False(PatchPlacement.PasteAt(destination, source, new V(500, 500), out _, out var error));
        Assert.Contains("espacio", error);
        Assert.Single(destination.Figures);
        // Without a kept output, a whole figure goes to the first output that holds it.
        var module = Shapes.Line(0, 0, 10, 0, 2);
        // AllocateWhole moves the whole module to B, the first output with room.
        Assert.True(PatchPlacement.AllocateWhole(destination, module, out _));
        Assert.Equal("B", module.Leds[0].Output);
    }

    [Fact]
    public void AutoPlaceFindsAFreeSpot()
    {
        var document = new PatchDocument { Width = 20, Height = 10, Figures = [Shapes.Line(0.5f, 0.5f, 9.5f, 0.5f, 10)] };
        var figure = Shapes.Line(0, 0, 3, 0, 4);
        // The existing strip fills x 0.5 to 9.5 along the top of a 20 by 10 document, and the
        // four-LED figure is moved to a spot where it overlaps nothing.
        Assert.True(PatchPlacement.AutoPlace(document, figure, new V(5, 0), out _));
        Assert.False(PatchPlacement.Overlaps(document, [figure]));
        // A 30-unit line is wider than the document, so no spot exists.
        Assert.False(PatchPlacement.AutoPlace(document, Shapes.Line(0, 0, 30, 0, 2), new V(0, 0), out var error));
        Assert.Contains("mayor", error);
    }

    [Fact]
    public void DuplicatingRenumbersAndMovesTheCopy()
    {
        var document = Source(Shapes.Line(10, 10, 20, 10, 3));
        // Pasting a document's own figures duplicates them: A's 1–3 push the copy to 4–6, and the
        // (5, 5) offset moves x 10 to 15.
        Assert.True(SelectionEditing.Paste(document, document.Figures, new V(5, 5), out var added, out var message));
        Assert.Equal([4, 5, 6], Shapes.Numbers(added[0]));
        Assert.Equal(15, added[0].Leds[0].X, 3);
        Assert.Contains("3 LEDs", message);
    }

    [Fact]
    public void DraggedLedsMayNotShareACell()
    {
        var still = Shapes.Line(10.5f, 10.5f, 12.5f, 10.5f, 3);
        var moving = Shapes.Line(10.5f, 12.5f, 12.5f, 12.5f, 3);
        var index = new DragCollisionIndex(Source(still, moving), [moving]);
        // Moving up by 2 puts each moving LED on a still LED's cell, while moving down leaves them
        // clear.
        Assert.True(index.Blocks(new V(0, -2)));
        Assert.False(index.Blocks(new V(0, 2)));
    }
}

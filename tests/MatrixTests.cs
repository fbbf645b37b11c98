/*
 * Checks how MatrixPreset lays out a grid of LEDs and numbers its wiring, how Infer recognises a
 * plain grid as a preset, how a generated grid is placed on an output, and how ToCells snaps a
 * figure to one LED per cell. Cells rounds each position to three decimals so float noise cannot
 * break the tuple comparisons.
 */
namespace parcheo.Tests;

public class MatrixTests
{
    static (float, float)[] Cells(VectorFigure figure) => figure.Leds.Select(p => (MathF.Round(p.X, 3), MathF.Round(p.Y, 3))).ToArray();

    [Fact]
    public void SnakeRunsEveryOtherRowBackwards()
    {
        var preset = new MatrixPreset { Columns = 3, Rows = 2, PitchX = 1, PitchY = 1 };
        // With Snake on, row 0 runs left to right and row 1 comes back from x 2 to x 0.
        Assert.Equal([(0f, 0f), (1f, 0f), (2f, 0f), (2f, 1f), (1f, 1f), (0f, 1f)], Cells(preset.Create(new V(0, 0))));
        preset.Snake = false; preset.ByColumns = true;
        // By columns without snake, every column runs from row 0 to row 1.
        Assert.Equal([(0f, 0f), (0f, 1f), (1f, 0f), (1f, 1f), (2f, 0f), (2f, 1f)], Cells(preset.Create(new V(0, 0))));
    }

    [Fact]
    public void TheCornerMirrorsAndTheStartPositionMovesTheFirstLed()
    {
        var corner = new MatrixPreset { Columns = 2, Rows = 2, PitchX = 1, PitchY = 1, Corner = 3 };
        // Corner 3 mirrors both axes about the origin (5, 5), so the grid grows toward smaller x
        // and y, and the second row still runs back.
        Assert.Equal([(5f, 5f), (4f, 5f), (4f, 4f), (5f, 4f)], Cells(corner.Create(new V(5, 5))));
        var end = new MatrixPreset { Columns = 3, Rows = 3, PitchX = 1, PitchY = 1, StartPosition = 8 };
        // StartPosition 8 on a 3 by 3 grid is the last cell, so LED 1 sits at (2, 2).
        Assert.Equal((2f, 2f), Cells(end.Create(new V(0, 0)))[0]);
        end.StartPosition = 4;
        var centre = end.Create(new V(0, 0));
        Assert.Equal((1f, 1f), Cells(centre)[0]);
        // Cell 4 is the centre, and the numbers still run 1 to 9 along the list.
        Assert.Equal(Enumerable.Range(1, 9), Shapes.Numbers(centre));
        Assert.False(new MatrixPreset { Columns = 40, Rows = 40 }.Valid());
        // A start position of 9 on a default preset is refused when the grid is created.
        Assert.Throws<InvalidDataException>(() => new MatrixPreset { StartPosition = 9 }.Create(new V(0, 0)));
    }

    [Fact]
    public void InferRecognisesAGridWiredLikeAPreset()
    {
        var made = new MatrixPreset { Columns = 4, Rows = 3, PitchX = 2, PitchY = 2, Corner = 1, Snake = true }.Create(new V(10, 10));
        var plain = ContourEditing.Clone(made);
        plain.Matrix = null;
        // Matrix was cleared, so Infer must read 4 columns, 3 rows and snake wiring from positions
        // and numbers alone.
        MatrixEditing.Infer(plain);
        Assert.Equal((4, 3, true), (plain.Matrix!.Settings.Columns, plain.Matrix.Settings.Rows, plain.Matrix.Settings.Snake));
        // A shuffled wiring fits no preset.
        var shuffled = ContourEditing.Clone(plain);
        shuffled.Matrix = null;
        (shuffled.Leds[0].Number, shuffled.Leds[5].Number) = (shuffled.Leds[5].Number, shuffled.Leds[0].Number);
        MatrixEditing.Infer(shuffled);
        Assert.Null(shuffled.Matrix);
    }

    [Fact]
    public void AGeneratedMatrixLandsOnItsOutputAndGrowsTheArea()
    {
        var document = new PatchDocument { Width = 10, Height = 10, Blocks = true };
        var preset = new MatrixPreset { Columns = 16, Rows = 2, PitchX = 1, PitchY = 1 };
        // Sixteen columns at pitch 1 do not fit a width of 10, so the area grows to 16, and every
        // LED goes on the requested output B.
        Assert.True(MatrixGenerationPlacement.TryCreate(document, preset, "B", new() { ChipType = "WS2811" }, new V(5, 5), out var figure, out var area, out _));
        Assert.All(figure!.Leds, p => Assert.Equal("B", p.Output));
        Assert.Equal(16, area.X);
        Assert.False(MatrixGenerationPlacement.TryCreate(document, preset, "C", new(), new V(5, 5), out _, out _, out _));
        // 200 LEDs exceed the 170 that a DMX512 output holds at three channels per LED, and the
        // error names that limit.
        Assert.False(MatrixGenerationPlacement.TryCreate(document, new MatrixPreset { Columns = 200, Rows = 1 }, "A", new() { ChipType = "DMX512" }, new V(5, 5), out _, out _, out var error));
        Assert.Contains("170", error);
    }

    [Fact]
    public void CellsHoldOneLedEach()
    {
        var document = new PatchDocument { Width = 10, Height = 10 };
        // LEDs from x 0.2 to 4.2 snap to the centres of the unit cells they fall in, 0.5 to 4.5.
        Assert.True(MatrixEditing.ToCells(document, Shapes.Line(0.2f, 0.2f, 4.2f, 0.2f, 5), out var cells));
        Assert.Equal([0.5f, 1.5f, 2.5f, 3.5f, 4.5f], Shapes.Xs(cells));
        // Five LEDs over one unit would share cells, and a line to x 20 runs past the document's
        // width of 10, so both are refused.
        Assert.False(MatrixEditing.ToCells(document, Shapes.Line(0, 0, 1, 0, 5), out _));
        Assert.False(MatrixEditing.ToCells(document, Shapes.Line(0, 0, 20, 0, 5), out _));
    }
}

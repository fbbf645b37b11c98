/*
 * Answers, for each trial drag offset, whether a moved pixel would share a grid cell with another
 * pixel when either side forbids overlap. The constructor indexes the stationary figures once, and
 * Blocks is called per offset and refills its scratch map of moving cells.
 */
namespace parcheo;

// With overlap forbidden, pixels of the dragged figures and fixed figures occupy grid cells
public sealed class DragCollisionIndex
{
    readonly List<VectorFigure> figures;
    readonly bool allowOverlap;
    /// <summary>
    /// A cell's flag turns true once any pixel in it comes from a figure that forbids overlap,
    /// using the document setting when the figure has none.
    /// </summary>
    readonly Dictionary<(int X, int Y), bool> fixedCells = new();
    readonly Dictionary<(int X, int Y), bool> movingCells = new();

    public DragCollisionIndex(PatchDocument document, List<VectorFigure> moving)
    {
        figures = moving;
        allowOverlap = document.AllowOverlap;
        var movingSet = moving.ToHashSet();
        foreach (VectorFigure figure in document.Figures.Where(figure => !movingSet.Contains(figure)))
            foreach (LedPoint led in figure.Leds)
            {
                var cell = (ContourEditing.Cell(led.X), ContourEditing.Cell(led.Y));
                fixedCells[cell] = fixedCells.GetValueOrDefault(cell) || !(figure.AllowOverlap ?? allowOverlap);
            }
    }

    public bool Blocks(V delta)
    {
        movingCells.Clear();
        foreach (VectorFigure figure in figures)
            foreach (LedPoint led in figure.Leds)
            {
                var cell = (ContourEditing.Cell(led.X + delta.X), ContourEditing.Cell(led.Y + delta.Y));
                bool strict = !(figure.AllowOverlap ?? allowOverlap);
                if (fixedCells.TryGetValue(cell, out bool fixedStrict) && (strict || fixedStrict)) return true;
                // Dragged pixels are checked against each other as well, under the same rule.
                if (movingCells.TryGetValue(cell, out bool movingStrict) && (strict || movingStrict)) return true;
                movingCells[cell] = movingCells.GetValueOrDefault(cell) || strict;
            }
        return false;
    }
}

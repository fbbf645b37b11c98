/*
 * Checks the LED library catalog: reading a serialized catalog against its limits, capturing a
 * selection as a new item, merging catalogs and the built-in items. Catalog builds a catalog whose
 * items each hold one three-unit line of four LEDs, so each test varies only the names.
 */
using System.Text.Json;

namespace parcheo.Tests;

public class LibraryTests
{
    static LibraryCatalog Catalog(params string[] names) => new()
    {
        Items = names.Select(n => new LibraryItem { Name = n, Document = new PatchDocument { Figures = [Shapes.Line(0, 0, 3, 0, 4)] } }).ToList()
    };

    [Fact]
    public void ReadChecksVersionNamesAndLeds()
    {
        Assert.Equal(2, LibraryCatalog.Read(JsonSerializer.Serialize(Catalog("a", "b"))).Items.Count);
        // A catalog with Version 2 is refused, while the catalogs Catalog builds read back and
        // keep both items.
        Assert.Throws<InvalidDataException>(() => LibraryCatalog.Read(JsonSerializer.Serialize(new LibraryCatalog { Version = 2 })));
        Assert.Throws<InvalidDataException>(() => LibraryCatalog.Read(JsonSerializer.Serialize(Catalog(" "))));
        // A catalog of 257 items is refused; the Merge test below also stops a catalog from
        // reaching that count.
        Assert.Throws<InvalidDataException>(() => LibraryCatalog.Read(JsonSerializer.Serialize(Catalog(Enumerable.Repeat("m", 257).ToArray()))));
        var empty = Catalog("vacío"); empty.Items[0].Document.Figures.Clear();
        Assert.Throws<InvalidDataException>(() => LibraryCatalog.Read(JsonSerializer.Serialize(empty)));
        // InvalidDataException rather than a JSON error means length alone trips the check: this
        // text is a little over twelve million spaces.
        Assert.Throws<InvalidDataException>(() => LibraryCatalog.Read(new string(' ', 12_000_001)));
    }

    [Fact]
    public void CaptureMovesTheSelectionToTheOrigin()
    {
        var document = new PatchDocument { Blocks = true, Figures = [Shapes.Line(20.5f, 30.5f, 23.5f, 30.5f, 4)] };
        // The name is trimmed, and the line from x 20.5 to 23.5 at y 30.5 is shifted so its first
        // LED sits at (0.5, 0.5) in a 10 by 10 document, while the source figure stays at x 20.5.
        var item = LibraryCatalog.Capture(" Tira ", document, document.Figures);
        Assert.Equal("Tira", item.Name);
        Assert.Equal((0.5f, 0.5f), (item.Document.Figures[0].Leds[0].X, item.Document.Figures[0].Leds[0].Y));
        Assert.Equal((10f, 10f), (item.Document.Width, item.Document.Height));
        Assert.Equal(20.5f, document.Figures[0].Leds[0].X);
        Assert.Throws<InvalidDataException>(() => LibraryCatalog.Capture("x", document, []));
    }

    [Fact]
    public void MergeRenamesRepeatsAndKeepsTheCap()
    {
        var library = Catalog("Tira");
        // Repeated names take the next free suffix: the first Tira stays, and the two incoming
        // ones become Tira (2) and Tira (3).
        library.Merge(Catalog("Tira", "Tira"));
        Assert.Equal(["Tira", "Tira (2)", "Tira (3)"], library.Items.Select(i => i.Name));
        var full = Catalog(Enumerable.Repeat("m", 255).ToArray());
        // 255 plus 2 would make 257, so the merge is refused and no item is added.
        Assert.Throws<InvalidDataException>(() => full.Merge(Catalog("a", "b")));
        Assert.Equal(255, full.Items.Count);
    }

    [Fact]
    public void BuiltInsAreValidModules() =>
        Assert.All(LibraryCatalog.BuiltIns(), item => Assert.NotNull(PatchDocument.Read(JsonSerializer.Serialize(item.Document))));
}

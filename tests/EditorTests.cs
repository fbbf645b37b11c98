/*
 * Drives the patch editor through TestApp, pressing its tools and menu by their texts and dragging
 * on its canvas in patch coordinates. It then reads the editor's live document back to check
 * figures, addresses and status messages. Most tests start from Strip, five numbered LEDs on one
 * row, so new figures on the same output are numbered from 6. Menu items and file paths are queued
 * in app.Answers before the ☰ click or the tool that asks for them. The last tests seed the data
 * folder to check recovery from a damaged session and a failed autosave.
 */
using System.Text.Json;
using Microsoft.Maui.Graphics;

namespace parcheo.Tests;

[Collection("platform")]
public class EditorTests
{
    /// <summary>The app with this session patch, its editor open from the panel.</summary>
    static TestApp Editor(PatchDocument? session = null)
    {
        var app = new TestApp(session is null ? null : TestApp.DataWith(session));
        app.Host.Click("Parcheo");
        return app;
    }

    /// <summary>
    /// Serializes the live document and reads it back on the UI thread, so each check gets a
    /// separate copy rather than the editor's object.
    /// </summary>
    static PatchDocument Document(TestApp app) => app.Host.Ui.Invoke(() => PatchDocument.Read(JsonSerializer.Serialize(app.Editor!.LiveDocument)));

    /// <summary>
    /// The editor's last Label holds its status line; a null text reads as empty.
    /// </summary>
    static string Status(TestApp app) => app.Host.Ui.Invoke(() => app.Editor!.GetVisualTreeDescendants().OfType<Label>().Last().Text ?? "");

    /// <summary>Presses, moves and releases on the editor's canvas at these patch coordinates.</summary>
    static void Drag(TestApp app, params V[] points)
    {
        // The widest GraphicsView on screen is taken to be the editor's canvas.
        var canvas = app.Host.Controls().Where(c => c.Target is GraphicsView).MaxBy(c => ((GraphicsView)c.Target).Width)!;
        var (width, height, document) = app.Host.Ui.Invoke(() => ((float)((GraphicsView)canvas.Target).Width, (float)((GraphicsView)canvas.Target).Height, app.Editor!.LiveDocument));
        // MainPage's Screen at zoom 1: the area fitted with 40 px to spare on each side, centred.
        var unit = Math.Min((width - 80) / document.Width, (height - 80) / document.Height);
        app.Host.Drag(canvas.Number.ToString(), points.Select(p => new PointF(width / 2 + (p.X - document.Width / 2) * unit, height / 2 + (p.Y - document.Height / 2) * unit)).ToArray());
    }

    /// <summary>
    /// Five LEDs at x 10.5 to 14.5 on row 10.5, each at the centre of a whole cell for block mode.
    /// </summary>
    static PatchDocument Strip(bool blocks = true) => new() { Width = 100, Height = 100, Blocks = blocks, Figures = [Shapes.Line(10.5f, 10.5f, 14.5f, 10.5f, 5)] };

    [Fact]
    public void ACircleIsNumberedFromTheNextFreeAddress()
    {
        using var app = Editor(Strip(blocks: false));
        app.Host.Click("Círculo");
        // The three points outline the circle, and its LEDs follow the strip's five, from address
        // 6 with no gaps.
        Drag(app, new V(70, 20), new V(75, 25), new V(80.1f, 31.3f));
        var circle = Document(app).Figures[^1];
        Assert.True(circle.Closed);
        Assert.Equal("Círculo", circle.Name);
        Assert.Equal(6, circle.Leds.Min(p => p.Number));
        Assert.Equal(Enumerable.Range(6, circle.Leds.Count), circle.Leds.Select(p => p.Number).Order());
        Assert.StartsWith("Figura creada: A6 → A", Status(app));
    }

    [Fact]
    public void BackOnThePanelThePageHasTheEditedPatch()
    {
        using var app = Editor(Strip());
        app.Host.Click("Línea");
        Drag(app, new V(20, 30), new V(60, 30));
        var leds = Document(app).Figures.Sum(f => f.Leds.Count);
        app.Host.Click("Regresar");
        // The panel's page script sees the same LED count as the editor's document.
        Assert.Equal($"{leds}", app.Js("patch.leds.length"));
    }

    [Fact]
    public void OpenThenSaveWritesTheSameDocument()
    {
        using var app = Editor();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var original = Path.Combine(folder, "Escenario.xrcn");
        File.WriteAllText(original, JsonSerializer.Serialize(new PatchDocument { Name = "Escenario", Width = 64, Height = 32, Figures = [Shapes.Line(1.5f, 1.5f, 9.5f, 1.5f, 9)] }));
        // The menu answer Abrir is followed by the path the open dialog returns.
        app.Answers.Enqueue("Abrir");
        app.Answers.Enqueue(original);
        app.Host.Click("☰");
        Assert.Equal("Parcheo abierto.", Status(app));
        var copy = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "copia")).FullName, "Escenario.xrcn");
        app.Answers.Enqueue("Guardar");
        app.Answers.Enqueue(copy);
        app.Host.Click("☰");
        // The save dialog starts at the file that was opened.
        Assert.Equal(original, app.Dialogs[^1].Initial);
        Assert.Equal("Guardado: Escenario.xrcn", Status(app));
        // Both files, read and serialized again, are equal, so the open and save pass neither
        // loses nor adds anything.
        Assert.Equal(JsonSerializer.Serialize(PatchDocument.Read(File.ReadAllText(original))), JsonSerializer.Serialize(PatchDocument.Read(File.ReadAllText(copy))));
    }

    [Fact]
    public void UndoRestoresAndRedoReapplies()
    {
        using var app = Editor(Strip());
        app.Host.Click("Línea");
        Drag(app, new V(20, 30), new V(60, 30));
        Assert.Equal(2, Document(app).Figures.Count);
        app.Answers.Enqueue("Deshacer");
        app.Host.Click("☰");
        Assert.Single(Document(app).Figures);
        Assert.Equal("Cambio deshecho.", Status(app));
        app.Answers.Enqueue("Rehacer");
        app.Host.Click("☰");
        Assert.Equal(2, Document(app).Figures.Count);
    }

    [Fact]
    public void PastingRenumbersIntoFreeAddresses()
    {
        using var app = Editor(Strip());
        // A one-point drag is a tap, and it selects the strip under it.
        Drag(app, new V(12.5f, 10.5f));
        app.Host.Click("Copiar");
        app.Host.Click("Pegar");
        // The tap after Pegar places the copy with its first LED on the tapped point.
        Drag(app, new V(30.5f, 50.5f));
        var figures = Document(app).Figures;
        Assert.Equal(2, figures.Count);
        // The copy is renumbered after the strip's addresses 1 to 5.
        Assert.Equal([6, 7, 8, 9, 10], figures[1].Leds.Select(p => p.Number));
        Assert.Equal((30.5f, 50.5f), (figures[1].Leds[0].X, figures[1].Leds[0].Y));
    }

    [Fact]
    public void ABlockDragWithTheSelectToolLandsOnWholeCellsInsideTheArea()
    {
        using var app = Editor(Strip());
        Drag(app, new V(12.5f, 10.5f));
        // Grabs the strip, moves it by (0.77, 2.12), then far left to x −20.
        Drag(app, new V(12.5f, 10.5f), new V(13.27f, 12.62f), new V(-20, 12.62f));
        var strip = Document(app).Figures[0];
        // The figure stops against the left edge with x 0.5 to 4.5, and its row 10.5 + 2.12 =
        // 12.62 snaps to the cell centre 12.5.
        Assert.Equal([0.5f, 1.5f, 2.5f, 3.5f, 4.5f], Shapes.Xs(strip));
        Assert.All(strip.Leds, p => Assert.Equal(12.5f, MathF.Round(p.Y, 3)));
    }

    [Fact]
    public void BlockModeRefusesTwoLedsInOneCell()
    {
        var crowded = Strip(blocks: false);
        // Three LEDs between x 50.1 and 50.6 all fall in cell 50, which block mode can't allow.
        crowded.Figures.Add(Shapes.Line(50.1f, 50.1f, 50.6f, 50.1f, 3, "B"));
        using var app = Editor(crowded);
        app.Host.Click("Libre");
        Assert.StartsWith("No cabe una figura o varios LEDs caerían en la misma celda.", Status(app));
        // The refused switch leaves Blocks off.
        Assert.False(Document(app).Blocks);
    }

    /// <summary>From the corner given, "↘" starts the matrix at the bottom right.</summary>
    [Theory]
    [InlineData("↗")]
    [InlineData("↙")]
    public void AGeneratedMatrixLandsOnTheChosenOutput(string corner)
    {
        using var app = Editor(Strip());
        app.Host.Click("Matriz");
        // Output 2 is B and holds no LEDs before this, so the matrix addresses run from 1.
        app.Host.Pick("Lista : «Salida 1»", "Salida 2");
        app.Host.Click(corner);
        app.Host.Click("↘");
        app.Host.Click("Colocar matriz");
        var matrix = Document(app).Figures[^1];
        Assert.Equal(64, matrix.Leds.Count);
        Assert.All(matrix.Leds, p => Assert.Equal("B", p.Output));
        Assert.Equal(Enumerable.Range(1, 64), matrix.Leds.Select(p => p.Number).Order());
        var first = matrix.Leds.MinBy(p => p.Number)!;
        Assert.Equal((matrix.Leds.Max(p => p.X), matrix.Leds.Max(p => p.Y)), (first.X, first.Y));
    }

    [Fact]
    public void TheShapeDialogPlacesItsFigureOnTheChosenOutput()
    {
        using var app = Editor(Strip());
        app.Host.Click("Figuras");
        app.Host.Pick("Lista : «Salida 1»", "Salida 2");
        // The figure dialog's default settings give 50 LEDs, all on the output picked.
        app.Host.Click("Colocar figura");
        var shape = Document(app).Figures[^1];
        Assert.Equal(50, shape.Leds.Count);
        Assert.All(shape.Leds, p => Assert.Equal("B", p.Output));
    }

    [Fact]
    public void TextLettersGiveTheCountAskedFor()
    {
        using var app = Editor(Strip());
        app.Host.Click("Texto");
        app.Host.Type("text", "HOLA");
        // Asks for 40 LEDs across HOLA; they follow the strip's addresses, 6 to 45.
        app.Host.Type("count", "40");
        app.Host.Click("Aplicar");
        var text = Document(app).Figures[^1];
        Assert.Equal("HOLA", text.TextPatch!.Text);
        Assert.Equal(40, text.Leds.Count);
        Assert.Equal(Enumerable.Range(6, 40), text.Leds.Select(p => p.Number).Order());
        Assert.Equal("Letras colocadas. Puedes editar sus LEDs desde Editar letras / LEDs.", Status(app));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnUnchangedTextApplyKeepsItsBounds(bool blocks)
    {
        using var app = Editor(Strip(blocks));
        app.Host.Click("Texto");
        app.Host.Type("text", "HOLA");
        app.Host.Type("count", "40");
        app.Host.Click("Aplicar");
        // Bounds of the text figure before it is reopened in the letter editor.
        var before = SelectionEditing.Bounds([Document(app).Figures[^1]]);
        app.Host.Click("Editar letras / LEDs");
        // Applying again with nothing changed must leave those bounds as they were, with blocks on
        // and with blocks off.
        app.Host.Click("Aplicar");
        Assert.Equal(before, SelectionEditing.Bounds([Document(app).Figures[^1]]));
    }

    [Fact]
    public void TheLibrarySavesASelectionAndPlacesIt()
    {
        using var app = Editor(Strip());
        Drag(app, new V(12.5f, 10.5f));
        // The queued answer names the saved library entry.
        app.Answers.Enqueue("Tira corta");
        app.Host.Click("Guardar selección");
        // The library is written to parcheo-library-v1.json in the app's data folder.
        Assert.Contains("Tira corta", File.ReadAllText(Path.Combine(app.Data, "parcheo-library-v1.json")));
        app.Host.Click("Colocar");
        // Placing from the library works like pasting: the tap sets the first LED, and the
        // addresses continue from 6.
        Drag(app, new V(40.5f, 60.5f));
        var placed = Document(app).Figures[^1];
        Assert.Equal(2, Document(app).Figures.Count);
        Assert.Equal((40.5f, 60.5f), (placed.Leds[0].X, placed.Leds[0].Y));
        Assert.Equal([6, 7, 8, 9, 10], placed.Leds.Select(p => p.Number));
    }

    [Fact]
    public void ADamagedSessionLeavesTheDefaultDocumentWithItsMessage()
    {
        var data = Directory.CreateTempSubdirectory("parcheo-").FullName;
        // A negative width makes the stored session unusable.
        File.WriteAllText(Path.Combine(data, "parcheo-v2.json"), "{\"Width\":-5}");
        using var app = new TestApp(data);
        app.Host.Click("Parcheo");
        Assert.Equal("No se pudo recuperar el último diseño. Puedes abrir otra copia.", Status(app));
        // The editor falls back to the default document, 1000 wide with blocks on, and says so in
        // its status.
        Assert.Equal((1000f, true), (Document(app).Width, Document(app).Blocks));
    }

    [Fact]
    public void AFailedAutosaveIsShown()
    {
        var data = TestApp.DataWith(Strip());
        // A folder where the autosave's .tmp file would go makes the autosave write fail.
        Directory.CreateDirectory(Path.Combine(data, "parcheo-v2.json.tmp"));
        using var app = new TestApp(data);
        app.Host.Click("Parcheo");
        app.Host.Click("Línea");
        Drag(app, new V(20, 30), new V(60, 30));
        // The edit is applied in the editor even though the autosave failed.
        Assert.Equal(2, Document(app).Figures.Count);
        Assert.StartsWith("No se pudo guardar automáticamente", Status(app));
    }
}

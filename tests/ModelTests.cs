/*
 * Checks PatchDocument.Read on its own output, on looser JSON forms and on broken patches. Also
 * checks PixelEditing.Resize and OutputCapacity, which count LEDs per output and keep their
 * numbers within each output's chip limit.
 */
using System.Text.Json;

namespace parcheo.Tests;

public class ModelTests
{
    [Fact]
    public void ReadTakesItsOwnOutputAndEarlierForms()
    {
        var document = new PatchDocument { Name = "Pista", Width = 40, Height = 20, Blocks = true, Figures = [Shapes.Line(0, 0, 30, 0, 4)] };
        document.Figures[0].Nodes[0].Outgoing = new V(5, 5);
        var again = PatchDocument.Read(JsonSerializer.Serialize(document));
        // A round trip must serialise identically, including a node's Outgoing handle.
        Assert.Equal(JsonSerializer.Serialize(document), JsonSerializer.Serialize(again));

        // A bare array of figures is read as a document holding them.
        var array = PatchDocument.Read(JsonSerializer.Serialize(new[] { Shapes.Line(0, 0, 10, 0, 2) }));
        Assert.Equal(2, array.Figures[0].Leds.Count);
        // Lower-case property names are accepted.
        var lower = PatchDocument.Read("{\"figures\":[{\"nodes\":[{\"position\":{\"x\":1,\"y\":2}}],\"leds\":[{\"number\":1,\"output\":\"B\"}]}]}");
        Assert.Equal(new V(1, 2), lower.Figures[0].Nodes[0].Position);
        Assert.Equal("B", lower.Figures[0].Leds[0].Output);
        // The outputs are padded to the count.
        Assert.Equal(4, PatchDocument.Read("{\"OutputCount\":4,\"Outputs\":[]}").Outputs.Count);
    }

    /// <summary>
    /// Each input breaks one rule: null figures, zero width, 17 outputs, an LED on B when only one
    /// output exists, LED number 0, and a null LED.
    /// </summary>
    [Theory]
    [InlineData("{\"Figures\":null}")]
    [InlineData("{\"Width\":0}")]
    [InlineData("{\"OutputCount\":17}")]
    [InlineData("{\"OutputCount\":1,\"Figures\":[{\"Leds\":[{\"Number\":1,\"Output\":\"B\"}]}]}")]
    [InlineData("{\"Figures\":[{\"Leds\":[{\"Number\":0}]}]}")]
    [InlineData("{\"Figures\":[{\"Leds\":[null]}]}")]
    public void ReadRefusesABrokenPatch(string json) => Assert.Throws<InvalidDataException>(() => PatchDocument.Read(json));

    [Fact]
    public void ReadRefusesWhatIsNotJson() => Assert.ThrowsAny<JsonException>(() => PatchDocument.Read("no"));

    [Fact]
    public void ResizeRenumbersTheRestOfTheOutput()
    {
        var first = Shapes.Line(0, 0, 90, 0, 10);
        var next = Shapes.Line(0, 10, 90, 10, 10, first: 11);
        var other = Shapes.Line(0, 20, 90, 20, 3, "B");
        var document = new PatchDocument { Figures = [first, next, other] };
        // Growing the first strip on A from 10 to 12 LEDs keeps its last LED at x 90, and the next
        // strip on A moves from 11–20 to 13–22; output B is left alone.
        Assert.True(PixelEditing.Resize(document, first, 12, out _));
        Assert.Equal(Enumerable.Range(1, 12), Shapes.Numbers(first));
        Assert.Equal(90, first.Leds[^1].X, 3);
        Assert.Equal(Enumerable.Range(13, 10), Shapes.Numbers(next));
        Assert.Equal([1, 2, 3], Shapes.Numbers(other));
        // Shrinking the first strip to 2 pulls the next one back so it starts at 3.
        Assert.True(PixelEditing.Resize(document, first, 2, out _));
        Assert.Equal(Enumerable.Range(3, 10), Shapes.Numbers(next));
    }

    [Fact]
    public void ResizeRefusesAFullOutputAndLeavesTheFigure()
    {
        var dmx = new PatchDocument { Outputs = [new() { ChipType = "DMX512" }, new()] };
        var figure = Shapes.Line(0, 0, 10, 0, 170);
        dmx.Figures.Add(figure);
        // A DMX512 output holds 170 RGB LEDs; asking for 171 fails and leaves the figure at 170.
        Assert.False(PixelEditing.Resize(dmx, figure, 171, out var error));
        Assert.Contains("170", error);
        Assert.Equal(170, figure.Leds.Count);
        figure.Leds[0].Output = "B";
        // A figure spanning two outputs is refused.
        Assert.False(PixelEditing.Resize(dmx, figure, 3, out error));
        figure.Locked = true;
        // A locked figure is refused as well.
        Assert.False(PixelEditing.Resize(dmx, figure, 3, out error));
    }

    [Fact]
    public void OutputCapacityFollowsTheChipOfEachOutput()
    {
        var document = new PatchDocument { OutputCount = 3, Outputs = [new() { ChipType = "DMX512", ColorOrder = "RGBW" }, new()], Figures = [Shapes.Line(0, 0, 10, 0, 3, "B", 200)] };
        Assert.Equal(["A", "B", "C"], OutputCapacity.Names(3));
        Assert.False(OutputCapacity.Valid("C", 2));
        // RGBW uses four channels per LED, so A holds 512 / 4 = 128.
        Assert.Equal(128, OutputCapacity.Limit(document, "A"));
        // C has no stored settings and falls back to the document's chip.
        Assert.Equal(1024, OutputCapacity.Limit(document, "C"));
        Assert.Equal(0, OutputCapacity.Limit(document, "D"));
        // B's three LEDs use the numbers 200 to 202, leaving 1024 − 3 = 1021 free, and 201 is not
        // among them.
        Assert.Equal(1021, OutputCapacity.Free(document, "B").Count);
        Assert.DoesNotContain(201, OutputCapacity.Free(document, "B"));
        Assert.False(OutputCapacity.CanUse(document, "B", new() { ChipType = "DMX mono" }, out _));
        Assert.True(OutputCapacity.CanUse(document, "B", new() { ChipType = "WS2811" }, out _));
        // Dropping to one output is refused while B holds LEDs; two is accepted, and the stored
        // settings then number two.
        Assert.False(OutputCapacity.SetCount(document, 1));
        Assert.True(OutputCapacity.SetCount(document, 2));
        Assert.Equal(2, document.Outputs.Count);
    }
}

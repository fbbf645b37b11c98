/*
 * Drives the app's control panel through the host's Click, Pick, Toggle and Type calls and checks
 * the results in the page's script state and in the data folder's files. TestApp answers dialogs
 * from its Answers queue in order, so each test enqueues a file path or a confirmation before the
 * click that opens the dialog. The tests cover a new show, saving and reopening a show archive,
 * refusing a foreign archive, switching language, opening a patch from the command line in a
 * separate process, and the colour bytes captured for the device.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace parcheo.Tests;

[Collection("platform")]
public class PanelTests
{
    /// <summary>A session patch of LEDs A1–A3 and B1–B2.</summary>
    static string WithPatch() => TestApp.DataWith(new PatchDocument { Figures = [Shapes.Line(0, 0, 20, 0, 3), Shapes.Line(0, 5, 10, 5, 2, "B")] });

    [Fact]
    public void ANewShowIsEmpty()
    {
        using var app = new TestApp(WithPatch());
        app.AddMemory(("Todas las salidas", "#ff0000"));
        // This answer confirms the question the new-show command asks.
        app.Answers.Enqueue("Nuevo");
        app.Host.Click("Nuevo show");
        // The memories, the saved editor session and the saved panel state must all be emptied.
        Assert.Equal("[]", app.Js("JSON.stringify(exportState().memories)"));
        Assert.Empty(PatchDocument.Read(File.ReadAllText(Path.Combine(app.Data, "parcheo-v2.json"))).Figures);
        Assert.Contains("\"memories\":[]", File.ReadAllText(Path.Combine(app.Data, "panel-state.json")));
    }

    [Fact]
    public void ASavedShowReopensWithItsMemoriesCueListsPatchAndMedia()
    {
        using var app = new TestApp(WithPatch());
        app.AddMemory(("Salida 2", "#00ff00"));
        var picture = Path.Combine(app.Data, "foto.png");
        // Any bytes serve as the picture; the test checks only their round trip.
        File.WriteAllBytes(picture, [137, 80, 78, 71, 1, 2, 3]);
        // The dialog opened by Multimedia takes this path.
        app.Answers.Enqueue(picture);
        app.Host.Click("Multimedia");
        app.Host.Click("Nueva Cue List");
        app.Host.Click("Añadir memoria a la Cue List");
        var show = Path.Combine(app.Data, "show.xrcshow");
        app.Answers.Enqueue(show);
        app.Host.Click("Guardar show");
        // The entries must come in this order, and each entry below media/ is folded to that
        // prefix so the rest of its name does not matter.
        using (var zip = ZipFile.OpenRead(show))
            Assert.Equal(["manifest.json", "effects.json", "patch.json", "media/"], zip.Entries.Select(e => e.FullName.Length > 6 && e.FullName.StartsWith("media/") ? "media/" : e.FullName));
        app.Answers.Enqueue("Nuevo");
        app.Host.Click("Nuevo show");

        app.Answers.Enqueue(show);
        // The path answers the file dialog, and Abrir answers the question that follows.
        app.Answers.Enqueue("Abrir");
        app.Host.Click("Abrir show");
        Assert.Equal("Proyecto abierto: show.xrcshow", app.Status);
        using var state = JsonDocument.Parse(app.Js("JSON.stringify(exportState())")!);
        var zone = state.RootElement.GetProperty("memories")[0].GetProperty("zones")[0];
        // The zone made on Salida 2 comes back on output B with its colour.
        Assert.Equal(("B", "#00ff00"), (zone.GetProperty("output").GetString(), zone.GetProperty("color").GetString()));
        // The cue list's first item points at memory index 0.
        Assert.Equal(0, state.RootElement.GetProperty("cueLists")[0].GetProperty("items")[0].GetProperty("memory").GetInt32());
        // The medium comes back under a fresh key, with its bytes.
        var key = zone.GetProperty("media").GetString()!;
        Assert.Equal(File.ReadAllBytes(picture), File.ReadAllBytes(Path.Combine(app.Data, "media", key)));
        // The archive's patch is restored to the editor session: three LEDs on A plus two on B.
        Assert.Equal(5, PatchDocument.Read(File.ReadAllText(Path.Combine(app.Data, "parcheo-v2.json"))).Figures.Sum(f => f.Leds.Count));
    }

    [Fact]
    public void AFileThatIsNotAShowIsRefused()
    {
        using var app = new TestApp();
        var fake = Path.Combine(app.Data, "falso.xrcshow");
        // An archive holding only effects.json must fail to open, with a status line and an error
        // dialog.
        using (var zip = ZipFile.Open(fake, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("effects.json").Open())) writer.Write("{\"memories\":[]}");
        app.Answers.Enqueue(fake);
        app.Host.Click("Abrir show");
        Assert.Equal("No se pudo abrir: No es un proyecto DRARIZA.", app.Status);
        Assert.Equal("No se pudo abrir el proyecto", app.Dialogs[^1].Title);
    }

    [Fact]
    public void AChangeOfLanguageTranslatesThePopupAndThePanel()
    {
        using var app = new TestApp();
        app.Host.Click("Preferencias");
        // Picking English retitles the open preferences popup and its controls straight away.
        app.Host.Pick("Idioma", "English");
        Assert.Equal("Preferences", app.Host.Ui.Invoke(() => app.Host.Top.Title));
        Assert.Contains(app.Host.Controls(), c => c.Text == "Lista Appearance: «Dark» de Dark | Light | Same as the device");
        Assert.Contains(app.Host.Controls(), c => c.Text == "[Close]");
        app.Host.Click("Close");
        // Closing returns to the panel, whose web buttons are translated too.
        Assert.Contains(app.Host.Controls(), c => c.Text == "Web [New show]");
    }

    [Fact]
    public void APatchGivenOnTheCommandLineOpensInTheEditor()
    {
        var data = Directory.CreateTempSubdirectory("parcheo-").FullName;
        var file = Path.Combine(data, "Escenario.xrcn");
        File.WriteAllText(file, JsonSerializer.Serialize(new PatchDocument { Name = "Escenario", Figures = [Shapes.Line(0, 0, 30, 0, 7)] }));
        // The host runs as a separate process with the patch path as its last argument, and
        // PARCHEO_BOARD_HOST is set to the loopback address.
        using var process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "host.dll"), "--data", data, file])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["PARCHEO_BOARD_HOST"] = "127.0.0.1" }
        })!;
        // The commands show and quit are fed to the console through standard input.
        process.StandardInput.WriteLine("show");
        process.StandardInput.WriteLine("quit");
        // Reading all output before WaitForExit keeps a full output pipe from stalling the child
        // process.
        var screen = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Contains("== Parcheo LED ==", screen);
        Assert.Contains("Abierto: Escenario.xrcn", screen);
        // The patch opened from the command line becomes the editor session.
        Assert.Equal(7, PatchDocument.Read(File.ReadAllText(Path.Combine(data, "parcheo-v2.json"))).Figures[0].Leds.Count);
    }

    [Fact]
    public void ACapturedFrameHoldsThePlayingMemorysColourForEachLed()
    {
        using var app = new TestApp(WithPatch());
        // The frames below show that Salida 1 and Salida 2 are A and B; the second memory lights
        // every output with #102030.
        app.AddMemory(("Salida 1", "#ff0000"), ("Salida 2", "#0000ff"));
        app.AddMemory(("Todas las salidas", "#102030"));
        // Runs a capture script, then decodes the base64 bytes it leaves in deviceFrameResult.
        static byte[] Frame(TestApp app, string capture)
        {
            app.Js(capture);
            return Convert.FromBase64String(app.Js("deviceFrameResult.data")!);
        }
        // The selected memory plays; LED number 4 on A is in no figure and stays dark.
        Assert.Equal([16, 32, 48, 16, 32, 48, 16, 32, 48, 0, 0, 0, 16, 32, 48], Frame(app, "captureDeviceLive(4, 1)"));
        // A playing cue list gives its current memory.
        app.Host.Pick("memory", "Memoria 1");
        app.Host.Click("Nueva Cue List");
        app.Host.Click("Añadir memoria a la Cue List");
        app.Host.Pick("memory", "Memoria 2");
        app.Host.Click("Reproducir Cue List");
        // The counts 3, 2, 1, 0 give six LEDs: three red on A, two blue on B and one dark on C,
        // since the cue list plays Memoria 1, which has no zone for C.
        Assert.Equal([255, 0, 0, 255, 0, 0, 255, 0, 0, 0, 0, 255, 0, 0, 255, 0, 0, 0], Frame(app, "captureDeviceInterfaces([3, 2, 1, 0])"));
        app.Host.Toggle("blackout");
        // Blackout zeroes every byte.
        Assert.All(Frame(app, "captureDeviceLive(3, 2)"), b => Assert.Equal(0, b));
    }
}

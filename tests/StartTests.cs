/*
 * Checks that the app opens on the control panel and completes its start handshake, that the patch
 * command opens the editor and the back command returns to the panel, and that quitting saves both
 * the editor and the panel sessions.
 */
namespace parcheo.Tests;

[Collection("platform")]
public class StartTests
{
    [Fact]
    public void TheAppStartsOnThePanelAndTheHandshakeCompletes()
    {
        using var app = new TestApp();
        Assert.Equal("DRARIZA nano", app.Host.Ui.Invoke(() => app.Host.Top.Title));
        Assert.Contains(app.Host.Controls(), c => c.Text == "Web [Parcheo]");
        // After drariza://ready the panel has its preferences and its patch, and finishLoading ran.
        Assert.Equal("true", app.Js("document.getElementById('loading').hasAttribute('hidden')"));
        // The panel state file must already exist once start-up finishes.
        Assert.True(File.Exists(Path.Combine(app.Data, "panel-state.json")));
    }

    [Fact]
    public void ThePatchCommandOpensTheEditorOverThePanelAndBackRestoresIt()
    {
        using var app = new TestApp();
        app.Host.Click("Parcheo");
        Assert.IsType<MainPage>(app.Host.Ui.Invoke(() => app.Host.Top));
        Assert.Equal("true", app.Js("window.patchEditorActive"));
        app.Host.Click("Regresar");
        // Going back pops the editor, leaving the panel on top with its editor flag off.
        Assert.IsType<ControlPanel>(app.Host.Ui.Invoke(() => app.Host.Top));
        Assert.Equal("false", app.Js("String(window.patchEditorActive)"));
        Assert.Contains(app.Host.Controls(), c => c.Text == "Web [Parcheo]");
    }

    [Fact]
    public void QuittingSavesTheEditorsAndThePanelsSessions()
    {
        using var app = new TestApp();
        app.Host.Click("Añadir memoria");
        app.Host.Click("Parcheo");
        var session = Path.Combine(app.Data, "parcheo-v2.json");
        // Both session files are deleted, so only the saves made on quit can bring them back.
        File.Delete(session);
        File.Delete(Path.Combine(app.Data, "panel-state.json"));
        app.Host.Quit();
        // An untouched editor saves its default name.
        Assert.Equal("Sin título", PatchDocument.Read(File.ReadAllText(session)).Name);
        Assert.Contains("Memoria 1", File.ReadAllText(Path.Combine(app.Data, "panel-state.json")));
    }
}

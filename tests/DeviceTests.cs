using StandIn;

namespace parcheo.Tests;

[Collection("platform")]
public class DeviceTests
{
    /// <summary>The app with a patch of 30 LEDs on A (WS2811 GRB) and 20 on B (WS2811 RGB), and a stand-in board.</summary>
    static (TestApp App, Board Board) Start(int firmware = 43)
    {
        // Loopback.Board also sets DeviceLink's port to this board's, which is how the app reaches
        // it.
        var board = Loopback.Board();
        board.FirmwareVersion = firmware;
        var patch = new PatchDocument
        {
            Width = 100, Height = 100, Outputs = [new() { ChipType = "WS2811", ColorOrder = "GRB" }, new() { ChipType = "WS2811" }],
            Figures = [Shapes.Line(0.5f, 0.5f, 29.5f, 0.5f, 30), Shapes.Line(0.5f, 2.5f, 19.5f, 2.5f, 20, "B")]
        };
        return (new TestApp(TestApp.DataWith(patch)), board);
    }

    static void Link(TestApp app)
    {
        app.Host.Click("Dispositivo");
        app.WaitFor(() => app.Host.Top is DevicePopup && app.Host.Top.GetVisualTreeDescendants().OfType<Button>().Any(b => b.Text == "Enlazar"));
        app.Host.Click("Enlazar");
        app.Host.Click("Cerrar");
    }

    [Fact]
    public void SearchFindsTheBoardAndLinkBindsIt()
    {
        var (app, board) = Start();
        using (board)
        using (app)
        {
            Link(app);
            // The binding list, read on the UI thread, holds exactly one entry, and it carries
            // this board's id.
            Assert.Equal(board.Id, Assert.Single(app.Host.Ui.Invoke(() => DeviceBinding.All)).Device.Id);
            // The web control's label shows the bound board's name and address.
            Assert.Contains(app.Host.Controls(), c => c.Text == "Web «Dispositivo: DRARIZA nano · 127.0.0.1»");
        }
    }

    [Fact]
    public void WithDiscoverySilentTheSearchFindsTheBoardAtItsAccessPoint()
    {
        var (app, board) = Start();
        using (board)
        using (app)
        {
            // With discovery answers off, the link has to come through DeviceLink.AccessPoint,
            // which the fixture set to 127.0.0.1.
            board.Discoverable = false;
            Link(app);
            Assert.Equal(board.Id, Assert.Single(app.Host.Ui.Invoke(() => DeviceBinding.All)).Device.Id);
        }
    }

    [Fact]
    public void AfterThePopupClosesTheLinkedBoardReconnectsWhenItComesUp()
    {
        var (first, board) = Start();
        var (id, port) = (board.Id, board.Port);
        using (board)
        using (first)
            Link(first);
        // A second app on the same data folder starts with the link the first one saved, while no
        // board is up.
        using var app = new TestApp(first.Data);
        app.Host.Click("Dispositivo");
        app.Host.Click("Cerrar");
        // A board with the same id comes back on the same port after the popup has closed, and the
        // label must appear within a wait of 30.
        using var again = new Board("127.0.0.1", port, id);
        app.WaitFor(() => app.Host.Controls().Any(c => c.Text == "Web «Dispositivo: DRARIZA nano · 127.0.0.1»"), 30);
    }

    [Fact]
    public void LiveFramesReachTheBoard()
    {
        var (app, board) = Start();
        using (board)
        using (app)
        {
            Link(app);
            // #102030 is red 16, green 32, blue 48, on every output.
            app.AddMemory(("Todas las salidas", "#102030"));
            app.Host.Click("LIVE Wi-Fi");
            app.WaitFor(() => board.FramesReceived > 3);
            // 30 LEDs on A in GRB order, then 20 on B in RGB.
            Assert.Equal([.. Enumerable.Repeat<byte[]>([32, 16, 48], 30).SelectMany(b => b), .. Enumerable.Repeat<byte[]>([16, 32, 48], 20).SelectMany(b => b)], board.LastFrame);
            app.Host.Click("Detener LIVE");
            var frames = board.FramesReceived;
            // The frame count taken right after stopping must not grow over 300 ms.
            Thread.Sleep(300);
            Assert.Equal(frames, board.FramesReceived);
        }
    }

    [Fact]
    public void ASceneIsSavedListedAndDeleted()
    {
        var (app, board) = Start();
        using (board)
        using (app)
        {
            Link(app);
            app.AddMemory(("Todas las salidas", "#00ff00"));
            app.Host.Click("Nueva Cue List");
            app.Host.Click("Añadir memoria a la Cue List");
            app.Host.Click("Detener LIVE");
            app.Host.Click("Guardar en el dispositivo");
            // Each queued answer replies to the next question the app asks, here the confirmation
            // before writing slot E01.
            app.Answers.Enqueue("Aceptar");
            app.Host.Click("Guardar escena en E01");
            app.WaitFor(() => app.Host.Top is DeviceScenesPage && board.Scenes.Count == 1);
            // The stored scene takes the cue list's name and page 1.
            Assert.Equal(("Cue List 1", 1), (board.Scenes[1].Name, board.Scenes[1].Page));
            Assert.Contains(app.Host.Controls(), c => c.Text == "[E01\n✓ Con datos]");
            app.Answers.Enqueue("Eliminar");
            app.Host.Click("Eliminar E01");
            app.WaitFor(() => app.Host.Top is DeviceScenesPage && board.Scenes.Count == 0);
            Assert.Contains(app.Host.Controls(), c => c.Text == "[E01\nVacía]");
            app.Host.Click("Cerrar");
            // After the scenes page closes, the board is not held.
            Assert.False(board.Held);
        }
    }

    [Fact]
    public void TheDeviceSettingsRenameTheBoard()
    {
        var (app, board) = Start();
        using (board)
        using (app)
        {
            Link(app);
            app.Host.Click("Dispositivo");
            app.WaitFor(() => app.Host.Top.GetVisualTreeDescendants().OfType<Button>().Any(b => b.Text == "⚙" && b.IsEnabled));
            app.Host.Click("⚙");
            app.Host.Type("Entrada \"DRARIZA nano\"", "Escenario");
            app.Host.Type("Nueva contraseña AP", "secreto-ap");
            app.Host.Click("Guardar ajustes");
            // The new name and password reach the board, and the app's current binding takes the
            // new name.
            Assert.Equal(("Escenario", "secreto-ap"), (board.Name, board.Password));
            Assert.Equal("Escenario", app.Host.Ui.Invoke(() => DeviceBinding.Current!.Name));
        }
    }

    [Fact]
    public void AFirmwareBelowTheLiveMinimumIsRefused()
    {
        // Firmware 1 stands below the live minimum, while Start's default of 43 passes it.
        var (app, board) = Start(firmware: 1);
        using (board)
        using (app)
        {
            Link(app);
            app.Host.Click("LIVE Wi-Fi");
            // The refusal shows in the status line and no frame reaches the board.
            Assert.Equal("No se pudo completar la acción: Actualiza el firmware de la tarjeta para usar LIVE.", app.Status);
            Assert.Equal(0, board.FramesReceived);
        }
    }
}

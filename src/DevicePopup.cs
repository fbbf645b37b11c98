/*
 * A modal MAUI page lists DRARIZA nano devices found on the network together with those already
 * bound, and lets the user bind or unbind interface 1, change a device's name and AP password, or
 * link one through a USB port. Search runs on each appearance and from the find button. It probes
 * the board's access point and every discovered address in parallel within a 16-second window, and
 * merges replies into found on the main thread. Render rebuilds the list from found plus
 * DeviceBinding, but does nothing while editing is set, so the settings and USB panels stay until
 * their own paths clear it and re-render. The closed flag and the lifetime token, both set in
 * OnDisappearing, keep late results and handlers from touching the page.
 */
using Microsoft.Maui.Controls;

namespace parcheo;

public sealed class DevicePopup : ContentPage
{
    /// <summary>
    /// Receives a device when a bound device is assigned, rediscovered or reconfigured, and null
    /// when it is unbound.
    /// </summary>
    private readonly Func<DrarizaDevice, Task> selected;
    private readonly Func<string, Task>? linkUsb;
    private readonly VerticalStackLayout results = new() { Spacing = 12 }, settingsPanel = new() { Spacing = 12, IsVisible = false };
    private readonly DrarizaDevice? current;
    private readonly Label status = new() { TextColor = Color.FromArgb("#b5c9d9"), FontSize = 14 };
    private readonly ActivityIndicator busy = new() { Color = Color.FromArgb("#00bcfc"), IsVisible = false };
    private readonly Button find;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Devices that answered during the current search, keyed by Id; it is emptied at the start of
    /// every Search, so bound devices missing from it show as offline.
    /// </summary>
    private readonly Dictionary<string, DrarizaDevice> found = [];
    /// <summary>
    /// searching keeps Search from overlapping itself; closed is set once the page disappears;
    /// editing means a panel replaces the list and Render is suspended.
    /// </summary>
    private bool searching, closed, editing;

    /// <summary>
    /// The click handler disables the button while the action runs, so a double tap cannot start it
    /// twice, and Task.Yield lets that state apply before the action's synchronous part.
    /// Cancellation is ignored, any other failure shows a generic retry message, and the button is
    /// re-enabled only while the page is still open.
    /// </summary>
    private Button Action(string text, Func<Task> action)
    {
        Button button = new() { Text = text, BackgroundColor = Color.FromArgb("#16354a"), TextColor = Colors.White, BorderColor = Color.FromArgb("#00bcfc"), BorderWidth = 1, CornerRadius = 12, MinimumHeightRequest = 48, Padding = new(16, 10) };
        button.Clicked += async (_, _) => {
            if (!button.IsEnabled) return;
            button.IsEnabled = false;
            try { await Task.Yield(); await action(); }
            catch (OperationCanceledException) { }
            catch (Exception) { if (!closed) status.Text = "No se pudo completar. Puedes volver a intentarlo."; }
            finally { if (!closed) button.IsEnabled = true; }
        };
        return button;
    }

    public DevicePopup(Func<DrarizaDevice, Task> selected, DrarizaDevice? current, Func<string, Task>? linkUsb = null)
    {
        this.linkUsb = linkUsb;
        this.selected = selected;
        this.current = current;
        Title = "Dispositivo"; BackgroundColor = Color.FromArgb("#08131e");
        find = Action("Buscar en la red", Search);
        Button close = Action("Cerrar", async () => { if (!closed) await Navigation.PopModalAsync(); });
        Content = new ScrollView { Content = new VerticalStackLayout { Padding = 22, Spacing = 16, MaximumWidthRequest = 550, HorizontalOptions = LayoutOptions.Fill,
            Children = { new Label { Text = "Dispositivo DRARIZA nano", FontSize = 26, TextColor = Colors.White },
            new Label { Text = "Vincula un dispositivo para controlar las salidas 1 y 2. Su vínculo se conserva aunque esté apagado.", TextColor = Color.FromArgb("#b5c9d9"), FontSize = 14 },
            results, settingsPanel, busy, status, find, Action("Enlace USB", ShowUsb),
            new Label { Text = "USB: conexión automática en M3 al conectar la tarjeta.", TextColor = Colors.Silver, FontSize = 13 }, close } } };
        // Any exception from preference watching is swallowed so the page still loads.
        Loaded += (_, _) => { try { UiPreferences.Watch(this); } catch (Exception) { } };
        // Appearing fires each time the page is shown, so each appearance starts a new search
        // unless one is already running.
        Appearing += async (_, _) => await Search();
    }

    private void Render()
    {
        if (editing) return;
        results.Children.Clear();
        // Bound devices that did not answer are inserted at the front, so they stay listed as
        // offline and can still be unbound.
        var assignments = DeviceBinding.All;
        var linkedDevices = found.Values.ToList();
        foreach (DeviceBinding.Assignment linked in assignments)
            if (!linkedDevices.Any(d => d.Id == linked.Device.Id)) linkedDevices.Insert(0, linked.Device);
        foreach (DrarizaDevice device in linkedDevices)
        {
            // online reflects only the current search, so a bound device not yet found reads sin
            // conexión and its settings button is disabled.
            int boundNumber = DeviceBinding.NumberOf(device.Id); bool bound = boundNumber > 0; bool online = found.ContainsKey(device.Id);
            VerticalStackLayout row = new() { Spacing = 10, Padding = 16, BackgroundColor = Color.FromArgb("#10283a"), Children = {
                new Label { Text = device.Name, TextColor = Colors.White, FontSize = 19 },
                new Label { Text = bound ? "Dispositivo · " + (online ? "disponible" : "sin conexión") : "Dispositivo encontrado en la red", TextColor = Color.FromArgb(bound ? "#65ff20" : "#00bcfc"), FontSize = 13 },
                new Label { Text = $"{(device.UsesUsbCable ? "USB por cable · " : "")}ID: {device.Id} · {device.Address}", TextColor = Colors.Silver, FontSize = 11 } } };
            // Range(1, 1) yields only interface 1, kept unless another device holds it. Example:
            // with interface 1 assigned to device A, A gets [1] while device B gets an empty
            // array, so B's picker is empty and its Enlazar button disabled.
            int[] available = Enumerable.Range(1, 1).Where(n => assignments.All(a => a.Number != n || a.Device.Id == device.Id)).ToArray();
            // Interface n maps to outputs 2n−1 and 2n, so interface 1 reads salidas 1–2. A bound
            // device preselects its own number; an unbound one preselects the first free entry, or
            // none.
            Picker choose = new() { Title = "Asignar interfaz", TextColor = Colors.White, ItemsSource = available.Select(n => $"Interfaz {n} · salidas {n * 2 - 1}–{n * 2}").ToList(), SelectedIndex = bound ? Array.IndexOf(available, boundNumber) : available.Length > 0 ? 0 : -1 };
            // The handler is attached after SelectedIndex is set, so the initial value does not
            // trigger it; it reassigns only for bound devices, while unbound ones wait for
            // Enlazar.
            choose.SelectedIndexChanged += async (_, _) => { if (!bound || choose.SelectedIndex < 0) return; try { DeviceBinding.Assign(available[choose.SelectedIndex], device); await selected(device); Render(); } catch (Exception exception) { status.Text = exception.Message; } };
            Grid controls = new() { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
            // bound is captured when the row is built and decides both the action and the final
            // message; unbinding reports null to selected. The rebuilt list then flips the row
            // between Enlazar and Desvincular.
            Button link = Action(bound ? "Desvincular" : "Enlazar", async () => { if (bound) { DeviceBinding.Forget(device.Id); await selected(null!); } else { if (choose.SelectedIndex < 0) return; DeviceBinding.Assign(available[choose.SelectedIndex], device); await selected(device); } if (closed) return; Render(); status.Text = bound ? "Interfaz desvinculada." : "Interfaz asignada."; });
            // && binds tighter than ||: a bound row can always be unbound, an unbound row needs to
            // be online and have a free interface.
            link.IsEnabled = bound || online && available.Length > 0;
            controls.Add(link, 0, 0);
            Button settings = Action("⚙", () => { ShowSettings(device); return Task.CompletedTask; });
            settings.WidthRequest = 54; settings.IsEnabled = online; SemanticProperties.SetDescription(settings, "Ajustes del dispositivo");
            controls.Add(settings, 1, 0);
            row.Children.Add(controls);
            results.Children.Add(row);
        }
    }

    private void ShowSettings(DrarizaDevice device)
    {
        // While the panel shows, search replies still update found but do not rebuild the hidden
        // list.
        editing = true; find.IsVisible = false; results.IsVisible = false; settingsPanel.IsVisible = true;
        settingsPanel.Children.Clear();
        Entry name = new() { Text = device.Name, TextColor = Colors.White, Placeholder = "Nombre del dispositivo y de su red AP" };
        Entry password = new() { IsPassword = true, TextColor = Colors.White, Placeholder = "Nueva contraseña AP · vacía para conservar", MaxLength = 63 };
        Label message = new() { TextColor = Color.FromArgb("#b5c9d9"), Text = "El nombre también será el de su red directa. Al guardar se reiniciará la conexión Wi-Fi; si usas AP, vuelve a conectarte con los nuevos datos." };
        settingsPanel.Children.Add(new Label { Text = "Ajustes del dispositivo", FontSize = 22, TextColor = Colors.White });
        settingsPanel.Children.Add(new Label { Text = "Nombre / red AP", TextColor = Colors.White });
        settingsPanel.Children.Add(name);
        settingsPanel.Children.Add(new Label { Text = "Contraseña AP", TextColor = Colors.White });
        settingsPanel.Children.Add(password);
        settingsPanel.Children.Add(message);
        // save is declared first so the lambda can refer to its own button; saving also makes
        // Volver ignore taps mid-save.
        Button? save = null;
        bool saving = false;
        save = Action("Guardar ajustes", async () => { if (saving) return; saving = true; save!.IsEnabled = false;
            // Null entry texts become empty strings. The returned device replaces the found entry
            // and, if bound, also updates the binding and is passed to selected; then the panel
            // closes and the list is rebuilt unless the page has gone.
            try { DrarizaDevice updated = await DeviceLink.ConfigureIdentity(device, name.Text ?? "", password.Text ?? ""); password.Text = ""; found[device.Id] = updated; if (DeviceBinding.NumberOf(device.Id) > 0) { DeviceBinding.Link(updated); await selected(updated); } if (closed) return; editing = false; find.IsVisible = true; settingsPanel.IsVisible = false; results.IsVisible = true; Render(); status.Text = "Ajustes guardados. Si usas AP, conecta el teléfono a la red " + updated.Name + " con su contraseña."; }
            catch (Exception exception) { message.Text = exception.Message; }
            finally { saving = false; save.IsEnabled = true; password.Text = ""; }
        });
        settingsPanel.Children.Add(save);
        // Outside a save, this leaves editing and re-renders with whatever search results arrived
        // meanwhile.
        settingsPanel.Children.Add(Action("Volver", () => { if (!saving) { password.Text = ""; editing = false; find.IsVisible = true; settingsPanel.IsVisible = false; results.IsVisible = true; Render(); } return Task.CompletedTask; }));
    }

    private async Task ShowUsb()
    {
        editing = true; find.IsVisible = false; results.IsVisible = false; settingsPanel.IsVisible = true;
        settingsPanel.Children.Clear();
        settingsPanel.Children.Add(new Label { Text = "Enlace USB / puerto COM", FontSize = 22, TextColor = Colors.White });
        // The picker's index maps directly into this array of ports.
        UsbPixelPort[] ports = await UsbPixelLink.Find();
        Picker picker = new() { Title = "Selecciona el puerto", TextColor = Colors.White, ItemsSource = ports.Select(p => p.Name).ToList(), SelectedIndex = ports.Length > 0 ? 0 : -1 };
        settingsPanel.Children.Add(picker);
        if (ports.Length == 0) settingsPanel.Children.Add(new Label { Text = "No hay puertos disponibles. En Android conecta el ESP por USB OTG y permite el acceso USB. En iPhone utiliza Wi-Fi.", TextColor = Colors.Silver });
        // Nothing happens without a selection or a USB callback; on success the modal is closed.
        Button connect = Action("Vincular dispositivo por USB", async () => { if (picker.SelectedIndex < 0 || linkUsb is null) return; status.Text = "Conectando por USB…"; await linkUsb(ports[picker.SelectedIndex].Id); status.Text = "Dispositivo conectado por USB."; await Navigation.PopModalAsync(); });
        connect.IsEnabled = ports.Length > 0 && linkUsb is not null;
        settingsPanel.Children.Add(connect);
        settingsPanel.Children.Add(Action("Volver", () => { editing = false; find.IsVisible = true; settingsPanel.IsVisible = false; results.IsVisible = true; Render(); return Task.CompletedTask; }));
    }

    private async Task Search()
    {
        // A call while a search runs, or after the page closed, returns at once.
        if (searching || closed) return; searching = true;
        try
        {
            // Emptying found and rendering first leaves only bound devices, shown offline, until
            // replies arrive.
            found.Clear(); Render(); find.IsEnabled = false; busy.IsRunning = busy.IsVisible = true;
            status.Text = "Buscando DRARIZA nano…";
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(16));
            // addresses works as a concurrent set of probed IPs; pending collects the probes
            // started from discovery callbacks.
            var addresses = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();
            var pending = new System.Collections.Concurrent.ConcurrentBag<Task>();
            // Every failure, timeout included, is swallowed here, so one unreachable address never
            // faults the Task.WhenAll below.
            async Task Connect(string ip)
            {
                try
                {
                    DrarizaDevice device = await DeviceLink.Connect(ip, timeout.Token);
                    // Devices on a USB cable and any other Type are dropped.
                    if (device.UsesUsbCable || device.Type != "DRARIZA_NANO_PIXEL") return;
                    // found, the binding and the controls are changed only on the main thread.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        if (closed) return;
                        if (found.Values.Any(d => d.UsesUsbCable) && !device.UsesUsbCable) return;
                        if (found.TryGetValue(device.Id, out DrarizaDevice? known) && known.UsesUsbCable && !device.UsesUsbCable) return;
                        found[device.Id] = device;
                        // A rediscovered bound device refreshes its binding and is passed to
                        // selected at once, except while editing.
                        if (!editing && DeviceBinding.NumberOf(device.Id) > 0) { DeviceBinding.Link(device); await selected(device); }
                        Render();
                        if (!editing) status.Text = $"{found.Count} dispositivo(s) encontrado(s). Elige el dispositivo.";
                    });
                }
                catch (Exception) { }
            }
            // The board's access point is tried alongside discovery, and it is awaited together with the
            // discovered ones.
            Task direct = Connect(DeviceLink.AccessPoint);
            // TryAdd is false for an address already seen, so each IP is probed at most once even
            // if discovery reports it again.
            void Discovered(string ip) { if (addresses.TryAdd(ip, 0)) pending.Add(Connect(ip)); }
            // A cancelled discovery is tolerated so the probes it already started are still
            // awaited.
            try
            {
                await DeviceLink.Discover(Discovered, timeout.Token, DeviceBinding.All.Select(a => a.Device.Address));
            }
            catch (OperationCanceledException) { }
            // Each started probe, the access point one included, finishes or times out before the
            // final render.
            await Task.WhenAll(pending.Append(direct));
            if (closed) return;
            Render();
            // While editing, the status line is left unchanged.
            if (!editing) status.Text = found.Count > 0 ? $"{found.Count} dispositivo(s) encontrado(s). Puedes vincular un dispositivo." : "No se encontró un controlador. Revisa el permiso de red local y que ambos equipos usen la misma red Wi-Fi.";
        }
        catch (OperationCanceledException) { }
        catch (Exception) { if (!closed) status.Text = "No se pudo buscar. Comprueba tu conexión y vuelve a intentarlo."; }
        finally { searching = false; if (!closed) { busy.IsRunning = busy.IsVisible = false; find.IsEnabled = true; } }
    }

    /// <summary>
    /// closed stops pending handlers from touching the page, and cancelling lifetime ends a running
    /// search through the linked timeout. Nothing in this class clears closed, so later Search
    /// calls return at once.
    /// </summary>
    protected override void OnDisappearing() { closed = true; lifetime.Cancel(); base.OnDisappearing(); }
}

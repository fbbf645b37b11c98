using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace parcheo;

public sealed partial class ControlPanel
{
    async Task StartLive(bool usb)
    {
        if (openingLive || transferPage is not null) return;
        openingLive = true;
        UsbPixelLink? port = null;
        try
        {
            await StopLive();
            DrarizaDevice? device = null;
            if (usb)
            {
                var ports = await UsbPixelLink.Find();
                if (ports.Length == 0)
                    throw new IOException("No se encontraron puertos USB/COM. Conecta la tarjeta y cierra el Monitor serie de Arduino.");
                var choice = await DisplayActionSheetAsync("Puerto USB / COM", "Cancelar", null,
                    ports.Select((p, i) => $"{i + 1}. {p.Name}").ToArray());
                var index = Array.FindIndex(ports, p => choice == $"{Array.IndexOf(ports, p) + 1}. {p.Name}");
                if (index < 0) return;
                port = new UsbPixelLink();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                status.Text = await port.Connect(ports[index].Id, timeout.Token);
            }
            else
            {
                device = PixelDevice();
                using var proof = await DeviceLink.Status(device);
                var root = proof.RootElement;
                if (!root.TryGetProperty("firmwareVersion", out var firmware) || firmware.GetInt32() < 2)
                    throw new InvalidOperationException("Actualiza el firmware de la tarjeta para usar LIVE.");
                if (root.GetProperty("mode").GetInt32() != (device.UsesUsbCable ? 2 : 1))
                    throw new InvalidOperationException(device.UsesUsbCable
                        ? "Selecciona M3 USB en la tarjeta."
                        : "Selecciona M2 WiFi en la tarjeta.");
            }
            if (port is not null) await port.PrepareLive(CancellationToken.None);
            liveUsingUsb = port is not null;
            liveCancellation = new();
            liveTask = RunLiveNanoAsync(device!, port, liveCancellation.Token);
            port = null;
        }
        finally
        {
            port?.Dispose();
            openingLive = false;
        }
    }

    static bool PixelChipSupported(string chip, int channels) => chip switch
    {
        "WS2811" or "WS2813" or "WS2815" or "WS2811 400k" or "UCS1903" or "WS2812B" or "UCS1903B" => channels == 3,
        "DMX512" => channels is >= 3 and <= 5,
        "DMX mono" => channels == 3,
        "SK6812" => channels is 3 or 4,
        "WS2814" or "UCS2904" => channels == 4,
        "UCS2905" => channels == 5,
        _ => false
    };

    void StopMicrophone()
    {
        microphone?.Dispose();
        microphone = null;
        microphoneZone = null;
        if (ready) MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await panel.EvaluateJavaScriptAsync("window.microphoneStopped?.()"); } catch { }
        });
    }

    async Task ToggleMicrophone(string id)
    {
        if (microphoneRequesting) return;
        microphoneRequesting = true;
        try { await ToggleMicrophoneCore(id); }
        finally { microphoneRequesting = false; }
    }

    async Task ToggleMicrophoneCore(string id)
    {
        if (microphoneZone == id)
        {
            StopMicrophone();
            return;
        }
        StopMicrophone();
        await panel.EvaluateJavaScriptAsync("window.beginBrowserMicrophone(" +
            JsonSerializer.Serialize(id) + ")");
    }

    long CurrentLivePatchRevision =>
        ((long)livePatchRevision << 33) | (patchEditing ? 1L << 32 | (uint)(editor?.LiveRevision ?? 0) : 0L);
    bool LivePanelAvailable => panelVisible || patchEditing;

    async Task OpenPatchLive()
    {
        if (opening || patchEditing) return;
        opening = true;
        try
        {
            await SaveState();
            if (editor is null)
            {
                editor = new MainPage();
            }
            await panel.EvaluateJavaScriptAsync("window.patchEditorActive=true");
            patchEditing = true;
            panel.InputTransparent = true;
            patchContent = editor.Content;
            if (patchContent is not null) patchContent.BackgroundColor = editor.BackgroundColor;
            editor.Content = null;
            if (panel.Parent is Grid old) old.Remove(panel);
            var combined = new Grid();
            combined.Add(panel);
            if (patchContent is not null) combined.Add(patchContent);
            combined.BackgroundColor = editor.BackgroundColor;
            editor.Content = combined;
            await Navigation.PushAsync(editor);
        }
        catch
        {
            ClosePatchLive();
            throw;
        }
        finally
        {
            opening = false;
        }
    }

    void ClosePatchLive()
    {
        if (!patchEditing) return;
        editor?.SaveSession();
        livePatchRevision++;
        if (editor?.Content is Grid combined)
        {
            combined.Remove(panel);
            if (patchContent is not null) combined.Remove(patchContent);
            editor.Content = patchContent;
        }
        if (Content is Grid original) original.Add(panel);
        patchContent = null;
        patchEditing = false;
        panel.InputTransparent = false;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await panel.EvaluateJavaScriptAsync("window.patchEditorActive=false"); } catch { }
        });
    }

    static string PatchWireSignature(int[] counts, PixelOutputSettings[] outputs) =>
        JsonSerializer.Serialize(new { counts, outputs });

    async Task ApplyPreferences()
    {
        UiPreferences.Watch(this);
        if (editor is not null) UiPreferences.Watch(editor);
        if (!ready) return;
        await panel.EvaluateJavaScriptAsync("window.applyPreferences&&window.applyPreferences(" +
            UiPreferences.WebJson() + ")");
    }

    async Task ShowPreferences()
    {
        var themes = new[] { "dark", "light", "system" };
        var languages = new[] { "es", "en", "pt", "fr", "de" };
        bool syncing = false;
        var theme = new Picker
        {
            Title = UiPreferences.T("Apariencia"),
            ItemsSource = new[] { UiPreferences.T("Oscuro"), UiPreferences.T("Claro"), UiPreferences.T("Según el dispositivo") },
            SelectedIndex = Array.IndexOf(themes, UiPreferences.Theme)
        };
        var language = new Picker
        {
            Title = UiPreferences.T("Idioma"),
            ItemsSource = new[] { "🇲🇽 Español", "🇺🇸 English", "🇧🇷 Português", "🇫🇷 Français", "🇩🇪 Deutsch" },
            SelectedIndex = Array.IndexOf(languages, UiPreferences.Language)
        };
        var close = new Button { Text = UiPreferences.T("Cerrar") };
        var popup = new ContentPage
        {
            Title = UiPreferences.T("Preferencias"),
            BackgroundColor = UiPreferences.Light ? Color.FromArgb("#edf3f8") : Color.FromArgb("#0c1926")
        };
        var content = new VerticalStackLayout
        {
            Spacing = 16, Padding = 24, MaximumWidthRequest = 520,
            HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = UiPreferences.T("Preferencias"), FontSize = 24,
                    TextColor = UiPreferences.Light ? Colors.Black : Colors.White },
                theme, language, close
            }
        };
        popup.Content = content;
        async void Changed(object? sender, EventArgs args)
        {
            if (syncing) return;
            if (sender == theme)
            {
                if (theme.SelectedIndex < 0) return;
                UiPreferences.Save(themes[theme.SelectedIndex], UiPreferences.Language);
                await ApplyPreferences();
                return;
            }
            if (language.SelectedIndex < 0) return;
            UiPreferences.Save(UiPreferences.Theme, languages[language.SelectedIndex]);
            await ApplyPreferences();
            syncing = true; theme.Title = UiPreferences.T("Apariencia");
            theme.ItemsSource = new[] { UiPreferences.T("Oscuro"), UiPreferences.T("Claro"),
                UiPreferences.T("Según el dispositivo") };
            theme.SelectedIndex = Array.IndexOf(themes, UiPreferences.Theme);
            close.Text = UiPreferences.T("Cerrar");
            popup.Title = UiPreferences.T("Preferencias");
            syncing = false;
        }
        theme.SelectedIndexChanged += Changed;
        language.SelectedIndexChanged += Changed;
        close.Clicked += async (_, _) => await Navigation.PopModalAsync();
        await Navigation.PushModalAsync(popup);
    }

    void InstallPanelRecovery()
    {
#if WINDOWS
        if (panel.Handler is WebViewHandler { PlatformView: Microsoft.UI.Xaml.Controls.WebView2 view })
        {
            void Subscribe() =>
                view.CoreWebView2!.ProcessFailed += async (_, e) =>
                {
                    if (e.ProcessFailedKind is not (Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.BrowserProcessExited or
                        Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessUnresponsive or
                        Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessExited or
                        Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.FrameRenderProcessExited)) return;
                    await MainThread.InvokeOnMainThreadAsync(RecoverPanel);
                };
            if (view.CoreWebView2 is not null) Subscribe();
            else view.CoreWebView2Initialized += (_, _) => Subscribe();
        }
#endif
    }

    async Task RecoverPanel()
    {
        if (recoveringView) return;
        recoveringView = true;
        try
        {
            StopMicrophone();
            ready = false; StopAutoConnect(); await StopLive();
            loadedMedia.Clear();
            var oldPanel = panel;
            var grid = (oldPanel.Parent as Grid) ?? (Grid)Content!;
            grid.Children.Remove(oldPanel);
            try { oldPanel.Handler?.DisconnectHandler(); } catch { }
            panel = new WebView { BackgroundColor = Color.FromArgb("#06101b") };
            panel.Navigating += OnNavigating;
            panel.HandlerChanged += (_, _) => InstallPanelRecovery();
            grid.Children.Insert(0, panel);
            loading = true;
            await LoadPanel();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Recuperar visualización",
                "Tu proyecto sigue guardado. Cierra y abre la app. " + ex.Message, "Aceptar");
        }
        finally { recoveringView = false; }
    }

    Task SaveDevice() => ManageDeviceScenesAsync();
    Task PlayDeviceList() => ManageDeviceScenesAsync();

    static async Task VerifyInterface(DeviceBinding.Assignment assignment)
    {
        var connected = await DeviceLink.Connect(assignment.Device.Address);
        if (connected.Id != assignment.Device.Id)
            throw new InvalidDataException($"Cambió la dirección de la interfaz {assignment.Number}. Vuelve a buscarla en la red.");
    }

    static async Task<InterfaceScenes> ReadInterfaceScenes(DeviceBinding.Assignment assignment)
    {
        await VerifyInterface(assignment);
        using var body = await DeviceLink.Scenes(assignment.Device);
        var root = body.RootElement;
        var scenes = (root.TryGetProperty("scenes", out var array) && array.ValueKind == JsonValueKind.Array
                ? array.EnumerateArray().ToArray() : [])
            .Select(e => new StoredScene(
                e.GetProperty("slot").GetInt32(),
                e.GetProperty("name").GetString() ?? "Cue List",
                e.GetProperty("id").GetString() ?? "",
                e.GetProperty("bytes").GetInt64(),
                true) { Saved = e.GetProperty("saved").GetDateTime(), Cues = e.GetProperty("cues").EnumerateArray().Select(c => c.GetString() ?? "").ToArray() })
            .ToArray();
        return new(assignment, scenes, root.GetProperty("availableBytes").GetInt64(),
            root.GetProperty("capacityBytes").GetInt64(), root.GetProperty("playingSlot").GetInt32());
    }

    async Task LinkUsbPort(string id)
    {
        if (openingLive || transferPage is not null) throw new InvalidOperationException("Espera a que termine la operación actual.");
        openingLive = true; var port = new UsbPixelLink();
        try { await StopLive(); using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var name = await port.Connect(id, timeout.Token); await port.PrepareLive(timeout.Token);
            desktopUsbId = id; desktopUsbName = name + " · USB"; autoLiveSuppressed = false; await PublishDevice(); }
        finally { port?.Dispose(); openingLive = false; }
    }

    async Task TryUsbLive(CancellationToken token)
    {
        if (!LivePanelAvailable || autoLiveSuppressed || devicePopupOpen ||
            transferPage is not null || openingLive || liveUsingUsb) return;
        var ports = (await UsbPixelLink.Find()).Where(
            p => p.Id.Contains("VID_303A", StringComparison.OrdinalIgnoreCase)).ToArray();
        usbAttempted.RemoveWhere(id => !ports.Any(p => p.Id == id));
        if (desktopUsbId is not null && !ports.Any(p => p.Id == desktopUsbId))
        {
            desktopUsbId = null; desktopUsbName = null;
            await PublishDevice();
        }
        foreach (var candidate in ports)
        {
            var port = new UsbPixelLink(); openingLive = true;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                var name = await port.Connect(candidate.Id, timeout.Token);
                if (!LivePanelAvailable || token.IsCancellationRequested) break;
                if (port.Mode != UsbPixelMode.Live)
                {
                    if (desktopUsbId == candidate.Id)
                    {
                        desktopUsbId = null; desktopUsbName = null;
                        await PublishDevice();
                    }
                    continue;
                }
                desktopUsbId = candidate.Id;
                desktopUsbName = name + " · USB";
                await PublishDevice();
                var patch = CurrentPatch();
                var points = patch.Figures.SelectMany(f => f.Leds).ToArray();
                if (points.Length == 0) break;
                var maximums = new int[2];
                foreach (var point in points)
                {
                    var index = point.Output[0] - 'A';
                    if (index is < 0 or > 1) return;
                    maximums[index] = Math.Max(maximums[index], point.Number);
                }
                try { DeviceOutputs(patch, maximums, 0); }
                catch (InvalidOperationException ex)
                {
                    status.Text = ex.Message;
                    break;
                }
                await port.PrepareLive(timeout.Token);
                await StopLive();
                liveUsingUsb = true;
                activeUsbId = candidate.Id;
                liveUsbName = desktopUsbName;
                liveCancellation = new(); liveTask = RunLiveNanoAsync(null!, port, liveCancellation.Token);
                port = null; await PublishDevice();
                break;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                if (desktopUsbId == candidate.Id)
                {
                    desktopUsbId = null; desktopUsbName = null;
                    await PublishDevice();
                }
                status.Text = "USB: " + ex.Message;
            }
            finally { port?.Dispose(); openingLive = false; }
        }
    }

    async Task RequestInitialPermissions()
    {
        await Task.CompletedTask;
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Idiom !=
            Microsoft.Maui.Devices.DeviceIdiom.Phone &&
            Microsoft.Maui.Devices.DeviceInfo.Current.Idiom !=
            Microsoft.Maui.Devices.DeviceIdiom.Tablet) return;
        if (Microsoft.Maui.Storage.Preferences.Default.Get("initial-permissions-v1", false)) return;
        Microsoft.Maui.Storage.Preferences.Default.Set("initial-permissions-v1", true);
    }

    async Task<JsonElement> ReadEffects()
    {
        using var doc= JsonDocument.Parse(Uri.UnescapeDataString((await panel.EvaluateJavaScriptAsync(
            "encodeURIComponent(JSON.stringify(window.exportState()))")).Trim().Trim('"')));
        return doc.RootElement.Clone();
    }

    async Task NewShow()
    {
        if (showBusy || !await DisplayAlertAsync("Nuevo proyecto",
            "¿Crear un proyecto vacío? Guarda primero una copia si quieres conservar el actual.",
            "Nuevo", "Cancelar")) return;
        showBusy = true;
        try {
            await SaveState(); if (File.Exists(statePath)) File.Copy(statePath, statePath + ".previous", true);
            var legacy = Path.Combine(FileSystem.AppDataDirectory, "parcheo-v2.json");
            if (File.Exists(legacy)) File.Copy(legacy, legacy + ".previous", true);
            await File.WriteAllTextAsync(legacy, JsonSerializer.Serialize(new PatchDocument()));
            editor = null; showPath = ""; await panel.EvaluateJavaScriptAsync("window.replaceShow({})");
            await SetPatch(); await SaveState();
        }
        finally { showBusy = false; }
    }
}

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
            liveTask = RunLive(device, port, liveCancellation.Token);
            port = null;
        }
        finally
        {
            port?.Dispose();
            openingLive = false;
        }
    }

    async Task RunLive(DrarizaDevice? device, UsbPixelLink? port, CancellationToken token)
    {
        await Task.Yield();
        while (!token.IsCancellationRequested && LivePanelAvailable)
        {
            try
            {
                using var doc = JsonDocument.Parse(
                    Uri.UnescapeDataString((await panel.EvaluateJavaScriptAsync(
                        "encodeURIComponent(JSON.stringify(window.exportState()))")).Trim().Trim('"')));
                var effects = doc.RootElement;
                var livePixels = editor?.LivePixels(effects.GetProperty("figures"));
                await panel.EvaluateJavaScriptAsync("window.liveStatus?.(" +
                    "editor?.CanReadLivePixels===true?'Editor LIVE':'Vista exacta LIVE')");
                var chipsEvaluated = await panel.EvaluateJavaScriptAsync(
                    "JSON.stringify('firmwareChips' in window ? window.firmwareChips : null)");
                var chips = JsonSerializer.Deserialize<string[]>(chipsEvaluated.Trim().Trim('"'));
                var frames = ArtNet.Frames(effects, true, chips, livePixels: livePixels);
                if (port is not null)
                {
                    var assignments = editor?.OutputAssignments();
                    Dictionary<string, int[]> counts = [];
                    Dictionary<string, PixelOutputSettings> settings = [];
                    foreach (var pair in frames)
                    {
                        if (pair.Key is "dmx" or "dmx2") continue;
                        var leds = DrarizaDocuments.Leds(effects, pair.Key);
                        if (leds is null || leds.Count == 0) continue;
                        PixelOutputSettings assigned;
                        if (assignments is null || !assignments.TryGetValue(pair.Key, out assigned!))
                        {
                            status.Text = "No hay una salida USB definida para " + pair.Key.ToUpperInvariant();
                            await StopLive();
                            break;
                        }
                        var values = new int[assigned.Channels];
                        foreach (var led in leds)
                        {
                            if (led.Number < 1 || led.Output.Length < 3) continue;
                            var separator = led.Output.LastIndexOf(':');
                            var match = assigned.Destination == separator + 2 &&
                                int.TryParse(led.Output.AsSpan(0, Math.Max(0, separator)), out var universe) &&
                                universe - 1 == assigned.Universe;
                            if (!match) continue;
                            int index = led.Number - 1;
                            if (index >= values.Length)
                            {
                                status.Text = "Los números LED del patch exceden la capacidad física " +
                                    "de la salida USB asignada.";
                                await StopLive();
                                break;
                            }
                            values[index]++;
                        }
                        counts[pair.Key] = values;
                        settings[pair.Key] = assigned;
                    }
                    await port.SendPixelFrames(counts, settings, frames, token);
                }
                else
                    await device!.SendFrames(frames);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                if (device is not null && EventDevice.MatchesPhysicalFault(device.Id, ex.Message))
                {
                    _ = ReconnectPhysicalDevice(device, ex.Message + " Intentando recuperar por WiFi.");
                    break;
                }
                if (liveUsingUsb) { await StopLive(); break; }
                status.Text = ex.Message;
                await panel.EvaluateJavaScriptAsync(
                    "window.liveStatus?.(" + JsonSerializer.Serialize(ex.Message) + ")");
            }
            try { await Task.Delay(100, token); } catch (TaskCanceledException) { break; }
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
                UiPreferences.Theme = themes[theme.SelectedIndex];
                await ApplyPreferences();
                return;
            }
            if (language.SelectedIndex < 0) return;
            UiPreferences.Language = languages[language.SelectedIndex];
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
            panel.Navigating += Navigate;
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

    Task SaveDevice() => ManageDeviceScenes();
    Task PlayDeviceList() => ManageDeviceScenes();

    async Task ManageDeviceScenes()
    {
        var choice = await DisplayActionSheetAsync("Interfaces en el escenario",
            "Cancelar", null, ["Guardar este proyecto", "Reproducir un proyecto"]);
        if (choice == "Guardar este proyecto")
        {
            await SaveScene(unlocked: true);
            return;
        }
        if (choice != "Reproducir un proyecto") return;
        List<InterfaceScenes> targets = [];
        foreach (var assignment in DeviceBinding.Load())
        {
            if (assignment.Device.MissingIdentity()) continue;
            InterfaceScenes target;
            try { target = await ReadInterfaceScenes(assignment); }
            catch (Exception ex) { target = new(assignment, [], 0, 0, 0, ex.Message); }
            if (target.Scenes.Length + (target.Offline ? 1 : 0) > 0 || target.Error is not null)
                targets.Add(target);
        }
        if (targets.Count == 0)
        {
            if (!await DisplayAlertAsync("Reproducir un proyecto",
                "No hay interfaces con escenas. ¿Buscar interfaces en esta red ahora?",
                "Buscar", "Cancelar")) return;
            await FindDevicesOnNetwork(auto: false);
            return;
        }
        Dictionary<int, StoredScene> selected = [];
        while (true)
        {
            var labels = new List<string>();
            Dictionary<string, StoredScene> scenes = [];
            foreach (var target in targets)
            {
                var number = target.Assignment.Number;
                var offline = target.Offline ? "offline · " : "";
                var state = target.Error is null
                    ? $"{FormatBytes(target.UsedBytes)} / {FormatBytes(target.Capacity)}"
                    : target.Error;
                var header = $"Interfaz {number} · {target.Assignment.Device.DisplayName} · {offline}{state}";
                labels.Add(header);
                foreach (var scene in target.Scenes)
                {
                    if (scene.Slot == target.PlayingSlot) continue;
                    var label = (selected.ContainsKey(number) && selected[number].Slot == scene.Slot ? "✓ " : "") +
                        "   " + SceneLabel(scene);
                    labels.Add(label); scenes[label] = scene;
                }
            }
            if (selected.Count > 0) labels.Add($"=== Play Project con {selected.Count} interfaz(es) ===");
            var choice2 = await DisplayActionSheetAsync("Reproducir proyectos", "Cancelar", null, labels.ToArray());
            if (choice2 == "Cancelar" || choice2 is null) break;
            if (choice2.StartsWith("===")) { await PlayMappedScenes(targets, selected); break; }
            if (!scenes.TryGetValue(choice2, out var pick)) continue;
            var owner = targets.Single(t => t.Scenes.Contains(pick));
            var ownerNumber = owner.Assignment.Number;
            bool already = selected.ContainsKey(ownerNumber) && selected[ownerNumber].Slot == pick.Slot;
            if (already) selected.Remove(ownerNumber);
            else foreach (var key in selected.Where(p => SameDevice(targets.Single(t => t.Assignment.Number == p.Key).Assignment.Device, owner.Assignment.Device)).Select(p => p.Key).ToArray()) selected.Remove(key);
            if (!already) selected[ownerNumber] = pick;
        }
    }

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
                true))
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
                liveCancellation = new(); liveTask = RunLive(null, port, liveCancellation.Token);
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

    async Task SaveShow(bool asNew)
    {
        if (showBusy) return; showBusy = true;
        try {
        bool microphoneWasActive = microphone is not null;
        if (microphoneWasActive) StopMicrophone();
        if (string.IsNullOrEmpty(showPath)) asNew = true;
        var type = asNew ? "showexp" : ShowExportTypeFor(FormatUsesExportEncryption(showPath!.ToLowerInvariant())
            ? showPath[^7..]
            : Path.GetExtension(showPath).ToLowerInvariant());
        var password = await DisplayPromptAsync("Proyecto", "Contraseña (mínimo 5). Déjala vacía para abrir sin cambiar la actual.", UiPreferences.T("Aceptar"), UiPreferences.T("Cancelar"),
            keyboard: Microsoft.Maui.Keyboard.Text);
        if (password is null) return;
        var cancellation = new CancellationTokenSource();
        var progress = new ShowRequestProgressPage((Element)this, cancellation.Cancel);
        await Navigation.PushModalAsync(progress);
        await Task.Yield(); await Task.Delay(120);
        string json;
        try
        {
        progress.SetPhase("Guardando la copia actual");
        await SaveState();
        var exportPassword = ExportPasswordForSave(password, asNew ? type : null);
        var patch = PatchJson(); using var patchDoc = JsonDocument.Parse(patch);
        var effects = await ReadEffects();
        var settings = new ProjectSettings(
            effects.TryGetProperty("targetFps", out var stored) && stored.ValueKind == JsonValueKind.Number
                ? stored.GetInt32() : int.TryParse(framesPerSecond.Text, out var typed) ? typed : 30,
            Microsoft.Maui.Storage.Preferences.Default.Get(LiveSettingsKey, true),
            editor?.ColorProfile.TargetProfile ?? ColorProfile.Rec709,
            editor?.ColorProfile.WhiteWebColor ?? "#fff4e5",
            ShowDocuments.SerialChipSelections(effects),
            DisplayUnit.Current);
        HashSet<string> keyBuffer = [];
        ShowDocuments.CollectMedia(patchDoc.RootElement, keyBuffer);
        Dictionary<string, string> media = [];
        long mediaBytes = 0;
        const long mediaBudget = 2L * 1024 * 1024 * 1024;
        var keys = keyBuffer.ToArray();
        await progress.Start(status, keys.Length);
        string result;
        try { result = await panel.EvaluateJavaScriptAsync(
            $"(async()=>JSON.stringify(await window.mediaPayloads({JsonSerializer.Serialize(keys)})))()");
        }
        catch (Exception ex)
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, "parcheo-panel-trace.txt");
            await File.AppendAllTextAsync(path, DateTime.UtcNow.ToString("O") + " " + ex + Environment.NewLine);
            throw new InvalidOperationException(
                "La vista de efectos se está recuperando. No se perdió el proyecto; espera un segundo y vuelve a guardar.");
        }
        using var docs = JsonDocument.Parse(Uri.UnescapeDataString(result.Trim().Trim('"')));
        var failed = docs.RootElement.TryGetProperty("error", out var error)
            ? error.GetString() : null;
        if (failed is not null) throw new InvalidDataException(failed);
        var payloads = docs.RootElement.GetProperty("payloads");
        for (int index = 0; index < keys.Length; index++)
        {
            var key = keys[index];
            var data = payloads.GetProperty(key).GetString();
            if (string.IsNullOrWhiteSpace(data)) continue;
            var bytes = (long)data.Length / 4 * 3;
            if (media.Count >= ShowDocuments.MaxEmbeddedMedia || mediaBytes + bytes > mediaBudget)
                throw new InvalidDataException("Demasiados archivos multimedia para guardar en este proyecto; reduce o comprime algunos.");
            media[key] = data;
            mediaBytes += bytes;
            var left = keys.Length - index - 1;
            await progress.MediaSaved(bytes, left);
        }
        keyBuffer.RemoveWhere(key => media.ContainsKey(key) || UsesFigureKey.IsMatch("\"" + key + "\""));
        if (keyBuffer.Count > 0)
            throw new InvalidDataException("Faltan multimedia en: " + string.Join(", ", keyBuffer.Take(6)));
        json = ShowDocuments.WriteLegacy(JsonSerializer.Serialize(new
        {
            format = ShowDocuments.Format, version = ShowDocuments.Version,
            patch = patchDoc.RootElement, effects, media, settings
        }), patch, password);
        await progress.WritingZip();
        await CompleteShowSave(showPath, json, asNew, type, progress, exportPassword);
        }
        finally {
            progress.Dismiss();
            Focus();
            microphonePane.RequestFocus();
        }
        }
        catch (Exception ex) {
            status.Text = AppErrors.Message("guardar", ex);
        }
        finally { showBusy = false; }
    }

    static void CollectMedia(JsonElement item, HashSet<string> keys)
    {
        DrarizaDocuments.CollectMedia(item, keys);
    }
}

/*
 * Manages the links to DRARIZA pixel devices, opens documents handed to the app, and streams live
 * pixel frames from the embedded web panel to the devices. SelectDevice updates the shared
 * connectedDevices map and connectedDevice, then starts MonitorDevice, which re-checks every
 * online interface every ten seconds. PublishDevice pushes the resulting state to the page through
 * window.setDeviceState. RunNetworkInterfaces opens one live target per online interface, then
 * repeatedly captures a frame from the page, splits and encodes it per interface, and sends it.
 * StopLive cancels that loop through liveCancellation and waits for liveTask before clearing both.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace parcheo;

public sealed partial class ControlPanel
{
    /// <summary>
    /// Collects every non-empty string anywhere in the saved state JSON, including array items and
    /// object property values but not property names, and loads each one once through LoadMedia.
    /// When the state file is missing, nothing is loaded.
    /// </summary>
    async Task RestoreMedia()
    {
        if (!File.Exists(statePath)) return;
        using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(statePath));
        var keys = new HashSet<string>();
        // Recursive walk; numbers, booleans and nulls are skipped.
        void Add(JsonElement e)
        {
            switch (e.ValueKind) {
            case JsonValueKind.Array: foreach (var item in e.EnumerateArray()) Add(item); break;
            case JsonValueKind.Object: foreach (var property in e.EnumerateObject()) Add(property.Value); break;
            case JsonValueKind.String: { var key = e.GetString(); if (!string.IsNullOrEmpty(key)) keys.Add(key); break; }
            }
        }
        Add(doc.RootElement);
        // Loads run one after another, and the HashSet drops duplicate keys first.
        foreach (var key in keys) await LoadMedia(key);
    }

    /// <summary>
    /// Keeps only bindings whose device id is currently connected. It pairs each binding number
    /// with the connectedDevices instance, which holds the latest address and state, rather than
    /// the bound copy.
    /// </summary>
    DeviceBinding.Assignment[] OnlineInterfaces() => DeviceBinding.All.Where(a => connectedDevices.ContainsKey(a.Device.Id))
        .Select(a => new DeviceBinding.Assignment(a.Number, connectedDevices[a.Device.Id])).ToArray();

    /// <summary>
    /// The devicePopupOpen flag blocks a second popup. Auto-connect and live output stay stopped
    /// while the popup is shown. Disappearing and the failure path both clear the flag and restart
    /// auto-connect, so neither path leaves it stuck.
    /// </summary>
    async Task ShowDevicePopup()
    {
        if (devicePopupOpen) return;
        devicePopupOpen = true;
        try {
            StopAutoConnect();
            await StopLive();
            var popup = new DevicePopup(ApplyDeviceLink, connectedDevice, LinkUsbPort);
            popup.Disappearing += (_, _) => { devicePopupOpen = false; StartAutoConnect(); };
            await Navigation.PushModalAsync(popup);
        } catch (Exception ex) {
            devicePopupOpen = false; StartAutoConnect();
            status.Text = "No se pudo abrir la conexión: " + ex.Message;
        }
    }

    async Task ApplyDeviceLink(DrarizaDevice device)
    {
        await StopLive();
        // Drops connected devices that have no binding number. ToArray snapshots the keys first,
        // because removing entries while enumerating Keys would throw.
        foreach (var id in connectedDevices.Keys.Where(id => DeviceBinding.NumberOf(id) == 0).ToArray()) connectedDevices.Remove(id);
        // With a null device, SelectDevice clears every connection, and the extra awaited
        // PublishDevice makes sure the cleared state has reached the page before continuing.
        if (device is not null) SelectDevice(device); else { SelectDevice(null); await PublishDevice(); }
        // Auto-connect stays off while no bindings exist; live start is allowed again.
        autoConnectSuppressed = DeviceBinding.All.Count == 0; autoLiveSuppressed = false;
        await SetPatch(); StartAutoConnect();
    }

    void SelectDevice(DrarizaDevice? device)
    {
        // A non-cable device is ignored while the current device uses the USB cable, so the cable
        // link keeps priority.
        if (device is not null && !device.UsesUsbCable && (connectedDevice?.UsesUsbCable ?? false)) return;
        // Only one monitor runs at a time; the previous one is cancelled before the device set
        // changes.
        deviceMonitor?.Cancel(); deviceMonitor?.Dispose(); deviceMonitor = null;
        if (device is null) connectedDevices.Clear(); else connectedDevices[device.Id] = device;
        // Becomes the first online bound interface. This can be null even just after adding a
        // device, when that device has no binding number, and then no monitor starts.
        connectedDevice = OnlineInterfaces().FirstOrDefault()?.Device;
        if (device is not null && DeviceBinding.NumberOf(device.Id) > 0) DeviceBinding.Link(device);
        // Fire-and-forget; PublishDevice swallows its own errors.
        _ = PublishDevice();
        if (connectedDevice is not null) { deviceMonitor = new CancellationTokenSource(); _ = MonitorDevice(connectedDevice, deviceMonitor.Token); }
    }

    async Task PublishDevice()
    {
        try {
            // A USB name, taken from liveUsbName first and desktopUsbName second, takes precedence
            // over network interfaces for connected, name, address and type. For example, with no
            // USB name and one online interface, connected is true and name is that interface's
            // device name.
            var assigned = OnlineInterfaces(); var usbName = liveUsbName ?? desktopUsbName;
            await panel.EvaluateJavaScriptAsync("window.setDeviceState(" + JsonSerializer.Serialize(new {
                connected = usbName is not null || assigned.Length > 0,
                name = usbName ?? (assigned.Length > 0 ? assigned[0].Device.Name : DeviceBinding.Current?.Name),
                active = usbName is not null || DeviceBinding.All.Count > 0,
                address = usbName is not null ? "USB" : connectedDevice?.UsesUsbCable == true ? "USB por cable" : connectedDevice?.Address,
                type = usbName is not null ? "DRARIZA_NANO_PIXEL" : connectedDevice?.Type,
                interfaces = DeviceBinding.All.Select(a => new { a.Number, a.Device.Id, a.Device.Name, online = connectedDevices.ContainsKey(a.Device.Id) })
            }) + ")");
        }
        catch { }
    }

    /// <summary>
    /// Every ten seconds, and only while no transfer page is open, reconnects each online interface
    /// by address. An interface whose reply carries a different id, or whose connection fails, is
    /// removed from connectedDevices and nextLanProbe is reset to DateTime.MinValue.
    /// </summary>
    async Task MonitorDevice(DrarizaDevice device, CancellationToken token)
    {
        var lost = false;
        try {
            while (true) {
                await Task.Delay(TimeSpan.FromSeconds(10), token);
                if (transferPage is not null) continue;
                foreach (var assigned in OnlineInterfaces()) {
                    try {
                        var current = await DeviceLink.Connect(assigned.Device.Address, token);
                        if (current.Id != assigned.Device.Id) throw new InvalidDataException("Cambió el dispositivo.");
                        connectedDevices[current.Id] = current; DeviceBinding.Link(current);
                    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                        throw;
                    } catch { connectedDevices.Remove(assigned.Device.Id); nextLanProbe = DateTime.MinValue; }
                }
                connectedDevice = OnlineInterfaces().FirstOrDefault()?.Device;
                await PublishDevice();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) {
        }
        catch { lost = true; }
        // Any other exception that escapes the loop clears the whole selection on the main thread,
        // unless the monitor was already cancelled.
        if (lost && !token.IsCancellationRequested) {
            await MainThread.InvokeOnMainThreadAsync(() => SelectDevice(null));
        }
    }

    /// <summary>
    /// Wraps the expression in encodeURIComponent(JSON.stringify(...)) so the web view returns a
    /// single escaped string. The code trims whitespace and the surrounding quotes, unescapes it
    /// and parses it, with a 20-second limit. The caller owns and must dispose the returned
    /// document.
    /// </summary>
    async Task<JsonDocument> DeviceStateJson(string expression) => JsonDocument.Parse(Uri.UnescapeDataString((await panel.EvaluateJavaScriptAsync(
        "encodeURIComponent(JSON.stringify(" + expression + "))").WaitAsync(TimeSpan.FromSeconds(20))).Trim().Trim('"')));

    DrarizaDevice PixelDevice() {
        var device = connectedDevice;
        // A null device also fails here, since its type compares as null.
        if (device?.Type != "DRARIZA_NANO_PIXEL") throw new InvalidOperationException("Conecta una tarjeta DRARIZA nano de píxeles.");
        return device;
    }

    /// <summary>
    /// Title, message and both buttons pass through UiPreferences.T before display.
    /// </summary>
    Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel) =>
        base.DisplayAlertAsync(UiPreferences.T(title), UiPreferences.T(message), UiPreferences.T(accept), UiPreferences.T(cancel));

    async Task<string> DisplayActionSheetAsync(string title, string cancel, string destruction, params string[] buttons)
    {
        var result = await base.DisplayActionSheetAsync(UiPreferences.T(title), UiPreferences.T(cancel),
            destruction is null ? null : UiPreferences.T(destruction), buttons.Select(b => UiPreferences.T(b)).ToArray());
        // Maps the translated choice back to the untranslated button text, so callers can compare
        // against the strings they passed in. Cancel maps back to its own key; any other result,
        // such as the translated destruction text or null, is returned as is.
        return buttons.FirstOrDefault(b => UiPreferences.T(b) == result) ?? (result == UiPreferences.T(cancel) ? cancel : result);
    }

    /// <summary>
    /// Translates every text argument; the placeholder is translated only when one is given.
    /// </summary>
    Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancelar", string placeholder = null,
        int maxLength = -1, Keyboard keyboard = null, string initialValue = "") =>
        base.DisplayPromptAsync(UiPreferences.T(title), UiPreferences.T(message), UiPreferences.T(accept), UiPreferences.T(cancel),
            placeholder is null ? null : UiPreferences.T(placeholder), maxLength, keyboard, initialValue);

    async Task OpenIncomingDocuments()
    {
        // Does nothing before the page is ready or while an earlier call is still draining the
        // queue.
        if (!ready || openingIncoming) return;
        if (showBusy || transferPage is not null) {
            // While the page is busy or a transfer page is open, retries every 500 ms instead of
            // interrupting it.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), async () => await OpenIncomingDocuments());
            return;
        }
        openingIncoming = true;
        try {
            // Drains the queue item by item and stops at the first null item.
            while (IncomingDocuments.TryTake(out var item) && item is not null) {
                // Each item gets its own cache folder, so two documents with the same name never
                // collide.
                var directory = Path.Combine(FileSystem.CacheDirectory, "incoming-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, DrarizaDocuments.SafeName(Path.GetFileName(item.Name), Path.GetExtension(item.Name)));
                try {
                    try {
                        await Navigation.PopToRootAsync();
                        await StopLive();
                        await BeginTransfer("Cargando archivo, espere…");
                        await using (var input = await item.Open())
                        await using (var output = File.Create(path)) {
                            // Copies in 64 KiB chunks and stops once more than 1073741824 bytes (1
                            // GiB) have arrived; the finally block deletes the partial file.
                            var buffer = new byte[65536]; long total = 0; int read;
                            while ((read = await input.ReadAsync(buffer)) > 0) {
                                total += read;
                                if (total > 1073741824) throw new InvalidDataException("Archivo demasiado grande.");
                                await output.WriteAsync(buffer.AsMemory(0, read));
                            }
                        }
                        var extension = Path.GetExtension(item.Name).ToLowerInvariant();
                        if (extension == ".xrcshow") {
                            await EndTransfer();
                            await OpenShow(new FileResult(path));
                        } else if (extension is ".xrcn" or ".pxrc" or ".json") {
                            // Files over 32,000,000 bytes are rejected before the whole text is
                            // read and parsed.
                            if (new FileInfo(path).Length > 32000000) throw new InvalidDataException("Parcheo demasiado grande.");
                            using var json = JsonDocument.Parse(await File.ReadAllTextAsync(path));
                            // The root must be an array, or an object that has a "figures"
                            // property in any letter case.
                            if (json.RootElement.ValueKind != JsonValueKind.Array && (json.RootElement.ValueKind != JsonValueKind.Object
                                || !json.RootElement.EnumerateObject().Any(p => p.Name.Equals("figures", StringComparison.OrdinalIgnoreCase))))
                                throw new InvalidDataException("No es un parcheo DRARIZA.");
                            // One editor page is created on first use and reused after that.
                            editor ??= new MainPage();
                            await editor.OpenDocumentPath(path, true);
                            await EndTransfer();
                            await Navigation.PushAsync(editor);
                        } else throw new InvalidDataException("Elige un archivo .xrcn, .pxrc o .xrcshow.");
                    } catch (Exception ex) {
                        // EndTransfer can run twice for an item, here and in the finally block.
                        await EndTransfer();
                        await base.DisplayAlertAsync("No se pudo abrir el archivo", ex.Message, "Aceptar");
                    }
                } finally {
                    await EndTransfer();
                    if (File.Exists(path)) File.Delete(path);
                    // A non-recursive delete is enough because only the single copied file was put
                    // in the folder.
                    if (Directory.Exists(directory)) Directory.Delete(directory);
                }
            }
        } finally {
            openingIncoming = false;
        }
    }

    /// <summary>
    /// Output letters A to D map to indexes 0 to 3. Each count is the highest LED number on that
    /// output, not how many LEDs it has: LEDs on B numbered 1, 5 and 3 give counts[1] = 5.
    /// </summary>
    static int[] PatchCounts(PatchDocument document)
    {
        var counts = new int[4];
        foreach (var led in document.Figures.SelectMany(f => f.Leds)) {
            var output = led.Output[0] - 'A';
            // Letters outside A to D, or numbers outside 1 to PixelsPerOutput, abort the whole
            // patch.
            if (output < 0 || output >= 4 || led.Number < 1 || led.Number > OutputCapacity.PixelsPerOutput)
                throw new InvalidOperationException("Máximo dos interfaces y cuatro salidas de 1024 píxeles.");
            counts[output] = Math.Max(counts[output], led.Number);
        }
        return counts;
    }

    async Task RunNetworkInterfaces(CancellationToken token)
    {
        var targets = new List<NetworkTarget>();
        try {
            var document = CurrentPatch();
            var allCounts = PatchCounts(document);
            var interfaces = OnlineInterfaces();
            foreach (var assigned in interfaces) {
                // Narrows the four patch counts to this interface's two outputs; an interface with
                // no pixels opens no stream.
                var counts = InterfaceRouting.Counts(allCounts, assigned.Number);
                if (counts.Sum() == 0) continue;
                using var info = await DeviceLink.Status(assigned.Device).WaitAsync(token);
                // The card's mode must be 2 for a USB-cable device and 1 for WiFi.
                if (info.RootElement.GetProperty("mode").GetInt32() != (assigned.Device.UsesUsbCable ? 2 : 1))
                    throw new InvalidOperationException(assigned.Device.UsesUsbCable ? "Selecciona M3 USB en la tarjeta." : "Selecciona M2 WiFi en la tarjeta.");
                // With more than one online interface, each card must report networkMode LOCAL.
                if (interfaces.Length > 1 && info.RootElement.GetProperty("networkMode").GetString() != "LOCAL")
                    throw new InvalidOperationException("Para usar dos interfaces, conecta ambas a la misma red local.");
                var outputs = DeviceOutputs(document, counts, InterfaceRouting.Offset(assigned.Number));
                targets.Add(new NetworkTarget(assigned, counts, outputs,
                    await DeviceLink.OpenLiveStream(assigned.Device, outputs, counts[0], counts[1], token)));
            }
            if (targets.Count == 0) throw new InvalidOperationException("No hay píxeles asignados a una interfaz disponible.");
            var shown = false;
            var patchSnapshot = "";
            // patchChecked starts at -1000, so the first revision check passes the 100 ms throttle
            // at once.
            long patchRevision = -1, patchChecked = -1000;
            var patchClock = Stopwatch.StartNew();
            while (!token.IsCancellationRequested && targets.Count > 0) {
                var clock = Stopwatch.StartNew();
                // The patch is re-read at most every 100 ms, and only after its revision changes.
                if (patchRevision != CurrentLivePatchRevision && patchClock.ElapsedMilliseconds - patchChecked >= 100) {
                    patchChecked = patchClock.ElapsedMilliseconds;
                    var updatingRevision = CurrentLivePatchRevision;
                    var latest = CurrentPatch();
                    // Comparing serialized snapshots avoids reopening streams when the revision
                    // changed but the content did not.
                    var snapshot = JsonSerializer.Serialize<object>(ReadPatch(latest));
                    if (snapshot != patchSnapshot) {
                        try {
                            var requested = PatchCounts(latest);
                            var plans = targets.Select(target => {
                                var counts = InterfaceRouting.Counts(requested, target.Assignment.Number);
                                var outputs = DeviceOutputs(latest, counts, InterfaceRouting.Offset(target.Assignment.Number));
                                // Outputs with no requested pixels keep their current settings. A
                                // count never drops below the count already in use, capped at the
                                // output's capacity, so a running stream is never shrunk.
                                for (var i = 0; i < 2; i++) {
                                    if (counts[i] == 0) outputs[i] = target.Outputs[i];
                                    counts[i] = Math.Max(counts[i], Math.Min(target.Counts[i], outputs[i].Capacity));
                                }
                                return (Target: target, Counts: counts, Outputs: outputs);
                            }).ToArray();
                            foreach (var plan in plans) {
                                // A stream is reopened only when its wire signature changes. The
                                // new stream opens before the old target is disposed, so a failed
                                // open keeps the old stream.
                                if (PatchWireSignature(plan.Counts, plan.Outputs) == PatchWireSignature(plan.Target.Counts, plan.Target.Outputs)) continue;
                                var stream = await DeviceLink.OpenLiveStream(plan.Target.Assignment.Device, plan.Outputs, plan.Counts[0], plan.Counts[1], token);
                                plan.Target.Dispose();
                                plan.Target.Stream = stream;
                                plan.Target.Counts = plan.Counts;
                                plan.Target.Outputs = plan.Outputs;
                            }
                            // Rebuilds the four-slot count array from each target's two counts at
                            // its interface offset, so frame capture matches what the streams
                            // expect.
                            allCounts = new int[4];
                            foreach (var target in targets)
                                Array.Copy(target.Counts, 0, allCounts, InterfaceRouting.Offset(target.Assignment.Number), 2);
                            await panel.EvaluateJavaScriptAsync("window.setPatch(" + snapshot + ",true)").WaitAsync(TimeSpan.FromSeconds(3), token);
                            patchSnapshot = snapshot;
                            // Snapshot and revision are recorded only after setPatch succeeds.
                            // After an InvalidOperationException they stay unchanged, so the
                            // update is retried on a later check.
                            patchRevision = updatingRevision;
                        } catch (InvalidOperationException ex) {
                            status.Text = "Parcheo LIVE: " + ex.Message;
                        }
                    } else patchRevision = updatingRevision;
                }
                var frame = await panel.EvaluateJavaScriptAsync("window.captureDeviceInterfaces(" + JsonSerializer.Serialize(allCounts) +
                    ");encodeURIComponent(JSON.stringify(window.deviceFrameResult))").WaitAsync(TimeSpan.FromSeconds(3), token);
                using var result = JsonDocument.Parse(Uri.UnescapeDataString(frame.Trim().Trim('"')));
                var root = result.RootElement;
                if (root.TryGetProperty("error", out var error)) throw new InvalidDataException(error.GetString());
                // data holds three bytes per pixel; whiteData, when present, holds two.
                var rgb = Convert.FromBase64String(root.GetProperty("data").GetString());
                var whites = root.TryGetProperty("whiteData", out var white) ? Convert.FromBase64String(white.GetString()) : null;
                // Targets send in parallel, so failures are gathered in a thread-safe bag and
                // handled after all sends finish.
                var failed = new ConcurrentBag<NetworkTarget>();
                await Task.WhenAll(targets.Select(async target => {
                    try {
                        var number = target.Assignment.Number;
                        var all = EncodeOutputs(InterfaceRouting.Slice(rgb, allCounts, number, 3),
                            whites is null ? null : InterfaceRouting.Slice(whites, allCounts, number, 2), target.Counts, target.Outputs);
                        // A target with an open stream sends raw bytes; otherwise each frame goes
                        // as a JSON message carrying per-output chip, order and count.
                        if (target.Stream is not null) { await target.Stream.Frame(all, token); return; }
                        await DeviceLink.LiveFrame(target.Assignment.Device, JsonSerializer.Serialize(new {
                            type = "frame",
                            countA = target.Counts[0],
                            countB = target.Counts[1],
                            outputs = target.Outputs.Select((s, i) => new { chip = s.ChipType, order = s.ColorOrder, channels = s.ColorOrder.Length, count = target.Counts[i] }),
                            data = Convert.ToBase64String(all)
                        }), token);
                    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                        throw;
                    } catch { failed.Add(target); }
                }));
                // Failed interfaces leave the loop for good and are marked offline; the loop ends
                // when none remain.
                foreach (var target in failed) {
                    targets.Remove(target);
                    target.Dispose();
                    connectedDevices.Remove(target.Assignment.Device.Id);
                    status.Text = $"Interfaz {target.Assignment.Number} sin conexión.";
                    nextLanProbe = DateTime.MinValue;
                }
                if (!failed.IsEmpty) {
                    connectedDevice = OnlineInterfaces().FirstOrDefault()?.Device;
                    await PublishDevice();
                }
                if (!shown && targets.Count > 0) {
                    await panel.EvaluateJavaScriptAsync("window.setLiveState(true)");
                    shown = true;
                }
                // Paces frames to the slowest stream's FrameInterval, or 33 ms without one. For
                // example, 33 ms with 20 ms already spent waits 13 ms, and the wait never drops
                // below 1 ms.
                var interval = targets.Count == 0 ? 33 : targets.Max(t => t.Stream?.FrameInterval ?? 33);
                await Task.Delay(Math.Max(1, interval - (int)clock.ElapsedMilliseconds), token);
            }
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
        } catch (Exception ex) {
            status.Text = "LIVE: " + ex.Message;
        } finally {
            // Disposes every remaining target on every exit path and tells the page that live
            // output has stopped.
            foreach (var target in targets) target.Dispose();
            try { await panel.EvaluateJavaScriptAsync("window.setLiveState(false)").WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
    }

    /// <summary>
    /// Pads document.Outputs with defaults taken from the document's chip type and color order
    /// until it covers this offset's two outputs; this changes the document itself. It returns
    /// copies, so later edits to them do not touch the document.
    /// </summary>
    static PixelOutputSettings[] DeviceOutputs(PatchDocument document, int[] counts, int outputOffset = 0)
    {
        document.Outputs ??= new List<PixelOutputSettings>();
        while (document.Outputs.Count < outputOffset + 2)
            document.Outputs.Add(new PixelOutputSettings { ChipType = document.ChipType ?? "Sin especificar", ColorOrder = document.ColorOrder ?? "RGB" });
        var outputs = document.Outputs.Skip(outputOffset).Take(2)
            .Select(s => new PixelOutputSettings { ChipType = s.ChipType, ColorOrder = s.ColorOrder, MonoChannel = s.MonoChannel }).ToArray();
        // An unused output with an unsupported chip becomes WS2811 RGB instead of failing.
        for (var i = 0; i < 2; i++)
            if (counts[i] == 0 && !PixelChipSupported(outputs[i].ChipType, outputs[i].ColorOrder.Length))
                outputs[i] = new PixelOutputSettings { ChipType = "WS2811", ColorOrder = "RGB" };
        // Used outputs must have a valid color order and a supported chip, and must fit within the
        // output's capacity.
        for (var i = 0; i < 2; i++)
            if (counts[i] > 0 && (!PixelOrders.Valid(outputs[i].ColorOrder) || !PixelChipSupported(outputs[i].ChipType, outputs[i].ColorOrder.Length)))
                throw new InvalidOperationException($"Selecciona un chip y orden compatibles para la Salida {outputOffset + i + 1}.");
        for (var i = 0; i < 2; i++)
            if (counts[i] > outputs[i].Capacity)
                throw new InvalidOperationException($"Salida {outputOffset + i + 1}: {outputs[i].ChipType} admite {outputs[i].Capacity} píxeles con ese tipo de canales.");
        return outputs;
    }

    /// <summary>
    /// Concatenates both outputs into one frame. For counts [2, 1], output 1 reads RGB bytes 0 to 5
    /// and white bytes 0 to 3, and output 2 reads RGB bytes 6 to 8 and white bytes 4 to 5.
    /// </summary>
    static byte[] EncodeOutputs(byte[] rgb, byte[]? whites, int[] counts, PixelOutputSettings[] settings)
    {
        using var frame = new MemoryStream();
        int rgbOffset = 0, whiteOffset = 0;
        for (var i = 0; i < 2; i++) {
            var rgbLength = counts[i] * 3;
            var whiteLength = counts[i] * 2;
            if (rgbOffset + rgbLength > rgb.Length) throw new InvalidDataException("Fotograma RGB incompleto.");
            // Reorders the RGB triples into the output's color order before white channels are
            // applied.
            var bytes = PixelOrders.FromRgb(rgb.AsSpan(rgbOffset, rgbLength).ToArray(), settings[i].ColorOrder);
            if (whites is not null) {
                if (whiteOffset + whiteLength > whites.Length) throw new InvalidDataException("Canales blancos incompletos.");
                PixelOrders.ApplyWhites(bytes, settings[i].ColorOrder, whites.AsSpan(whiteOffset, whiteLength).ToArray());
            }
            // For DMX mono outputs, MonoChannel is clamped to 1 to 3 before use.
            if (settings[i].ChipType == "DMX mono") DmxChannels.Mono(bytes, Math.Clamp(settings[i].MonoChannel, 1, 3));
            frame.Write(bytes);
            rgbOffset += rgbLength;
            whiteOffset += whiteLength;
        }
        return frame.ToArray();
    }

    /// <summary>
    /// Cancels the live loop, waits for it while ignoring its errors, then disposes and clears the
    /// shared fields. When no live task exists, only the page call runs.
    /// </summary>
    async Task StopLive()
    {
        liveCancellation?.Cancel();
        if (liveTask is not null) {
            try { await liveTask; } catch { }
        }
        liveCancellation?.Dispose();
        liveCancellation = null;
        liveTask = null;
        // The guarded script does nothing when the page does not define setLiveState yet.
        try { await panel.EvaluateJavaScriptAsync("window.setLiveState&&window.setLiveState(false)").WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }
}

/*
 * Runs the modal loop for managing scenes stored on the online interfaces. It stops auto-connect,
 * checks each interface's firmware and puts live interfaces on hold, then repeatedly reads every
 * interface's scene catalog and shows a DeviceScenesPage. Each choice either changes the interface
 * filter, refreshes, or saves, deletes, plays or stops scenes on the devices; a failed action is
 * reported and the page reopens. The scenesOpen and picking flags block re-entry, and the finally
 * block releases holds, restores the flags and restarts auto-connect on every exit.
 */
using System.Text.Json;
namespace parcheo;
public sealed partial class ControlPanel : ContentPage {
    async Task ManageDeviceScenesAsync() {
        // Returns at once while a scenes sheet or another picker is open, so two loops never hold
        // the same devices.
        if (scenesOpen || picking) return;
        scenesOpen = true;
        picking = true;
        autoLiveSuppressed = true;
        StopAutoConnect();
        var playback = false;
        var slot = 0;
        var opened = new List<DrarizaDevice>();
        // With zero or one online interface that one is preselected (0 if none); with several, 0
        // means all. For example, with I1 and I2 online the value is 0 and both catalogs are read.
        var selectedInterface = OnlineInterfaces().Length <= 1 ? OnlineInterfaces().FirstOrDefault()?.Number ?? 0 : 0;
        InterfaceScenes[]? all = null;
        SceneChoice? choice = null;
        Exception? failure = null;
        try {
            try {
                // Un I23 que está grabando en directo no puede guardarse ni borrarse con
                // seguridad. Conservamos esa sesión en vez de cerrarla por leer escenas.
                PixelDevice(); await StopLive();
                foreach (var a in OnlineInterfaces()) {
                    using var status = await DeviceLink.Status(a.Device);
                    // A missing firmwareVersion or a version below 10 aborts before any catalog is
                    // read, and the outer catch shows the message.
                    if (!status.RootElement.TryGetProperty("firmwareVersion", out var firmware) || firmware.GetInt32() < 10)
                        throw new InvalidOperationException("Actualiza el firmware Arduino para gestionar escenas.");
                    // Only firmware 23 and above reports live; those interfaces get a hold and are
                    // recorded in opened so the finally block can release them.
                    if (firmware.GetInt32() >= 23 && status.RootElement.TryGetProperty("live", out var live) && live.GetBoolean()) {
                        await DeviceLink.Command(a.Device, "hold");
                        opened.Add(a.Device);
                    }
                }
                while (true) {
                    var online = OnlineInterfaces().Where(a => selectedInterface == 0 || a.Number == selectedInterface).ToArray();
                    if (online.Length == 0) throw new InvalidOperationException("La interfaz seleccionada está desconectada.");
                    all = await Task.WhenAll(online.Select(ReadInterfaceScenes));
                    playback = all.Any(c => c.Playing > 0);
                    // Merges the catalogs into one entry per slot, keeping the copy with the
                    // latest Saved value and, on a tie, the one with more cues. For example, slot
                    // 3 present on I1 and I2 shows only the newer copy.
                    var local = all.SelectMany(c => c.Scenes)
                        .GroupBy(s => s.Slot)
                        .Select(g => g.OrderByDescending(s => s.Saved).ThenByDescending(s => s.Cues.Length).First())
                        .ToList();
                    using var doc = await DeviceStateJson("window.exportState()");
                    var cues = doc.RootElement.TryGetProperty("cueLists", out var cueValue) && cueValue.ValueKind == JsonValueKind.Array
                        ? cueValue.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
                    var cueLists = cues.Select(e => new SceneCue(e.GetProperty("id").GetString(), e.GetProperty("name").GetString() ?? "Cue List")).ToList();
                    // Picks the catalog with the smallest free fraction so the page shows the
                    // tightest capacity; a capacity of 0 counts as fraction 0 and sorts first.
                    var target = all.OrderBy(c => c.Capacity == 0 ? 0 : (double)c.Free / c.Capacity).First();
                    // Playback is passed on only when every catalog knows the backend state,
                    // taking the first catalog's value; otherwise 0.
                    var backendPlaying = all.All(c => c.BackendKnown) ? all[0].Playing : 0;
                    var summary = string.Join(" · ", online.Select(a => $"I{a.Number}: {a.Device.Name}"));
                    var targetLabels = OnlineInterfaces().Select(a => new SceneTarget(a.Number, $"Interfaz {a.Number} · {a.Device.Name}")).ToArray();
                    var capacities = all.Select(c => new SceneCapacity($"Interfaz {c.Assignment.Number}", c.Free, c.Capacity)).ToArray();
                    var page = new DeviceScenesPage(summary, local, cueLists, doc.RootElement.GetProperty("selectedCueList").GetString(),
                        target.Free, target.Capacity, 0, 0, backendPlaying, slot, targetLabels, selectedInterface, capacities);
                    await Navigation.PushModalAsync(page);
                    choice = await page.Result;
                    // A null result means the page was dismissed, which ends the loop.
                    if (choice is null) break;
                    // Keeps the last chosen slot so the next page opens on it.
                    if (choice.Slot > 0) slot = choice.Slot;
                    if (choice.Action == "interface") { selectedInterface = choice.Interface; continue; }
                    if (choice.Action == "refresh") continue;
                    try {
                    if (choice.Action == "save") {
                        var patch = PatchDocument.Read(SessionStore.Read(Path.Combine(FileSystem.AppDataDirectory, "parcheo-v2.json"), "{}"));
                        var counts = PatchCounts(patch);
                        // Only interfaces with pixels routed to them in the stored patch receive
                        // the scene.
                        var targets = online.Where(a => InterfaceRouting.Counts(counts, a.Number).Sum() > 0).ToArray();
                        if (targets.Length == 0) throw new InvalidOperationException("Las interfaces seleccionadas no tienen píxeles en el parcheo.");
                        // The export origin is read once, and the same raw JSON goes to every
                        // target interface.
                        using var exportOrigin = await DeviceStateJson("(window.prepareDeviceExport(),{base:window.deviceExportBase,spin:window.deviceExportSpin})");
                        var saved = new List<int>();
                        foreach (var assignment in targets) {
                            // A failure stops the remaining saves and rethrows with the interfaces
                            // already written listed first, such as slot 5 saved on interface 1
                            // before the error for interface 2.
                            try {
                                await VerifyInterface(assignment);
                                await SaveDeviceScene(assignment.Device, choice.Slot, choice.CueId, InterfaceRouting.Offset(assignment.Number),
                                    exportOrigin.RootElement.GetRawText());
                                saved.Add(assignment.Number);
                            }
                            catch (Exception ex) { throw new InvalidOperationException($"{(saved.Count > 0 ? $"E{choice.Slot:00} guardada en interfaz {string.Join(", ", saved)}. " : "")}No se pudo guardar en interfaz {assignment.Number}: {ex.Message}", ex); }
                        }
                        await DisplayAlertAsync("Guardado", $"Guardado con éxito en E{choice.Slot:00} · interfaz {string.Join(" y ", saved)}.", "Aceptar");
                    }
                    else if (choice.Action == "delete") {
                        // Sends delete only to catalogs that actually hold the chosen slot.
                        foreach (var targetCatalog in all.Where(catalog => catalog.Scenes.Any(s => s.Slot == choice.Slot))) {
                            await VerifyInterface(targetCatalog.Assignment);
                            await DeviceLink.Command(targetCatalog.Assignment.Device, "delete-scene", "slot", choice.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    else if (choice.Action == "play") {
                        // Every interface is verified before any of them starts, then play is sent
                        // to all in parallel.
                        foreach (var a in online) await VerifyInterface(a);
                        await Task.WhenAll(online.Select(a => DeviceLink.Command(a.Device, "play-scene", "slot", choice.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                        playback = true;
                        // Stops the panel's cue and marks stored scene playback in the page
                        // script.
                        await panel.EvaluateJavaScriptAsync("window.stopCue(false);window.storedScenePlayback=true");
                    }
                    else { await Task.WhenAll(online.Select(a => DeviceLink.Command(a.Device, "stop"))); playback = false; }
                    } catch (Exception ex) { failure = ex; }
                    // The action's error is shown and cleared so the loop reopens the page instead
                    // of leaving.
                    if (failure is not null)
                    {
                        await DisplayAlertAsync("No se pudo completar", failure.Message, "Aceptar");
                        failure = null;
                    }
                }
            }
            catch (Exception ex) { await DisplayAlertAsync("Escenas del dispositivo", ex.Message, "Aceptar"); }
        }
        finally {
            // Release errors are swallowed so one unreachable device neither blocks the other
            // releases nor skips restoring the flags.
            foreach (var device in opened) { try { await DeviceLink.Command(device, "release-hold"); } catch { } }
            scenesOpen = false;
            picking = false;
            // Auto live stays suppressed while a stored scene is still playing.
            autoLiveSuppressed = playback;
            // En cualquier salida del sheet, incluso si la interfaz quedó desconectada,
            // recuerda que la sesión del móvil debe ocultar el estado del dispositivo.
            try { await panel.EvaluateJavaScriptAsync(playback ? "window.stopCue(false);window.storedScenePlayback=true" : "window.storedScenePlayback=false"); } catch { }
            // Auto-connect restarts only after holds are released and the page script is updated.
            StartAutoConnect();
        }
    }
}

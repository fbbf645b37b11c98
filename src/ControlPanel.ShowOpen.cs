using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace parcheo;

public sealed partial class ControlPanel : ContentPage
{
    /// <summary>
    /// Only one open runs at a time; showBusy is cleared in the finally block, so a cancel or a
    /// failure also releases it.
    /// </summary>
    async Task OpenShow(FileResult? incoming = null)
    {
        if (showBusy)
            return;
        showBusy = true;
        try
        {
            FileResult? file = incoming ?? await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Abrir proyecto .xrcshow",
            });
            if (file is null)
                return;
            // The overlay goes up before the archive is read. The finally block removes it on
            // every exit, including a cancelled confirmation.
            await BeginTransfer("Cargando archivo, espere…");
            await using Stream open = await file.OpenReadAsync();
            using var zip = new ZipArchive(open, ZipArchiveMode.Read);
            DrarizaDocuments.ValidateArchive(zip);
            var effects = zip.GetEntry("effects.json") ?? throw new InvalidDataException("No es un proyecto DRARIZA.");
            var patch = zip.GetEntry("patch.json") ?? throw new InvalidDataException("Falta el parcheo.");
            // Lengths are uncompressed sizes from the zip entries: 16,000,000 bytes for effects,
            // 32,000,000 for the patch, and 1073741824 (2^30) bytes for all entries together.
            if (effects.Length > 16_000_000 || patch.Length > 32_000_000
                || zip.Entries.Sum(e => e.Length) > 1073741824)
                throw new InvalidDataException("Proyecto demasiado grande.");
            string json, patchJson;
            using (var reader = new StreamReader(effects.Open()))
                json = await reader.ReadToEndAsync();
            using var document = JsonDocument.Parse(json);
            // The root must be an object whose "memories" property is an array; anything else is
            // rejected before the patch is read.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("memories", out var memories)
                || memories.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Memorias no válidas.");
            using (var reader = new StreamReader(patch.Open()))
                patchJson = await reader.ReadToEndAsync();
            var patchDocument = PatchDocument.Read(patchJson);
            // Every media reference is checked against the archive before the user is asked, so a
            // missing or unsupported file aborts before anything is copied.
            var references = new HashSet<string>();
            CollectMedia(document.RootElement, references);
            foreach (string key in references)
                if (!DrarizaDocuments.MediaKey(key) || Mime(Path.GetExtension(key)) is null || zip.GetEntry("media/" + key) is null)
                    throw new InvalidDataException("Falta un medio o no es compatible: " + key);
            if (!await DisplayAlertAsync("Abrir proyecto", "¿Reemplazar el proyecto actual?", "Abrir", "Cancelar"))
                return;
            var replacement = JsonNode.Parse(json)!;
            Directory.CreateDirectory(mediaRoot);
            var oldReferences = new HashSet<string>();
            CollectMedia(document.RootElement, oldReferences);
            var mapping = new Dictionary<string, string>();
            foreach (string key in oldReferences)
            {
                if (!DrarizaDocuments.MediaKey(key) || Mime(Path.GetExtension(key)) is null) throw new InvalidDataException("Medio no compatible: " + key);
                var item = zip.GetEntry("media/" + key) ?? throw new InvalidDataException("Falta un medio del proyecto.");
                // Each file gets a fresh 32-hex-digit name plus its original extension, so
                // imported media cannot collide with files already in mediaRoot.
                string newKey = Guid.NewGuid().ToString("N") + Path.GetExtension(key);
                item.ExtractToFile(Path.Combine(mediaRoot, newKey));
                mapping[key] = newKey;
            }
            // Rewrites every "media" string in the new show to its copied name; keys absent from
            // the mapping stay as they were.
            UpdateMedia(replacement, mapping);
            // The current state is saved first so that the ".previous" copy holds the show being
            // replaced.
            await SaveState();
            if (File.Exists(statePath)) File.Copy(statePath, statePath + ".previous", true);
            await File.WriteAllTextAsync(Path.Combine(FileSystem.AppDataDirectory, "parcheo-v2.json"), JsonSerializer.Serialize(patchDocument));
            editor = null;
            // Cleared so a later save does not write the new show over the file the old one came
            // from.
            showPath = "";
            // The serialized JSON is injected directly as a JavaScript object literal.
            await panel.EvaluateJavaScriptAsync("window.replaceShow(" + replacement.ToJsonString() + ")");
            await SetPatch();
            await SaveState();
            await RestoreMedia();
            status.Text = "Proyecto abierto: " + file.FileName;
        }
        catch (Exception error) { status.Text = "No se pudo abrir: " + error.Message; await DisplayAlertAsync("No se pudo abrir el proyecto", error.Message, "Aceptar"); }
        finally { await EndTransfer(); showBusy = false; }
    }

    async Task BeginTransfer(string title)
    {
        // Only titles starting "Guardando E" use the two-phase progress scale in ReportTransfer.
        sceneTransfer = title.StartsWith("Guardando E", StringComparison.Ordinal);
        transferBar = new ProgressBar { ProgressColor = Color.FromArgb("#00BCFC"), HeightRequest = 8 };
        transferText = new Label { TextColor = Colors.White, FontSize = 16, Text = "0 %", HorizontalTextAlignment = TextAlignment.Center };
        transferCapacity = new Label { IsVisible = false };
        transferPage = new Grid
        {
            BackgroundColor = Color.FromArgb("#99000000"),
            ZIndex = 100,
            Children =
            {
                new Border
                {
                    BackgroundColor = Color.FromArgb("#102536"),
                    Stroke = Color.FromArgb("#00BCFC"),
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
                    Padding = 24,
                    WidthRequest = Math.Min(360, Width > 40 ? Width - 40 : 300),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Content = new VerticalStackLayout
                    {
                        Spacing = 16,
                        Children =
                        {
                            new ActivityIndicator { IsRunning = true, Color = Color.FromArgb("#00BCFC"), HeightRequest = 38 },
                            new Label { Text = title, TextColor = Colors.White, FontSize = 20, HorizontalTextAlignment = TextAlignment.Center },
                            transferBar, transferText,
                        },
                    },
                },
            },
        };
        Grid.SetRowSpan(transferPage, 2);
        ((Grid)Content).Add(transferPage);
        panel.InputTransparent = true;
        // Yields so the overlay can render before the caller starts the transfer.
        await Task.Yield();
    }
    void ReportTransfer(long completed, long total, string name)
    {
        // A total of 0 counts as complete. Example for a scene save: 50 of 100 while "Enviando…"
        // gives .70 + .5 × .30 = .85, shown as "85 %". Any other step gives .5 × .70 = .35.
        double value = total == 0 ? 1 : Math.Clamp((double)completed / total, 0, 1);
        if (sceneTransfer)
            value = name.StartsWith("Enviando", StringComparison.Ordinal) ? .70 + value * .30 : value * .70;
        transferBar!.Progress = value;
        transferText!.Text = $"{value:P0}";
    }
    async Task EndTransfer()
    {
        if (transferPage is null) return;
        ((Grid)Content).Remove(transferPage);
        transferPage = null;
        panel.InputTransparent = false;
        await Task.CompletedTask;
    }
    /// <summary>
    /// Back is swallowed while a transfer overlay is shown.
    /// </summary>
    protected override bool OnBackButtonPressed() { if (transferPage is not null) return true; return base.OnBackButtonPressed(); }

    async void ThemeChanged(object? _, AppThemeChangedEventArgs __)
    { if (UiPreferences.Theme == "system") await ApplyPreferences(); }

    void ConnectivityChanged(object? _, ConnectivityChangedEventArgs __)
    {
        // The connectivity event can arrive off the UI thread, so handling is moved to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(NetworkChanged);
    }

    void PageCreated(object? _, EventArgs __)
    {
        InstallPanelRecovery();
    }

    async void PageLoaded(object? _, EventArgs __)
    {
        // Loaded can fire more than once; the panel is loaded only the first time.
        if (loading) return; loading = true;
        await LoadPanel();
    }

    async void DocumentWatch()
    {
        await OpenIncomingDocuments();
    }
    /// <summary>
    /// Collects every string-valued "media" property at any depth. A non-string "media" value is
    /// searched like any other node.
    /// </summary>
    static void CollectMedia(JsonElement node, HashSet<string> references)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in node.EnumerateObject())
                if (property.Name == "media" && property.Value.ValueKind == JsonValueKind.String)
                    references.Add(property.Value.GetString()!);
                else
                    CollectMedia(property.Value, references);
        }
        else if (node.ValueKind == JsonValueKind.Array)
            foreach (var child in node.EnumerateArray()) CollectMedia(child, references);
    }
#if WINDOWS
    void ProcessFailed(Microsoft.Web.WebView2.Core.CoreWebView2? _, Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs __)
    {
        MainThread.BeginInvokeOnMainThread(async () => await RecoverPanel());
    }
#endif

    FileInfo MediaFile(string key)
    {
        if (!DrarizaDocuments.MediaKey(key) || !File.Exists(Path.Combine(mediaRoot, key))) throw new InvalidDataException("No se encuentra el medio: " + key);
        return new FileInfo(Path.Combine(mediaRoot, key));
    }

    static void UpdateMedia(JsonNode node, Dictionary<string,string> map)
    {
        if (node is JsonObject obj)
        {
            if (obj["media"] is JsonValue value && value.TryGetValue<string>(out string? key) && map.TryGetValue(key, out string? replacement))
                obj["media"] = replacement;
            // Iterates over a snapshot because the object is modified while it is walked.
            foreach (var item in obj.ToList()) UpdateMedia(item.Value!, map);
        }
        else if (node is JsonArray array)
            foreach (var child in array) UpdateMedia(child!, map);
    }

    sealed class NetworkTarget : IDisposable
    {
        public DeviceBinding.Assignment Assignment;
        public int[] Counts;
        public PixelOutputSettings[] Outputs;
        public NanoLiveStream? Stream;
        public NetworkTarget(DeviceBinding.Assignment assignment, int[] counts,
                             PixelOutputSettings[] outputs, NanoLiveStream stream)
        { Assignment = assignment; Counts = counts; Outputs = outputs; Stream = stream; }
        public void Dispose() => Stream?.Dispose();
    }
    sealed record InterfaceScenes(DeviceBinding.Assignment Assignment, StoredScene[] Scenes,
                                  long Free, long Capacity, int Playing)
    {
        /// <summary>A board that cannot tell what it plays reports a negative slot.</summary>
        public bool BackendKnown => Playing >= 0;
    }
}

using System.Text.Json;

namespace parcheo;

/// <summary>The panel's state, its page and its lifecycle.</summary>
public sealed partial class ControlPanel
{
    /// <summary>The panel's exported show, as SaveState last read it.</summary>
    readonly string statePath = Path.Combine(FileSystem.AppDataDirectory, "panel-state.json");
    /// <summary>The media that the show names, each stored under its key.</summary>
    readonly string mediaRoot = Path.Combine(FileSystem.AppDataDirectory, "media");
    readonly string patchPath = Path.Combine(FileSystem.AppDataDirectory, "parcheo-v2.json");
    MainPage? editor;
    Grid? transferPage;
    ProgressBar? transferBar;
    Label? transferText, transferCapacity;
    string? showPath;
    DrarizaDevice? connectedDevice;
    readonly Dictionary<string, DrarizaDevice> connectedDevices = [];
    CancellationTokenSource? deviceMonitor, liveCancellation, autoConnect;
    Task? liveTask;
    /// <summary>When the auto-connect loop next looks for the linked boards.</summary>
    DateTime nextLanProbe;
    int livePatchRevision;
    View? patchContent;
    MicrophoneInput? microphone;
    string? microphoneZone;
    readonly HashSet<string> usbAttempted = [], loadedMedia = [];
    string? liveUsbName, desktopUsbName, desktopUsbId, activeUsbId;
    bool showBusy, devicePopupOpen, autoConnectSuppressed, autoLiveSuppressed, ready, openingIncoming, openingLive, liveUsingUsb,
        patchEditing, panelVisible, opening, recoveringView, loading, scenesOpen, picking, sceneTransfer, launchDocumentsQueued,
        microphoneRequesting;

    public ControlPanel()
    {
        InitializeComponent();
        Connectivity.ConnectivityChanged += ConnectivityChanged;
        if (Application.Current is { } application) application.RequestedThemeChanged += ThemeChanged;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        panelVisible = true;
        // Coming back from the editor gives the web view back to this page, and the page the patch as it now is.
        ClosePatchLive();
        if (ready) MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await SetPatch(); } catch (Exception ex) { status.Text = ex.Message; }
        });
    }

    protected override void OnDisappearing()
    {
        panelVisible = false;
        base.OnDisappearing();
    }

    /// <summary>
    /// Puts the panel page into the web view, holding the show that SaveState kept, once the
    /// translations that the page and the app show are read.
    /// </summary>
    async Task LoadPanel()
    {
        await UiPreferences.Load();
        await using var stream = await FileSystem.OpenAppPackageFileAsync("panel.html");
        using var reader = new StreamReader(stream);
        using var state = JsonDocument.Parse(SessionStore.Read(statePath));
        // The default encoder escapes < and >, so no text of the show can close the script it sits in.
        panel.Source = new HtmlWebViewSource { Html = (await reader.ReadToEndAsync()).Replace("__PANEL_STATE__", JsonSerializer.Serialize(state.RootElement)) };
    }

    Task SetPatch() => panel.EvaluateJavaScriptAsync("window.setPatch(" + JsonSerializer.Serialize(ReadPatch()) + ",false)");

    async Task SaveState()
    {
        if (!ready) return;
        SessionStore.Write(statePath, (await ReadEffects()).GetRawText());
    }

    /// <summary>The patch being edited, or else the one the editor saved last.</summary>
    PatchDocument CurrentPatch()
    {
        if (editor is not null) return editor.LiveDocument;
        try { return PatchDocument.Read(SessionStore.Read(patchPath)); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return new PatchDocument(); }
    }

    object ReadPatch() => ReadPatch(CurrentPatch());

    /// <summary>The patch as the panel reads it: the area and every LED, in output and number order.</summary>
    static object ReadPatch(PatchDocument document) => new
    {
        width = document.Width,
        height = document.Height,
        leds = document.Figures.SelectMany(f => f.Leds).OrderBy(p => p.Output).ThenBy(p => p.Number)
            .Select(p => new { output = p.Output, number = p.Number, x = p.X, y = p.Y })
    };

    /// <summary>Gives the page a stored medium, once; a string that names none is passed over.</summary>
    async Task LoadMedia(string key)
    {
        var file = Path.Combine(mediaRoot, key);
        if (!DrarizaDocuments.MediaKey(key) || Mime(Path.GetExtension(key)) is not { } mime || !File.Exists(file) || !loadedMedia.Add(key)) return;
        var data = $"data:{mime};base64,{Convert.ToBase64String(await File.ReadAllBytesAsync(file))}";
        await panel.EvaluateJavaScriptAsync($"window.loadMedia({JsonSerializer.Serialize(key)},{JsonSerializer.Serialize(data)})");
    }

    /// <summary>Copies a picked image or video into the media folder under a fresh key and names it in the zone.</summary>
    async Task PickMedia(string zone)
    {
        var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Elegir imagen o video" });
        if (file is null) return;
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (Mime(extension) is null) throw new InvalidDataException("Elige una imagen o un video compatible.");
        Directory.CreateDirectory(mediaRoot);
        var key = Guid.NewGuid().ToString("N") + extension;
        await using (var source = await file.OpenReadAsync())
        await using (var target = File.Create(Path.Combine(mediaRoot, key)))
            await source.CopyToAsync(target);
        await LoadMedia(key);
        await panel.EvaluateJavaScriptAsync($"window.mediaPicked({JsonSerializer.Serialize(zone)},{JsonSerializer.Serialize(key)})");
    }

    static string? Mime(string extension) => extension.ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        _ => null
    };

    /// <summary>A network change makes the auto-connect loop look for the boards at once.</summary>
    void NetworkChanged()
    {
        nextLanProbe = DateTime.MinValue;
        StartAutoConnect();
    }

    /// <summary>The window went to the background: no live output and no probing until it resumes.</summary>
    public async Task BackgroundSession()
    {
        StopAutoConnect();
        await StopLive();
        await SaveState();
    }

    public async Task SaveSession()
    {
        await SaveState();
        editor?.SaveSession();
    }

    /// <summary>
    /// Starts the loop that reconnects the linked boards whenever nextLanProbe comes due, resumes live
    /// output on them unless it was stopped on purpose, and tries live output by USB.
    /// </summary>
    public void StartAutoConnect()
    {
        if (!ready || autoConnect is not null) return;
        autoConnect = new CancellationTokenSource();
        _ = AutoConnect(autoConnect.Token);
    }

    void StopAutoConnect()
    {
        autoConnect?.Cancel();
        autoConnect = null;
    }

    async Task AutoConnect(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (DateTime.UtcNow >= nextLanProbe && !autoConnectSuppressed)
                {
                    nextLanProbe = DateTime.UtcNow.AddSeconds(15);
                    foreach (var assigned in DeviceBinding.All.Where(a => !connectedDevices.ContainsKey(a.Device.Id)))
                    {
                        try
                        {
                            var device = await DeviceLink.Connect(assigned.Device.Address, token);
                            if (device.Id == assigned.Device.Id) SelectDevice(device);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException) { }
                    }
                    if (connectedDevice is not null && !autoLiveSuppressed && liveTask is null or { IsCompleted: true }
                        && LivePanelAvailable && !devicePopupOpen && !scenesOpen && transferPage is null)
                    {
                        // A board that refuses live output is asked again at the next probe.
                        try { await StartLive(false); }
                        catch (Exception ex) when (ex is not OperationCanceledException) { status.Text = "LIVE: " + ex.Message; }
                    }
                }
                await TryUsbLive(token);
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { status.Text = "Conexión automática: " + ex.Message; }
    }
}

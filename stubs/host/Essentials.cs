// Part of the stand-in platform: the Essentials services that a phone or a desktop gives the app. MAUI
// keeps their setters internal, so Install sets them by reflection.
using System.Reflection;
using HarmonyLib;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace StandIn;

static class Essentials
{
    public static void Install(string appData, Func<Dialog, Task<string?>> ask, UiThread ui)
    {
        var cache = Path.Combine(appData, "cache");
        Directory.CreateDirectory(cache);
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(appData, cache, Path.Combine(AppContext.BaseDirectory, "Resources", "Raw")));
        Set(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(appData, "preferences.json")));
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Set(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Set(typeof(FilePicker), "SetDefault", new HostFilePicker(ask));
        Set(typeof(Clipboard), "SetDefault", new HostClipboard());
        DiskFiles.Install();
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => ui.IsCurrent), (Action<Action>)(action => ui.Post(_ => action(), null))]);
    }

    static void Set(Type type, string setter, object value) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [value]);
}

sealed class HostFileSystem(string appData, string cache, string package) : IFileSystem
{
    public string CacheDirectory => cache;
    public string AppDataDirectory => appData;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(package, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(package, filename)));
}

/// <summary>Preferences kept as JSON in one file of the app data folder.</summary>
sealed class HostPreferences(string file) : IPreferences
{
    readonly Dictionary<string, JsonElement> values = File.Exists(file)
        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file))! : [];

    static string Key(string key, string? sharedName) => (sharedName ?? "") + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null) { lock (values) return values.ContainsKey(Key(key, sharedName)); }

    public void Remove(string key, string? sharedName = null) => Change(() => values.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) => Change(() =>
    {
        foreach (var key in values.Keys.Where(k => k.StartsWith((sharedName ?? "") + "/")).ToList()) values.Remove(key);
    });

    public void Set<T>(string key, T value, string? sharedName = null) => Change(() => values[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value));

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (values) return values.TryGetValue(Key(key, sharedName), out var value) ? value.Deserialize<T>()! : defaultValue;
    }

    void Change(Action change)
    {
        lock (values)
        {
            change();
            File.WriteAllText(file, JsonSerializer.Serialize(values));
        }
    }
}

sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "stand-in";
    public string Manufacturer => "stand-in";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform { get; } = DevicePlatform.Create("StandIn");
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Virtual;
}

sealed class HostConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    public NetworkAccess NetworkAccess => NetworkAccess.Local;
    /// <summary>
    /// Every handler is dropped, so no subscriber is ever called, unlike MAUI, which raises this
    /// event when the network changes; access also stays fixed at Local.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "parcheo";
    public string Name => "DRARIZA nano";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public string BuildString => "1";
    /// <summary>
    /// This only prints a line, where MAUI opens the app's page in the system settings.
    /// </summary>
    public void ShowSettingsUI() => Console.WriteLine("(ajustes del sistema: no hay en esta plataforma)");
    public AppTheme RequestedTheme => AppTheme.Dark;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>Picks a file by asking for its path.</summary>
sealed class HostFilePicker(Func<Dialog, Task<string?>> ask) : IFilePicker
{
    /// <summary>
    /// The path comes from the dialog callback and the file types in options are ignored, where
    /// MAUI's picker filters by them; a blank answer gives null, as a cancelled MAUI pick does.
    /// </summary>
    public async Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = await ask(new Dialog("file", options?.PickerTitle ?? "Elegir archivo", "Ruta del archivo", []));
        return string.IsNullOrWhiteSpace(path) ? null : File.Exists(path) ? new FileResult(Path.GetFullPath(path)) : throw new FileNotFoundException("No existe el archivo.", path);
    }

    /// <summary>
    /// This gives at most one file, unlike MAUI's picker, which can return several.
    /// </summary>
    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => await PickAsync(options) is { } file ? [file] : null;
}

sealed class HostClipboard : IClipboard
{
    /// <summary>
    /// Text stays in this object only, not in the system clipboard that MAUI uses, so other
    /// programs never see it and it is gone when the program ends.
    /// </summary>
    string? text;
    public bool HasText => text is not null;
    public Task SetTextAsync(string? value)
    {
        text = value;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task<string?> GetTextAsync() => Task.FromResult(text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
}

/// <summary>
/// FileBase's platform part, which MAUI's portable build leaves unimplemented: a file that the app
/// picks or names opens from the disk. Harmony puts it in place of the portable stub, once.
/// </summary>
static class DiskFiles
{
    static bool installed;

    public static void Install()
    {
        if (installed) return;
        installed = true;
        new Harmony("StandIn.Files").Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic),
            prefix: new HarmonyMethod(typeof(DiskFiles).GetMethod(nameof(Open), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    static bool Open(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}

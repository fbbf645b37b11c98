using System.Text.Json;

namespace parcheo;

public sealed partial class ControlPanel : ContentPage
{
    async Task Save(bool asNew)
    {
        // Set before the first await so a second call while saving returns at once; the finally
        // block clears it on every exit path, including the early returns below.
        if (showBusy) return;
        showBusy = true;
        string temp = null;
        try
        {
            string path = showPath;
            if (asNew || string.IsNullOrEmpty(path))
            {
#if WINDOWS
                var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = "Mi proyecto DRARIZA" };
                picker.FileTypeChoices.Add("Proyecto DRARIZA", [".xrcshow"]);
                if (Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window uiWindow) return;
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(uiWindow));
                path = (await picker.PickSaveFileAsync())?.Path;
#else
                // MAUI has no save picker off Windows, so the path is asked, starting in the app's folder.
                path = await DisplayPromptAsync("Guardar proyecto", "Ruta del archivo .xrcshow", "Guardar",
                    initialValue: Path.Combine(FileSystem.AppDataDirectory, "Mi proyecto DRARIZA.xrcshow"));
#endif
                if (string.IsNullOrEmpty(path)) return;
            }
            await BeginTransfer("Guardando proyecto completo");
            var effects = await ReadEffects();
            // With no saved patch file, an empty PatchDocument is serialized so the package always
            // holds a patch.json.
            string patchText = File.Exists(Path.Combine(FileSystem.AppDataDirectory, "parcheo-v2.json"))
                ? await File.ReadAllTextAsync(Path.Combine(FileSystem.AppDataDirectory, "parcheo-v2.json"))
                : JsonSerializer.Serialize(new PatchDocument());

            // The package is first written to a uniquely named file beside the target, so the
            // existing project is untouched until the archive is complete.
            temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var keys = new HashSet<string>();
            CollectMedia(effects, keys);
            // ToArray runs the check for every media key before the archive is created, so a
            // missing file aborts the save with no zip written.
            var files = keys.Select(MediaFile).ToArray();
            long total = files.Sum(file => file.Length), transferred = 0;
            using (var archive = System.IO.Compression.ZipFile.Open(temp, System.IO.Compression.ZipArchiveMode.Create))
            {
                using (var manifest = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                    await manifest.WriteAsync("{\"format\":\"DRARIZA_SHOW\",\"version\":1}");
                using (var writer = new StreamWriter(archive.CreateEntry("effects.json").Open()))
                    await writer.WriteAsync(effects.GetRawText());
                using (var writer = new StreamWriter(archive.CreateEntry("patch.json").Open()))
                    await writer.WriteAsync(patchText);
                var buffer = new byte[128 * 1024];
                long lastProgress = Environment.TickCount64;
                foreach (var file in files)
                {
                    await using var source = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.Read, buffer.Length, useAsync: true);
                    // Media is stored uncompressed.
                    await using var entry = archive.CreateEntry($"media/{file.Name}", System.IO.Compression.CompressionLevel.NoCompression).Open();
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await entry.WriteAsync(buffer.AsMemory(0, read));
                        transferred += read;
                        // Progress is reported at most about every 80 ms; the short delay yields
                        // so the UI can repaint.
                        if (Environment.TickCount64 - lastProgress > 80)
                        {
                            ReportTransfer(transferred, total, file.Name);
                            lastProgress = Environment.TickCount64;
                            await Task.Delay(1);
                        }
                    }
                    ReportTransfer(transferred, total, file.Name);
                }
            }
            // Overwrites any existing project at the chosen path.
            File.Move(temp, path, true);
            showPath = path;
            await SaveState();
            status.Text = $"Proyecto guardado: {Path.GetFileName(path)}";
            temp = null;
            ReportTransfer(1, 1, "Proyecto guardado");
            await EndTransfer();
        }
        catch (Exception error) { status.Text = $"No se pudo guardar el proyecto: {error.Message}"; }
        finally
        {
            // On failure this removes the partial temporary archive.
            if (temp != null && File.Exists(temp)) File.Delete(temp);
            await EndTransfer();
            showBusy = false;
        }
    }
}

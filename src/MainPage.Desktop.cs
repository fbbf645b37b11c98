using System.Runtime.InteropServices;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RoutedEventArgs = Microsoft.UI.Xaml.RoutedEventArgs;
using KeyboardAccelerator = Microsoft.UI.Xaml.Input.KeyboardAccelerator;
using Application = Microsoft.Maui.Controls.Application;
using Window = Microsoft.UI.Xaml.Window;

namespace parcheo;

public partial class MainPage
{
    /// <summary>
    /// Every accelerator added by InstallKeyboard is recorded here so RemoveKeyboard takes off
    /// exactly those, and a later Loaded does not stack duplicate shortcuts.
    /// </summary>
    private readonly List<KeyboardAccelerator> accelerators = [];

    /// <summary>
    /// Runs on every Loaded. Loads the packaged built-in catalog when it exists and makes sure a
    /// user library exists. It seeds the library from the bundled example routes when no user route
    /// is named "Test Luminus Ring Serpentina".
    /// </summary>
    private async Task InitializeDesktopFiles()
    {
        var folder = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
        var installedBuiltIns = Path.Combine(folder, "parcheo-libraries.json");
        if (File.Exists(installedBuiltIns))
            builtInLibrary = LibraryCatalog.Read(await File.ReadAllTextAsync(installedBuiltIns));
        // When the refresh reports false, an example file is written and the refresh runs a second
        // time.
        if (!RefreshUserLibraries())
        {
            await EnsureExampleFile();
            RefreshUserLibraries();
        }
        var example = Path.Combine(folder, "Data", "example-routes.json");
        if (!File.Exists(example))
        {
            // Falls back to the Assets folder beside the executable. With neither file present,
            // seeding is skipped.
            example = Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "Assets", "example-routes.json");
            if (!File.Exists(example)) return;
        }
        try
        {
            if (!User().Any(r => r.Name == "Test Luminus Ring Serpentina"))
            {
                // The example text replaces the whole content at LibraryPath before it is
                // reloaded.
                await File.WriteAllTextAsync(LibraryPath, await File.ReadAllTextAsync(example));
                await LoadLibrary();
            }
        }
        catch { }
    }

    private async Task Open()
    {
        var picker = new FileOpenPicker();
        // A picker in a desktop WinUI app must be tied to a window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowHandle());
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.FileTypeFilter.Add(".json");
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;
        // The file is parsed before any state changes, so a file that fails to parse leaves the
        // current document, history and paths untouched.
        document = PatchDocument.Read(await File.ReadAllTextAsync(file.Path));
        ClearHistory();
        localPath = file.Path;
        currentFile = file.Path;
        documentTitle.Text = FileName(currentFile);
        SyncAreaInputs();
        selectedFigures.Clear();
        Refresh("Diseño abierto.");
        // Marked saved last, once the loaded document is in place and the area inputs are synced.
        MarkSaved();
    }

    private async Task<bool> Save()
    {
        localPath = currentFile;
        if (!string.IsNullOrWhiteSpace(currentFile))
        {
            // Persist runs and Modified is stamped before serialising, so the written text carries
            // the new time. MarkSaved receives that same text.
            Persist();
            document.Modified = DateTime.Now;
            var text = document.Write();
            await File.WriteAllTextAsync(currentFile, text);
            localPath = currentFile;
            MarkSaved(text);
            status.Text = $"Guardado.";
            return true;
        }
        return await SaveAs();
    }

    private async Task<bool> SaveAs()
    {
        // Modified is stamped before the picker opens. A cancelled picker returns false with
        // nothing written.
        Persist();
        document.Modified = DateTime.Now;
        var picker = new FileSavePicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowHandle());
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.FileTypeChoices.Add("Patcheo", [".json"]);
        // Suggests the document name for a design with no file, otherwise the current file name
        // without its extension.
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(currentFile) ? document.Name : currentFile);
        var file = await picker.PickSaveFileAsync();
        if (file == null) return false;
        var text = document.Write();
        await File.WriteAllTextAsync(file.Path, text);
        localPath = file.Path;
        currentFile = file.Path;
        documentTitle.Text = FileName(currentFile);
        MarkSaved(text);
        status.Text = $"Guardado.";
        return true;
    }

    private async Task Export()
    {
        Persist();
        var picker = new FileSavePicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowHandle());
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.FileTypeChoices.Add("Posiciones LED", [".json"]);
        // With no current file the suggestion is just "-posiciones".
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(currentFile) + "-posiciones";
        var file = await picker.PickSaveFileAsync();
        if (file != null)
        {
            // Only the rendered figure positions are written. The current file and saved state
            // stay as they are.
            await File.WriteAllTextAsync(file.Path, OutputWriter.Render(document.Figures));
            status.Text = $"Posiciones exportadas.";
        }
    }

    private static IntPtr WindowHandle()
    {
        var platform = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView;
        // Throws when the first MAUI window is not backed by a WinUI Window. Every picker here
        // depends on this handle.
        if (platform is not Window window) throw new InvalidOperationException("No hay ventana Windows activa.");
        return WinRT.Interop.WindowNative.GetWindowHandle(window);
    }

    private async void InstallMouse()
    {
        // Yields so the handler change or Loaded event that triggered this call finishes before
        // the platform view is read.
        await Task.Yield();
        if (Handler?.PlatformView is FrameworkElement f)
            f.SizeChanged += (_, _) => UpdateResponsiveLayout();
        // The "mouse" Tag marks a root that already has pointer handlers. This method runs from
        // both HandlerChanged and Loaded, and the tag stops a second set.
        if (HandlerRoot() is not FrameworkElement element || element.Tag != null) return;
        element.Tag = "mouse";
        element.SizeChanged += (_, _) => UpdateResponsiveLayout();
        // handledEventsToo is true so pointer input still arrives after a child control has
        // handled it.
        element.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(FigureDrag), true);
        element.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(NodeMouse), true);
        element.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(NodeRelease), true);
        element.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(Wheel), true);
    }

    private void InstallKeyboard()
    {
        if (HandlerRoot() is not FrameworkElement root) return;
        void add(VirtualKey key, Action action, VirtualKeyModifiers modifiers = VirtualKeyModifiers.None)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            // Marks the key handled so it does not also reach the focused control.
            accelerator.Invoked += (_, e) => { e.Handled = true; action(); };
            root.KeyboardAccelerators.Add(accelerator);
            accelerators.Add(accelerator);
        }
        add(VirtualKey.Escape, () => Tap(MainPage.Tool.Select));
        add(VirtualKey.P, () => Tap(MainPage.Tool.Node));
        add(VirtualKey.L, () => Tap(MainPage.Tool.Pencil));
        add(VirtualKey.T, () => Tap(MainPage.Tool.Text));
        add(VirtualKey.S, async () => await Save(), VirtualKeyModifiers.Control);
        add(VirtualKey.S, async () => await SaveAs(), VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift);
        add(VirtualKey.O, async () => await Open(), VirtualKeyModifiers.Control);
        add(VirtualKey.N, async () => await NewDocument(), VirtualKeyModifiers.Control);
        add(VirtualKey.Z, Undo, VirtualKeyModifiers.Control);
        add(VirtualKey.Y, Redo, VirtualKeyModifiers.Control);
        // Ctrl+Y and Ctrl+Shift+Z both redo.
        add(VirtualKey.Z, Redo, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift);
        add(VirtualKey.C, async () => await CopySelection(), VirtualKeyModifiers.Control);
        add(VirtualKey.X, async () => await CutSelection(), VirtualKeyModifiers.Control);
        add(VirtualKey.V, async () => await PasteSelection(), VirtualKeyModifiers.Control);
        add(VirtualKey.A, SelectAll, VirtualKeyModifiers.Control);
        add(VirtualKey.Delete, Delete);
        // VirtualKey.Add and Subtract are the numeric keypad keys. Each press changes zoom by 0.1.
        add(VirtualKey.Add, () => Zoom(.1f));
        add(VirtualKey.Subtract, () => Zoom(-.1f));
    }

    private void RemoveKeyboard()
    {
        if (HandlerRoot() is not FrameworkElement root) return;
        foreach (var accelerator in accelerators) root.KeyboardAccelerators.Remove(accelerator);
        accelerators.Clear();
    }

    /// <summary>
    /// Walks up from the first window's platform view and returns the nearest FrameworkElement, or
    /// null when none is found.
    /// </summary>
    private FrameworkElement? HandlerRoot()
    {
        var current = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as DependencyObject;
        while (current != null)
        {
            if (current is FrameworkElement element) return element;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private void RefreshUndoButtons() { }

    private void RefreshLibraryPreview()
    {
        libraryPreview.Invalidate();
    }

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);
    /// <summary>
    /// Reads the key state at call time, apart from any event. The 0x8000 bit is set while the key
    /// is held down.
    /// </summary>
    private static bool Shift() => (GetKeyState(0x10) & 0x8000) != 0;
}

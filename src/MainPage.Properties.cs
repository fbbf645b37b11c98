using System.Text.Json;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;

namespace parcheo;

public partial class MainPage
{
    async void ShowMatrixPopup()
    {
        // Only one generator popup at a time. matrixPopup is set before the await below and
        // cleared on Disappearing, so a second call during the push returns here.
        if (matrixPopup != null) return;
        try
        {
            // matrixPanel, matrixPreview and matrixPopupStatus are reused on every opening, and a view
            // can have only one parent. Detach them from the previous popup before adding them again.
            if (matrixPanel.Parent is ScrollView previous) previous.Content = null;
            if (matrixPreview.Parent is Layout oldParent) oldParent.Children.Remove(matrixPreview);
            if (matrixPopupStatus.Parent is Layout oldRoot) oldRoot.Children.Remove(matrixPopupStatus);
            ResetMatrixTarget();
            matrixPanel.IsVisible = true;
            matrixPopupStatus.Text = "";
            var close = ActionButton("Cerrar", "Cerrar sin colocar", async () => await CloseMatrixPopup());
            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)
                }
            };
            header.Add(Text("Generar matriz / pista", 20), 0, 0);
            header.Add(close, 1, 0);
            var content = new Grid
            {
                ColumnSpacing = 16,
                ColumnDefinitions = {
                    new ColumnDefinition(new GridLength(320)), new ColumnDefinition(GridLength.Star)
                },
                RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(new GridLength(0)) }
            };
            var settings = new ScrollView { Content = matrixPanel };
            content.Add(settings, 0, 0);
            content.Add(matrixPreview, 1, 0);
            var root = new Grid { Padding = 18, RowSpacing = 12, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
            root.Add(header, 0, 0);
            root.Add(content, 0, 1);
            root.Add(matrixPopupStatus, 0, 2);
            var page = new ContentPage { Title = "Generar matriz", BackgroundColor = Color.FromArgb("#101522"), Content = root };
            // Set before PushModalAsync so that re-entrant calls are rejected by the guard at the
            // top.
            matrixPopup = page;
            page.SizeChanged += (_, _) =>
            {
                // Below 680 wide, the settings column collapses and the settings move under the
                // preview. The second row then gets 45% of the height, clamped to 120–380. For
                // example, a height of 600 gives 270.
                bool compact = page.Width < 680;
                content.ColumnDefinitions[0].Width = new GridLength(compact ? 0 : 320);
                content.RowDefinitions[1].Height = new GridLength(compact ? Math.Clamp(page.Height * .45, 120, 380) : 0);
                Grid.SetColumn(settings, compact ? 1 : 0); Grid.SetRow(settings, compact ? 1 : 0);
                matrixPreview.Invalidate();
            };
            // Clear only if this page is still the current popup, so a newer popup is not
            // forgotten.
            page.Disappearing += (_, _) => { if (matrixPopup == page) matrixPopup = null; };
            matrixPreview.Drawable = new MatrixPreviewDrawing(this);
            UpdateMatrixFit();
            UiPreferences.Watch(page);
            await Navigation.PushModalAsync(page);
        }
        catch (Exception ex) { matrixPopup = null; Refresh("No se pudo abrir el generador: " + ex.Message); }
    }
    async Task CloseMatrixPopup()
    {
        // matrixPopup is null once the page has disappeared, so this never pops an unrelated
        // modal.
        try { if (matrixPopup != null) await Navigation.PopModalAsync(); }
        catch (Exception ex) { Refresh("No se pudo cerrar el generador: " + ex.Message); }
    }
    void RefreshMatrixPreview()
    {
        if (updatingPreview) return;
        matrixPreview.Invalidate();
    }
    private void AddCompactTool(VerticalStackLayout rail, Button button)
    {
        // toolGrid is added to the rail with the first tool. Each call adds one 36-wide column and
        // places the button at the next index.
        if (!rail.Children.Contains(toolGrid)) rail.Children.Add(toolGrid);
        toolGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(36)));
        button.HeightRequest = button.MinimumHeightRequest = 36;
        button.MinimumWidthRequest = 32; button.Padding = 2; button.FontSize = 18;
        button.CornerRadius = 3; button.Margin = 0;
        toolGrid.Add(button, toolIndex++, 0);
    }
    void MoveFigureOutput()
    {
        if (syncingFigureOutput || selected == null || Selection.Count != 1 || figureOutput.SelectedIndex < 0) return;
        // Picker index 0 maps to output "A", 1 to "B", and so on.
        string destination = ((char)('A' + figureOutput.SelectedIndex)).ToString();
        // No change means no snapshot, so no empty undo step is recorded.
        if (selected.Leds.All(p => p.Output == destination)) return;
        string before = Snapshot();
        if (!FigureOutputEditing.Move(document, selected, destination, out string message)) { Refresh(message); return; }
        undo.Push(before); redo.Clear(); Persist();
        Refresh("Salida de la figura actualizada.");
    }
    void OpenMatrixGenerator() => ShowMatrixPopup();
    bool RejectOverlap()
    {
        if (!PatchPlacement.BlockedOverlap(document, Selection, Selection)) return false;
        // Restores the state pushed before the rejected change and consumes that undo entry.
        if (undo.Count > 0) document = PatchDocument.Read(undo.Pop());
        ResetSelection();
        Refresh("Cambio cancelado: los píxeles se superponen.");
        return true;
    }
    void SyncProtection()
    {
        // Raised while the switches are set from code, so their Toggled handlers record no undo
        // step.
        syncingProtection = true;
        lockFigure.IsToggled = selected?.Locked ?? false;
        // With no figure selected, this switch shows and edits the document-wide default.
        allowOverlap.IsToggled = selected?.AllowOverlap ?? document.AllowOverlap;
        syncingProtection = false;
    }
    void BuildObjectProperties(VerticalStackLayout inspector)
    {
        BuildChipSelector(inspector);
        BuildTextProperties(inspector);
        // Index 0 puts figure properties above the chip and text sections added just before.
        inspector.Children.Insert(0, objectProperties);
        objectProperties.Children.Add(Heading("PROPIEDADES DE LA FIGURA"));
        objectProperties.Children.Add(Field("Salida", figureOutput));
        figureOutput.SelectedIndexChanged += (_, _) => MoveFigureOutput();
        objectProperties.Children.Add(Field("🔒 Bloquear figura", lockFigure));
        inspector.Children.Add(Field("Permitir superponer píxeles", allowOverlap));
        lockFigure.Toggled += (_, e) =>
        {
            if (syncingProtection || selected == null) return;
            Remember(); selected.Locked = e.Value; Persist(); Refresh();
        };
        allowOverlap.Toggled += (_, e) =>
        {
            if (syncingProtection) return;
            Remember();
            if (selected != null) selected.AllowOverlap = e.Value;
            else document.AllowOverlap = e.Value;
            Persist(); Refresh();
        };
        objectProperties.Children.Add(Field("X · columna en bloques", positionX));
        objectProperties.Children.Add(Field("Y · fila en bloques", positionY));
        objectProperties.Children.Add(Field("Ancho", shapeWidth));
        objectProperties.Children.Add(Field("Alto", shapeHeight));
        objectProperties.Children.Add(coordinateDetails);
        var changes = new Grid { ColumnSpacing = 3, RowSpacing = 3 };
        for (int i = 0; i < 2; i++) { changes.ColumnDefinitions.Add(new(GridLength.Star)); changes.RowDefinitions.Add(new(GridLength.Auto)); }
        var actions = new[] {
            ActionButton("↔", "Espejo horizontal", () => MirrorSelection(true)),
            ActionButton("↕", "Espejo vertical", () => MirrorSelection(false)),
            ActionButton("↶", "Girar 90° izquierda", () => RotateQuarter(-1)),
            ActionButton("↷", "Girar 90° derecha", () => RotateQuarter(1))
        };
        // Two-by-two layout: i % 2 is the column and i / 2 the row, so action 2 goes to column 0,
        // row 1.
        for (int i = 0; i < 4; i++) { actions[i].Padding = 2; actions[i].FontSize = 22; changes.Add(actions[i], i % 2, i / 2); }
        objectProperties.Children.Add(changes);
        foreach (var entry in new[] { positionX, positionY, shapeWidth, shapeHeight })
        {
            // Typing is debounced, while leaving the field applies at once.
            entry.TextChanged += (_, _) => QueueObjectProperties();
            entry.Unfocused += (_, _) => ApplyObjectProperties();
        }
    }
    (V position, V size) ObjectBox(VectorFigure f)
    {
        var bounds = SelectionEditing.Bounds([f]);
        // In block mode the position snaps down to a cell and the size counts cells inclusively.
        // Bounds 2.0–5.0 give position 2 and size 4.
        if (!blockMode) return (bounds.Min, bounds.Max - bounds.Min);
        var min = new V(MathF.Floor(bounds.Min.X), MathF.Floor(bounds.Min.Y));
        var max = new V(MathF.Round(bounds.Max.X - bounds.Min.X) + 1, MathF.Round(bounds.Max.Y - bounds.Min.Y) + 1);
        return (min, max);
    }
    void SyncObjectProperties()
    {
        VectorFigure? f =
            Selection.Count == 1 ? selected : null;
        objectProperties.IsVisible = f != null;
        if (f == null) { propertiesKey = ""; return; }
        // Suppresses MoveFigureOutput while ItemsSource and SelectedIndex are set from code.
        syncingFigureOutput = true;
        figureOutput.ItemsSource = Enumerable.Range(1, document.OutputCount).Select(i => $"Salida {i}").ToList();
        var current = f.Leds.Select(p => p.Output).Distinct().ToList();
        // -1 when the LEDs use several outputs or there are none. Output "A" maps to index 0.
        figureOutput.SelectedIndex = current.Count == 1 ? current[0][0] - 'A' : -1;
        figureOutput.IsEnabled = !f.Locked;
        syncingFigureOutput = false;
        var box = ObjectBox(f);
        // The fields are rewritten only when figure, mode or box change, so text being typed is
        // not replaced on every refresh. The revision bump cancels a pending debounced apply.
        string key = $"{document.Figures.IndexOf(f)}:{blockMode}:{box.position}:{box.size}";
        if (key != propertiesKey)
        {
            propertiesKey = key; propertiesRevision++;
            syncingProperties = true;
            // Invariant culture with up to three decimals, e.g. 2.5 becomes "2.5" regardless of
            // locale.
            positionX.Text = box.position.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            positionY.Text = box.position.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            shapeWidth.Text = box.size.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            shapeHeight.Text = box.size.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            syncingProperties = false;
        }
        // selectedLed can be out of range after the figure changes.
        var led = selectedLed >= 0 && selectedLed < f.Leds.Count ? f.Leds[selectedLed] : null;
        coordinateDetails.IsVisible = led != null;
        coordinateDetails.Text = led == null ? "" : blockMode
            ? $"LED {led.Output}{led.Number}: celda ({MathF.Floor(led.X):0}, {MathF.Floor(led.Y):0}).\nCentrado en la celda; (0,0) es la primera."
            : $"LED {led.Output}{led.Number}: X {led.X:0.##}, Y {led.Y:0.##}.";
    }
    async void QueueObjectProperties()
    {
        if (syncingProperties) return;
        // Debounce: after 250 ms, only the latest edit applies, and only if the same figure is
        // still selected and no drag is running.
        int revision = ++propertiesRevision; var f = selected;
        await Task.Delay(250);
        if (revision == propertiesRevision && selected == f && !dragging) ApplyObjectProperties();
    }
    void ApplyObjectProperties()
    {
        if (syncingProperties || Selection.Count != 1 || selected == null) return;
        if (!ReadNumber(positionX, out float x) || !ReadNumber(positionY, out float y)
            || !ReadNumber(shapeWidth, out float width) || !ReadNumber(shapeHeight, out float height)) return;
        var old = ObjectBox(selected);
        // Within 0.001 of the current box counts as unchanged, so focus loss without an edit adds
        // no undo step.
        if (Math.Abs(old.position.X - x) < .001f && Math.Abs(old.position.Y - y) < .001f && Math.Abs(old.size.X - width) < .001f && Math.Abs(old.size.Y - height) < .001f) return;
        string before = Snapshot();
        if (!ContourEditing.SetBounds(document, selected, x, y, width, height, blockMode, out string message)) { Refresh(message); return; }
        // An overlapping result is rolled back to the pre-change snapshot, and the undo stack
        // stays untouched.
        if (PatchPlacement.BlockedOverlap(document, Selection, Selection))
        {
            document = PatchDocument.Read(before); ResetSelection();
            Refresh("La figura se superpone con otros píxeles."); return;
        }
        undo.Push(before); redo.Clear(); Persist();
        Refresh("Posición y tamaño actualizados.");
    }
    void ToggleRulers()
    {
        rulersVisible = !rulersVisible;
        UpdateVisibilityIcons();
        canvas.Invalidate();
    }
    void DrawRulers(ICanvas c, RectF area)
    {
        if (!rulersVisible) return;
        if (selected != null && selectedLed >= 0 && selectedLed < selected.Leds.Count)
        {
            var led = selectedLed >= 0 && selectedLed < selected.Leds.Count
                ? selected.Leds[selectedLed] : selected.Leds.MinBy(p => p.Number)!;
            var p = Screen(new(led.X, led.Y));
            c.StrokeColor = Color.FromArgb("#688EA4"); c.StrokeSize = .7f;
            // Guide lines run from the left ruler (x = 36) and the top ruler (y = 24) to the
            // selected LED.
            c.DrawLine(36, p.Y, p.X, p.Y);
            c.DrawLine(p.X, 24, p.X, p.Y);
        }
        c.FillColor = Color.FromArgb("#172230"); c.FillRectangle(0, 0, area.Width, 24);
        c.FillRectangle(0, 0, 36, area.Height); c.FontColor = Color.FromArgb("#C5D2E1"); c.FontSize = 10;
        c.StrokeColor = Color.FromArgb("#7692AC"); c.StrokeSize = 1;
        // Aims for ticks about 60 screen pixels apart, rounded up to 1, 2 or 5 × 10ⁿ. With Unit
        // 25, step 2.4 gives magnitude 1 and interval 5. The 0.0001 floor keeps Log10 away from
        // zero.
        float step = 60 / Unit, magnitude = MathF.Pow(10, MathF.Floor(MathF.Log10(Math.Max(.0001f, step))));
        float scaled = step / magnitude, interval = magnitude * (scaled <= 1 ? 1 : scaled <= 2 ? 2 : scaled <= 5 ? 5 : 10);
        // Block mode never ticks finer than one cell.
        if (blockMode) interval = Math.Max(1, interval);
        var a = World(new PointF(36, 24)); var b = World(new PointF(area.Width, area.Height));
        // In block mode ticks sit at cell centers, so label n marks the middle of cell n.
        float pixelOffset = blockMode ? .5f : 0;
        // Starts at the first multiple of the interval past the rulers' edge.
        for (float x = MathF.Ceiling((a.X - pixelOffset) / interval) * interval; x <= b.X - pixelOffset; x += interval)
        {
            float sx = Screen(new(x + pixelOffset, 0)).X; c.DrawLine(sx, 18, sx, 24);
            c.DrawString($"{x:0.##}", sx + 2, 0, 58, 18, HorizontalAlignment.Left, VerticalAlignment.Center);
        }
        for (float y = MathF.Ceiling((a.Y - pixelOffset) / interval) * interval; y <= b.Y - pixelOffset; y += interval)
        {
            float sy = Screen(new(0, y + pixelOffset)).Y; c.DrawLine(30, sy, 36, sy);
            c.DrawString($"{y:0.##}", 0, sy - 16, 30, 15, HorizontalAlignment.Right, VerticalAlignment.Center);
        }
        // Painted last to cover labels that run into the corner.
        c.FillColor = Color.FromArgb("#22334A"); c.FillRectangle(0, 0, 36, 24);
        c.DrawString("X/Y", 2, 2, 32, 18, HorizontalAlignment.Center, VerticalAlignment.Center);
    }
    async void ShowPatchMenu()
    {
        try
        {
            string choice = await DisplayActionSheetAsync("Parcheo", "Cancelar", null,
                ["Nuevo", "Deshacer", "Rehacer", "Guardar", "Abrir", "Compartir"]);
            if (choice == "Nuevo") await NewDocument();
            else if (choice == "Deshacer") Undo();
            else if (choice == "Rehacer") Redo();
            else if (choice == "Guardar") await SaveAs();
            else if (choice == "Abrir") await Open();
            else if (choice == "Compartir") await Export();
        }
        catch (Exception ex) { Refresh("No se pudo completar: " + ex.Message); }
    }
    async Task InitializeDesktopFiles()
    {
        if (desktopFilesReady) return;
        // Set before the await so overlapping calls register only once.
        desktopFilesReady = true;
        await RegisterDesktopFiles();
    }
    internal static async Task RegisterDesktopFiles()
    {
#if WINDOWS
        try
        {
            // Prefer the installed application; launches through dotnet.exe
            // are never registered.
            string? exe = Environment.ProcessPath;
            string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DRARIZA nano", "app", "DRARIZA.nano.exe");
            if (File.Exists(installed)) exe = installed;
            if (string.IsNullOrEmpty(exe) || !Path.GetExtension(exe).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) return;
            string icon = Path.Combine(FileSystem.AppDataDirectory, "drariza_document.ico");
            // The registry needs an icon file on disk, so the packaged icon is copied out and
            // overwritten on each run.
            await using (var source = await FileSystem.OpenAppPackageFileAsync("drariza_document.ico"))
            await using (var target = File.Create(icon)) await source.CopyToAsync(target);
            const string progId = "DRARIZA.Parcheo.Document";
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
            {
                key.SetValue("", "Archivo DRARIZA nano");
                using (var iconKey = key.CreateSubKey("DefaultIcon")) iconKey.SetValue("", $"\"{icon}\",0");
                // "%1" is quoted so that paths with spaces reach the app as one argument.
                using (var open = key.CreateSubKey(@"shell\open\command")) open.SetValue("", $"\"{exe}\" \"%1\"");
            }
            foreach (string ext in new[] { ".pxrc", ".xrcn", ".xrcshow" })
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ext}"))
                {
                    // Do not overwrite a ProgID the user already chose; the
                    // application still appears in "Open with".
                    var current = key.GetValue("") as string;
                    if (string.IsNullOrEmpty(current) || current == progId) key.SetValue("", progId);
                    // Listed under OpenWithProgids even when another default is kept.
                    using (var with = key.CreateSubKey("OpenWithProgids")) with.SetValue(progId, "");
                }
            NotifyAssociationChanged(0x08000000, 0, 0, 0);
        }
        catch { }
#else
        // Only Windows keeps file associations in a registry; elsewhere there is nothing to register.
        await Task.CompletedTask;
#endif
    }
    internal async Task OpenDocumentPath(string path, bool reportError = false)
    {
        // Prevents overlapping opens. A return inside the try still resets the flag in finally.
        if (fileBusy) return;
        fileBusy = true;
        try
        {
            // The file is read and parsed before confirmation, so a bad file never asks about
            // discarding changes.
            string loadedText = await File.ReadAllTextAsync(path);
            var loaded = PatchDocument.Read(loadedText);
            if (!await ConfirmDocumentChange()) return;
            // With reportError, the opened path is not kept as the current file.
            document = loaded; currentFile = reportError ? "" : path; undo.Clear(); redo.Clear(); ResetSelection();
            // Marks the loaded state as the saved one.
            SyncAreaInputs(); zoom = 1; panOffset = new V(0, 0); savedSnapshot = Snapshot(); Persist();
            Refresh("Abierto: " + Path.GetFileName(path));
        }
        catch (Exception ex) { Refresh("No se pudo abrir el archivo: " + ex.Message); if (reportError) throw; }
        finally { fileBusy = false; }
    }
}

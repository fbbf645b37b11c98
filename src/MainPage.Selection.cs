using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Globalization;
using System.Text.Json;

namespace parcheo;

public partial class MainPage
{
    void RotateQuarter(int direction)
    {
        if (Selection.Count == 0 || Selection.Any(f => f.Locked)) { Refresh("Selecciona y desbloquea la figura para girarla."); return; }
        var before = Snapshot();
        var b = SelectionEditing.Bounds(Selection);
        var center = (b.Min + b.Max) * .5f;
        // Turns each point 90° about the bounds centre. With direction > 0, an offset of (2, 0)
        // becomes (0, 2); otherwise it becomes (0, -2).
        foreach (var f in Selection) f.Transform(p => { var r = p - center; return center + (direction > 0 ? new V(-r.Y, r.X) : new V(r.Y, -r.X)); });
        if (blockMode)
        {
            var rotated = SelectionEditing.Bounds(Selection);
            // In block mode LED centres sit at half-cell offsets, so a figure's centre-to-centre
            // span can be at most Width - 1 cells; the .001 tolerance absorbs float error from the
            // rotation.
            if (rotated.Max.X - rotated.Min.X > document.Width - 1 + .001f || rotated.Max.Y - rotated.Min.Y > document.Height - 1 + .001f)
            { document = PatchDocument.Read(before); ResetSelection(); Refresh("La figura girada no cabe en el área."); return; }
            // Moves the rotated bounds back onto the cell centre of the original minimum corner.
            // For example, b.Min (3.5, 2.5) and rotated.Min (3, 3) give delta (0.5, -0.5).
            var delta = new V(MathF.Floor(b.Min.X) + .5f, MathF.Floor(b.Min.Y) + .5f) - rotated.Min;
            delta = LayoutEditing.ClampCells(delta, rotated.Min, rotated.Max, document.Width, document.Height);
            foreach (var f in Selection) f.Transform(p => p + delta);
        }
        // The pivot is cleared only if RejectOverlap lets the rotation stand.
        undo.Push(before); redo.Clear(); if (RejectOverlap()) return; customPivot = null; Persist(); Refresh("Giro de 90° aplicado.");
    }
    void DrawPixelCard(ICanvas c, RectF area)
    {
        // The card is hidden while a drag has already moved something, and when the LED index is
        // out of range.
        if (selected is null || selectedLed < 0 || selectedLed >= selected.Leds.Count || dragging && changed) return;
        var led = selected.Leds[selectedLed];
        var s = Screen(new V(led.X, led.Y));
        if (s.X < 0 || s.Y < 0 || s.X > area.Width || s.Y > area.Height) return;
        float w = Math.Min(220f, area.Width - 8f), h = 64f;
        // Below 60 px there is no room for the text, so no card is drawn.
        if (w < 60) return;
        // The Math.Max calls keep each clamp's upper limit at or above its lower limit, because
        // Math.Clamp throws when min > max on a small canvas. The card is placed up and to the
        // right of the LED.
        float x = Math.Clamp(s.X + 18f, 4f, Math.Max(4f, area.Width - w - 4f)), y = Math.Clamp(s.Y - 78f, 28f, Math.Max(28f, area.Height - h - 4f));
        c.FillColor = Color.FromArgb("#182B3D"); c.FillRoundedRectangle(x, y, w, h, 6);
        c.StrokeColor = Colors.Turquoise; c.StrokeSize = 1; c.DrawRoundedRectangle(x, y, w, h, 6);
        c.FontColor = Colors.White; c.FontSize = 12;
        c.DrawString($"Píxel {led.Number} · {PortLabel(led.Output)}", x + 9, y + 6, w - 18, 22, HorizontalAlignment.Left, VerticalAlignment.Center);
        var coords = blockMode ? $"X: {ContourEditing.Cell(led.X)}   Y: {ContourEditing.Cell(led.Y)}" : $"X: {led.X:0.###}   Y: {led.Y:0.###}";
        c.DrawString(coords, x + 9, y + 30, w - 18, 24, HorizontalAlignment.Left, VerticalAlignment.Center);
    }
    VectorFigure? selected
    {
        get => primary;
        // Assigning the current primary does nothing; any other value goes through SetSelection
        // and is expanded to its whole group.
        set { if (primary == value) return; SetSelection(value is null ? [] : [value]); }
    }
    /// <summary>
    /// Listed in document order; figures no longer in the document are left out.
    /// </summary>
    List<VectorFigure> Selection => document.Figures.Where(selectedFigures.Contains).ToList();
    V RotationPivot
    {
        // A custom pivot always takes priority over the bounds centre.
        get { var b = SelectionEditing.Bounds(Selection); return customPivot ?? (b.Min + b.Max) * .5f; }
    }
    void SetSelection(IEnumerable<VectorFigure> figures)
    {
        // Figures that are not in the document are dropped. Then any figure in a group pulls in
        // every other member of that group.
        var newSet = figures.Where(document.Figures.Contains).ToHashSet();
        var newGroups = newSet.Where(f => f.GroupId is not null).Select(f => f.GroupId!).ToHashSet();
        newSet.UnionWith(document.Figures.Where(f => f.GroupId is not null && newGroups.Contains(f.GroupId)));
        // Pivot, pixel, matrix and properties state are invalidated only when the selected set
        // actually changes, so reselecting the same figures keeps them.
        if (!selectedFigures.SetEquals(newSet))
        {
            customPivot = null; pixelRevision++; matrixEditRevision++; matrixEditorKey = "";
            propertiesKey = ""; propertiesRevision++;
        }
        selectedFigures.Clear();
        selectedFigures.UnionWith(newSet);
        // Primary is the last selected figure in document order, not in the order the figures were
        // passed in.
        primary = document.Figures.LastOrDefault(selectedFigures.Contains);
        selectedLed = node = -1;
        if (newSet.Count == 1 && primary is not null)
        {
            // Two distinct outputs are enough to know whether the figure uses a single output.
            var channels = primary.Leds.Select(p => p.Output).Distinct().Take(2).ToArray();
            // Output letters map to picker indexes from 'A', so "B…" selects index 1.
            if (channels.Length == 1 && OutputCapacity.Valid(channels[0], document.OutputCount)) output.SelectedIndex = channels[0][0] - 'A';
        }
    }
    void GroupSelection()
    {
        if (Selection.Count < 2) { Refresh("Selecciona al menos dos figuras."); return; }
        // Undo state is recorded before any figure is changed. Every figure gets the same new
        // 32-character id.
        Remember(); var g = Guid.NewGuid().ToString("N");
        foreach (var f in Selection) f.GroupId = g;
        Persist(); Refresh("Entidades agrupadas. Se seleccionan y se mueven juntas.");
    }
    void UngroupSelection()
    {
        if (!Selection.Any(f => f.GroupId is not null)) return;
        Remember(); foreach (var f in Selection) f.GroupId = null; Persist(); Refresh("Entidades desagrupadas.");
    }
    void SelectAll() { SetTool(Tool.Select); SetSelection(document.Figures); Refresh("Todas las figuras seleccionadas."); }
    void ClearSelection()
    {
        pendingPaste = null;
        if (dragging) Cancel(); marquee = false; SetSelection([]); Refresh(null);
    }
    private void UpdateSelectionUi()
    {
        // Removes figures deleted since the last update so counts and primary do not point at
        // them.
        selectedFigures.RemoveWhere(f => !document.Figures.Contains(f));
        if (primary is not null && !document.Figures.Contains(primary)) primary = Selection.LastOrDefault();
        if (selectedFigures.Count > 1) { selection.Text = $"{selectedFigures.Count} figuras seleccionadas\n{Selection.Sum(f => f.Leds.Count)} LEDs"; figureCount.IsEnabled = false; }
        figureCount.IsEnabled = selectedFigures.Count == 1 && selected?.Matrix is null;
        bool any = selectedFigures.Count > 0;
        if (copyButton is not null) copyButton.IsEnabled = any;
        if (cutButton is not null) cutButton.IsEnabled = any;
        if (deleteButton is not null) deleteButton.IsEnabled = any;
        // The unsaved mark appears only after a saved snapshot exists and differs from the current
        // one.
        documentTitle.Text = (document.Name == "Sin título" ? "Nuevo parcheo · Sin título" : "Parcheo · " + document.Name) + (savedSnapshot.Length > 0 && Snapshot() != savedSnapshot ? " *" : "");
    }
    async Task<bool> CopySelection()
    {
        if (Selection.Count == 0) { Refresh("Selecciona una o varias figuras."); return false; }
        try
        {
            var source = Selection;
            // The clip carries the area size, block flag and output count along with the figures,
            // so a paste can read it as a full document.
            var clip = new PatchDocument { Width = document.Width, Height = document.Height, Blocks = document.Blocks, OutputCount = document.OutputCount, Figures = source };
            // The prefix marks the text as patch data; PasteSelection rejects clipboard text
            // without it.
            await Clipboard.Default.SetTextAsync(ClipboardPrefix + JsonSerializer.Serialize(clip));
            var m = source.Count == 1 ? source[0].Matrix : null;
            var what = m is null ? $"{source.Count} figuras copiadas · {source.Sum(f => f.Leds.Count)} LEDs." :
                $"Matriz copiada: {m.Settings.Columns} × {m.Settings.Rows} · {source[0].Leds.Count} LEDs.";
            Refresh(what + " Toca Pegar y después toca el lienzo para colocarla.");
            return true;
        }
        catch (Exception ex) { Refresh("No se pudo copiar: " + ex.Message); return false; }
    }
    async Task CutSelection()
    {
        // Figures are deleted only if the copy succeeded, so a failed copy never loses them.
        if (await CopySelection()) { DeleteSelectedFigures(); Refresh("Selección cortada. Toca Pegar y después toca el lienzo para colocarla."); }
    }
    async Task PasteSelection()
    {
        try
        {
            var text = await Clipboard.Default.GetTextAsync();
            if (text is null || !text.StartsWith(ClipboardPrefix)) { Refresh("Copia primero figuras de un parcheo."); return; }
            var clip = PatchDocument.Read(text[ClipboardPrefix.Length..]);
            SetTool(Tool.Select);
            pendingPaste = clip;
            Refresh("Pegar: haz clic o toca el lugar donde quieres colocar la selección. Esc cancela.");
            // If the pointer is already over the canvas, the paste is placed there at once.
            if (lastCanvasPointer is { } pointer) PlacePending(pointer);
        }
        catch (Exception ex) { Refresh("No se pudo pegar: " + ex.Message); }
    }
    void DuplicateSelection()
    {
        if (Selection.Count == 0) return;
        var before = Snapshot();
        // The offset is 2.5% of the shorter side, at least 1 unit. For example, a 200 × 100 area
        // gives 2.5.
        var offset = Math.Max(1, Math.Min(document.Width, document.Height) * .025f);
        if (!SelectionEditing.Paste(document, Selection, new(offset, offset), out var pasted, out var msg)) { Refresh(msg); return; }
        undo.Push(before); redo.Clear(); SetTool(Tool.Select); SetSelection(pasted); Persist(); Refresh(msg);
    }
    void ApplyArea()
    {
        // A decimal comma is accepted by turning it into '.' before parsing with the invariant
        // culture.
        if (!float.TryParse(areaWidth.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ||
            !float.TryParse(areaHeight.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) { Refresh("Escribe el ancho y alto del área."); return; }
        // In block mode the size must be whole cells, and every LED coordinate must stay below it.
        if (blockMode && (w != MathF.Floor(w) || h != MathF.Floor(h) || document.Figures.SelectMany(f => f.Leds).Any(p => p.X >= w || p.Y >= h)))
        { Refresh("En bloques usa dimensiones enteras que contengan todos los LEDs."); return; }
        var before = Snapshot();
        if (!SelectionEditing.ResizeArea(document, w, h)) { Refresh("El ancho y alto deben estar entre 10 y 100000 unidades."); return; }
        // No undo entry is added when the resize changed nothing.
        if (before != Snapshot()) { undo.Push(before); redo.Clear(); }
        zoom = 1; panOffset = new(0,0); UpdateMatrixFit(); Persist(); Refresh("Área actualizada. Los LEDs conservan sus coordenadas; no se escalaron las figuras.");
    }
    /// <summary>
    /// suppressAreaChanges is set only while the text boxes are filled in code.
    /// </summary>
    private void SyncAreaInputs() { SyncChipSelector(); areaRevision++; suppressAreaChanges = true; areaWidth.Text = document.Width.ToString(CultureInfo.InvariantCulture); areaHeight.Text = document.Height.ToString(CultureInfo.InvariantCulture); suppressAreaChanges = false; SyncBlockState(); UpdateMatrixFit(); RefreshOutputs(); }
    void CenterPivot() { customPivot = null; Refresh("Centro de giro restaurado al centro de la selección."); }
    void CaptureSelectionDrag()
    {
        dragBefore = Snapshot();
        pivotBeforeDrag = customPivot;
        dragCopies.Clear();
        PrepareFastDrag();
        // The JSON round trip makes independent deep copies of the figures as they were before the
        // drag.
        foreach (var f in Selection) dragCopies[f] = JsonSerializer.Deserialize<VectorFigure>(JsonSerializer.Serialize(f))!;
    }
    void Nudge(float x, float y)
    {
        if (Selection.Any(f => f.Locked)) { Refresh("Desbloquea la selección para modificarla."); return; }
        if (Selection.Count == 0) return;
        Remember();
        var delta = new V(x, y);
        if (blockMode)
        {
            var b = SelectionEditing.Bounds(Selection);
            // The move is snapped to whole cells and then clamped so the selection stays inside
            // the area.
            delta = LayoutEditing.Snap(delta, 1);
            delta = LayoutEditing.ClampCells(delta, b.Min, b.Max, document.Width, document.Height);
        }
        foreach (var f in Selection) f.Transform(p => p + delta);
        if (RejectOverlap()) return;
        // The custom pivot travels with the selection only when the move is kept.
        if (customPivot is { } pivot) customPivot = pivot + delta;
        Persist(); Refresh(null);
    }
    async Task<bool> ConfirmDocumentChange()
    {
        if (Snapshot() == savedSnapshot) return true;
        var choice = await DisplayActionSheetAsync("¿Guardar los cambios del parcheo actual?", "Cancelar", null, "Guardar", "Descartar");
        if (choice == "Guardar") return await SaveCore(true);
        // Cancel or dismissing the sheet returns false and keeps the current document.
        return choice == "Descartar";
    }
    async Task NewDocument()
    {
        // fileBusy blocks a second file operation while a dialog or write is pending; finally
        // always clears it.
        if (fileBusy) return;
        fileBusy = true;
        try
        {
            if (!await ConfirmDocumentChange()) return;
            document = new PatchDocument { Blocks = true };
            currentFile = "";
            undo.Clear(); redo.Clear();
            ResetSelection(); SyncAreaInputs();
            zoom = 1; panOffset = new(0, 0);
            savedSnapshot = Snapshot();
            Persist(); Refresh("Nuevo parcheo. Ajusta sus dimensiones en Propiedades del área.");
        }
        finally { fileBusy = false; }
    }
    async Task SaveAs()
    {
        if (fileBusy) return;
        fileBusy = true;
        try { await SaveCore(true); }
        finally { fileBusy = false; }
    }
    async Task<bool> SaveCore(bool asNew)
    {
        try
        {
            var path = currentFile;
            // A path that does not end in .xrcn is treated as unsaved and prompts for a new one.
            if (asNew || string.IsNullOrEmpty(path) || !System.IO.Path.GetExtension(path).Equals(".xrcn", StringComparison.OrdinalIgnoreCase)) path = await PickSavePath();
            if (string.IsNullOrEmpty(path)) return false;
            var oldName = document.Name;
            // The name comes from the file name and is set before serializing, so it is written
            // into the file. It is restored if the write fails.
            document.Name = System.IO.Path.GetFileNameWithoutExtension(path);
            var json = JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
            try { await File.WriteAllTextAsync(path, json); }
            catch { document.Name = oldName; throw; }
            currentFile = path; savedSnapshot = Snapshot(); Persist(); Refresh("Guardado: " + System.IO.Path.GetFileName(path));
            return true;
        }
        catch (Exception ex) { Refresh("No se pudo guardar: " + ex.Message); return false; }
    }
#if WINDOWS
    bool KeyboardShift() => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
    bool KeyboardAlt() => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
#else
    // Without a platform keyboard no modifier key is held.
    bool KeyboardShift() => false;
    bool KeyboardAlt() => false;
#endif
    void BuildProjectRail(VerticalStackLayout rail)
    {
        rail.Children.Add(Heading("MATRIZ PRINCIPAL"));
        var dims = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) }, ColumnSpacing = 6 };
        dims.Add(Field("Ancho", areaWidth), 0,0); dims.Add(Field("Alto", areaHeight), 1,0); rail.Children.Add(dims);
        areaWidth.TextChanged += AreaChanged; areaHeight.TextChanged += AreaChanged;
    }
    void MoveToolsToToolbar(HorizontalStackLayout top, VerticalStackLayout rail)
    {
        rail.Children.Remove(toolGrid); bottomTools.Children.Add(toolGrid);
        // The snapshot from ToList lets children be moved while the loop runs.
        foreach (var child in rail.Children.ToList()) { rail.Children.Remove(child); bottomTools.Children.Add(child); }
    }
    void CompactToolbar(HorizontalStackLayout top)
    {
        primaryTools = top;
        foreach (var b in top.Children.OfType<Button>().Where(b => new[] { "Nuevo", "↶", "↷", "Guardar", "Guardar como", "Abrir", "Exportar" }.Contains(b.Text)).ToList())
            top.Children.Remove(b);
        foreach (var b in top.Children.OfType<Button>())
        {
            var text = b.Text;
            // Known buttons are matched by reference and the rest by their current text.
            if (b == copyButton) LabelTool(b, "Copiar", "copy");
            else if (b == cutButton) LabelTool(b, "Cortar", "cut");
            else if (b == pasteButton) LabelTool(b, "Pegar", "paste");
            else if (b == deleteButton) LabelTool(b, "Borrar", "delete");
            else if (b == compactProjectButton) LabelTool(b, "Ajustes", "settings");
            else if (b == blocksButton) LabelTool(b, blockMode ? "Bloques" : "Libre", blockMode ? "blocks" : "free");
            else if (b == gridButton) LabelTool(b, "Malla", gridVisible ? "grid_on" : "grid_off");
            else if (b == rulersButton) LabelTool(b, "Reglas", rulersVisible ? "ruler_on" : "ruler_off");
            else if (text == "← Inicio") LabelTool(b, "Regresar", "back");
            else if (text == "Propiedades") LabelTool(b, "Propiedades", propertiesVisible ? "properties_on" : "properties_off");
        }
    }
    static void LabelTool(Button button, string label, string icon)
    {
        button.Text = label; button.ImageSource = "drariza_" + icon + ".png";
        button.ContentLayout = new Microsoft.Maui.Controls.Button.ButtonContentLayout(Microsoft.Maui.Controls.Button.ButtonContentLayout.ImagePosition.Top, 3);
        button.Padding = new Thickness(3, 4); button.CornerRadius = 5; button.Margin = 0; SemanticProperties.SetDescription(button, label);
    }
    void ResizeToolbars(bool phone)
    {
        double size = phone ? 66 : 62, height = phone ? 62 : 58;
        void Size(Button b) { b.WidthRequest = b.MinimumWidthRequest = size; b.HeightRequest = b.MinimumHeightRequest = height; b.FontSize = 10; }
        // A toolbar is skipped if it has not been built.
        foreach (var top in new[] { primaryTools, bottomTools }) if (top is not null) foreach (var b in top.Children.OfType<Button>()) Size(b);
        foreach (var c in toolGrid.ColumnDefinitions) c.Width = new(size);
        foreach (var b in toolGrid.Children.OfType<Button>()) Size(b);
    }
}

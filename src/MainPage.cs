/*
 * Holds the editing commands of a LED layout editor page, the factories for its styled controls
 * and tool rail, and the mapping between canvas pixels and document coordinates. Most commands
 * follow one pattern: check the selection and lock state, save a JSON snapshot with Remember (or
 * keep one taken before a fallible edit), change the document, then call Persist and Refresh.
 * Persist bumps LiveRevision, recomputes the next free address and autosaves. Refresh shows the
 * message and resyncs every panel before redrawing the canvas. Undo and redo swap whole serialized
 * documents, so any figure reference held across them goes stale and the selection is reset.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace parcheo;

public partial class MainPage : ContentPage
{
    private static Entry Input(string value) => new()
    {
        Text = value, Keyboard = Keyboard.Numeric, TextColor = Colors.White,
        BackgroundColor = Color.FromArgb("#182333")
    };

    private static Label Text(string value, int size = 13) => new()
    {
        Text = value, FontSize = size, TextColor = Color.FromArgb("#BDCCDD")
    };

    private static Label Heading(string value) => new()
    {
        Text = value, FontSize = 11, FontAttributes = FontAttributes.Bold,
        TextColor = Color.FromArgb("#69DCCE"), Margin = new Thickness(0, 8, 0, 0)
    };

    private static View Field(string label, View value) => new VerticalStackLayout
    {
        Spacing = 2, Children = { Text(label, 12), value }
    };

    /// <summary>
    /// The hint text serves as both the tooltip and the screen reader description, and each click
    /// runs the given action.
    /// </summary>
    private static Button ActionButton(string label, string hint, System.Action action)
    {
        var button = new Button
        {
            Text = label, TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#22334A"), CornerRadius = 8,
            Padding = new Thickness(10, 8), Margin = 2, MinimumHeightRequest = 42
        };
        ToolTipProperties.SetText(button, hint);
        SemanticProperties.SetDescription(button, hint);
        button.Clicked += (_, _) => { action(); };
        return button;
    }

    /// <summary>
    /// The button is registered in tools so SetTool can recolor it. Any Tool value other than the
    /// seven named ones falls through to the start LED label and id.
    /// </summary>
    private void AddTool(VerticalStackLayout rail, string icon, string hint, Tool value)
    {
        var b = ActionButton(icon, hint, () => SetTool(value));
        tools[value] = b;
        var label = value == Tool.Select ? "Seleccionar" : value == Tool.Node ? "Nodos" :
            value == Tool.Circle ? "Círculo" : value == Tool.Ellipse ? "Óvalo" :
            value == Tool.Line ? "Línea" : value == Tool.Pencil ? "Lápiz" :
            value == Tool.Cut ? "Cortar" : "Inicio LED";
        var id = value == Tool.Select ? "select" : value == Tool.Node ? "node" :
            value == Tool.Circle ? "circle" : value == Tool.Ellipse ? "ellipse" :
            value == Tool.Line ? "line" : value == Tool.Pencil ? "pencil" :
            value == Tool.Cut ? "cut" : "start";
        AddCompactTool(rail, b);
        LabelTool(b, label, id);
    }

    /// <summary>
    /// Switching tools cancels any drag or marquee in progress and discards the half-drawn stroke
    /// or draft, so nothing carries over to the new tool.
    /// </summary>
    private void SetTool(Tool value)
    {
        // The node tool is refused in block mode; the current tool stays active and only a message
        // is shown.
        if (blockMode && value == Tool.Node)
        { Refresh("En bloques, modifica filas y columnas de la matriz. Cambia a modo libre para editar vectores."); return; }
        if (dragging || marquee) Cancel();
        // Every tool except Select narrows a multi-selection down to the primary figure.
        if (value != Tool.Select && selected is not null) SetSelection(new[] { selected });
        nodeTaps.Reset();
        tool = value; dragging = false; stroke.Clear(); draft = null;
        // Only the active tool's button gets the highlight color; all others are reset to the
        // default.
        foreach (var item in tools) item.Value.BackgroundColor = Color.FromArgb(item.Key == tool ? "#16796F" : "#22334A");
        toolLabel.Text = value == Tool.Select
            ? "SELECCIÓN · Recuadro o Shift + clic para elegir varias. Arrastra para mover. Cruz central: punto de giro. Supr: borrar."
            : value == Tool.Node
            ? "EDITAR > · Arrastra un nodo para dar forma. Doble clic sobre el vector añade un nodo. Los tiradores azules ajustan la curva."
            : value == Tool.Cut
            ? "TIJERAS · Toca un LED para quitar únicamente su unión con el siguiente. Un círculo se abre; un trazo abierto se divide."
            : value == Tool.Circle ? "CÍRCULO PERFECTO · Arrastra para elegir el diámetro. Alt dibuja desde el centro."
            : value == Tool.Ellipse ? "ÓVALO · Arrastra para dibujar. Alt crea un círculo desde el centro."
            : value == Tool.Line ? "LÍNEA · Arrastra desde el inicio hasta el final. La dirección del arrastre define su recorrido."
            : value == Tool.StartLed ? "INICIO · Toca el LED que será el primero de la figura. En líneas abiertas elige un extremo; para empezar en medio, corta allí."
            : "LÁPIZ · Arrastra sobre el lienzo y suelta para distribuir los LEDs a lo largo del trazo.";
        Refresh(toolLabel.Text);
    }
    internal PatchDocument LiveDocument => document;
    /// <summary>
    /// Incremented by every Persist call, so a reader can compare revisions to detect that the
    /// document changed.
    /// </summary>
    internal int LiveRevision { get; private set; }
    /// <summary>
    /// Undo and redo store these whole-document JSON strings rather than individual edits.
    /// </summary>
    private string Snapshot() => JsonSerializer.Serialize(document);

    /// <summary>
    /// Must run before the document is mutated. Clearing redo drops the undone branch once a new
    /// edit is made.
    /// </summary>
    private void Remember()
    {
        undo.Push(Snapshot()); redo.Clear();
    }

    public void SaveSession() => Persist();

    /// <summary>
    /// An edit that went straight into the document: it is saved with the session like any other.
    /// </summary>
    private void MarkDirty() => Persist();

    /// <summary>
    /// Used after every edit, undo and redo, so the session file always tracks the live document.
    /// </summary>
    private void Persist()
    {
        LiveRevision++;
        UpdateNextAddress();
        // A failed autosave is only reported in the status line, in place of the caller's next
        // message. The edit already made to the document stays in effect.
        try { SessionStore.Write(localPath, Snapshot()); autosaveFailure = null; }
        catch (Exception ex) { status.Text = autosaveFailure = "No se pudo guardar automáticamente: " + ex.Message; }
    }

    /// <summary>
    /// The current state goes onto redo before the older one is read back. The selection is reset
    /// because it still points at figures of the replaced document.
    /// </summary>
    private void Undo()
    {
        if (undo.Count == 0) return;
        redo.Push(Snapshot()); document = PatchDocument.Read(undo.Pop()); ResetSelection(); SyncAreaInputs(); Persist();
        Refresh("Cambio deshecho.");
    }

    private void Redo()
    {
        if (redo.Count == 0) return;
        undo.Push(Snapshot()); document = PatchDocument.Read(redo.Pop()); ResetSelection(); SyncAreaInputs(); Persist();
        Refresh("Cambio recuperado.");
    }

    /// <summary>
    /// An index of -1 for selectedLed and node means no LED and no node are chosen.
    /// </summary>
    private void ResetSelection()
    {
        SetSelection(System.Array.Empty<VectorFigure>());
        marquee = false;
        rotationReadout = null;
        selectedLed = node = -1; dragging = false; stroke.Clear(); draft = null; nodeTaps.Reset();
    }

    /// <summary>
    /// With nothing selected, the summary shows the figure and LED totals. Otherwise it shows the
    /// figure's name and counts, plus the chosen LED's output and number when that index is in
    /// range.
    /// </summary>
    private void Refresh(string? message = null)
    {
        selection.Text = selected is null
            ? $"{document.Figures.Count} figuras · {document.Figures.Sum(f => f.Leds.Count)} LEDs"
            : $"{selected.Name}\n{selected.Leds.Count} LEDs · {selected.Nodes.Count} nodos" +
              (selectedLed >= 0 && selectedLed < selected.Leds.Count
                  ? $"\nLED {selected.Leds[selectedLed].Output}/{selected.Leds[selectedLed].Number}" : "");
        // The count field is rewritten only when the selected figure or its LED count has changed.
        // syncPixelCount is true only while that text is set from code.
        if (!ReferenceEquals(inspectedFigure, selected) || inspectedCount != (selected?.Leds.Count ?? -1))
        {
            inspectedFigure = selected; inspectedCount = selected?.Leds.Count ?? -1; pixelRevision++;
            syncPixelCount = true;
            figureCount.Text = selected?.Leds.Count.ToString() ?? ""; syncPixelCount = false;
            figureCount.IsEnabled = selected is not null;
        }
        // A pending autosave failure replaces the caller's message once and is then cleared. Blank
        // messages and those that mention "figuras seleccionadas" hide the status line. The matrix
        // popup mirrors the message while it is open.
        if (message is not null) { message = autosaveFailure ?? message; autosaveFailure = null; status.Text = message; status.IsVisible = !message.Contains("figuras seleccionadas") && !string.IsNullOrWhiteSpace(message); if (matrixPopup is not null) matrixPopupStatus.Text = message; }
        RefreshOutputs(); SyncChipSelector(); SyncTextProperties(); UpdateSelectionUi(); SyncProtection();
        SyncMatrixEditor(); SyncObjectProperties(); UpdateResponsiveLayout();
        UpdateGridHint(); canvas.Invalidate();
    }

    /// <summary>
    /// With continuity on, the start field is locked and filled with the next free address on the
    /// selected output. With it off, the user types the start.
    /// </summary>
    private void UpdateNextAddress()
    {
        first.IsEnabled = !continuity.IsToggled;
        if (continuity.IsToggled)
            first.Text = FigureFactory.NextAddress(document, SelectedOutput).ToString();
    }

    /// <summary>
    /// Three cases. In block mode with automatic count, the figure keeps its own LED count. With
    /// manual count, the count field is used. Otherwise the spacing field decides: "2,5" becomes
    /// 2.5 under the invariant culture and goes to CountBySpacing. Any unparsable, non-finite or
    /// non-positive input gives 0, which Address then rejects.
    /// </summary>
    private int DesiredCount(VectorFigure figure)
    {
        if (blockMode && automaticCount.IsToggled) return figure.Leds.Count;
        if (!automaticCount.IsToggled) return int.TryParse(count.Text, out var value) ? value : 0;
        return float.TryParse(spacing.Text?.Replace(',', '.'), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var step) && float.IsFinite(step) && step > 0
            ? FigureFactory.CountBySpacing(figure, step)
            : 0;
    }

    /// <summary>
    /// The last number, start + n - 1, must not exceed the limit. For example, with limit 512 and n
    /// 10, start may be 1 to 503, since 512 + 1 - 10 = 503. The range [start, start + n) must also
    /// be free of other LEDs on the same output.
    /// </summary>
    private bool Address(VectorFigure f, out int start, out int n)
    {
        UpdateNextAddress(); n = DesiredCount(f);
        var limit = OutputCapacity.Limit(document, SelectedOutput);
        if (!int.TryParse(first.Text, out start) || start < 1 || n < 1 || n > limit ||
            start > limit + 1 - n)
        { Refresh($"El trazo excede la salida: máximo {limit} píxeles para este tipo de canales."); return false; }
        var port = SelectedOutput; var rangeStart = start; var rangeEnd = start + n;
        if (document.Figures.SelectMany(a => a.Leds).Any(p => p.Output == port && p.Number >= rangeStart && p.Number < rangeEnd))
        { Refresh("Ese rango físico ya está asignado. Cambia el inicio o la salida."); return false; }
        return true;
    }

    private void Add(VectorFigure f)
    {
        // An empty figure is sampled into cells first, so its LED count is known before it is
        // addressed.
        if (blockMode && automaticCount.IsToggled && f.Leds.Count == 0)
            f = ContourEditing.SampleCells(f);
        if (!Address(f, out var start, out var n)) return;
        // The snapshot is pushed before the figure is checked. Each rejection below pops it again,
        // so a refused figure leaves no undo step and keeps the redo steps.
        undo.Push(Snapshot());
        var output = SelectedOutput;
        // When sampling already produced exactly n LEDs, their positions are kept and only
        // renumbered. Otherwise the list is rebuilt with consecutive numbers; start 5 and n 3 give
        // 5, 6 and 7.
        if (blockMode && automaticCount.IsToggled && f.Leds.Count == n)
        { for (var i = 0; i < n; i++) { f.Leds[i].Output = output; f.Leds[i].Number = start + i; } }
        else
        {
            f.Leds.Clear();
            for (var i = 0; i < n; i++) f.Leds.Add(new LedPoint { Output = output, Number = start + i });
        }
        f.Rebuild();
        // ToCells may replace f, so the later checks and the insertion use the returned figure.
        if (blockMode && !MatrixEditing.ToCells(document, f, out f))
        { undo.Pop(); Refresh("No se puede colocar un LED por celda con esta figura. Reduce la cantidad de LEDs o aumenta el tamaño."); return; }
        if (PatchPlacement.BlockedOverlap(document, new[] { f }))
        { undo.Pop(); Refresh("Los píxeles se superponen con otra figura."); return; }
        // Redo is cleared only once the figure is actually added.
        document.Figures.Add(f); selected = f; redo.Clear();
        selectedLed = node = -1; count.Text = n.ToString(); dragging = false; SetTool(Tool.Select); UpdateNextAddress();
        Persist();
        // The message shows the output followed by the first and last numbers of the new range,
        // e.g. start 1 and n 10 print 1 and 10 after the output.
        Refresh($"Figura creada: {output}{start} → {output}{start + n - 1}. Usa ① para elegir su inicio.");
    }

    private void Reverse()
    {
        if (selected is null) return;
        // Reversal is refused when the figure's LEDs span more than one output.
        if (selected.Leds.Select(p => p.Output).Distinct().Count() != 1)
        { Refresh("El recorrido requiere una sola salida por figura."); return; }
        Remember(); selected.ReverseOrder(); Persist();
        Refresh("Sentido invertido. Las posiciones físicas se mantienen.");
    }

    /// <summary>
    /// Picks the LED nearest the tap. An open figure can start only at one of its two ends; an
    /// interior start must be cut first.
    /// </summary>
    private void StartLedAt(V position)
    {
        var hit = NearestLed(position);
        if (hit.Figure is null) { Refresh("Toca un píxel de la figura."); return; }
        selected = hit.Figure; selectedLed = hit.Led;
        if (!selected.Closed && selectedLed != 0 && selectedLed != selected.Leds.Count - 1)
        { Refresh("Para iniciar en un punto interior, corta primero con ✂. En una línea completa, elige un extremo."); return; }
        if (selected.Leds.Select(p => p.Output).Distinct().Count() != 1)
        { Refresh("El recorrido requiere una sola salida por figura."); return; }
        Remember(); selected.ChooseStart(selectedLed, selected.WiringReversed);
        // The address field shows the chosen LED's number as it is after ChooseStart.
        ledAddress.Text = selected.Leds[selectedLed].Number.ToString();
        Persist(); Refresh("Inicio cambiado: las posiciones se conservan y la numeración sigue el recorrido.");
    }

    /// <summary>
    /// The search radius is 12 screen pixels, converted to document units through Unit. Figures are
    /// scanned from last to first, and only a strictly closer LED replaces the best one, so the
    /// topmost figure wins ties. With no hit the result is (null, -1).
    /// </summary>
    private (VectorFigure? Figure, int Led) NearestLed(V position)
    {
        VectorFigure? figure = null; var led = -1; var best = 12f / Unit;
        foreach (var f in document.Figures.AsEnumerable().Reverse())
            for (var i = 0; i < f.Leds.Count; i++)
            {
                var distance = (new V(f.Leds[i].X, f.Leds[i].Y) - position).Length;
                if (distance < best) { best = distance; figure = f; led = i; }
            }
        return (figure, led);
    }

    private void StepCount(int delta)
    {
        if (selected is null) { Refresh("Selecciona una figura."); return; }
        // An unparsable field falls back to the figure's current LED count. The result is clamped
        // to 1 through PixelsPerOutput.
        var current = int.TryParse(figureCount.Text, out var value) ? value : selected.Leds.Count;
        pixelRevision++; syncPixelCount = true;
        figureCount.Text = Math.Clamp(current + delta, 1, OutputCapacity.PixelsPerOutput).ToString(); syncPixelCount = false; ApplyPixelCount();
    }

    private void ApplyPixelCount()
    {
        if (selectedFigures.Count != 1) { Refresh("Selecciona una sola figura para cambiar su cantidad de píxeles."); return; }
        if (selected is null) { Refresh("Selecciona una figura."); return; }
        if (selected.Matrix is not null) { Refresh("Cambia las filas y columnas en Editar matriz seleccionada."); return; }
        if (!int.TryParse(figureCount.Text, out var requested)) { Refresh("Escribe la cantidad de píxeles."); return; }
        // An unchanged count returns early, so no undo step is recorded.
        if (requested == selected.Leds.Count) return;
        // The snapshot is taken before ChangeCount or Resize runs, but it goes onto undo only if
        // that call succeeds.
        var before = Snapshot();
        if (!(blockMode ? BlockEditing.ChangeCount(document, selected, requested, out var error) : PixelEditing.Resize(document, selected, requested, out error)))
        { Refresh(error); return; }
        undo.Push(before); redo.Clear();
        if (RejectOverlap()) return;
        selectedLed = -1; Persist();
        Refresh($"Figura actualizada: {requested} píxeles. Continuidad recalculada.");
    }

    private void SmoothSelectedNode()
    {
        if (selected?.Locked == true) { Refresh("Desbloquea la figura para editarla."); return; }
        if (selected is null || node < 0) { Refresh("Usa > y selecciona un nodo."); return; }
        Remember(); selected.SmoothNode(node); Persist();
        Refresh("Arrastra los tiradores azules para curvar el contorno.");
    }

    /// <summary>
    /// The snapshot is taken first and pushed only if CutAfterPixel succeeds. If the cut yields a
    /// second figure, it is appended and both pieces are selected; otherwise only the cut figure
    /// is.
    /// </summary>
    private void CutPosition(V position)
    {
        var hit = NearestLed(position);
        if (hit.Figure is null) { Refresh("Toca el LED cuya unión con el siguiente quieres cortar."); return; }
        var before = Snapshot();
        if (!hit.Figure.CutAfterPixel(hit.Led, out var created)) { Refresh("Este LED no tiene un tramo siguiente para cortar."); return; }
        if (created is not null) document.Figures.Add(created);
        undo.Push(before); redo.Clear(); SetSelection(created is null ? new[] { hit.Figure } : new[] { hit.Figure, created });
        Persist(); Refresh("Unión cortada. Los LEDs conservan sus posiciones y direcciones.");
    }

    /// <summary>
    /// The number must lie in 1 to the output's limit and must not already belong to another LED on
    /// the selected output. The LED is also moved to that output.
    /// </summary>
    private void Assign()
    {
        if (selected is null || selectedLed < 0) { Refresh("Selecciona un punto LED con la flecha."); return; }
        var limit = OutputCapacity.Limit(document, SelectedOutput);
        if (!int.TryParse(ledAddress.Text, out var value) || value < 1 || value > limit)
        { Refresh($"Número válido: 1 a {limit}."); return; }
        var led = selected.Leds[selectedLed];
        var port = SelectedOutput;
        if (document.Figures.SelectMany(f => f.Leds).Any(v => !ReferenceEquals(v, led) && v.Output == port && v.Number == value))
        { Refresh("Ese LED ya está asignado."); return; }
        Remember(); led.Number = value; led.Output = port; Persist(); Refresh("Asignación actualizada.");
    }

    /// <summary>
    /// Scale accepts 1 to 1000 percent and rotation −3600 to 3600 degrees; a comma decimal is
    /// accepted. Every selected figure must be unlocked.
    /// </summary>
    private void Transform(bool rotate)
    {
        if (Selection.Count == 0) { Refresh("Selecciona una o varias figuras."); return; }
        if (blockMode && rotate) { Refresh("El giro está desactivado en bloques; puedes cambiar tamaño o aplicar espejo."); return; }
        if (Selection.Any(f => f.Locked)) { Refresh("Desbloquea la figura para transformarla."); return; }
        if (!float.TryParse((rotate ? angle.Text : scale.Text)?.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !float.IsFinite(value) ||
            (rotate ? Math.Abs(value) > 3600 : value < 1 || value > 1000))
        { Refresh("Tamaño: 1 a 1000 %. Giro: −3600 a 3600°."); return; }
        if (blockMode)
        {
            if (Selection.Count != 1)
            { Refresh("Selecciona una figura para cambiar su tamaño en bloques."); return; }
            // Block mode resizes through the width and height fields instead. A 40×20 box at 150 %
            // becomes 60×30, and neither side goes below 1.
            var box = ObjectBox(selected!);
            var width = Math.Max(1, MathF.Round(box.size.X * value / 100)).ToString();
            var height = Math.Max(1, MathF.Round(box.size.Y * value / 100)).ToString();
            shapeWidth.Text = width; shapeHeight.Text = height;
            ApplyObjectProperties();
            return;
        }
        // Scaling moves each point toward or away from the pivot: pivot (10,10), point (20,10) at
        // 50 % gives (15,10). The pivot used is kept in customPivot.
        var center = RotationPivot;
        Remember(); customPivot = center;
        foreach (var f in Selection)
            f.Transform(p => rotate ? SelectionEditing.Rotate(p, center, value) : center + ((p - center) * (value / 100f)));
        if (RejectOverlap()) return;
        Persist(); Refresh("Selección transformada alrededor del punto de giro.");
    }

    private void Half()
    {
        if (selected?.Locked == true) { Refresh("Desbloquea la figura para editarla."); return; }
        if (selected is null || !selected.Closed || selected.Nodes.Count < 4)
        { Refresh("Selecciona un círculo cerrado de al menos cuatro nodos."); return; }
        // Keeps the arc from node 0 to node Count/2; with 8 nodes, that is nodes 0 to 4.
        Remember(); selected.KeepArc(0, selected.Nodes.Count / 2); node = -1; Persist();
        Refresh("Se conservó media figura con todos sus LEDs. Puedes girarla.");
    }

    private void InsertNode()
    {
        if (selected?.Locked == true) { Refresh("Desbloquea la figura para editarla."); return; }
        if (selected is null || node < 0) { Refresh("Con > selecciona un nodo; también puedes hacer doble clic sobre el vector."); return; }
        // A figure is capped at 4000 nodes, and the last node of an open figure has no following
        // segment to split.
        if (selected.Nodes.Count >= 4000 || (!selected.Closed && node == selected.Nodes.Count - 1))
        { Refresh("Selecciona un nodo con un segmento siguiente."); return; }
        Remember(); selected.SplitAfter(node); node++; Persist();
        Refresh("Nodo añadido sin cambiar la curva.");
    }

    private void RemoveNode()
    {
        if (selected?.Locked == true) { Refresh("Desbloquea la figura para editarla."); return; }
        // At least two nodes must remain after the removal.
        if (selected is null || node < 0 || selected.Nodes.Count <= 2) { Refresh("Selecciona un nodo; deben quedar al menos dos."); return; }
        Remember(); selected.Nodes.RemoveAt(node); node = -1; selected.Rebuild(); Persist();
        Refresh("Nodo eliminado.");
    }

    private void ToggleClosed()
    {
        if (selected?.Locked == true) { Refresh("Desbloquea la figura para editarla."); return; }
        if (selected is null) return;
        Remember(); selected.Closed = !selected.Closed; selected.Rebuild();
        Persist(); Refresh();
    }

    /// <summary>
    /// With the node tool and a chosen node, Delete removes that node; in every other case it
    /// deletes the selected figures.
    /// </summary>
    private void Delete()
    {
        if (tool == Tool.Node && node >= 0 && selected is not null) RemoveNode();
        else DeleteSelectedFigures();
    }

    /// <summary>
    /// Locked figures stay in place. The reported count covers only the unlocked figures that were
    /// removed.
    /// </summary>
    private void DeleteSelectedFigures()
    {
        if (Selection.Count == 0) return;
        var unlocked = Selection.Count(f => !f.Locked);
        if (unlocked == 0) { Refresh("Desbloquea las figuras para borrarlas."); return; }
        Remember();
        document.Figures.RemoveAll(f => selectedFigures.Contains(f) && !f.Locked);
        ResetSelection(); Persist();
        Refresh($"{unlocked} figuras eliminadas. Ctrl+Z deshace.");
    }

    /// <summary>
    /// Fits the document inside the canvas minus a 40-pixel margin on each side, then applies zoom.
    /// For example, an 880×480 canvas and a 400×200 document give min(800/400, 400/200) = 2, or 3
    /// at zoom 1.5. The 0.00001 floor keeps World from dividing by zero.
    /// </summary>
    private float Unit => Math.Max(0.00001f, Math.Min(Math.Max(1, (float)canvas.Width - 80) / document.Width,
                                                        Math.Max(1, (float)canvas.Height - 80) / document.Height)) * zoom;
    /// <summary>
    /// Centers the scaled document on the canvas, then shifts it by the pan offset.
    /// </summary>
    private V Origin => new V((float)canvas.Width / 2 - document.Width * Unit / 2,
                             (float)canvas.Height / 2 - document.Height * Unit / 2) + panOffset;
    private V Screen(V p) => Origin + p * Unit;
    /// <summary>
    /// The inverse of Screen: it turns a canvas point into document units.
    /// </summary>
    private V World(PointF p) => (new V(p.X, p.Y) - Origin) * (1f / Unit);

    private (V Min, V Max) FigureBounds() => SelectionEditing.Bounds(Selection);

    /// <summary>
    /// The selection bounds are padded by 16 screen pixels. The corners run from the min corner
    /// around to the max corner. The rotate handle sits 30 pixels above the top edge, centered.
    /// </summary>
    private (V[] Corners, V Rotate) Handles()
    {
        var (min, max) = FigureBounds();
        var pad = 16f / Unit;
        min -= new V(pad, pad);
        max += new V(pad, pad);
        return ([min, new V(max.X, min.Y), max, new V(min.X, max.Y)],
            new V((min.X + max.X) / 2, min.Y - 30 / Unit));
    }

    /// <summary>
    /// The topmost figure is tested first. In block mode with the Select tool, a point within 6
    /// pixels of a figure's bounding box counts as a hit. Otherwise the point must lie within 15
    /// screen pixels of the outline.
    /// </summary>
    private VectorFigure? Hit(V p) => document.Figures.AsEnumerable().Reverse().FirstOrDefault(f =>
    {
        if (blockMode && tool == Tool.Select)
        {
            var (min, max) = SelectionEditing.Bounds(new[] { f }); var pad = 6f / Unit;
            if (p.X >= min.X - pad && p.X <= max.X + pad && p.Y >= min.Y - pad && p.Y <= max.Y + pad) return true;
        }
        f.NearestFraction(p, out var distance); return distance < 15 / Unit;
    });
}

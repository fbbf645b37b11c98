/*
 * Turns pointer input on the canvas into editing actions and also handles opening and saving files
 * and the matrix target pickers. Start, Move and End form one press, drag and release cycle. The
 * shared tool, handle, dragging, changed and dragBefore fields carry state between those three
 * calls, and Cancel can abort the cycle. A drag that changes geometry first saves a Snapshot in
 * dragBefore; End pushes it onto undo, while an overlap, a pinch or Cancel reloads the document
 * from it. The matrix pickers raise events on one another, so the syncingMatrixTarget flag stops
 * their handlers from re-entering while a value is set from code.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace parcheo;

public partial class MainPage
{
    /// <summary>
    /// Resolves a node-tool press in priority order: a double tap adds or picks a node on the hit
    /// outline, then a handle of the selected figure, then the nearest node of any figure, and
    /// finally a segment of the hit figure to bend. Each branch that starts a drag takes the
    /// Snapshot before setting dragging, so End can push it onto undo.
    /// </summary>
    void BeginNodeEdit(V position)
    {
        if (Hit(position)?.Locked == true || selected?.Locked == true)
        { Refresh("Desbloquea la figura para editar sus nodos."); return; }
        // nodeTaps receives the position, the current tick count and an 8/Unit distance, so the
        // double-tap tolerance scales with Unit.
        if (nodeTaps.Press(position, Environment.TickCount64, 8f / Unit))
        {
            var figure = Hit(position);
            if (figure == null)
            {
                Refresh("Haz doble clic sobre el contorno del vector."); return;
            }
            selected = figure;
            selectedLed = -1;
            dragBefore = Snapshot();
            var before = figure.Nodes.Count;
            // A negative index means no node was added or picked; the message shown treats this as
            // the node limit.
            node = figure.AddNodeAt(position);
            if (node < 0)
            {
                Refresh("Se alcanzó el límite de nodos."); return;
            }
            // AddNodeAt can return an existing node, so changed is true only when the node count
            // actually grew.
            changed = figure.Nodes.Count != before;
            dragging = true;
            Refresh(changed ? "Nodo añadido. Arrástralo para modificar la figura." : "Nodo seleccionado. Arrástralo o pulsa Curvar nodo.");
            return;
        }
        if (selected != null)
        {
            // The selected figure's own nodes and tangent handles take priority over the
            // nearest-node search below.
            var hitHandle = selected.HitControl(position, 14f / Unit, node);
            if (hitHandle.Node >= 0)
            {
                node = hitHandle.Node;
                handle = hitHandle.Handle;
                selectedLed = -1;
                dragBefore = Snapshot();
                dragging = true;
                Refresh("Arrastra el nodo o su tirador para dar forma.");
                return;
            }
        }
        VectorFigure nearestFigure = null;
        var nearestNode = -1;
        var nearest = 14f / Unit;
        // Figures are scanned in reverse, and the comparison is strict, so on equal distance the
        // figure later in the list keeps the node.
        foreach (var item in document.Figures.AsEnumerable().Reverse())
        {
            for (var i = 0; i < item.Nodes.Count; i++)
            {
                var distance = (item.Nodes[i].Position - position).Length;
                if (distance < nearest)
                { nearest = distance; nearestFigure = item; nearestNode = i; }
            }
        }
        if (nearestFigure != null)
        {
            selected = nearestFigure; selectedLed = -1; node = nearestNode; handle = 0;
            dragBefore = Snapshot(); dragging = true; Refresh("Nodo seleccionado. Arrastra para editar."); return;
        }
        selected = Hit(position);
        selectedLed = node = -1;
        if (selected != null)
        {
            (bendSegment, bendT, _) = selected.ClosestSegment(position);
            handle = 6;
            dragBefore = Snapshot();
            dragging = true;
        }
        Refresh(selected == null ? "Selecciona un vector con >." : "Arrastra el tramo para curvarlo. Doble clic añade un nodo; sus tiradores ajustan la curva.");
    }

    /// <summary>
    /// Returns true while a pinch is active. With fewer than two points it returns the current
    /// touchZoom, so single-finger events after a pinch are ignored until End clears the flag. The
    /// first two-point event rolls back any changed drag from dragBefore and clears drag, marquee
    /// and draft state.
    /// </summary>
    bool UpdateTouchZoom(PointF[] points)
    {
        if (points.Length < 2) return touchZoom;
        var a = new V(points[0].X, points[0].Y);
        var b = new V(points[1].X, points[1].Y);
        var center = (a + b) * .5f;
        var distance = (a - b).Length;
        if (!touchZoom)
        {
            if (dragging && changed && dragBefore != null)
            {
                document = PatchDocument.Read(dragBefore);
                ResetSelection();
            }
            dragBefore = null;
            changed = false;
            dragCopies.Clear();
            touchZoom = true;
            dragging = false;
            marquee = false;
            draft = null;
            // MathF.Max(1, …) keeps the stored distance at least 1 when both fingers meet, so the
            // zoom ratio below never divides by zero.
            touchDistance = MathF.Max(1, distance);
            touchCenter = center;
            return true;
        }
        // The world point under the previous centre is taken before zoom changes. Adding center
        // minus its new screen position keeps that point under the fingers.
        var before = World(new PointF(touchCenter.X, touchCenter.Y));
        // Zoom scales by the change in finger spread, clamped to .05–100; for example, fingers
        // moving from 100 to 150 pixels apart at zoom 2 give zoom 3.
        zoom = Math.Clamp(zoom * distance / MathF.Max(1, touchDistance), .05f, 100f);
        panOffset += center - Screen(before);
        touchDistance = MathF.Max(1, distance);
        touchCenter = center;
        Refresh();
        return true;
    }

    void Start(PointF[] points)
    {
        if (UpdateTouchZoom(points)) return;
        // Touch zoom, mouse panning and a held middle button all take the press before any tool
        // sees it.
        if (points.Length == 0 || mousePanning || MiddleMouseDown()) return;
        FocusEditor();
        last = World(points[0]);
        lastCanvasPointer = last;
        // A pending paste takes the whole press: the items are placed at the pointer and no drag
        // starts.
        if (pendingPaste != null)
        {
            PlacePending(last);
            return;
        }
        pressPoint = last;
        changed = false;
        handle = 0;
        dragging = false;
        dragBefore = null;
        rotationReadout = null;
        if (tool is Tool.Circle or Tool.Ellipse or Tool.Line)
        {
            // In block mode the start point of a shape is snapped, and Move snaps the end point
            // the same way.
            drawStart = blockMode ? LayoutEditing.Snap(last) : last;
            draft = null;
            dragging = true;
            Refresh();
            return;
        }
        if (tool == Tool.StartLed)
        {
            StartLedAt(last);
            return;
        }
        if (tool == Tool.Cut)
        {
            CutPosition(last);
            return;
        }
        if (tool == Tool.Node)
        {
            BeginNodeEdit(last);
            return;
        }
        if (tool == Tool.Pencil)
        {
            stroke.Clear();
            stroke.Add(last);
            dragging = true;
            Refresh();
            return;
        }
        var addSelection = KeyboardShift() || multiSelect.IsToggled;
        // Transform handles are tested only for a non-additive press on an unlocked selection. The
        // pivot (10) wins over the rotate knob (14), which wins over the corners (12). Block mode
        // disables the pivot and rotate knob and allows a corner resize only for a single figure.
        if (Selection.Count > 0 && !addSelection && !Selection.Any(f => f.Locked))
        {
            var handles = Handles();
            if (!blockMode && (last - RotationPivot).Length < 10 / Unit) handle = 5;
            else if (!blockMode && (last - handles.Rotate).Length < 14 / Unit) handle = 4;
            else if ((!blockMode || Selection.Count == 1) && handles.Corners.Any(p => (p - last).Length < 12 / Unit)) { handle = 3; resizeCorner = Array.FindIndex(handles.Corners, p => (p - last).Length < 12 / Unit); }
            if (handle != 0)
            {
                CaptureSelectionDrag();
                // A resize scales about the opposite corner; dragging corner 1 scales about corner
                // 3. Rotation and pivot drags use RotationPivot.
                pivot = handle == 3 ? handles.Corners[(resizeCorner + 2) % 4] : RotationPivot;
                dragStart = last;
                if (handle != 3) customPivot = pivot;
                dragging = true; Refresh(); return;
            }
        }
        var hit = Hit(last);
        selectedLed = node = -1;
        if (hit == null)
        {
            marquee = true;
            marqueeStart = marqueeEnd = last;
            // marqueeBase keeps the selection that existed before the marquee, so Move can add to
            // it and Cancel can restore it.
            marqueeBase = addSelection ? new(selectedFigures) : new HashSet<VectorFigure>();
            if (!addSelection) SetSelection(Array.Empty<VectorFigure>());
            Refresh(); return;
        }
        if (addSelection)
        {
            var next = new HashSet<VectorFigure>(selectedFigures);
            // Grouped figures toggle together. Whether the group is removed or added depends only
            // on whether the clicked figure was already selected.
            var related = hit.GroupId == null ? new[] { hit } : document.Figures.Where(f => f.GroupId == hit.GroupId).ToArray();
            if (next.Contains(hit)) next.ExceptWith(related); else next.UnionWith(related);
            SetSelection(next);
            Refresh(); return;
        }
        // Clicking an already selected figure keeps the whole selection, so the drag moves all of
        // it, and only makes that figure primary.
        if (!selectedFigures.Contains(hit)) SetSelection(new[] { hit });
        else primary = hit;
        if (selectedFigures.Count == 1)
        {
            // Picks the nearest LED of the single selected figure within 10/Unit, or -1 if none is
            // that close. The chosen LED's number and output are then shown in the address and
            // output fields.
            selectedLed = hit.Leds.Select((p, i) => (i, distance: (new V(p.X, p.Y) - last).Length))
                .Where(p => p.distance < 10 / Unit).OrderBy(p => p.distance).Select(p => p.i).DefaultIfEmpty(-1).First();
            if (selectedLed >= 0)
            {
                ledAddress.Text = hit.Leds[selectedLed].Number.ToString();
                output.SelectedItem = PortLabel(hit.Leds[selectedLed].Output);
            }
        }
        // Locked figures can still be selected, but the press stops before a drag is captured.
        if (Selection.Any(f => f.Locked)) { Refresh("Desbloquea la selección con el candado para moverla."); return; }
        CaptureSelectionDrag();
        dragging = true; Refresh();
    }

    void Move(PointF[] points)
    {
        if (UpdateTouchZoom(points)) return;
        if (points.Length == 0 || mousePanning || MiddleMouseDown()) return;
        var position = World(points[0]);
        if (marquee)
        {
            marqueeEnd = position;
            // The marquee selection is rebuilt from marqueeBase on every move, so shrinking the
            // rectangle drops figures again.
            SetSelection(marqueeBase.Concat(document.Figures.Where(f => SelectionEditing.Intersects(f, marqueeStart, marqueeEnd))));
            Refresh(); return;
        }
        if (!dragging) return;
        if (handle == 5)
        {
            customPivot = position;
            last = position; Refresh("Punto de giro movido."); return;
        }
        // Moving more than 3/Unit from the press point resets nodeTaps, so a drag is not counted
        // as half of a double tap.
        if (tool == Tool.Node && (position - pressPoint).Length > 3 / Unit) nodeTaps.Reset();
        if (tool is Tool.Circle or Tool.Ellipse or Tool.Line)
        {
            var end = blockMode ? LayoutEditing.Snap(position) : position;
            draft = tool == Tool.Line
                ? FigureFactory.FromDrag(drawStart, end)
                : ContourEditing.DrawEllipse(drawStart, end, tool == Tool.Circle || KeyboardAlt(), KeyboardAlt());
            if (blockMode && automaticCount.IsToggled) draft = ContourEditing.SampleCells(draft);
            var desired = DesiredCount(draft);
            // LED numbering continues from the output's next address when continuity is on.
            // Otherwise it uses the number in the first field, or 1 if that text does not parse.
            var number = continuity.IsToggled ? FigureFactory.NextAddress(document, SelectedOutput) : int.TryParse(first.Text, out var manual) ? manual : 1;
            if (!blockMode || !automaticCount.IsToggled)
                for (var i = 0; i < Math.Min(1025, Math.Max(0, desired)); i++) draft.Leds.Add(new LedPoint { Output = SelectedOutput, Number = number + i });
            draft.Rebuild();
            Refresh($"Vista previa: {desired} LEDs · {(desired > OutputCapacity.PixelsPerOutput ? "aumenta la separación o reduce la figura" : "suelta para colocar")}");
            return;
        }
        if (tool == Tool.Pencil)
        {
            // The pencil records a point only after it has moved more than 4/Unit from the last
            // one, and keeps at most 2000 points.
            if ((position - stroke[^1]).Length > 4 / Unit && stroke.Count < 2000) stroke.Add(position);
            Refresh();
            return;
        }
        if (selected == null || Selection.Any(f => f.Locked)) return;
        var delta = position - last;
        if (delta.Length < .001f) return;
        // A plain Select drag (handle below 3) uses MoveSelectionFast and skips the overlap check
        // below.
        if (tool == Tool.Select && handle < 3)
        {
            MoveSelectionFast(position);
            return;
        }
        // Clones of the geometry before this step, used to undo it if the step causes a blocked
        // overlap.
        var beforeMove = Selection.ToDictionary(f => f, ContourEditing.Clone);
        var beforePivot = customPivot;
        if (handle == 6 && tool == Tool.Node) selected.Bend(bendSegment, bendT, delta);
        else if (blockMode && handle == 3) { DragBlockSize(position); return; }
        else if (handle >= 3 && dragCopies.Count > 0)
        {
            // With Alt, both axes use one factor, the ratio of distances to the pivot. Without it,
            // each axis uses its own ratio of offsets. Denominators under .01 are replaced by .01,
            // and results are clamped to .02–20, so a drag past the pivot does not mirror the
            // figure. For example, pivot x 0, start x 10, pointer x 25 gives factorX 2.5.
            var factorX = KeyboardAlt()
                ? Math.Clamp((position - pivot).Length / Math.Max(.01f, (dragStart - pivot).Length), .02f, 20)
                : Math.Clamp((position.X - pivot.X) / (Math.Abs(dragStart.X - pivot.X) < .01f ? .01f : dragStart.X - pivot.X), .02f, 20);
            var factorY = KeyboardAlt()
                ? Math.Clamp((position - pivot).Length / Math.Max(.01f, (dragStart - pivot).Length), .02f, 20)
                : Math.Clamp((position.Y - pivot.Y) / (Math.Abs(dragStart.Y - pivot.Y) < .01f ? .01f : dragStart.Y - pivot.Y), .02f, 20);
            var degrees = MathF.Atan2(position.Y - pivot.Y, position.X - pivot.X) - MathF.Atan2(dragStart.Y - pivot.Y, dragStart.X - pivot.X);
            degrees = degrees * 180 / MathF.PI;
            // Shift snaps rotation to 15° steps; 22° becomes 15°.
            if (KeyboardShift() && handle == 4) degrees = MathF.Round(degrees / 15) * 15;
            V Transform(V value)
            {
                if (handle == 4)
                {
                    var offset = value - pivot;
                    var radians = degrees * MathF.PI / 180;
                    return pivot + new V(offset.X * MathF.Cos(radians) - offset.Y * MathF.Sin(radians), offset.X * MathF.Sin(radians) + offset.Y * MathF.Cos(radians));
                }
                return new V(pivot.X + (value.X - pivot.X) * factorX, pivot.Y + (value.Y - pivot.Y) * factorY);
            }
            // Every move transforms from the original copies in dragCopies rather than from the
            // current shape, so repeated steps do not build up error.
            foreach (var pair in dragCopies)
            {
                var figure = pair.Key;
                var origin = pair.Value;
                for (var i = 0; i < figure.Nodes.Count; i++)
                {
                    var node = figure.Nodes[i];
                    var source = origin.Nodes[i];
                    node.Position = Transform(source.Position);
                    node.Incoming = Transform(source.Incoming);
                    node.Outgoing = Transform(source.Outgoing);
                }
                figure.Matrix = origin.Matrix?.Copy();
                figure.Matrix?.Transform(Transform);
                figure.Rebuild();
            }
            if (handle == 4) rotationReadout = degrees;
        }
        else if (tool == Tool.Node && node >= 0)
        {
            var value = selected.Nodes[node];
            // handle 1 or 2 moves one tangent of the node; linkedTangents decides whether the
            // opposite tangent follows.
            if (handle is 1 or 2) selected.MoveTangent(node, handle == 1, position, linkedTangents.IsToggled);
            else
            {
                value.Position += delta;
                value.Incoming += delta;
                value.Outgoing += delta;
            }
            selected.Rebuild();
        }
        else if (blockMode && tool == Tool.Select && dragCopies.Count > 0) MoveBlocks(position);
        else
        {
            // Any other drag translates the selection, and a custom pivot moves with it.
            foreach (var figure in Selection) figure.Transform(v => v + delta);
            if (customPivot is { } moved) customPivot = moved + delta;
        }
        // When the result overlaps in a blocked way, geometry and pivot are restored. last is left
        // unchanged, so the next delta is still measured from the last accepted position.
        if (PatchPlacement.BlockedOverlap(document, Selection, Selection))
        {
            foreach (var pair in beforeMove) MatrixEditing.CopyGeometry(pair.Key, pair.Value);
            customPivot = beforePivot;
            canvas.Invalidate();
            return;
        }
        last = position;
        changed = true;
        Refresh();
    }

    void End()
    {
        // Once the press ends the pointer is no longer known to be over the canvas.
        lastCanvasPointer = null;
        // A pending fast move is applied first, so the checks below see the final positions.
        FlushDragMove();
        if (touchZoom)
        {
            touchZoom = false;
            dragging = false;
            Refresh();
            return;
        }
        if (mousePanning || MiddleMouseDown()) return;
        if (marquee)
        {
            marquee = false;
            Refresh($"{Selection.Count} figuras seleccionadas.");
            return;
        }
        if ((tool is Tool.Circle or Tool.Ellipse or Tool.Line) && dragging)
        {
            var drawnFigure = draft;
            draft = null;
            dragging = false;
            // Shapes whose path length times Unit is 8 or less count as clicks and are discarded.
            if (drawnFigure != null && drawnFigure.PathLength() * Unit > 8) Add(drawnFigure);
            else Refresh("Haz clic y arrastra para dar tamaño a la figura.");
            Refresh();
            return;
        }
        if (tool == Tool.Pencil && dragging)
        {
            // A stroke is kept only when its width plus height is over 10.
            if (stroke.Count >= 2 && stroke.Max(p => p.X) - stroke.Min(p => p.X) + stroke.Max(p => p.Y) - stroke.Min(p => p.Y) > 10)
            {
                var figure = new VectorFigure { Name = "Trazo libre" };
                var result = new List<V> { stroke[0] };
                // Keeps interior points only when they are more than 12/Unit from the last kept
                // point. The first and last points are always kept.
                for (var i = 1; i < stroke.Count - 1; i++)
                    if ((stroke[i] - result[^1]).Length > 12 / Unit) result.Add(stroke[i]);
                result.Add(stroke[^1]);
                foreach (var point in result) figure.Nodes.Add(Anchor.At(point));
                Add(figure);
            }
            else
            {
                Refresh("Dibuja un trazo más largo.");
            }
            stroke.Clear();
        }
        else if (dragging && changed && dragBefore != null)
        {
            // A final overlap check reloads the whole document from dragBefore instead of
            // recording the drag in undo.
            if (PatchPlacement.BlockedOverlap(document, Selection, Selection))
            {
                document = PatchDocument.Read(dragBefore);
                ResetSelection();
                dragging = false;
                dragCopies.Clear();
                dragBefore = null;
                rotationReadout = null;
                Refresh("Movimiento cancelado: los píxeles se superponen.");
                return;
            }
            // A node-tool edit sets the figure's Matrix to null.
            if (tool == Tool.Node && selected != null) selected.Matrix = null;
            undo.Push(dragBefore);
            redo.Clear();
            Persist();
        }
        dragging = false;
        dragCopies.Clear();
        dragBefore = null; rotationReadout = null;
        Refresh();
    }

    void Cancel()
    {
        pendingDragPoint = null;
        touchZoom = false;
        pendingPaste = null;
        if (marquee) { SetSelection(marqueeBase); marquee = false; }
        // Drawing tools never change the document during a drag, so only other drags are rolled
        // back from dragBefore.
        if (dragging && tool != Tool.Pencil && tool != Tool.Circle && tool != Tool.Ellipse && tool != Tool.Line && dragBefore != null && changed)
        {
            document = PatchDocument.Read(dragBefore);
            ResetSelection();
        }
        // A pivot drag restores the pivot that existed before the drag.
        if (handle == 5) customPivot = pivotBeforeDrag;
        dragging = false;
        stroke.Clear();
        draft = null;
        rotationReadout = null;
        dragCopies.Clear();
        Refresh();
    }

    async Task Save()
    {
        // fileBusy stops a second save or open from starting while one is still running.
        if (fileBusy) return;
        fileBusy = true;
        try { await SaveCore(false); }
        finally { fileBusy = false; }
    }

    async Task Open()
    {
        if (fileBusy) return;
        fileBusy = true;
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Abrir parcheo .xrcn, .pxrc o JSON anterior",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".xrcn", ".pxrc", ".json" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.data" } },
                    { DevicePlatform.iOS, new[] { "public.data" } },
                    { DevicePlatform.Android, new[] { "application/octet-stream", "application/json", "*/*" } }
                })
            });
            if (file == null) return;
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream);
            // The file is parsed before confirmation, so an unreadable file reports its error
            // without asking to discard changes.
            var loaded = PatchDocument.Read(await reader.ReadToEndAsync());
            if (!await ConfirmDocumentChange()) return;
            document = loaded;
            currentFile = file.FullPath;
            // The loaded document starts with empty undo and redo, reset zoom and pan, and a new
            // saved snapshot as its baseline for later change checks.
            undo.Clear(); redo.Clear(); ResetSelection(); SyncAreaInputs(); zoom = 1; panOffset = new V(0, 0); savedSnapshot = Snapshot(); Persist();
            Refresh("Parcheo abierto.");
        }
        catch (Exception e) { Refresh("No se pudo abrir: " + e.Message); }
        finally { fileBusy = false; }
    }

    async Task Export() { await SaveAs(); }

    /// <summary>
    /// Falls back to the main output picker when the matrix picker has no selection. The index is
    /// clamped to whichever is smaller, the document's or the device's output count.
    /// </summary>
    int MatrixOutputIndex => Math.Clamp(
        matrixOutput.SelectedIndex >= 0 ? matrixOutput.SelectedIndex : output.SelectedIndex,
        0, Math.Min(document.OutputCount, DeviceBinding.OutputCount) - 1);
    /// <summary>
    /// Index 0 gives "A" and index 2 gives "C".
    /// </summary>
    string MatrixOutputName => ((char)('A' + MatrixOutputIndex)).ToString();

    PixelOutputSettings MatrixSettings() => new()
    {
        ChipType = matrixChip.SelectedItem as string ?? "Sin especificar",
        ColorOrder = matrixOrder.SelectedItem as string ?? "RGB",
        MonoChannel = Math.Clamp(matrixMono.SelectedIndex + 1, 1, 3)
    };

    void BuildMatrixTarget()
    {
        matrixChip.ItemsSource = chipType.ItemsSource.Cast<string>().ToList();
        matrixPanel.Children.Add(Field("Salida", matrixOutput));
        matrixPanel.Children.Add(Field("Tipo de chip", matrixChip));
        matrixOrderField = Field("Canales / combinación", matrixOrder);
        matrixMonoField = Field("Canal DMX mono", matrixMono);
        matrixPanel.Children.Add(matrixOrderField);
        matrixPanel.Children.Add(matrixMonoField);
        matrixPanel.Children.Add(Text("El tipo de chip se aplica a toda la salida al colocar la matriz.", 11));

        // Each handler returns early while syncingMatrixTarget is set, so filling the pickers from
        // code does not reload or refit.
        matrixOutput.SelectedIndexChanged += (_, _) => { if (!syncingMatrixTarget) LoadMatrixTarget(); };
        matrixChip.SelectedIndexChanged += (_, _) =>
        {
            if (syncingMatrixTarget) return;
            SetMatrixOrders(matrixOrder.SelectedItem as string ?? "RGB");
            UpdateMatrixFit();
        };
        matrixOrder.SelectedIndexChanged += (_, _) => { if (!syncingMatrixTarget) UpdateMatrixFit(); };
        matrixMono.SelectedIndexChanged += (_, _) => { if (!syncingMatrixTarget) UpdateMatrixFit(); };
        ResetMatrixTarget();
    }

    void ResetMatrixTarget()
    {
        syncingMatrixTarget = true;
        // The flag is cleared before LoadMatrixTarget, because that method sets and clears the
        // flag itself.
        matrixOutput.ItemsSource = OutputCapacity.Names(Math.Min(document.OutputCount, DeviceBinding.OutputCount)).Select(PortLabel).ToList();
        matrixOutput.SelectedIndex = Math.Clamp(output.SelectedIndex, 0, matrixOutput.ItemsSource.Count - 1);
        syncingMatrixTarget = false;
        LoadMatrixTarget();
    }

    void LoadMatrixTarget()
    {
        // Outputs missing from document.Outputs use the document-wide chip type and colour order.
        var settings = MatrixOutputIndex < document.Outputs.Count
            ? document.Outputs[MatrixOutputIndex]
            : new PixelOutputSettings { ChipType = document.ChipType, ColorOrder = document.ColorOrder };
        syncingMatrixTarget = true;
        // A chip type that is not in the list falls back to "Sin especificar".
        matrixChip.SelectedItem = matrixChip.ItemsSource.Contains(settings.ChipType) ? settings.ChipType : "Sin especificar";
        matrixMono.SelectedIndex = Math.Clamp(settings.MonoChannel - 1, 0, 2);
        syncingMatrixTarget = false;
        SetMatrixOrders(settings.ColorOrder);
        UpdateMatrixFit();
    }

    void SetMatrixOrders(string preferred)
    {
        syncingMatrixTarget = true;
        var chip = matrixChip.SelectedItem as string ?? "Sin especificar";
        // UCS2904 and WS2814 use 4 channels, UCS2905 uses 5, and all other chips use 3.
        var channels = chip is "UCS2904" or "WS2814" ? 4 : chip == "UCS2905" ? 5 : 3;
        matrixOrder.ItemsSource = chip == "DMX512"
            ? new List<string> { "RGB", "RGBW", "RGBWW" }
            : chip == "SK6812"
            ? PixelOrders.For(3).Concat(PixelOrders.For(4)).ToList()
            : PixelOrders.For(channels);
        // The preferred order is kept when the new list contains it; otherwise the first entry is
        // selected.
        matrixOrder.SelectedItem = matrixOrder.ItemsSource.Contains(preferred) ? preferred : matrixOrder.ItemsSource[0];
        if (matrixOrderField != null) matrixOrderField.IsVisible = chip != "DMX mono";
        if (matrixMonoField != null) matrixMonoField.IsVisible = chip == "DMX mono";
        syncingMatrixTarget = false;
    }
}

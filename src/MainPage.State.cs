using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace parcheo;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Corner being dragged in DragBlockSize: 0 top-left, 1 top-right, 2 bottom-right, 3
    /// bottom-left.
    /// </summary>
    int resizeCorner;
    bool syncMatrixEditor;
    /// <summary>
    /// Bumped on every sync and keystroke so stale delayed edits can tell they are outdated.
    /// </summary>
    int matrixEditRevision;
    bool syncingChip;
    View? dmxTypeField;
    View? dmxMonoField;
    View? colorOrderField;
    V? lastCanvasPointer;
    PatchDocument? pendingPaste;
    HorizontalStackLayout primaryTools;
    VectorFigure? primary;
    Button? copyButton;
    Button? pasteButton;
    Button? deleteButton;
    Button? cutButton;
    bool marquee;
    V marqueeStart;
    V marqueeEnd;
    V? customPivot;
    float? rotationReadout;
    bool fileBusy;
    const string ClipboardPrefix = "PARCHEO-FIGURES-V1\n";
    V? pivotBeforeDrag;
#if WINDOWS
    Microsoft.UI.Xaml.UIElement? keyboardRoot;
    readonly List<Microsoft.UI.Xaml.Input.KeyboardAccelerator> accelerators = new();
#endif
    V panOffset;
    V previousMouse;
    bool mousePanning;
#if WINDOWS
    Microsoft.UI.Xaml.UIElement? mouseCanvas;
#endif
    DragCollisionIndex? dragCollision;
    (V min, V max) dragBounds;
    V dragTranslation;
    List<(VectorFigure, LedPoint)>? dragWireOrder;
    PointF? pendingDragPoint;
    bool dragFrameScheduled;
    bool blockMode;
    bool syncPixelCount;
    int pixelRevision;
    bool compactProjectPanel;
    Button? compactProjectButton;
    Button? blocksButton;
    Button? gridButton;
    Button? propertiesButton;
    Grid? responsiveWorkspace;
    ScrollView? responsiveRail;
    ScrollView? responsiveInspector;
    bool libraryBusy;
    LibraryItem? displayedLibraryItem;
    int bendSegment;
    float bendT;
    VectorFigure? draft;
    V drawStart;
    VectorFigure? inspectedFigure;
    V pressPoint;
    int handle;
    bool dragging;
    bool changed;
    V last;
    Tool tool;
    V pivot;
    V dragStart;
    string? dragBefore;
    bool touchZoom;
    float touchDistance;
    V touchCenter;
    View? matrixOrderField;
    View? matrixMonoField;
    bool syncingMatrixTarget;
    bool syncOutputs;
    bool suppressAreaChanges;
    int areaRevision;
    Button? matrixBlocksButton;
    int matrixStartPosition;
    bool placingMatrix;
    ContentPage? matrixPopup;
    bool updatingPreview;
    bool syncingFigureOutput;
    int toolIndex;
    int propertiesRevision;
    bool syncingProperties;
    Button? rulersButton;
    bool syncingProtection;
    bool desktopFilesReady;
    bool shapePopupOpen;
    string? autosaveFailure;
    bool textPopupOpen;
    /// <summary>
    /// Win32 shell notification, used to tell the shell that file associations changed.
    /// </summary>
#if WINDOWS
    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
    static extern void NotifyAssociationChanged(uint eventId, uint flags, nint item1, nint item2);
#endif
    /// <summary>
    /// Resizes the one dragged block figure by whole cells. resizeCorner 0 and 3 move the left edge
    /// and 1 and 2 the right; 0 and 1 move the top and 2 and 3 the bottom. Right and bottom are
    /// exclusive, hence the +1 after flooring. Each edge is clamped so at least one cell remains
    /// inside the document area. With Alt held, the aspect ratio is kept and the opposite corner
    /// stays fixed. The scale is the larger of the two axis ratios, capped by the room between that
    /// anchor and the area edge. For example, a 4×2 block dragged to 6×2 gives max(1.5, 1) = 1.5,
    /// so it becomes 6×3.
    /// </summary>
    void DragBlockSize(V position) { if (selected == null || dragCopies.Count != 1) { return; } var oldFigure = ContourEditing.Clone(selected); var block = dragCopies.Values.First(); var bounds = SelectionEditing.Bounds([block]); float x = MathF.Floor(bounds.Item1.X), y = MathF.Floor(bounds.Item1.Y), right = MathF.Floor(bounds.Item2.X) + 1, bottom = MathF.Floor(bounds.Item2.Y) + 1; var delta = LayoutEditing.Snap(position - pressPoint, 1); if (resizeCorner is 0 or 3) { x = Math.Clamp(x + delta.X, 0, right - 1); } else { right = Math.Clamp(right + delta.X, x + 1, document.Width); } if (resizeCorner is 0 or 1) { y = Math.Clamp(y + delta.Y, 0, bottom - 1); } else { bottom = Math.Clamp(bottom + delta.Y, y + 1, document.Height); } if (KeyboardAlt()) { float width = MathF.Floor(bounds.Item2.X) + 1 - MathF.Floor(bounds.Item1.X), height = MathF.Floor(bounds.Item2.Y) + 1 - MathF.Floor(bounds.Item1.Y); float fixedRight = resizeCorner is 0 or 3 ? MathF.Floor(bounds.Item2.X) + 1 : MathF.Floor(bounds.Item1.X), fixedBottom = resizeCorner is 0 or 1 ? MathF.Floor(bounds.Item2.Y) + 1 : MathF.Floor(bounds.Item1.Y); float fixedLeft = resizeCorner is 0 or 3 ? fixedRight : document.Width - fixedRight; float fixedTop = resizeCorner is 0 or 1 ? fixedBottom : document.Height - fixedBottom; float scale = Math.Min(Math.Max((right - x) / width, (bottom - y) / height), Math.Min(fixedLeft / width, fixedTop / height)); float w = Math.Max(1, MathF.Round(width * scale)), h = Math.Max(1, MathF.Round(height * scale)); x = resizeCorner is 0 or 3 ? fixedRight - w : fixedRight; y = resizeCorner is 0 or 1 ? fixedBottom - h : fixedBottom; right = x + w; bottom = y + h; }
        // On overlap the geometry is copied back from the clone taken before the resize, so a
        // blocked drag leaves the figure as it was and reports nothing.
        if (ContourEditing.SetBounds(document, selected, x, y, right - x, bottom - y, true, out var failure)) { if (PatchPlacement.BlockedOverlap(document, [selected], [selected])) { MatrixEditing.CopyGeometry(selected, oldFigure); canvas.Invalidate(); return; } changed = true; last = position; Refresh($"Tamaño: {right - x:0} × {bottom - y:0} celdas."); } else { Refresh(failure); } }
void BuildMatrixEditor(VerticalStackLayout inspector){inspector.Children.Add(matrixEditor);matrixEditor.Children.Add(Heading("EDITAR MATRIZ SELECCIONADA"));matrixEditor.Children.Add(Field("Columnas",editMatrixColumns));matrixEditor.Children.Add(Field("Filas",editMatrixRows));matrixEditor.Children.Add(Field("Recorrido",editMatrixRoute));matrixEditor.Children.Add(Field("Dirección",editMatrixAxis));matrixEditor.Children.Add(Text("Los cambios se aplican al escribir. En bloques, cada LED ocupa una celda.",11));
    editMatrixColumns.TextChanged+=(_,_)=>QueueMatrixEdit();editMatrixRows.TextChanged+=(_,_)=>QueueMatrixEdit();
    // Leaving a field or changing a picker applies at once, without the typing delay.
    editMatrixColumns.Unfocused+=(_,_)=>ApplyMatrixEdit();editMatrixRows.Unfocused+=(_,_)=>ApplyMatrixEdit();editMatrixRoute.SelectedIndexChanged+=(_,_)=>ApplyMatrixEdit();editMatrixAxis.SelectedIndexChanged+=(_,_)=>ApplyMatrixEdit();}
/// <summary>
/// The key covers figure index and matrix settings. An unchanged key skips rewriting the entries,
/// so text being typed is not overwritten. Raising the revision discards any queued edit. The key
/// is cleared when hidden so the next show always rewrites.
/// </summary>
void SyncMatrixEditor(){if(selected!=null&&selected.Matrix==null)MatrixEditing.Infer(selected);var figure=Selection.Count==1?selected:null;matrixEditor.IsVisible=figure?.Matrix!=null;if(figure?.Matrix==null){matrixEditorKey="";return;}var s=figure.Matrix.Settings;var key=$"{document.Figures.IndexOf(figure)}:{s.Columns}:{s.Rows}:{s.Snake}:{s.ByColumns}";if(key==matrixEditorKey)return;matrixEditorKey=key;matrixEditRevision++;syncMatrixEditor=true;editMatrixColumns.Text=s.Columns.ToString();editMatrixRows.Text=s.Rows.ToString();editMatrixRoute.SelectedIndex=s.Snake?0:1;editMatrixAxis.SelectedIndex=s.ByColumns?1:0;syncMatrixEditor=false;}
/// <summary>
/// Debounces typing by 250 ms. The edit applies only if no newer keystroke or sync came in and the
/// selection is still the same figure.
/// </summary>
async void QueueMatrixEdit(){if(syncMatrixEditor)return;int revision=++matrixEditRevision;var owner=selected;await Task.Delay(250);if(revision==matrixEditRevision&&ReferenceEquals(selected,owner))ApplyMatrixEdit();}
/// <summary>
/// The snapshot is taken before the update but pushed to undo only when the update succeeds. An
/// edit that changes nothing adds no undo step.
/// </summary>
void ApplyMatrixEdit(){if(syncMatrixEditor||selected?.Matrix==null||Selection.Count!=1||!int.TryParse(editMatrixColumns.Text,out int columns)||!int.TryParse(editMatrixRows.Text,out int rows))return;var current=selected.Matrix.Settings;bool snake=editMatrixRoute.SelectedIndex==0,byColumns=editMatrixAxis.SelectedIndex==1;if(current.Columns==columns&&current.Rows==rows&&current.Snake==snake&&current.ByColumns==byColumns)return;string before=Snapshot();if(!MatrixEditing.Update(document,selected,columns,rows,snake,byColumns,blockMode,out var status)){Refresh(status);return;}undo.Push(before);redo.Clear();selectedLed=-1;Persist();Refresh($"Matriz {columns} × {rows}: {columns*rows} LEDs · {(snake?"snake":"lineal")}.");}
    /// <summary>
    /// The pivot is cleared because mirroring moves the figures it was set against.
    /// </summary>
    void MirrorSelection(bool horizontal) { if (Selection.Count == 0) { Refresh("Selecciona una figura para aplicar espejo."); return; } if (Selection.Any(f => f.Locked)) { Refresh("Desbloquea la selección para modificarla."); return; } Remember(); foreach (var figure in Selection) { MatrixEditing.Mirror(figure, horizontal); } if (RejectOverlap()) { return; } customPivot = null; Persist(); Refresh(horizontal ? "Espejo horizontal aplicado." : "Espejo vertical aplicado."); }
    /// <summary>
    /// Entering block mode converts deep JSON copies first and writes nothing until every figure
    /// fits. One failure returns before the undo push, with the document untouched. cells[i] pairs
    /// with document.Figures[i] because both follow the same order. This second check still sees
    /// the old mode, so it runs only when leaving blocks, restoring any saved free contour.
    /// </summary>
    void ToggleBlocks() { if (dragging || marquee) { Cancel(); } string before = Snapshot(); if (!blockMode) { var cells = new List<VectorFigure>(); foreach (var figure in document.Figures) { var copy = JsonSerializer.Deserialize<VectorFigure>(JsonSerializer.Serialize(figure)); MatrixEditing.Infer(copy); if (!MatrixEditing.ToCells(document, copy, out var cellFigure)) { Refresh("No cabe una figura o varios LEDs caerían en la misma celda. Ajusta el área o reduce sus píxeles antes de activar bloques."); return; } cells.Add(cellFigure); } for (int i = 0; i < cells.Count; i++) { MatrixEditing.CopyGeometry(document.Figures[i], cells[i]); } } if (blockMode) { foreach (var figure in document.Figures) { if (figure.FreeShape != null) { MatrixEditing.CopyGeometry(figure, ContourEditing.Restore(figure)); } } } document.Blocks = !blockMode; SyncBlockState(); undo.Push(before); redo.Clear(); SetTool(Tool.Select); Persist(); Refresh(blockMode ? "Bloques: cada LED ocupa una celda. Las matrices se editan por filas y columnas; el giro está desactivado." : "Modo libre: contornos originales recuperados."); }
    /// <summary>
    /// When switching into blocks, the matrix origin fields reset to 0. Rotation is disabled in
    /// block mode.
    /// </summary>
    void SyncBlockState() { if (!blockMode && document.Blocks) { matrixX.Text = matrixY.Text = "0"; } blockMode = document.Blocks; if (blocksButton != null) { blocksButton.Text = blockMode ? "Bloques" : "Libre"; blocksButton.ImageSource = blockMode ? "drariza_blocks.png" : "drariza_free.png"; blocksButton.BackgroundColor = Color.FromArgb(blockMode ? "#16796F" : "#22334A"); } SyncMatrixBlocksButton(); angle.IsEnabled = !blockMode; scale.IsEnabled = true; UpdateMatrixFit(); }
    /// <summary>
    /// A picker with no selection (-1) resolves to the first output.
    /// </summary>
    int ActiveChipOutput => Math.Clamp(output.SelectedIndex, 0, document.OutputCount - 1);
    /// <summary>
    /// Pads the output list with entries that inherit the document-level chip and order, so the
    /// active index always has settings.
    /// </summary>
    PixelOutputSettings ActiveOutputSettings() { document.Outputs ??= []; while (document.Outputs.Count < document.OutputCount) { document.Outputs.Add(new PixelOutputSettings { ChipType = document.ChipType ?? "Sin especificar", ColorOrder = document.ColorOrder ?? "RGB" }); } return document.Outputs[ActiveChipOutput]; }
    /// <summary>
    /// DMX type index n maps to "RGB" plus n W channels, so index 2 gives "RGBWW". The mono channel
    /// is stored 1-based.
    /// </summary>
    void BuildChipSelector(VerticalStackLayout inspector) { inspector.Children.Add(outputChipTitle); inspector.Children.Add(Field("Tipo de chip LED", chipType)); dmxTypeField = Field("Tipo de DMX", dmxType); dmxMonoField = Field("Canal único · los demás apagados", dmxMono); inspector.Children.Add(dmxTypeField); inspector.Children.Add(dmxMonoField); dmxType.SelectedIndexChanged += (_, _) => { if (!syncingChip && dmxType.SelectedIndex >= 0) { ApplyOutputSettings(ActiveOutputSettings().ChipType, "RGB" + new string('W', dmxType.SelectedIndex)); } }; dmxMono.SelectedIndexChanged += (_, _) => { if (syncingChip || dmxMono.SelectedIndex < 0) { return; } Remember(); ActiveOutputSettings().MonoChannel = dmxMono.SelectedIndex + 1; Persist(); Refresh(null); }; colorOrderField = Field("Combinación de colores", colorOrder); inspector.Children.Add(colorOrderField); colorOrder.SelectedIndexChanged += (_, _) => { if (syncingChip || colorOrder.SelectedItem is not string order) { return; } var settings = ActiveOutputSettings(); if (order == settings.ColorOrder) { return; } Remember(); settings.ColorOrder = order; if (ActiveChipOutput == 0) { document.ChipType = settings.ChipType; document.ColorOrder = order; } Persist(); Refresh(null); };
        inspector.Children.Add(Text("Cada salida puede utilizar un chip y un orden de canales diferentes.", 11));chipType.SelectedIndexChanged += (_, _) => { if (!syncingChip) { SaveChip(chipType.SelectedItem?.ToString() ?? "Sin especificar"); } }; }
    /// <summary>
    /// The output is checked by letter, so index 1 is "B". On refusal the pickers are resynced, so
    /// they drop the rejected choice.
    /// </summary>
    void ApplyOutputSettings(string chip, string order) { int index = ActiveChipOutput; var replacement = new PixelOutputSettings { ChipType = chip, ColorOrder = order }; if (!OutputCapacity.CanUse(document, (char)('A' + index) + string.Empty, replacement, out var status)) { SyncChipSelector(); Refresh(status); return; } Remember(); var settings = ActiveOutputSettings(); settings.ChipType = chip; settings.ColorOrder = order; if (index == 0) { document.ChipType = chip; document.ColorOrder = settings.ColorOrder; } Persist(); Refresh(null); }
    /// <summary>
    /// The channel count follows the chip: SK6812 keeps 3 or 4 and DMX512 keeps 3 to 5. An invalid
    /// or mis-sized order is replaced, so UCS2905 with "GRB" becomes "RGBWW".
    /// </summary>
    void SaveChip(string value) { value = value.Trim(); var output = ActiveOutputSettings(); if (value.Length == 0 || value.Length > 80 || value == output.ChipType) return; string order = output.ColorOrder; int channels = value is "UCS2904" or "WS2814" ? 4 : value == "UCS2905" ? 5 : value == "SK6812" ? Math.Clamp(order.Length, 3, 4) : value == "DMX512" ? Math.Clamp(order.Length, 3, 5) : 3; if (!PixelOrders.Valid(order) || order.Length != channels) order = "RGB" + new string('W', channels - 3); ApplyOutputSettings(value, order); }
    /// <summary>
    /// The flag stops the picker handlers from treating these programmatic writes as user edits.
    /// finally clears it even if a write throws. The DMX type index is channels minus 3. The mono
    /// channel is shown clamped to the first three picker entries.
    /// </summary>
    void SyncChipSelector() { if (colorOrderField == null || dmxTypeField == null || dmxMonoField == null || syncingChip) return; syncingChip = true; try { var settings = ActiveOutputSettings(); var current = settings.ChipType ?? "Sin especificar"; outputChipTitle.Text = $"CONFIGURACIÓN · SALIDA {ActiveChipOutput + 1}"; chipType.SelectedItem = chipType.ItemsSource.Contains(current) ? current : "Sin especificar"; int channels = current is "UCS2904" or "WS2814" ? 4 : current == "UCS2905" ? 5 : current == "DMX512" ? Math.Clamp(settings.ColorOrder.Length, 3, 5) : 3; colorOrderField.IsVisible = !settings.IsDmx; dmxTypeField.IsVisible = current == "DMX512"; dmxMonoField.IsVisible = current == "DMX mono"; dmxType.SelectedIndex = channels - 3; dmxMono.SelectedIndex = Math.Clamp(settings.MonoChannel - 1, 0, 2); colorOrder.ItemsSource = current == "SK6812" ? PixelOrders.For(3).Concat(PixelOrders.For(4)).ToList() : PixelOrders.For(channels); colorOrder.SelectedItem = settings.ColorOrder; } finally { syncingChip = false; }
        }
    /// <summary>
    /// A failed paste keeps pendingPaste, so the next tap tries again. Undo is recorded only for a
    /// successful placement.
    /// </summary>
    void PlacePending(V position) { if (pendingPaste == null) { return; } string before = Snapshot(); if (!PatchPlacement.PasteAt(document, pendingPaste, position, out var placed, out string message)) { Refresh(message + " Toca otro punto para pegar."); return; } pendingPaste = null; undo.Push(before); redo.Clear(); SetSelection(placed); Persist(); Refresh(message); }
}

using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
#if WINDOWS
using UI = Microsoft.UI.Xaml;
using WinUi = Microsoft.UI;
using UiControls = Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.System;
#endif

namespace parcheo;

public partial class MainPage : ContentPage
{
    async void ShowShapeGenerator()
    {
        // Prevents a second modal from opening. The flag is cleared on Disappearing or when
        // opening fails.
        if (shapePopupOpen) return;
        shapePopupOpen = true;

        try
        {
            var kind = new Picker
            {
                Title = "Figura",
                ItemsSource = new List<string>
                {
                    "Estrella", "Triángulo", "Cuadrado", "Pentágono", "Hexágono", "Octágono"
                },
                SelectedIndex = 0
            };
            var pixels = Input("50");
            // Defaults to 60% of the document, at least 1. Invariant culture matches the parsing
            // in UpdatePreview.
            var width = Input(Math.Max(1, document.Width * 0.6f)
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
            var height = Input(Math.Max(1, document.Height * 0.6f)
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
            var port = new Picker
            {
                ItemsSource = new List<string> { "Salida 1", "Salida 2" },
                SelectedIndex = Math.Max(0, output.SelectedIndex)
            };
            var hint = Text("Los LEDs siguen el contorno de la figura.", 12);

            var preview = new GraphicsView { HeightRequest = 240 };
            ShapePatchPreview? painter = null;
            List<LedPoint>? candidate = null;

            void UpdatePreview()
            {
                // The shape is sized from the width alone. Height only sets the preview's Y.
                if (!float.TryParse(width.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var desiredWidth) || desiredWidth <= 0)
                {
                    candidate = null;
                    preview.Invalidate();
                    return;
                }

                try
                {
                    var path = kind.SelectedIndex switch
                    {
                        0 => VectorShapes.RegularStar(desiredWidth, 5, 2.5f),
                        2 => VectorShapes.RegularPolygon(desiredWidth, 4),
                        3 => VectorShapes.RegularPolygon(desiredWidth, 5),
                        4 => VectorShapes.RegularPolygon(desiredWidth, 6),
                        5 => VectorShapes.RegularPolygon(desiredWidth, 8),
                        _ => VectorShapes.RegularPolygon(desiredWidth, 3)
                    };
                    var figure = VectorShapes.FromPath(path, "Figura");
                    // An unparseable count or one below 3 falls back to 25-unit spacing.
                    if ((int.TryParse(pixels.Text, out var requestedCount) ? requestedCount : -1) >= 3) VectorShapes.FitLedCount(figure, requestedCount);
                    else VectorShapes.FitSpacing(figure, 25);
                    foreach (var point in figure.Leds) point.Output = ((char)('A' + Math.Max(0, port.SelectedIndex))).ToString();
                    candidate = figure.Leds;
                    painter!.Points = candidate;
                    painter.X = float.TryParse(width.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 100;
                    painter.Y = float.TryParse(height.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : 100;
                    preview.Invalidate();
                }
                catch
                {
                    candidate = null;
                    preview.Invalidate();
                }
            }

            // The painter must exist before the handlers below can fire UpdatePreview, which
            // dereferences it.
            painter = new ShapePatchPreview();
            preview.Drawable = painter;

            kind.SelectedIndexChanged += (_, _) => UpdatePreview();
            port.SelectedIndexChanged += (_, _) => UpdatePreview();
            foreach (var e in new[] { pixels, width, height }) e.TextChanged += (_, _) => UpdatePreview();

            var root = new VerticalStackLayout { Padding = 20, Spacing = 12 };
            var page = new ContentPage { Title = "Figuras LED", BackgroundColor = Color.FromArgb("#101522") };
            root.Children.Add(Heading("GENERAR FIGURA"));
            root.Children.Add(preview);
            root.Children.Add(Field("Forma", kind));
            var twoColumns = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
            twoColumns.Add(Field("Ancho", width), 0, 0);
            twoColumns.Add(Field("Alto", height), 1, 0);
            root.Children.Add(twoColumns);
            root.Children.Add(Field("Cantidad de LEDs", pixels));
            root.Children.Add(Field("Salida", port));
            root.Children.Add(hint);
            root.Children.Add(ActionButton("Colocar figura", "Colocar en el parcheo", () =>
            {
                try
                {
                    // If the width is still invalid, candidate stays null. The dereference below
                    // then throws, and the catch reports the error.
                    if (candidate is null) UpdatePreview();
                    // LED copies are made so the placed figure does not share LedPoint instances
                    // with the preview list.
                    var figure = new VectorFigure { Name = kind.SelectedItem is not null ? $"{kind.SelectedItem} {document.Figures.Count + 1}" : $"Figura {document.Figures.Count + 1}", Nodes = candidate!.Select(p => Anchor.At(new(p.X, p.Y))).ToList(), Leds = candidate!.Select(p => new LedPoint { X = p.X, Y = p.Y, Output = p.Output }).ToList() };
                    if (!PatchPlacement.AllocateWhole(document, figure, out var address, true)) throw new InvalidDataException(address);
                    var mode = PatchPlacement.AutoPlace(document, figure, new(document.Width / 2, document.Height / 2), out var message); if (!mode) throw new InvalidDataException(message); else
                    {
                        // The snapshot is taken before the add. Redo is cleared because a new edit
                        // ends the redo branch.
                        var snapshot = Snapshot();
                        document.Figures.Add(figure);
                        undo.Push(snapshot);
                        redo.Clear();
                        SetTool(Tool.Select);
                        SetSelection(new[] { figure });
                        MarkDirty();
                        Refresh(message);
                    }
                }
                catch (Exception ex)
                {
                    Refresh("No se pudo colocar figura: " + ex.Message);
                }
            }));
            root.Children.Add(ActionButton("Cerrar", "Volver al parcheo", async () =>
            {
                await Navigation.PopModalAsync();
            }));
            page.Content = new ScrollView { Content = root };
            page.Disappearing += (_, _) => shapePopupOpen = false;

            UpdatePreview();
            await Navigation.PushModalAsync(page);
        }
        catch (Exception ex)
        {
            shapePopupOpen = false;
            Refresh("No se pudo abrir figuras: " + ex.Message);
        }
    }
    void BuildTextProperties(VerticalStackLayout inspector)
    {
        textProperties.Children.Add(Heading("LETRAS LED"));
        textProperties.Children.Add(textDescription);
        textProperties.Children.Add(ActionButton("Editar letras / LEDs", "Texto, fuente, contorno, relleno y LEDs individuales", () => ShowTextGenerator(selected)));
        inspector.Children.Add(textProperties);
    }
    void SyncTextProperties()
    {
        textProperties.IsVisible = selected?.TextPatch is not null;
        if (selected?.TextPatch is { } v) textDescription.Text = $"{v.Text} · {v.Font}\n{(v.Fill ? "Relleno" : "Contorno")} · {selected.Leds.Count} LEDs";
    }
    async void ShowTextGenerator(VectorFigure? editing = null)
    {
        if (textPopupOpen) return;
        // Checked before the flag is set, so returning early leaves nothing to reset.
        if (editing?.Locked == true) { Refresh("Desbloquea las letras para editarlas."); return; }
        textPopupOpen = true;
        try
        {
            // A JSON round trip gives a separate copy, so changes to spec never reach
            // editing.TextPatch.
            var spec = editing?.TextPatch is null ? new TextPatchSettings() : System.Text.Json.JsonSerializer.Deserialize<TextPatchSettings>(System.Text.Json.JsonSerializer.Serialize(editing.TextPatch))!;
            if (editing is not null)
            {
                var box = SelectionEditing.Bounds(new[] { editing });
                spec.Width = Math.Max(1, box.Max.X - box.Min.X);
                spec.Height = Math.Max(1, box.Max.Y - box.Min.Y);
                // Points are rebased to the bounding box so the editor works in local coordinates.
                // With a box min of (100,40), an LED at (130,55) becomes (30,15).
                spec.Points = editing.Leds.Select(p => new V(p.X - box.Min.X, p.Y - box.Min.Y)).ToList();
                spec.Count = spec.Points.Count;
                // Breaks holds the indices of LEDs marked BreakAfter, and apply turns those
                // indices back into flags.
                spec.Breaks = editing.Leds.Select((p, i) => (p, i)).Where(v => v.p.BreakAfter).Select(v => v.i).ToList();
            }
            else
            {
                // New text is capped at 500×200 or at 80%/60% of the document. For a 400-wide
                // document the width is min(500, 320) = 320.
                spec.Width = Math.Min(500, document.Width * .8f);
                spec.Height = Math.Min(200, document.Height * .6f);
            }
            using var stream = await FileSystem.OpenAppPackageFileAsync("text-patch.html");
            using var reader = new StreamReader(stream);
            var html = await reader.ReadToEndAsync();
            // Settings are injected as camelCase JSON in place of the page's placeholder.
            html = html.Replace("__TEXT_SETTINGS__", System.Text.Json.JsonSerializer.Serialize(spec, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
            var browser = new WebView { Source = new HtmlWebViewSource { Html = html } };
            var page = new ContentPage { Title = "Letras LED", Content = browser };
            var applying = false;
            page.Disappearing += (_, _) => textPopupOpen = false;
            browser.Navigating += async (_, e) =>
            {
                // Only the custom scheme is intercepted. Any other navigation is left to the
                // WebView.
                if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) || uri.Scheme != "drariza-text") return;
                // Every custom-scheme navigation is cancelled. While an apply is awaiting, further
                // apply and close requests are dropped.
                e.Cancel = true; if (applying) return;
                if (uri.Host == "close") { await Navigation.PopModalAsync(); return; }
                if (uri.Host != "apply") return;
                applying = true;
                try
                {
                    // The result is read through encodeURIComponent, so the returned string
                    // carries no raw quotes or escapes. Surrounding quotes are trimmed, then the
                    // string is decoded back to plain JSON.
                    var json = Uri.UnescapeDataString((await browser.EvaluateJavaScriptAsync("encodeURIComponent(JSON.stringify(window.textPatchResult))"))!.Trim().Trim('"'));
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var value = System.Text.Json.JsonSerializer.Deserialize<TextPatchSettings>(json, options) ?? throw new InvalidDataException("Texto inválido");
                    // Rejects the editor result unless the text is 1 to 32 non-blank characters,
                    // there are 1 to 1024 points, the size is finite and positive, and every point
                    // lies inside 0..Width by 0..Height.
                    if (string.IsNullOrWhiteSpace(value.Text) || value.Text.Length > 32 || value.Points.Count is < 1 or > OutputCapacity.PixelsPerOutput || !float.IsFinite(value.Width) || !float.IsFinite(value.Height) || value.Width <= 0 || value.Height <= 0 || value.Points.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y) || p.X < 0 || p.Y < 0 || p.X > value.Width || p.Y > value.Height)) throw new InvalidDataException("Revisa dimensiones y LEDs.");
                    // LED numbers are 1-based in point order.
                    var figure = new VectorFigure { Name = "Texto: " + value.Text, TextPatch = value, Nodes = value.Points.Select(Anchor.At).ToList(), Leds = value.Points.Select((p, i) => new LedPoint { X = p.X, Y = p.Y, Number = i + 1, BreakAfter = value.Breaks.Contains(i) }).ToList() };
                    figure.Rebuild();
                    // An edited text goes back to document space, by the bounding-box origin that
                    // was subtracted when the editor opened, before a block document maps it to
                    // its cells.
                    if (editing is not null && document.Figures.Contains(editing)) figure.Transform(p => p + SelectionEditing.Bounds(new[] { editing }).Min);
                    if (document.Blocks)
                    {
                        // In block documents the figure is replaced by its cell-mapped version. If
                        // mapping fails, nothing is changed.
                        if (!MatrixEditing.ToCells(document, figure, out var mapped)) throw new InvalidDataException("Las letras necesitan más espacio entre LEDs para ajustarse a las celdas. Amplía el texto o reduce su cantidad de LEDs.");
                        figure = mapped;
                    }
                    // The snapshot is taken before the document is modified, so undo restores the
                    // state from before this apply.
                    var snapshot = Snapshot();
                    if (editing is not null && document.Figures.Contains(editing))
                    {
                        // The figure being replaced is excluded, so it cannot count as overlapping
                        // itself.
                        if (!document.AllowOverlap && PatchPlacement.Overlaps(document, new[] { figure }, new[] { editing })) throw new InvalidDataException("Las letras se superponen con otros LEDs.");
                        // The loop below reads one entry per new LED, so it relies on editing
                        // holding at least figure.Leds.Count LEDs after Resize.
                        if (!PixelEditing.Resize(document, editing, figure.Leds.Count, out var resize)) throw new InvalidDataException(resize);
                        // Keeps the old output and number pairs sorted by number, so the nth new
                        // LED inherits the nth lowest number and the wiring survives a text edit.
                        var numbers = editing.Leds.OrderBy(p => p.Number).Select(p => (p.Output, p.Number)).ToArray();
                        for (var i = 0; i < figure.Leds.Count; i++) { figure.Leds[i].Output = numbers[i].Output; figure.Leds[i].Number = numbers[i].Number; }
                        // Replacing the figure at the same index keeps its position in the figure
                        // list.
                        document.Figures[document.Figures.IndexOf(editing)] = figure;
                    }
                    else
                    {
                        foreach (var led in figure.Leds) led.Output = SelectedOutput;
                        // If AllocateWhole fails, its message in address is thrown and AutoPlace
                        // is skipped. Otherwise AutoPlace overwrites address with its own message.
                        if (!PatchPlacement.AllocateWhole(document, figure, out var address, true) || !PatchPlacement.AutoPlace(document, figure, new(document.Width / 2f, document.Height / 2f), out address)) throw new InvalidDataException(address);
                        document.Figures.Add(figure);
                    }
                    undo.Push(snapshot); redo.Clear(); SetTool(Tool.Select); SetSelection(new[] { figure }); Persist();
                    Refresh("Letras colocadas. Puedes editar sus LEDs desde Editar letras / LEDs.");
                    await Navigation.PopModalAsync();
                }
                catch (Exception ex) { await page.DisplayAlertAsync("Letras LED", ex.Message, "Aceptar"); }
                finally { applying = false; }
            };
            await Navigation.PushModalAsync(page);
        }
        catch (Exception ex)
        {
            // Disappearing never fires if the page was never pushed, so the guard is reset here.
            textPopupOpen = false;
            Refresh("No se pudo abrir texto: " + ex.Message);
        }
    }
    void InitializeComponent()
    {
        Title = "Parcheo LED";
        BackgroundColor = Color.FromArgb("#101522");
    }
    class LibraryPreview(MainPage owner) : IDrawable
    {
        public void Draw(ICanvas c, RectF area)
        {
            c.FillColor = Color.FromArgb("#080F16"); c.FillRectangle(area);
            if (owner.displayedLibraryItem is null || area.Width < 20 || area.Height < 20) return;
            var d = owner.displayedLibraryItem.Document;
            var b = SelectionEditing.Bounds(d.Figures);
            // The +1 and the floor of 1 avoid dividing by zero when there is a single LED. LEDs at
            // x 0..99 give w = 100.
            float w = Math.Max(1, b.Max.X - b.Min.X + 1), h = Math.Max(1, b.Max.Y - b.Min.Y + 1);
            // Leaves an 8-unit margin on each side. The 20-unit check above keeps both divisors
            // positive.
            float scale = Math.Min((area.Width - 16) / w, (area.Height - 16) / h);
            var offset = new V((area.Width - w * scale) / 2, (area.Height - h * scale) / 2);
            c.FillColor = Colors.Turquoise;
            foreach (var p in d.Figures.SelectMany(f => f.Leds))
            {
                // The +.5 places each LED at the centre of its unit cell.
                var v = offset + new V(p.X - b.Min.X + .5f, p.Y - b.Min.Y + .5f) * scale;
                // The radius is 30% of one cell, clamped to between 1 and 4.
                c.FillCircle(v.X, v.Y, Math.Clamp(scale * .3f, 1, 4));
            }
        }
    }

#if WINDOWS
    void Add(VirtualKey key, VirtualKeyModifiers mods, Action action, bool protectText = true)
    {
        var accelerator = new UI.Input.KeyboardAccelerator { Key = key, Modifiers = mods };
        accelerator.Invoked += (_, e) =>
        {
            // Shortcuts are skipped while a text input has focus, and Handled stays false, so the
            // key still reaches that input.
            if (protectText && keyboardRoot?.XamlRoot is not null)
            {
                var focused = UI.Input.FocusManager.GetFocusedElement(keyboardRoot.XamlRoot);
                if (focused is UiControls.TextBox or UiControls.PasswordBox or UiControls.RichEditBox) return;
            }
            e.Handled = true;
            action();
        };
        // Requires keyboardRoot to be set before any shortcut is added.
        keyboardRoot!.KeyboardAccelerators.Add(accelerator);
        accelerators.Add(accelerator);
    }
#endif
    void WatchPreferences(object a, EventArgs b) => UiPreferences.Watch(this);
    void ReinstallMouse(object a, EventArgs b) => InstallMouse();
    void CanvasTouchStarted(object a, TouchEventArgs e) => Start(e.Touches);
    void CanvasTouchMoved(object a, TouchEventArgs e) => QueueMove(e.Touches);
    void CanvasTouchEnded(object a, TouchEventArgs b) => End();
    void CanvasTouchCancelled(object a, EventArgs b) => Cancel();
    void CanvasOptionToggled(object a, ToggledEventArgs b) => canvas.Invalidate();
    void OtherCanvasOptionToggled(object a, ToggledEventArgs b) => canvas.Invalidate();
    /// <summary>
    /// Exactly one of count and spacing is editable. Spacing is enabled only in automatic mode.
    /// </summary>
    void AutomaticCountToggled(object a, ToggledEventArgs b) { count.IsEnabled = !automaticCount.IsToggled; spacing.IsEnabled = automaticCount.IsToggled; }
    void AddressOptionToggled(object a, ToggledEventArgs b) => UpdateNextAddress();
    void OutputChanged(object a, EventArgs b) { UpdateNextAddress(); SyncChipSelector(); }
    async void SaveAndGoBack() { Persist(); await Navigation.PopAsync(); }
    async void NewDocumentClicked() => await NewDocument();
    async void SaveClicked() => await Save();
    async void SaveAsClicked() => await SaveAs();
    async void OpenClicked() => await Open();
    async void ExportClicked() => await Export();
    async void CopyClicked() => await CopySelection();
    async void CutClicked() => await CutSelection();
    async void PasteClicked() => await PasteSelection();
    void TextClicked() => ShowTextGenerator();
    void PageSizeChanged(object a, EventArgs b) => UpdateResponsiveLayout();
    void GridSettingChanged(object a, EventArgs b) { UpdateGridHint(); canvas.Invalidate(); }
    async void PageAppearing(object a, EventArgs b) { InstallKeyboard(); InstallMouse(); await InitializeDesktopFiles(); }
    void PageDisappearing(object a, EventArgs b) { RemoveKeyboard(); RemoveMouse(); }
}

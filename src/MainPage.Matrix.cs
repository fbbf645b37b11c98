/*
 * Builds and refreshes the output picker and its per-output LED usage meters, debounces edits to
 * the drawing area, and builds the matrix generation panel. A change to the output count goes
 * through OutputCapacity.SetCount between two snapshots, and only a real change reaches undo and
 * storage. Every matrix control feeds UpdateMatrixFit, which rewrites the summary and preview.
 * ReadMatrixPreset turns the same inputs into a MatrixPreset, and PlaceMatrix uses it to add a
 * generated figure and resize the document. The syncOutputs and updatingPreview flags keep
 * handlers from reacting to changes the code makes itself.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Graphics;

namespace parcheo;

public partial class MainPage
{
    /// <summary>
    /// Only the first character is read and turned into a 1-based number, so "C" gives 'C' - 'A' +
    /// 1 = 3 and the label "Salida 3".
    /// </summary>
    private static string PortLabel(string port)
    {
        return $"Salida {port[0] - 'A' + 1}";
    }

    /// <summary>
    /// With no selection (index -1) this falls back to "A"; index 2 gives "C".
    /// </summary>
    private string SelectedOutput => output.SelectedIndex < 0 ? "A" : ((char)('A' + output.SelectedIndex)).ToString();

    private void BuildOutputRail(VerticalStackLayout rail)
    {
        VerticalStackLayout content = new() { Spacing = 8 };
        Grid outputRow = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        outputRow.Add(Heading("SALIDAS"), 0, 0);
        output.WidthRequest = 130;
        outputRow.Add(output, 1, 0);
        content.Children.Add(outputRow);
        content.Children.Add(outputMeters);
        rail.Children.Add(content);
        outputCount.SelectedIndexChanged += delegate
        {
            // RefreshOutputs sets this flag while it assigns SelectedIndex, so a programmatic
            // update does not count as a user request.
            if (syncOutputs)
            {
                return;
            }

            // The picker is zero-based, so index 1 asks for 2 outputs.
            int requestedOutputs = outputCount.SelectedIndex + 1;
            string beforeOutputChange = Snapshot();
            // When SetCount refuses, the message about outputs that still have LEDs is shown and
            // nothing is pushed to undo.
            if (!OutputCapacity.SetCount(document, requestedOutputs))
            {
                Refresh("No puedes quitar una salida que tiene LEDs asignados.");
                return;
            }

            // Comparing snapshots means that picking the current count again adds no undo entry. A
            // real edit clears redo.
            if (beforeOutputChange != Snapshot())
            {
                undo.Push(beforeOutputChange);
                redo.Clear();
                Persist();
            }

            Refresh(null);
        };
    }

    private void RefreshOutputs()
    {
        int linked = DeviceBinding.OutputCount;
        int visible = document.OutputCount;

        // The document adopts the device binding's output count only when it has 4 or fewer
        // outputs and SetCount accepts. It is persisted only in that case.
        if (visible != linked && visible <= 4 && OutputCapacity.SetCount(document, linked))
        {
            Persist();
        }

        syncOutputs = true;
        outputCount.SelectedIndex = document.OutputCount - 1;
        // A null ItemsSource also counts as a mismatch. The list is rebuilt only when its length
        // differs, and it keeps the previous output if it is still valid, otherwise "A".
        if (output.ItemsSource?.Count != document.OutputCount)
        {
            string selected = SelectedOutput;
            output.ItemsSource = OutputCapacity.Names(document.OutputCount).Select(PortLabel).ToList();
            output.SelectedItem = PortLabel(OutputCapacity.Valid(selected, document.OutputCount) ? selected : "A");
        }
        syncOutputs = false;

        // Maps each output name to the number of LED entries across all figures. Outputs with no
        // LEDs are absent and read as 0 through GetValueOrDefault.
        Dictionary<string, int> counts = document.Figures.SelectMany(f => f.Leds).GroupBy(p => p.Output)
            .ToDictionary(g => g.Key, g => g.Count());
        // The fingerprint covers usage and capacity per output plus every device assignment. If
        // nothing in it changed, the meters are not rebuilt.
        string key = string.Join(";", OutputCapacity.Names(document.OutputCount).Select(p => $"{p}:{counts.GetValueOrDefault(p)}:{document.Outputs[p[0] - 'A'].Capacity}"))
            + "|" + string.Join(";", DeviceBinding.All.Select(a => $"{a.Number}:{a.Device.Id}:{a.Device.Name}"));
        if (key == meterKey)
        {
            return;
        }

        meterKey = key;
        outputMeters.Children.Clear();
        foreach (string port in OutputCapacity.Names(document.OutputCount))
        {
            int used = counts.GetValueOrDefault(port);
            int total = document.Outputs[port[0] - 'A'].Capacity;
            int outputIndex = port[0] - 'A';
            // Two outputs share one interface number: indices 0 and 1 give 1, indices 2 and 3 give
            // 2.
            int interfaceNumber = (outputIndex / 2) + 1;
            DeviceBinding.Assignment? bound = DeviceBinding.All.FirstOrDefault(a => a.Number == interfaceNumber);
            outputMeters.Children.Add(Text($"Salida {outputIndex + 1}  {used} / {total}", 14));
            // Outputs on interface 2 or higher show a reassignment notice instead of a device
            // name.
            outputMeters.Children.Add(Text(interfaceNumber > 1 ? "Salida conservada · reasigna a salida 1 o 2" : bound is null ? "Sin dispositivo vinculado" : bound.Device.Name, 11));
            // Progress is capped at 1 when usage exceeds capacity, and the bar turns orange once
            // usage reaches capacity.
            outputMeters.Children.Add(new ProgressBar { Progress = Math.Min(1d, used / (double)total), ProgressColor = used >= total ? Colors.Orange : Colors.Turquoise });
            // Clamped so that an over-full output shows 0 available, not a negative number.
            outputMeters.Children.Add(Text($"{Math.Max(0, total - used)} disponibles", 11));
        }
    }

    private async void AreaChanged(object sender, TextChangedEventArgs e)
    {
        if (suppressAreaChanges)
        {
            return;
        }

        // Each keystroke bumps the revision. After the 350 ms delay, the area is applied only if
        // no newer edit arrived and the same document is still loaded.
        int revision = ++areaRevision;
        PatchDocument owner = document;
        await Task.Delay(350);
        if (revision != areaRevision || owner != document)
        {
            return;
        }

        ApplyArea();
    }

    private void BuildMatrixPanel(VerticalStackLayout inspector)
    {
        BuildMatrixTarget();

        Grid samples = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        samples.Add(Field("Columnas", matrixColumns), 0, 0);
        samples.Add(Field("Filas", matrixRows), 1, 0);
        matrixBlocksButton = ActionButton(
            blockMode ? "Bloques: sí" : "Bloques: no",
            "Colocar cada LED como una celda de la matriz",
            () =>
            {
                // Toggles the mode first so the button label, its colour and the summary all
                // reflect the new state.
                ToggleBlocks();
                SyncMatrixBlocksButton();
                UpdateMatrixFit();
            });
        matrixBlocksButton.Padding = new Thickness(10, 4);
        matrixBlocksButton.MinimumWidthRequest = 92;
        samples.Add(matrixBlocksButton, 2, 0);
        matrixPanel.Children.Add(samples);

        foreach ((Slider slider, Label value, string label) in new[] { (matrixGapX, matrixGapXValue, "Separación X"), (matrixGapY, matrixGapYValue, "Separación Y") })
        {
            Grid gapRow = new()
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            gapRow.Add(slider, 0, 0);
            gapRow.Add(value, 1, 0);
            matrixPanel.Children.Add(Field(label, gapRow));
            slider.ValueChanged += delegate
            {
                if (updatingPreview)
                {
                    return;
                }

                // Snaps the slider to a whole number, e.g. 2.6 becomes 3, and shows it.
                // UpdateMatrixFit raises updatingPreview so its own work is not handled again
                // here.
                int gap = (int)Math.Round(slider.Value);
                slider.Value = gap;
                value.Text = gap.ToString(CultureInfo.InvariantCulture);
                UpdateMatrixFit();
            };
        }

        matrixPanel.Children.Add(Heading("POSICIÓN INICIAL"));
        Grid position = new() { WidthRequest = 180, HeightRequest = 92, ColumnSpacing = 6, RowSpacing = 6 };
        for (int index = 0; index < 2; index++)
        {
            position.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            position.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        }

        List<Button> buttons = new();
        for (int corner = 0; corner < 4; corner++)
        {
            int capturedCorner = corner;
            string[] labels = { "↖", "↗", "↙", "↘" };
            Button button = ActionButton(labels[corner], "Iniciar desde esta esquina", () =>
            {
                // Bit 0 of matrixStartPosition selects the right column and bit 1 the bottom row
                // (0 ↖, 1 ↗, 2 ↙, 3 ↘). Same column changes only the row bit, same row only the
                // column bit, otherwise the corner is set directly. From 0, pressing 2 gives (0 &
                // ~2) | (1 << 1) = 2.
                if ((matrixStartPosition & 1) == capturedCorner % 2)
                {
                    matrixStartPosition = (matrixStartPosition & ~2) | ((capturedCorner / 2) << 1);
                }
                else if ((matrixStartPosition & 2) == (capturedCorner < 2 ? 0 : 2))
                {
                    matrixStartPosition = (matrixStartPosition & ~1) | (capturedCorner % 2);
                }
                else
                {
                    matrixStartPosition = capturedCorner;
                }

                UpdateMatrixFit();
            });
            button.FontSize = 24;
            button.Padding = 0;
            buttons.Add(button);
            position.Add(button, corner % 2, corner / 2);
        }

        // Button positions are fixed, but in vertical mode buttons 1 and 2 swap their arrows. Here
        // byRows is true when the axis picker is on Horizontal.
        void SyncCornerLabels()
        {
            bool byRows = matrixAxis.SelectedIndex == 0;
            (buttons[0].Text, buttons[1].Text, buttons[2].Text, buttons[3].Text) = byRows
                ? ("↖", "↗", "↙", "↘")
                : ("↖", "↙", "↗", "↘");
        }

        matrixAxis.SelectedIndexChanged += delegate { SyncCornerLabels(); };
        SyncCornerLabels();
        matrixPanel.Children.Add(position);
        // Items are set after the label handler is attached, so selecting index 0 also syncs the
        // corner labels. The radio buttons only drive this picker and the matrixSnake switch.
        matrixAxis.ItemsSource = new List<string> { "Horizontal", "Vertical" };
        matrixAxis.SelectedIndex = 0;
        RadioButton horizontal = new() { Content = "Horizontal", GroupName = "matrixAxis", IsChecked = true };
        RadioButton vertical = new() { Content = "Vertical", GroupName = "matrixAxis" };
        horizontal.CheckedChanged += (_, args) => { if (args.Value) { matrixAxis.SelectedIndex = 0; } };
        vertical.CheckedChanged += (_, args) => { if (args.Value) { matrixAxis.SelectedIndex = 1; } };
        matrixPanel.Children.Add(Field("Recorrido", new HorizontalStackLayout { Children = { horizontal, vertical } }));
        RadioButton snake = new() { Content = "Snake", GroupName = "matrixRoute", IsChecked = true };
        RadioButton linear = new() { Content = "Lineal", GroupName = "matrixRoute" };
        snake.CheckedChanged += (_, args) => { if (args.Value) { matrixSnake.IsToggled = true; } };
        linear.CheckedChanged += (_, args) => { if (args.Value) { matrixSnake.IsToggled = false; } };
        matrixPanel.Children.Add(new HorizontalStackLayout { Children = { snake, linear } });

        matrixPanel.Children.Add(matrixSummary);
        matrixPanel.Children.Add(ActionButton("Colocar matriz", "Añadir módulo completo", () => { PlaceMatrix(); }));
        // Every matrix input recomputes the fit. The final call fills the summary once at build
        // time.
        matrixColumns.TextChanged += delegate { UpdateMatrixFit(); };
        matrixSnake.Toggled += delegate { UpdateMatrixFit(); };
        matrixRows.TextChanged += delegate { UpdateMatrixFit(); };
        matrixAxis.SelectedIndexChanged += delegate { UpdateMatrixFit(); };
        UpdateMatrixFit();
    }

    private void SyncMatrixBlocksButton()
    {
        // The button exists only after BuildMatrixPanel has run.
        if (matrixBlocksButton is not null)
        {
            matrixBlocksButton.Text = blockMode ? "Bloques: sí" : "Bloques: no";
            matrixBlocksButton.BackgroundColor = Color.FromArgb(blockMode ? "#16796F" : "#22334A");
        }
    }

    private void UpdateMatrixFit()
    {
        // Held for the whole update so slider handlers ignore values written during it. It is
        // cleared on both exits before the preview refresh.
        updatingPreview = true;
        if (!int.TryParse(matrixColumns.Text, out int columns)
            || !int.TryParse(matrixRows.Text, out int rows)
            || columns < 1 || rows < 1 || columns > 1024 || rows > 1024)
        {
            matrixSummary.Text = "Introduce filas y columnas entre 1 y 1024.";
            updatingPreview = false;
            RefreshMatrixPreview();
            return;
        }

        // Pitch is one plus the gap: a gap of 2 gives a pitch of 3.
        matrixPitchX.Text = (1 + (int)matrixGapX.Value).ToString(CultureInfo.InvariantCulture);
        matrixPitchY.Text = (1 + (int)matrixGapY.Value).ToString(CultureInfo.InvariantCulture);

        PixelOutputSettings settings = MatrixSettings();
        // Counts distinct LED numbers on the matrix output up to its capacity, so a repeated
        // number counts once and numbers beyond capacity are ignored.
        int occupied = document.Figures.SelectMany(f => f.Leds)
            .Where(p => p.Output == MatrixOutputName && p.Number <= settings.Capacity)
            .Select(p => p.Number).Distinct().Count();
        int step = 1 + (int)matrixGapX.Value;
        int heightStep = 1 + (int)matrixGapY.Value;
        // Area spans from the first to the last LED: 10 columns with step 3 give (10 - 1) * 3 + 1
        // = 28 pixels.
        matrixSummary.Text = $"{PortLabel(MatrixOutputName)} · {settings.ChipType} {settings.ColorOrder} · {Math.Max(0, settings.Capacity - occupied)} / {settings.Capacity} disponibles.\n{columns} × {rows} = {(long)columns * rows} LEDs · Área: {(columns - 1) * step + 1} × {(rows - 1) * heightStep + 1} píxeles.";
        updatingPreview = false;
        RefreshMatrixPreview();
    }

    private static bool ReadNumber(Entry entry, out float value)
    {
        // A comma becomes a dot, so "2,5" parses as 2.5 under the invariant culture. NaN and
        // infinity are rejected.
        return float.TryParse(entry.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && float.IsFinite(value);
    }

    private MatrixPreset? ReadMatrixPreset(bool preview = false)
    {
        if (!int.TryParse(matrixColumns.Text, out int columns)
            || !int.TryParse(matrixRows.Text, out int rows)
            || !ReadNumber(matrixPitchX, out float pitchX)
            || !ReadNumber(matrixPitchY, out float pitchY))
        {
            return null;
        }

        MatrixPreset preset = new()
        {
            Columns = columns,
            Rows = rows,
            PitchX = pitchX,
            PitchY = pitchY,
            Corner = matrixStartPosition,
            ByColumns = matrixAxis.SelectedIndex == 1,
            Snake = matrixSnake.IsToggled,
            Name = $"Matriz {columns} × {rows}"
        };
        // The preview checks against a fixed limit of 16384 LEDs, while placement checks against
        // the matrix output's own capacity.
        return preset.Valid(preview ? 16384 : MatrixSettings().Capacity) ? preset : null;
    }

    private bool PlaceMatrix()
    {
        // Recomputes first so the pitch entries match the current gap sliders before the preset is
        // read.
        UpdateMatrixFit();
        MatrixPreset? preset = ReadMatrixPreset();
        if (preset is null)
        {
            Refresh($"Revisa filas y columnas: máximo {MatrixSettings().Capacity} LEDs para esta salida.");
            return false;
        }

        // Centres the matrix on the visible canvas in world coordinates, or on the document centre
        // while the canvas has no size yet.
        V target = canvas.Width > 0 && canvas.Height > 0
            ? World(new PointF((float)canvas.Width / 2f, (float)canvas.Height / 2f))
            : new V(document.Width / 2f, document.Height / 2f);
        string outputName = MatrixOutputName;
        int outputIndex = MatrixOutputIndex;
        PixelOutputSettings settings = MatrixSettings();
        if (!MatrixGenerationPlacement.TryCreate(document, preset, outputName, settings, target, out VectorFigure? generated, out V size, out string? error))
        {
            matrixPopupStatus.Text = error;
            Refresh(error);
            return false;
        }

        // Remember runs only after generation has succeeded and before the document is changed.
        Remember();
        // Pads Outputs up to OutputCount with entries that copy the document's chip type and
        // colour order, so the matrix output's index can be assigned.
        while (document.Outputs.Count < document.OutputCount)
        {
            document.Outputs.Add(new PixelOutputSettings { ChipType = document.ChipType, ColorOrder = document.ColorOrder });
        }

        document.Outputs[outputIndex] = settings;
        // The first output also sets the document-level chip type and colour order.
        if (outputIndex == 0)
        {
            document.ChipType = settings.ChipType;
            document.ColorOrder = settings.ColorOrder;
        }

        // The document takes the generated size, and zoom and pan are reset so the new area is
        // seen from its origin.
        document.Width = size.X;
        document.Height = size.Y;
        SyncAreaInputs();
        zoom = 1f;
        panOffset = new V(0, 0);
        document.Figures.Add(generated);
        // Shows the matrix output in the picker and leaves the new figure selected with the select
        // tool active.
        output.SelectedIndex = outputIndex;
        SetTool(Tool.Select);
        SetSelection(new[] { generated });
        Persist();
        Refresh($"Matriz colocada en {PortLabel(outputName)}: {generated.Leds.Count} LEDs · {settings.ChipType}.");
        return true;
    }
}

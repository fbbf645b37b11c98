/*
 * Builds the whole patch-editor page in code and restores the last saved session. Field
 * initializers create every control and the editor state before the constructor runs. The
 * constructor wires canvas touch events to Start, QueueMove, End and Cancel, then lays out a
 * three-row grid: a file bar, a workspace of tool rail, canvas and inspector, and a status bar.
 * Only after the layout exists does it read the session file, take the saved snapshot and select
 * the starting tool. Keyboard and mouse hooks are installed when the page loads and removed when
 * it unloads.
 */
namespace parcheo;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Column and row defaults for editing an existing matrix, kept apart from matrixColumns and
    /// matrixRows used by the generator.
    /// </summary>
    private Entry editMatrixColumns = Input("8");
    private Entry editMatrixRows = Input("8");
    /// <summary>
    /// Index 0 is the snake route and index 1 the linear route, so a new editor starts on snake.
    /// </summary>
    private Picker editMatrixRoute = new() { ItemsSource = new List<string> { "Snake / serpentina", "Lineal" }, SelectedIndex = 0 };
    private Picker editMatrixAxis = new() { ItemsSource = new List<string> { "Por filas", "Por columnas" }, SelectedIndex = 0 };
    private VerticalStackLayout matrixEditor = new() { Spacing = 8, IsVisible = false };
    private string matrixEditorKey = "";
    /// <summary>
    /// No SelectedIndex is set, so the picker starts at -1 (nothing chosen) until code or the user
    /// picks a chip.
    /// </summary>
    private Picker chipType = new() { ItemsSource = new List<string> { "Sin especificar", "WS2811", "WS2811 400k", "WS2812B", "WS2813", "WS2814", "WS2815", "UCS1903", "UCS1903B", "UCS2904", "UCS2905", "SK6812", "DMX512", "DMX mono" } };
    private Picker dmxType = new() { ItemsSource = new List<string> { "RGB", "RGBW", "RGBWW" } };
    private Picker dmxMono = new() { ItemsSource = new List<string> { "Canal R", "Canal G", "Canal B" } };
    /// <summary>
    /// Eighteen entries: the six orderings of R, G and B, first alone (0–5), then with W (6–11),
    /// then with WW (12–17).
    /// </summary>
    private Picker colorOrder = new() { ItemsSource = new List<string> { "RGB", "RBG", "GRB", "GBR", "BRG", "BGR", "RGBW", "RBGW", "GRBW", "GBRW", "BRGW", "BGRW", "RGBWW", "RBGWW", "GRBWW", "GBRWW", "BRGWW", "BGRWW" } };
    private Label outputChipTitle = Text("CONFIGURACIÓN DE SALIDA", 11);
    private HorizontalStackLayout bottomTools = new() { Spacing = 5 };
    /// <summary>
    /// A HashSet, so adding a figure that is already selected leaves a single entry.
    /// </summary>
    private HashSet<VectorFigure> selectedFigures = new();
    private Switch multiSelect = new();
    private Entry areaWidth = Input("1000");
    private Entry areaHeight = Input("1000");
    private Label documentTitle = Text("Nuevo parcheo · Sin título", 18);
    private HashSet<VectorFigure> marqueeBase = new();
    /// <summary>
    /// Maps each dragged figure to its copy, so each original has at most one copy during a drag.
    /// </summary>
    private Dictionary<VectorFigure, VectorFigure> dragCopies = new();
    private string savedSnapshot = "";
    private string currentFile = "";
    private List<VectorFigure> movingFigures = new();
    private bool gridVisible = true;
    private bool propertiesVisible = true;
    private Entry gridSpacing = Input("1");
    private Label gridHint = Text("", 11);
    private Picker defaultLibrary = new();
    private Picker userLibrary = new() { AutomationId = "user-content" };
    private Label libraryInfo = Text("", 11);
    private GraphicsView libraryPreview = new() { HeightRequest = 100 };
    /// <summary>
    /// The built-in library is built once per page instance from LibraryCatalog.BuiltIns().
    /// </summary>
    private List<LibraryItem> builtInLibrary = LibraryCatalog.BuiltIns();
    private LibraryCatalog userCatalog = new();
    private string libraryPath = Path.Combine(FileSystem.AppDataDirectory, "parcheo-library-v1.json");
    /// <summary>
    /// Starts as an empty document with Blocks set; it is replaced if a saved session is read later
    /// in the constructor.
    /// </summary>
    private PatchDocument document = new() { Blocks = true };
    private GraphicsView canvas = new() { MinimumHeightRequest = 160 };
    private Entry count = Input("60");
    private Entry first = Input("1");
    private Entry scale = Input("100");
    private Entry angle = Input("90");
    private Entry spacing = Input("32");
    private Entry ledAddress = Input("1");
    private Picker output = new() { ItemsSource = new List<string> { "Salida 1", "Salida 2" }, SelectedIndex = 0 };
    private Switch linkedTangents = new() { IsToggled = true };
    private Switch numbers = new();
    private Switch automaticCount = new() { IsToggled = true };
    private Switch continuity = new() { IsToggled = true };
    private Switch showWires = new() { IsToggled = true };
    private Entry figureCount = Input("60");
    private DoubleTapTracker nodeTaps = new();
    /// <summary>
    /// Starts at -1, which no real LED count can equal.
    /// </summary>
    private int inspectedCount = -1;
    private Label status = Text("", 13);
    private Label selection = Text("", 13);
    private Label toolLabel = Text("", 13);
    /// <summary>
    /// Undo and redo history are kept as strings, the same kind of value Snapshot() returns.
    /// </summary>
    private Stack<string> undo = new();
    private Stack<string> redo = new();
    private Dictionary<Tool, Button> tools = new();
    private List<V> stroke = new();
    /// <summary>
    /// Both selectedLed and node start at -1, below any zero-based index, before anything is
    /// picked.
    /// </summary>
    private int selectedLed = -1;
    private int node = -1;
    private float zoom = 1f;
    /// <summary>
    /// Preferred session file. Loading falls back to the older parcheo.json only when this one does
    /// not exist.
    /// </summary>
    private string localPath = Path.Combine(FileSystem.AppDataDirectory, "parcheo-v2.json");
    private Picker matrixOutput = new();
    private Picker matrixChip = new();
    private Picker matrixOrder = new();
    private Picker matrixMono = new() { ItemsSource = new List<string> { "Canal R", "Canal G", "Canal B" } };
    /// <summary>
    /// Items run from "1" to "16" via Enumerable.Range(1, 16). Index 1 selects "2", which matches
    /// the two entries in the output picker.
    /// </summary>
    private Picker outputCount = new() { ItemsSource = Enumerable.Range(1, 16).Select(n => n.ToString()).ToList(), SelectedIndex = 1 };
    private VerticalStackLayout outputMeters = new() { Spacing = 8 };
    private string meterKey = "";
    private Entry matrixColumns = Input("8");
    private Entry matrixRows = Input("8");
    private Entry matrixPitchX = Input("30");
    private Entry matrixPitchY = Input("30");
    private Entry matrixX = Input("0");
    private Entry matrixY = Input("0");
    /// <summary>
    /// Gap sliders cover 0–30. The labels below show the initial value "0" as separate text.
    /// </summary>
    private Slider matrixGapX = new() { Minimum = 0, Maximum = 30, Value = 0 };
    private Slider matrixGapY = new() { Minimum = 0, Maximum = 30, Value = 0 };
    private Label matrixGapXValue = Text("0", 12);
    private Label matrixGapYValue = Text("0", 12);
    private Switch matrixSnake = new() { IsToggled = true };
    /// <summary>
    /// Corner indices: 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right.
    /// </summary>
    private Picker matrixCorner = new() { ItemsSource = new List<string> { "Superior izquierda", "Superior derecha", "Inferior izquierda", "Inferior derecha" }, SelectedIndex = 0 };
    private Picker matrixAxis = new() { ItemsSource = new List<string> { "Por filas", "Por columnas" }, SelectedIndex = 0 };
    private Switch fitMatrix = new() { IsToggled = true };
    private VerticalStackLayout matrixPanel = new() { Spacing = 8, IsVisible = false };
    private Label matrixSummary = Text("", 11);
    private GraphicsView matrixPreview = new() { MinimumHeightRequest = 100 };
    private Label matrixPopupStatus = Text("", 12);
    private Entry positionX = Input("0");
    private Entry positionY = Input("0");
    private Entry shapeWidth = Input("1");
    private Entry shapeHeight = Input("1");
    private VerticalStackLayout objectProperties = new() { Spacing = 6, IsVisible = false };
    private Picker figureOutput = new() { Title = "Salida de la figura" };
    private Label coordinateDetails = Text("", 11);
    private Grid toolGrid = new() { HorizontalOptions = LayoutOptions.Start, ColumnSpacing = 2, RowSpacing = 0 };
    private bool rulersVisible = true;
    private string propertiesKey = "";
    private Switch lockFigure = new();
    private Switch allowOverlap = new() { IsToggled = true };
    private VerticalStackLayout textProperties = new() { Spacing = 6, IsVisible = false };
    private Label textDescription = Text("", 13);

    /// <summary>
    /// Order matters: wiring, layout, session load, snapshot, then tool selection. SetTool needs
    /// the tool buttons, and the snapshot must reflect the loaded document.
    /// </summary>
    public MainPage()
    {
        InitializeComponent();
        // This is one of two Loaded handlers; the second, at the end of the constructor, installs
        // input and desktop files. Both run on each load.
        Loaded += (_, _) => UiPreferences.Watch(this);
        Shell.SetNavBarIsVisible(this, false);
        // The renderer gets the page itself, so drawing can read this page's state.
        canvas.Drawable = new Renderer(this);
        // Mouse handling is installed again whenever the canvas gets a new platform handler, in
        // addition to the Loaded handler below.
        canvas.HandlerChanged += (_, _) => InstallMouse();
        canvas.StartInteraction += (_, e) => Start(e.Touches);
        canvas.DragInteraction += (_, e) => QueueMove(e.Touches);
        canvas.EndInteraction += (_, _) => End();
        canvas.CancelInteraction += (_, _) => Cancel();
        numbers.Toggled += (_, _) => canvas.Invalidate();
        showWires.Toggled += (_, _) => canvas.Invalidate();
        // The two inputs are mutually exclusive. With automatic count on, spacing is editable and
        // count is not; with it off, the reverse.
        automaticCount.Toggled += (_, _) =>
        {
            count.IsEnabled = !automaticCount.IsToggled;
            spacing.IsEnabled = automaticCount.IsToggled;
        };
        continuity.Toggled += (_, _) => UpdateNextAddress();
        // Changing the output both recomputes the next address and refreshes the chip selector for
        // that output.
        output.SelectedIndexChanged += (_, _) => { UpdateNextAddress(); SyncChipSelector(); };
        // automaticCount starts toggled on, but Toggled does not fire for an initializer value, so
        // the initial disabled state is set by hand.
        count.IsEnabled = false;

        // Row 0 (Auto) holds the file bar, row 1 (Star) the workspace, and row 2 (Auto) the tools
        // and status bar.
        var grid = new Grid
        {
            Padding = 12,
            RowSpacing = 10,
            RowDefinitions =
            [
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            ]
        };

        var top = new HorizontalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        // Persist runs before PopAsync, so the session is written before the page is left.
        top.Children.Add(ActionButton("← Inicio", "Volver al panel principal", async () =>
        {
            Persist();
            await Navigation.PopAsync();
        }));
        top.Children.Add(ActionButton("Nuevo", "Nuevo parcheo · Ctrl+N", async () => await NewDocument()));
        top.Children.Add(ActionButton("↶", "Deshacer", Undo));
        top.Children.Add(ActionButton("↷", "Rehacer", Redo));
        top.Children.Add(ActionButton("Guardar", "Guardar · Ctrl+S", async () => await Save()));
        top.Children.Add(ActionButton("Guardar como", "Guardar una copia · Ctrl+Shift+S", async () => await SaveAs()));
        top.Children.Add(ActionButton("Abrir", "Abrir diseño", async () => await Open()));
        top.Children.Add(ActionButton("Exportar", "Exportar posiciones LED", async () => await Export()));
        // These four buttons are stored in page fields instead of being added only through locals,
        // so other members can reach them.
        copyButton = ActionButton("Copiar", "Copiar selección · Ctrl+C", async () => await CopySelection());
        cutButton = ActionButton("Cortar", "Cortar selección · Ctrl+X", async () => await CutSelection());
        pasteButton = ActionButton("Pegar", "Pegar figuras · Ctrl+V", async () => await PasteSelection());
        deleteButton = ActionButton("Borrar", "Borrar selección · Supr", Delete);
        top.Children.Add(copyButton);
        top.Children.Add(cutButton);
        top.Children.Add(pasteButton);
        top.Children.Add(deleteButton);
        // Título del documento y el botón ☰ en filas propias: en el celular quedan
        // arriba a la izquierda y a la derecha, fuera de las opciones desplazables.
        var fileRow = new VerticalStackLayout { Spacing = 6 };
        var documentBar = new Grid
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            ]
        };
        documentBar.Add(documentTitle, 0, 0);
        documentBar.Add(ActionButton("☰", "Archivo y edición", ShowPatchMenu), 1, 0);
        fileRow.Children.Add(documentBar);
        fileRow.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = top });
        grid.Add(fileRow, 0, 0);

        // Columns are a 150-unit tool rail, the canvas taking the remaining width, and a 238-unit
        // inspector. The second row has zero height.
        var workspace = new Grid
        {
            RowDefinitions =
            [
                new RowDefinition(GridLength.Star),
                new RowDefinition(new GridLength(0))
            ],
            ColumnDefinitions =
            [
                new ColumnDefinition(new GridLength(150)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(238))
            ],
            ColumnSpacing = 10
        };
        // Inside the constructor, "tools" names this local layout; it hides the Tool-to-Button
        // dictionary field of the same name.
        var tools = new VerticalStackLayout { Spacing = 6 };
        AddTool(tools, "↖", "Seleccionar y mover figura", Tool.Select);
        AddTool(tools, "❯", "Editar vectores: arrastrar nodos y añadir con doble clic", Tool.Node);
        AddTool(tools, "○", "Círculo perfecto · Alt: desde el centro", Tool.Circle);
        AddTool(tools, "⬭", "Óvalo libre · Alt: círculo desde el centro", Tool.Ellipse);
        AddTool(tools, "⟋", "Línea: clic y arrastra en cualquier dirección", Tool.Line);
        AddTool(tools, "✏", "Lápiz: dibujar trazo libre", Tool.Pencil);
        AddTool(tools, "✂", "Cortar la unión después del LED elegido", Tool.Cut);
        AddTool(tools, "①", "Elegir el primer LED de una figura", Tool.StartLed);
        var textTool = ActionButton("Texto", "Generar letras LED", () => ShowTextGenerator());
        AddCompactTool(tools, textTool);
        LabelTool(textTool, "Texto", "letters");
        var shapesTool = ActionButton("Figuras", "Generar figuras LED", ShowShapeGenerator);
        AddCompactTool(tools, shapesTool);
        LabelTool(shapesTool, "Figuras", "shapes");
        // The matrix button has empty text; its image and the LabelTool call supply what it shows.
        var matrixTool = ActionButton("", "Generar matriz o pista", OpenMatrixGenerator);
        matrixTool.ImageSource = "drariza_matrix.png";
        AddCompactTool(tools, matrixTool);
        LabelTool(matrixTool, "Matriz", "matrix");
        // Runs after every tool button has been added, so MoveToolsToToolbar sees the full set.
        // The rail builders then append to the same layout.
        MoveToolsToToolbar(top, tools);
        BuildProjectRail(tools);
        BuildOutputRail(tools);
        BuildLibraryPanel(tools);
        var responsiveToolRail = new ScrollView { Content = tools };
        // The side tool rail starts hidden on Android and visible on other platforms.
        responsiveToolRail.IsVisible = DeviceInfo.Platform != DevicePlatform.Android;
        responsiveRail = responsiveToolRail;
        workspace.Add(responsiveRail, 0, 0);
        workspace.Add(BuildCanvasViewport(), 1, 0);
        responsiveWorkspace = workspace;
        var inspector = new VerticalStackLayout { Spacing = 10, Padding = 10 };
        // Gets both the top bar and the tool layout, after the rail panels are built and before
        // the inspector is filled.
        BuildLayoutControls(top, tools);
        BuildObjectProperties(inspector);
        inspector.Children.Add(Field("Selección múltiple (tablet)", multiSelect));
        inspector.Children.Add(ActionButton("Agrupar", "Agrupar entidades seleccionadas", GroupSelection));
        inspector.Children.Add(ActionButton("Desagrupar", "Separar las entidades del grupo", UngroupSelection));
        inspector.Children.Add(ActionButton("Seleccionar todo", "Seleccionar todas las figuras · Ctrl+A", SelectAll));
        inspector.Children.Add(Text("Arrastra un recuadro en un espacio vacío. Shift + clic añade o quita figuras."));
        BuildMatrixPanel(tools);
        BuildMatrixEditor(inspector);
        inspector.Children.Add(Heading("FIGURA SELECCIONADA"));
        inspector.Children.Add(PixelCountControl());
        inspector.Children.Add(Text("Cambiar la cantidad redistribuye sus LEDs y renumera los siguientes de esa salida para mantener la continuidad."));
        inspector.Children.Add(Heading("NUEVA FIGURA"));
        inspector.Children.Add(Field("LEDs según el tamaño", automaticCount));
        inspector.Children.Add(Field("Separación (unidades del lienzo)", spacing));
        inspector.Children.Add(Field("Cantidad de LEDs", count));
        inspector.Children.Add(Field("Continuar numeración", continuity));
        inspector.Children.Add(Field("Inicio de la próxima figura", first));
        inspector.Children.Add(Heading("RECORRIDO"));
        inspector.Children.Add(Field("Mostrar continuidad", showWires));
        inspector.Children.Add(Field("Número del LED seleccionado", ledAddress));
        inspector.Children.Add(ActionButton("Asignar al LED", "Cambiar la dirección del LED seleccionado", Assign));
        inspector.Children.Add(Heading("TRANSFORMAR SELECCIÓN"));
        inspector.Children.Add(ActionButton("Centrar punto de giro", "Restaurar centro de giro de la selección", CenterPivot));
        inspector.Children.Add(Text("Arrastra la cruz central para cambiar el punto de giro. El tirador superior rota la selección."));
        inspector.Children.Add(Field("Mostrar números", numbers));
        inspector.Children.Add(ActionButton("Borrar selección", "Borrar figuras o nodo seleccionado · Supr", Delete));
        inspector.Children.Add(Text("Tijeras separa el vector sin borrar LEDs. ① elige el inicio local; la dirección física continúa desde la figura anterior."));
        var responsiveInspectorView = new ScrollView { Content = inspector };
        responsiveInspector = responsiveInspectorView;
        workspace.Add(responsiveInspector, 2, 0);
        grid.Add(workspace, 0, 1);
        // Page size changes re-run the responsive layout, which uses the rail, workspace and
        // inspector stored just above.
        SizeChanged += (_, _) => UpdateResponsiveLayout();
        // A canvas resize updates the grid hint and forces a redraw.
        canvas.SizeChanged += (_, _) =>
        {
            UpdateGridHint();
            canvas.Invalidate();
        };

        // Called only after every button has been added to the top bar.
        CompactToolbar(top);
        var bottom = new VerticalStackLayout { Spacing = 4 };
        bottom.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = bottomTools });
        status.FontSize = 12;
        status.Padding = new Thickness(8, 6);
        status.BackgroundColor = Color.FromArgb("#172536");
        status.LineBreakMode = LineBreakMode.TailTruncation;
        bottom.Children.Add(status);
        grid.Add(bottom, 0, 2);
        Content = grid;
        // Older session path, used only when localPath does not exist.
        var file = Path.Combine(FileSystem.AppDataDirectory, "parcheo.json");
        var source = File.Exists(localPath) ? localPath : file;
        // If neither file exists, nothing is read and the default document stays.
        if (File.Exists(source))
        {
            // Any read or parse failure leaves the default document in place and puts the message
            // in the status bar instead of throwing.
            try { document = PatchDocument.Read(SessionStore.Read(source)); }
            catch { status.Text = "No se pudo recuperar el último diseño. Puedes abrir otra copia."; }
        }
        SyncAreaInputs();
        // Taken after loading, so it records the restored document rather than the empty default.
        savedSnapshot = Snapshot();
        // Keyboard and mouse are installed here, then desktop files are initialized
        // asynchronously.
        Loaded += async (_, _) =>
        {
            InstallKeyboard();
            InstallMouse();
            await InitializeDesktopFiles();
        };
        // Unloading removes the same keyboard and mouse hooks that Loaded installed.
        Unloaded += (_, _) =>
        {
            RemoveKeyboard();
            RemoveMouse();
        };
        // Runs last, once every tool button exists; a recovery failure then stays in the status bar.
        var recovery = status.Text;
        SetTool(Tool.Select);
        // An empty status means either no session file existed or it loaded without error, so
        // Refresh is skipped.
        if (!string.IsNullOrEmpty(recovery)) Refresh(recovery);
    }
}

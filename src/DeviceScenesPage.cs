/*
 * Shows a modal page of scene slots stored on a device, lets the user pick a slot and a cue list,
 * and reports one chosen action through a task instead of carrying it out. The constructor builds
 * the whole layout once: capacity bars, a four-column grid of slot pads, and save, play and delete
 * buttons whose text and enabled state the local Show function rewrites on each pad tap. Every
 * button leads to Choose or Close, and Close pops the modal and completes Result, guarded by the
 * closing flag. If the page disappears any other way, Result completes with null.
 */
namespace parcheo;

/// <summary>Gestor de escenas guardadas en el dispositivo.</summary>
internal sealed class DeviceScenesPage : ContentPage
{
    /// <summary>
    /// Completed with the user's choice, or with null when the page closes without an action.
    /// </summary>
    private readonly TaskCompletionSource<SceneChoice> completion = new();
    private readonly Picker source = new() { Title = "Cue List para guardar", TextColor = Colors.White, BackgroundColor = Color.FromArgb("#16354a") };
    private readonly IReadOnlyList<SceneCue> cues;
    /// <summary>
    /// Set before the pop so that later taps, a second Close and the OnDisappearing raised by the
    /// pop itself all leave the result alone.
    /// </summary>
    private bool closing;
    private int selectedSlot;
    /// <summary>
    /// True when the selected slot holds a scene; Choose then asks before overwriting.
    /// </summary>
    private bool occupiedSelection;

    internal Task<SceneChoice> Result => completion.Task;

    private static Button Button(string text, EventHandler action)
    {
        var button = new Button { Text = text, TextColor = Colors.White, BackgroundColor = Color.FromArgb("#16354a"), BorderColor = Color.FromArgb("#00bcfc"), BorderWidth = 1, CornerRadius = 12, MinimumHeightRequest = 48 };
        button.Clicked += action;
        return button;
    }

    internal DeviceScenesPage(string device, IReadOnlyList<StoredScene> scenes, IReadOnlyList<SceneCue> cues, string? selected, long free, long capacity, long used, long reserved, int playing, int preferredSlot = 0, IReadOnlyList<SceneTarget>? interfaces = null, int selectedInterface = 0, IReadOnlyList<SceneCapacity>? space = null)
    {
        this.cues = cues;
        Title = "Escenas del dispositivo";
        BackgroundColor = Color.FromArgb("#08131e");
        var stack = new VerticalStackLayout { Padding = 18, Spacing = 14, MaximumWidthRequest = 620 };
        stack.Add(new Label { Text = "Escenas guardadas", TextColor = Colors.White, FontSize = 26 });
        stack.Add(new Label { Text = device, TextColor = Color.FromArgb("#00bcfc") });
        if (interfaces is not null && interfaces.Count > 1)
        {
            // A leading entry with number 0 stands for both interfaces; picking any entry closes
            // the page with an "interface" action that carries the current slot.
            var options = new[] { new SceneTarget(0, "Ambas interfaces") }.Concat(interfaces).ToArray();
            // SelectedIndex is -1 when selectedInterface matches no option, and the handler
            // ignores negative indexes.
            var target = new Picker { Title = "Interfaces", TextColor = Colors.White, ItemsSource = options.Select(i => i.Name).ToList(), SelectedIndex = Array.FindIndex(options, i => i.Number == selectedInterface) };
            target.SelectedIndexChanged += async (_, _) => { if (target.SelectedIndex >= 0) await Close(new SceneChoice("interface", selectedSlot, null, options[target.SelectedIndex].Number)); };
            stack.Add(target);
        }
        // Example: free 16384 and capacity 65536 give 25%; a zero capacity shows 0 instead of
        // dividing by zero, and Clamp keeps odd values within 0–100.
        var frac = capacity > 0 ? Math.Clamp((double)free / capacity * 100d, 0, 100) : 0;
        stack.Add(new Label { Text = $"Espacio disponible: {frac:F0}%", TextColor = Colors.White, FontSize = 18 });
        stack.Add(new ProgressBar { Progress = frac / 100d, ProgressColor = Color.FromArgb("#00bcfc"), HeightRequest = 12 });
        // Per-entry bars appear only when there is more than one entry.
        if (space is not null && space.Count > 1)
            foreach (var item in space)
            {
                var itemFrac = item.Capacity > 0 ? Math.Clamp((double)item.Free / item.Capacity, 0, 1) : 0;
                stack.Add(new Label { Text = $"{item.Name}: {itemFrac * 100:F0}% disponible", TextColor = Colors.Silver, FontSize = 13 });
                stack.Add(new ProgressBar { Progress = itemFrac, ProgressColor = Color.FromArgb("#00bcfc") });
            }
        stack.Add(new Label { Text = "Verde: escena guardada en el dispositivo.", TextColor = Color.FromArgb("#9aff78") });
        stack.Add(Button("Actualizar escenas", async (_, _) => await Choose("refresh", selectedSlot)));
        // Saving into an empty slot needs at least 32768 free; overwriting an occupied slot is
        // allowed regardless, as Show checks.
        var canSave = free >= 32768;
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        grid.ColumnDefinitions = new()
        {
            new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)
        };
        var slots = new Dictionary<int, Button>();
        var detail = new Label { TextColor = Colors.Silver };
        var save = Button("Guardar escena", async (_, _) => await Choose("save", selectedSlot));
        var play = Button("▶ Play", async (_, _) => await Choose("play", selectedSlot));
        var remove = Button("Eliminar escena", async (_, _) =>
        {
            if (await DisplayAlertAsync("Eliminar escena", $"¿Eliminar E{selectedSlot:00}?", "Eliminar", "Cancelar")) await Choose("delete", selectedSlot);
        });
        // Records the slot, borders it blue, other occupied pads green and empty ones gray, then
        // rewrites the detail text and buttons: save needs space or an occupied slot plus at least
        // one cue, play needs a complete scene, delete needs any scene.
        void Show(int slot)
        {
            selectedSlot = slot;
            var scene = scenes.FirstOrDefault(e => e.Slot == slot);
            foreach (var pair in slots)
            {
                pair.Value.BorderColor = Color.FromArgb(pair.Key == slot ? "#00bcfc" : scenes.Any(e => e.Slot == pair.Key) ? "#65ff20" : "#31556b");
                pair.Value.BorderWidth = pair.Key == slot ? 3 : 1;
            }
            detail.Text = scene is null ? $"E{slot:00} · Vacía" : $"E{slot:00} · {scene.Name}{(scene.Detail is null ? "" : "\n" + scene.Detail)}{(slot == playing ? " · Reproduciendo" : "")}";
            occupiedSelection = scene is not null;
            save.Text = occupiedSelection ? $"Sobrescribir E{slot:00}" : $"Guardar escena en E{slot:00}";
            save.IsEnabled = (canSave || occupiedSelection) && cues.Count > 0;
            play.Text = $"▶ Play E{slot:00}";
            play.IsEnabled = scene?.Complete == true;
            remove.IsEnabled = scene is not null;
            remove.Text = $"Eliminar E{slot:00}";
        }
        var row = 0;
        // Slots 1–20 always, plus any stored scene above 20; Distinct drops repeats, so scenes at
        // 3 and 25 yield 1–20 then 25.
        foreach (var slot in Enumerable.Range(1, 20).Concat(scenes.Where(e => e.Slot > 20).Select(e => e.Slot)).Distinct())
        {
            var scene = scenes.FirstOrDefault(e => e.Slot == slot);
            // Without space, empty slots get no pad, leaving only occupied ones.
            if (scene is null && !canSave) continue;
            // A new auto-height row starts every fourth pad; the sixth pad (row 5) lands in column
            // 1 of row 1.
            if (row % 4 == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var destination = slot;
            var pad = Button($"E{slot:00}\n{(scene is null ? "Vacía" : !scene.Complete ? "Parcial" : slot == playing ? "▶ Play" : "✓ Con datos")}", (_, _) => Show(destination));
            pad.Padding = new Thickness(2, 8);
            pad.FontSize = 12;
            pad.MinimumHeightRequest = 68;
            pad.BackgroundColor = Color.FromArgb(scene is null ? "#10202d" : "#1d4a15");
            pad.TextColor = Color.FromArgb(scene is null ? "#b5c9d9" : "#9aff78");
            slots[destination] = pad;
            grid.Add(pad, row % 4, row / 4);
            row++;
        }
        stack.Add(grid);
        stack.Add(detail);
        if (!canSave) stack.Add(new Label { Text = "No hay espacio libre para otro guardado.", TextColor = Colors.Silver });
        foreach (var cue in cues) source.Items.Add(cue.Name);
        // FindIndex gives -1 when selected is null or absent, and the next line then falls back to
        // the first cue.
        source.SelectedIndex = cues.ToList().FindIndex(c => c.Id == selected);
        if (source.SelectedIndex < 0 && cues.Count > 0) source.SelectedIndex = 0;
        stack.Add(source);
        stack.Add(save);
        stack.Add(play);
        stack.Add(remove);
        // The initial selection is preferredSlot if it has a pad, else the playing slot, else the
        // first pad; with no pads every action button is disabled.
        if (slots.Count > 0) Show(slots.ContainsKey(preferredSlot) ? preferredSlot : slots.ContainsKey(playing) ? playing : slots.Keys.First());
        else { save.IsEnabled = false; play.IsEnabled = false; remove.IsEnabled = false; }
        // Stop is not tied to a slot and always reports slot 0.
        stack.Add(Button("Detener reproducción", async (_, _) => await Choose("stop", 0)));
        stack.Add(Button("Cerrar", async (_, _) => await Close(null)));
        Content = new ScrollView { Content = stack };
    }

    /// <summary>
    /// Save first requires a cue list and, for an occupied slot, confirmation; only save carries a
    /// cue id, and every action here reports interface 0.
    /// </summary>
    private async Task Choose(string action, int slot)
    {
        if (closing) return;
        if (action == "save" && source.SelectedIndex < 0)
        {
            await DisplayAlertAsync("Selecciona una Cue List", "Crea una lista con memorias y duraciones en la app.", "Aceptar");
            return;
        }
        if (action == "save" && occupiedSelection && !await DisplayAlertAsync($"Sobrescribir E{slot:00}", $"Se reemplazará únicamente E{slot:00}. Las demás escenas se conservan.", "Sobrescribir", "Cancelar"))
            return;
        await Close(new SceneChoice(action, slot, action == "save" ? cues[source.SelectedIndex].Id : null, 0));
    }

    private async Task Close(SceneChoice? choice)
    {
        if (closing) return;
        closing = true;
        // Popping before completing means the awaiting caller resumes only after the page has left
        // the modal stack.
        await Navigation.PopModalAsync();
        completion.TrySetResult(choice);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers leaving the page without Close, such as back navigation, so Result never stays
        // pending.
        if (!closing) completion.TrySetResult(null);
    }
}

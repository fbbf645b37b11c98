using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MauiControlPanel = Microsoft.Maui.Controls.ContentPage;

namespace parcheo;

public sealed partial class ControlPanel : MauiControlPanel
{
    async void OnClosePopup(object? _, EventArgs e) => await Navigation.PopModalAsync();

    async void OnTheme(object? sender, EventArgs e)
    {
        // An index of -1 means nothing is selected yet.
        if (syncing || theme.SelectedIndex < 0 || language.SelectedIndex < 0) return;
        UiPreferences.Save(themes[theme.SelectedIndex], languages[language.SelectedIndex]);
        await ApplyPreferences();
        // Setting ItemsSource fires the picker's change event again; this flag makes that nested
        // call return at the guard above.
        syncing = true;
        // A new ItemsSource clears the selection, so the index is saved here and restored after.
        int selected = theme.SelectedIndex;
        theme.ItemsSource = new[] { UiPreferences.T("Oscuro"), UiPreferences.T("Claro"), UiPreferences.T("Según el dispositivo") };
        theme.SelectedIndex = selected;
        theme.Title = UiPreferences.T("Apariencia");
        language.Title = UiPreferences.T("Idioma");
        close.Text = UiPreferences.T("Cerrar");
        ((Label)((Layout)content).Children[0]).Text = UiPreferences.T("Preferencias");
        popup.BackgroundColor = UiPreferences.Light ? Color.FromArgb("#edf3f8") : Color.FromArgb("#0c1926");
        ((Label)((Layout)content).Children[0]).TextColor = UiPreferences.Light ? Colors.Black : Colors.White;
        syncing = false;
    }

    void WatchWebViewProcess(Microsoft.UI.Xaml.Controls.WebView2 view)
    {
        void Attach()
        {
            Microsoft.Web.WebView2.Core.CoreWebView2 core = view.CoreWebView2;
            if (core != null) core.ProcessFailed += vc;
        }
        // CoreWebView2 stays null until initialization, so the handler is attached from this
        // event.
        view.CoreWebView2Initialized += (_, _) => Attach();
    }

    /// <summary>
    /// Interface 0 shows every assignment.
    /// </summary>
    static bool ShowsInterface(DeviceBinding.Assignment assignment, int selectedInterface)
        => selectedInterface == 0 || assignment.Number == selectedInterface;

    static StoredScene MergeScenes(IGrouping<int, StoredScene> group, InterfaceScenes[] catalogs)
    {
        StoredScene first = group.First();
        // Complete only when every interface holds this slot and all copies share one Id; 3
        // interfaces with 2 entries gives false.
        bool complete = group.Count() == catalogs.Length && group.Select(scene => scene.Id).Distinct().Count() == 1;
        return first with
        {
            Complete = complete,
            Detail = string.Join(" · ", catalogs.Select(catalog =>
                $"I{catalog.Assignment.Number}: " + (catalog.Scenes.Any(scene => scene.Slot == first.Slot) ? "guardada" : "vacía")))
        };
    }

    static bool SamePlaying(InterfaceScenes catalog, InterfaceScenes[] catalogs)
        => catalog.Playing == catalogs[0].Playing;

    static bool HoldsSlot(InterfaceScenes catalog, SceneChoice choice)
        => catalog.Scenes.Any(scene => scene.Slot == choice.Slot);

    static Task PlaySlot(DeviceBinding.Assignment assignment, SceneChoice choice)
        => DeviceLink.Command(assignment.Device, "scene", "slot", choice.Slot.ToString(CultureInfo.InvariantCulture));

    static bool HasConnections(DeviceBinding.Assignment assignment, int[] counts)
        => InterfaceRouting.Counts(counts, assignment.Number).Sum() > 0;
}

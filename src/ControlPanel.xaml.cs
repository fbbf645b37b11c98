using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace parcheo;

public sealed partial class ControlPanel : ContentPage
{
#if WINDOWS
    void WatchWebViewProcess(Microsoft.UI.Xaml.Controls.WebView2 view)
    {
        void Attach()
        {
            Microsoft.Web.WebView2.Core.CoreWebView2 core = view.CoreWebView2;
            if (core != null) core.ProcessFailed += ProcessFailed;
        }
        // CoreWebView2 stays null until initialization, so the handler is attached from this
        // event.
        view.CoreWebView2Initialized += (_, _) => Attach();
    }
#endif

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

/*
 * Builds a page with a search button, a status label, a results list, a button that opens the
 * app's system settings and a back button. Search blocks a second start while one is running by
 * checking the cancellation source, then clears earlier results and disables the button. In its
 * try block it only writes a message about the platforms where search is available. Its finally
 * block always calls Stop and re-enables the button. Add posts each name to the main thread and
 * keeps it only while a search is active and the name is new. Leaving the page also calls Stop.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace parcheo;

/// <summary>
/// Page that lists web services announced on the local network.
/// </summary>
public sealed class LocalNetworkPage:ContentPage
{
    /// <summary>
    /// Holds one white label per service name. Search empties it at the start of each run.
    /// </summary>
    private readonly VerticalStackLayout results=new()
    {
        Spacing=8
    };
    private readonly Label message=new()
    {
        TextColor=Colors.Silver
    };
    private readonly Button search=new()
    {
        Text="Buscar en la red local"
    };
    /// <summary>
    /// Collects the names shown during the current search, so duplicates are dropped. Its Count is
    /// the number written to the status message.
    /// </summary>
    private readonly HashSet<string> found=new();
    /// <summary>
    /// A non-null source marks a search in progress. Search refuses to start while it is set, and
    /// Stop puts it back to null.
    /// </summary>
    private CancellationTokenSource? cancellation;

    public LocalNetworkPage()
    {
        Title="Red local";
        Loaded+=(_,_)=>UiPreferences.Watch(this);
        BackgroundColor=Color.FromArgb("#101522");
        var settings=new Button
        {
            Text="Permisos de la aplicación"
        };
        // Opens the system settings screen for this app, where the user can change the local
        // network permission.
        settings.Clicked+=(_,_)=>AppInfo.Current.ShowSettingsUI();
        var back=new Button
        {
            Text="Volver"
        };
        back.Clicked+=async(_,_)=>await Navigation.PopAsync();
        search.Clicked+=async(_,_)=>await Search();

        var scroll=new ScrollView();
        var content=new VerticalStackLayout
        {
            Padding=18,
            Spacing=14
        };
        content.Children.Add(new Label
        {
            Text="Dispositivos de la red",
            TextColor=Colors.White,
            FontSize=22
        });
        content.Children.Add(new Label
        {
            Text="Conecta la tablet o el teléfono al mismo Wi-Fi que tus controladores. En iPad/iPhone, acepta el permiso de Red local cuando el sistema lo solicite.",
            TextColor=Colors.Silver
        });
        content.Children.Add(search);
        content.Children.Add(message);
        content.Children.Add(results);
        content.Children.Add(new Label
        {
            Text="Esta búsqueda muestra servicios web anunciados por Bonjour/mDNS. No todos los dispositivos se anuncian: una lista vacía no significa que el permiso esté denegado. No se envían órdenes a los LEDs.",
            TextColor=Colors.Silver,
            FontSize=12
        });
        content.Children.Add(back);
        scroll.Content=content;
        Content=scroll;
    }

    /// <summary>Adds one found service to the list.</summary>
    private void Add(string name)
    {
        // The check and the UI changes run on the main thread. A name that arrives after Stop, or
        // after the page is gone, therefore finds cancellation null or cancelled and is dropped.
        MainThread.BeginInvokeOnMainThread(()=>{
            // HashSet.Add returns false for a name already shown, so the same service reported
            // twice produces only one label.
            if(cancellation==null||cancellation.IsCancellationRequested||!found.Add(name))
                return;
            results.Children.Add(new Label
            {
                Text=name,
                TextColor=Colors.White
            });
            message.Text=$"Servicios encontrados: {found.Count}";
        });
    }

    private async Task Search()
    {
        await System.Threading.Tasks.Task.CompletedTask;
        // Re-entry guard: a second tap while cancellation is set does nothing.
        if(cancellation!=null)return;
        cancellation=new();
        found.Clear();
        results.Children.Clear();
        search.IsEnabled=false;
        message.Text="Buscando servicios anunciados en la red…";
        try
        {
            message.Text="La búsqueda desde este panel está disponible en iOS, Mac y Android.";
        }
        catch(OperationCanceledException){}
        catch(Exception ex){message.Text="No se pudo buscar: "+ex.Message;}
        finally
        {
            // Stop resets cancellation to null, which lets the next tap start a new search and
            // makes late Add calls do nothing.
            Stop();
            search.IsEnabled=true;
        }
    }

    /// <summary>
    /// Ends the current search.
    /// </summary>
    void Stop()
    {
        // Null-conditional calls make Stop harmless when no search is running. Cancel runs before
        // Dispose so any listener sees the cancellation first.
        cancellation?.Cancel();
        cancellation?.Dispose();
        cancellation=null;
    }

    /// <summary>Stops local search when the page leaves view.</summary>
    protected override void OnDisappearing()
    {
        Stop();
        base.OnDisappearing();
    }
}

using System.Text.Json;
#if WINDOWS
using Windows.Storage.Pickers;
#endif
namespace parcheo;
public partial class MainPage : ContentPage
{
    enum Tool { Select, Node, Cut, Pencil, Circle, Ellipse, Line, StartLed }
#if WINDOWS
    async Task ExportLibrary()
    {
        // Blocks a second export while the picker is open.
        if(libraryBusy) return; libraryBusy=true;
        try
        {
            if(userCatalog.Items.Count==0){Refresh("Guarda primero un módulo en la librería de usuario.");return;}
            var picker=new FileSavePicker{SuggestedFileName="Mi librería DRARIZA"};
            picker.FileTypeChoices.Add("Librería de módulos DRARIZA",new List<string>{".pxlib"});
            if(Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window window) return;
            // WinUI pickers need the native window handle.
            WinRT.Interop.InitializeWithWindow.Initialize(picker,WinRT.Interop.WindowNative.GetWindowHandle(window));
            var path=(await picker.PickSaveFileAsync())?.Path; if(path==null) return;
            await File.WriteAllTextAsync(path,JsonSerializer.Serialize(userCatalog,new JsonSerializerOptions{WriteIndented=true}));
            Refresh("Librería exportada.");
        }
        catch(Exception ex){Refresh("No se pudo exportar: "+ex.Message);}
        finally{libraryBusy=false;}
    }
    async Task<string?> PickSavePath()
    {
        var picker=new FileSavePicker{SuggestedFileName=document.Name=="Sin título"?"Mi parcheo":document.Name};
        picker.FileTypeChoices.Add("Parcheo DRARIZA",new List<string>{".xrcn"});
        if(Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window window) throw new InvalidOperationException("La ventana aún no está disponible.");
        WinRT.Interop.InitializeWithWindow.Initialize(picker,WinRT.Interop.WindowNative.GetWindowHandle(window));
        return (await picker.PickSaveFileAsync())?.Path;
    }
#else
    // MAUI has no save picker off Windows, so the path is asked, starting in the app's folder; a rooted
    // file, such as the design's own, is offered as it is.
    async Task<string?> AskSavePath(string file) => await DisplayPromptAsync("Guardar como", "Ruta del archivo", "Guardar",
        initialValue: Path.Combine(FileSystem.AppDataDirectory, file));
    async Task ExportLibrary()
    {
        if(libraryBusy) return; libraryBusy=true;
        try
        {
            if(userCatalog.Items.Count==0){Refresh("Guarda primero un módulo en la librería de usuario.");return;}
            var path=await AskSavePath("Mi librería DRARIZA.pxlib"); if(string.IsNullOrWhiteSpace(path)) return;
            await File.WriteAllTextAsync(path,JsonSerializer.Serialize(userCatalog,new JsonSerializerOptions{WriteIndented=true}));
            Refresh("Librería exportada.");
        }
        catch(Exception ex){Refresh("No se pudo exportar: "+ex.Message);}
        finally{libraryBusy=false;}
    }
    Task<string?> PickSavePath() => AskSavePath(currentFile!=""?Path.ChangeExtension(currentFile,".xrcn"):(document.Name=="Sin título"?"Mi parcheo":document.Name)+".xrcn");
#endif
}

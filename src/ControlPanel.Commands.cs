using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls;
#if WINDOWS
using Microsoft.Web.WebView2.Core;
#endif

namespace parcheo;

public sealed partial class ControlPanel : ContentPage
{
    private async void OnNavigating(object sender, WebNavigatingEventArgs e)
    {
        // Only absolute URIs with the drariza scheme are handled here. All other navigation goes
        // ahead.
        if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) || uri.Scheme != "drariza")
            return;
        // Cancelling stops the WebView from trying to load the custom-scheme URI.
        e.Cancel = true;
        try
        {
            switch (uri.Host)
            {
                case "ready":
                    ready = true;
                    await ApplyPreferences();
                    await SetPatch();
                    await SaveState();
                    // A RestoreMedia failure is held back so window.finishLoading() still runs. It
                    // is then rethrown with its original stack, which skips permissions,
                    // auto-connect and launch documents and reports the failure in the status
                    // line.
                    Exception? error = null;
                    try { await RestoreMedia(); }
                    catch (Exception ex) { error = ex; }
                    await panel.EvaluateJavaScriptAsync("window.finishLoading()");
                    if (error is not null)
                        ExceptionDispatchInfo.Capture(error).Throw();
                    await RequestInitialPermissions();
                    StartAutoConnect();
                    await MainPage.RegisterDesktopFiles();
                    // Command-line documents are queued only once, even if "ready" arrives again.
                    // OpenIncomingDocuments still runs on every "ready".
                    if (!launchDocumentsQueued)
                    {
                        launchDocumentsQueued = true;
                        // The first argument is skipped because it is the executable path.
                        foreach (string launchPath in Environment.GetCommandLineArgs().Skip(1)
                                     .Where(p => DrarizaDocuments.Supported(p) && File.Exists(p)))
                        {
                            // File.Exists is checked now, but the file is opened only when the
                            // queued factory runs.
                            IncomingDocuments.Enqueue(Path.GetFileName(launchPath), () =>
                                Task.FromResult<Stream>(File.OpenRead(launchPath)));
                        }
                    }
                    await OpenIncomingDocuments();
                    break;
                case "resume-live":
                    // Live resumes only when no scenes view or transfer page is open and a device
                    // is connected.
                    if (!scenesOpen && transferPage is null && connectedDevice is not null)
                    {
                        autoLiveSuppressed = false;
                        await StartLive(false);
                    }
                    break;
                case "save": await SaveState(); break;
                case "patch": await OpenPatchLive(); break;
                case "pastememory":
                    if (await DisplayAlertAsync("Pegar memoria", "¿Reemplazar el contenido de la memoria seleccionada?", "Pegar", "Cancelar"))
                        await panel.EvaluateJavaScriptAsync("window.pasteMemoryConfirmed()");
                    break;
                case "newshow":
                    await StopLive();
                    await NewShow();
                    break;
                case "openshow":
                    await StopLive();
                    await OpenShow(null);
                    break;
                case "saveshow":
                    await Save(false);
                    break;
                case "saveasshow":
                    await Save(true);
                    break;
                case "network":
                    await Navigation.PushAsync(new LocalNetworkPage());
                    break;
                case "device":
                    await ShowDevicePopup();
                    break;
                case "livewifi":
                    autoLiveSuppressed = false;
                    await StartLive(false);
                    break;
                case "liveusb":
                    autoLiveSuppressed = true;
                    await StartLive(true);
                    break;
                case "stoplive":
                    autoLiveSuppressed = true;
                    await StopLive();
                    break;
                case "preferences":
                    await ShowPreferences();
                    break;
                case "uiprefs":
                    // Parts without '=' are dropped, and a repeated key makes ToDictionary throw.
                    // For example, "?theme=dark&language=es" gives {theme: dark, language: es}.
                    Dictionary<string, string> values = uri.Query.TrimStart('?').Split('&')
                        .Select(part => part.Split('=', 2)).Where(part => part.Length == 2)
                        .ToDictionary(part => part[0], part => Uri.UnescapeDataString(part[1]));
                    // Both values must be present and listed. Otherwise the request is ignored
                    // without any message.
                    if (values.TryGetValue("theme", out string? theme) &&
                        values.TryGetValue("language", out string? language) &&
                        new[] {"dark", "light", "system"}.Contains(theme) &&
                        new[] {"es", "en", "pt", "fr", "de"}.Contains(language))
                    {
                        UiPreferences.Save(theme, language);
                        await ApplyPreferences();
                    }
                    break;
                case "micstop": StopMicrophone(); break;
                case "microphone":
                    // The escaped path is decoded, so "/Mic%201" becomes "Mic 1".
                    await ToggleMicrophone(Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')));
                    break;
                case "media":
                    await PickMedia(Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')));
                    break;
                case "savedevice":
                    await StopLive();
                    await SaveDevice();
                    break;
                case "deviceauto":
                    autoLiveSuppressed = true;
                    await StopLive();
                    await PlayDeviceList();
                    break;
                case "devicestop":
                    autoLiveSuppressed = true;
                    await StopLive();
                    await DeviceLink.Command(PixelDevice(), "stop", null, null);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Surface failures in the status bar instead of silently swallowing them.
            status.Text = "No se pudo completar la acción: " + ex.Message;
            // Device commands also show a modal alert as well as the status text.
            if (new[] { "savedevice", "deviceauto", "devicestop", "device" }.Contains(uri.Host))
                await DisplayAlertAsync("No se pudo completar", ex.Message, "Aceptar");
        }
    }
}

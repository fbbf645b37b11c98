// Stand-in for the MAUI platform and the screen, which this machine cannot run. It does the platform's
// part and no more: a UI thread, the Essentials services, the app's start and lifecycle, bare handlers
// that make pages platform-enabled and lay their views out, dialogs answered by the user, a web view
// run by AngleSharp, and a
// screen that lists the top page's controls and acts on them. The console program (Program.cs) and the
// tests drive the app through this class.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using parcheo;

namespace StandIn;

/// <summary>A dialog the app shows: an alert, an action sheet, a prompt, or a file to pick.</summary>
public sealed record Dialog(string Kind, string Title, string? Message, string[] Choices, string? Initial = null);

/// <summary>One control of the screen, numbered as the screen lists it.</summary>
public sealed record Control(int Number, string Text, object Target);

public sealed class Host : IDisposable
{
    public const double ScreenWidth = 1280, ScreenHeight = 800;
    readonly Func<Dialog, Task<string?>> ask;
    MauiContext context = null!;
    int dialogs;

    public UiThread Ui { get; } = new();
    public Window Window { get; private set; } = null!;
    public Shell Shell => (Shell)Window.Page!;
    /// <summary>Exceptions that escaped the app.</summary>
    public List<Exception> Errors { get; } = [];
    /// <summary>True while a dialog waits for its answer.</summary>
    public bool Asking => Volatile.Read(ref dialogs) > 0;

    Host(Func<Dialog, Task<string?>> ask)
    {
        // The count drops as the answer comes, before the app goes on with it.
        this.ask = dialog =>
        {
            Interlocked.Increment(ref dialogs);
            var answer = ask(dialog);
            answer.ContinueWith(_ => Interlocked.Decrement(ref dialogs), TaskContinuationOptions.ExecuteSynchronously);
            return answer;
        };
        Ui.Unhandled += error => { lock (Errors) Errors.Add(error); };
    }

    /// <summary>
    /// Starts the app as a platform would: its MauiApp, the application and its window, the window
    /// created and activated, and the Shell's first page shown. Arguments play the command line.
    /// </summary>
    public static Host Start(string appData, Func<Dialog, Task<string?>> ask)
    {
        var host = new Host(ask);
        host.Ui.Invoke(() => host.Launch(appData));
        host.WaitIdle();
        return host;
    }

    void Launch(string appData)
    {
        Directory.CreateDirectory(appData);
        DispatcherProvider.SetCurrent(new UiDispatcher(Ui));
        Essentials.Install(appData, ask, Ui);
        var app = MauiProgram.CreateMauiApp();
        context = new MauiContext(new DialogServices(app.Services, new Dictionary<string, object>
        {
            ["Microsoft.Maui.Controls.DisplayAlert"] = (Func<Page, AlertArguments, Task<bool>>)(async (_, a) =>
                Choice(await ask(new Dialog("alert", a.Title, a.Message, new[] { a.Accept, a.Cancel }.OfType<string>().ToArray())), [a.Accept, a.Cancel]) == (a.Accept ?? "OK")),
            ["Microsoft.Maui.Controls.DisplayActionSheet"] = (Func<Page, ActionSheetArguments, Task<string?>>)(async (_, a) =>
            {
                string[] choices = [.. a.Buttons, .. new[] { a.Destruction, a.Cancel }.OfType<string>()];
                return Choice(await ask(new Dialog("sheet", a.Title, null, choices)), choices) ?? a.Cancel;
            }),
            ["Microsoft.Maui.Controls.DisplayPrompt"] = (Func<Page, PromptArguments, Task<string?>>)(async (_, a) =>
                await ask(new Dialog("prompt", a.Title, a.Message, [a.Accept, a.Cancel], a.InitialValue))),
        }));
        var application = app.Services.GetRequiredService<IApplication>();
        Window = (Window)application.CreateWindow(new ActivationState(context));
        Attach(Window, new WindowHost());
        var shell = Shell;
        ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        Attach(shell, new ViewHost());
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        Show();
    }

    /// <summary>A numbered answer picks that choice; text is kept as it is.</summary>
    static string? Choice(string? answer, string?[] choices) =>
        int.TryParse(answer, out var n) && n >= 1 && n <= choices.Length ? choices[n - 1] : answer;

    void Attach(IElement element, IElementHandler handler)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    /// <summary>The page on top: the last modal page, else the Shell's current page.</summary>
    public Page Top => Window.Navigation.ModalStack.LastOrDefault() ?? Shell.CurrentPage;

    /// <summary>
    /// Makes the top page shown: handlers for it and its views, loaded, and laid out on the screen's
    /// size.
    /// </summary>
    public void Show()
    {
        var page = Top;
        foreach (var view in Descendants(page).OfType<VisualElement>().Prepend(page).Where(v => v.Handler is null))
            Attach(view, view is WebView ? new WebViewHost(Ui) : new ViewHost());
        if (!page.IsLoaded) typeof(VisualElement).GetMethod("SendLoaded", BindingFlags.Instance | BindingFlags.NonPublic, [])!.Invoke(page, null);
        ((IView)page).Measure(ScreenWidth, ScreenHeight);
        ((IView)page).Arrange(new Rect(0, 0, ScreenWidth, ScreenHeight));
    }

    static IEnumerable<Element> Descendants(Element root) =>
        ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>().SelectMany(child => Descendants(child).Prepend(child));

    /// <summary>
    /// Waits until the app settles: the UI thread has been quiet for a while, or a dialog waits for its
    /// answer, or, while something keeps running there such as live output, the screen has stayed the
    /// same for a second and a half.
    /// </summary>
    public void WaitIdle(int quietMilliseconds = 400, int timeoutSeconds = 60)
    {
        var start = DateTime.UtcNow;
        string? screen = null;
        var steadySince = start;
        while (DateTime.UtcNow < start.AddSeconds(timeoutSeconds) && !Asking && !Ui.QuietFor(TimeSpan.FromMilliseconds(quietMilliseconds)))
        {
            Thread.Sleep(50);
            if (DateTime.UtcNow - start < TimeSpan.FromSeconds(1.5)) continue;
            var now = string.Join("\n", Controls().Select(c => c.Text)) + Ui.Invoke(() => Top.Title);
            if (now != screen) (screen, steadySince) = (now, DateTime.UtcNow);
            else if (DateTime.UtcNow - steadySince >= TimeSpan.FromSeconds(1.5)) break;
        }
        if (!Asking) Ui.Invoke(Show);
    }

    /// <summary>The top page's visible controls, numbered in the order the screen lists them.</summary>
    public List<Control> Controls() => Ui.Invoke(() =>
    {
        var list = new List<Control>();
        void Add(string text, object target) => list.Add(new Control(list.Count + 1, text, target));
        void Walk(Element element)
        {
            if (element is VisualElement { IsVisible: false } or VisualElement { InputTransparent: true }) return;
            switch (element)
            {
                case Label label when !string.IsNullOrWhiteSpace(label.Text): Add(label.Text, label); break;
                case Button button: Add($"[{Caption(button)}]{(button.IsEnabled ? "" : " (inactivo)")}", button); break;
                case Entry entry: Add($"Entrada \"{entry.Text}\"{(string.IsNullOrEmpty(entry.Placeholder) ? "" : $" ({entry.Placeholder})")}{(entry.IsEnabled ? "" : " (inactiva)")}", entry); break;
                case Switch toggle: Add($"Interruptor {(toggle.IsToggled ? "sí" : "no")}", toggle); break;
                case RadioButton radio: Add($"({(radio.IsChecked ? "•" : " ")}) {radio.Content}", radio); break;
                case Picker picker: Add($"Lista {picker.Title}: «{picker.SelectedItem}» de {string.Join(" | ", Items(picker))}", picker); break;
                case Slider slider: Add($"Deslizador {slider.Value:0.##}", slider); break;
                case ProgressBar bar: Add($"Progreso {bar.Progress:P0}", bar); break;
                // A canvas without room on the screen can be neither seen nor touched.
                case GraphicsView canvas: if (canvas.Width > 0 && canvas.Height > 0) Add($"Lienzo {canvas.Width:0}×{canvas.Height:0}", canvas); break;
                case WebView { Handler: WebViewHost web }:
                    foreach (var control in web.PlatformView.Controls()) Add("Web " + Describe(control), control);
                    return;
            }
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()) Walk(child);
        }
        Walk(Top);
        return list;
    });

    static string Caption(Button button) => !string.IsNullOrEmpty(button.Text) ? button.Text : button.ImageSource?.ToString() ?? "";

    static IEnumerable<string> Items(Picker picker) =>
        (picker.ItemsSource?.Cast<object>() ?? picker.Items).Select(item => picker.ItemDisplayBinding is null ? $"{item}" : UiPreferences.T($"{item}"));

    static string Describe(AngleSharp.Dom.IElement element) => element switch
    {
        AngleSharp.Html.Dom.IHtmlSelectElement select => $"lista {select.Id}: «{select.SelectedOptions.FirstOrDefault()?.Text}» de {string.Join(" | ", select.Options.Select(o => o.Text))}",
        AngleSharp.Html.Dom.IHtmlInputElement { Type: "checkbox" } box => $"casilla {box.Id} {(box.IsChecked ? "sí" : "no")}",
        AngleSharp.Html.Dom.IHtmlInputElement input => $"entrada {input.Id} \"{input.Value}\"",
        AngleSharp.Html.Dom.IHtmlTextAreaElement area => $"texto {area.Id} \"{area.Value}\"",
        _ when element.LocalName == "output" => $"«{element.TextContent.Trim()}»",
        _ => $"[{element.TextContent.Trim()}]",
    };

    /// <summary>
    /// The control with that number, or else the first whose text holds the words. A button
    /// written [Text] is matched whole.
    /// </summary>
    public Control Find(string which)
    {
        var controls = Controls();
        return (int.TryParse(which, out var n) ? controls.FirstOrDefault(c => c.Number == n) : null)
            ?? controls.FirstOrDefault(c => c.Text == which || c.Text == $"[{which}]" || c.Text == $"Web [{which}]")
            ?? controls.FirstOrDefault(c => c.Text.Contains(which, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No hay ningún control «{which}» en {Top.Title}.");
    }

    /// <summary>Runs an action on the UI thread, then waits for the app to settle.</summary>
    public void Act(Action action)
    {
        Ui.Invoke(action);
        WaitIdle();
    }

    public void Click(string which)
    {
        var control = Find(which);
        Act(() =>
        {
            switch (control.Target)
            {
                case Button button: ((IButtonController)button).SendClicked(); break;
                case AngleSharp.Html.Dom.IHtmlElement element: element.DoClick(); break;
                default: throw new InvalidOperationException($"«{control.Text}» no se pulsa.");
            }
        });
    }

    /// <summary>Types into an entry as a user would: it takes focus, gets the text, and loses focus.</summary>
    public void Type(string which, string text)
    {
        var control = Find(which);
        Act(() =>
        {
            switch (control.Target)
            {
                case Entry entry:
                    ((IView)entry).IsFocused = true;
                    entry.Text = text;
                    ((IEntryController)entry).SendCompleted();
                    ((IView)entry).IsFocused = false;
                    break;
                case AngleSharp.Html.Dom.IHtmlInputElement input:
                    input.Value = text;
                    Fire(input, "input");
                    Fire(input, "change");
                    break;
                default: throw new InvalidOperationException($"«{control.Text}» no admite texto.");
            }
        });
    }

    /// <summary>Picks an item of a list by its number, from 1, or by its text.</summary>
    public void Pick(string which, string item)
    {
        var control = Find(which);
        Act(() =>
        {
            switch (control.Target)
            {
                case Picker picker:
                    var items = Items(picker).ToList();
                    int index = int.TryParse(item, out var n) ? n - 1 : items.FindIndex(i => i == item || i.Contains(item, StringComparison.OrdinalIgnoreCase));
                    picker.SelectedIndex = index >= 0 && index < items.Count ? index : throw new InvalidOperationException($"«{item}» no está en la lista.");
                    break;
                case AngleSharp.Html.Dom.IHtmlSelectElement select:
                    var option = (int.TryParse(item, out var m) ? select.Options.ElementAtOrDefault(m - 1) : null)
                        ?? select.Options.FirstOrDefault(o => o.Text.Contains(item, StringComparison.OrdinalIgnoreCase) || o.Value == item)
                        ?? throw new InvalidOperationException($"«{item}» no está en la lista.");
                    select.Value = option.Value;
                    Fire(select, "change");
                    break;
                default: throw new InvalidOperationException($"«{control.Text}» no es una lista.");
            }
        });
    }

    public void Toggle(string which)
    {
        var control = Find(which);
        Act(() =>
        {
            switch (control.Target)
            {
                case Switch toggle: toggle.IsToggled = !toggle.IsToggled; break;
                case RadioButton radio: radio.IsChecked = true; break;
                case Slider: throw new InvalidOperationException("Usa type para un deslizador.");
                case AngleSharp.Html.Dom.IHtmlInputElement box:
                    box.IsChecked = !box.IsChecked;
                    Fire(box, "change");
                    break;
                default: throw new InvalidOperationException($"«{control.Text}» no se activa.");
            }
        });
    }

    /// <summary>A press, moves through each point, and a release on a canvas, in its own pixels.</summary>
    public void Drag(string which, params PointF[] points)
    {
        var canvas = Find(which).Target as IGraphicsView ?? throw new InvalidOperationException("Eso no es un lienzo.");
        Act(() => canvas.StartInteraction([points[0]]));
        foreach (var point in points.Skip(1)) Act(() => canvas.DragInteraction([point]));
        Act(() => canvas.EndInteraction([points[^1]], true));
    }

    /// <summary>The back button: the top page may take it; else a modal page closes, or the Shell goes back.</summary>
    public void Back() => Act(async () =>
    {
        var page = Top;
        if (page.SendBackButtonPressed()) return;
        if (Window.Navigation.ModalStack.Count > 0) await Window.Navigation.PopModalAsync();
        else await Shell.Navigation.PopAsync();
    });

    /// <summary>Closes the window as a platform would: stopped, then destroyed.</summary>
    public void Quit()
    {
        Act(() => ((IWindow)Window).Stopped());
        Act(() => ((IWindow)Window).Destroying());
    }

    static void Fire(AngleSharp.Dom.IElement element, string name) => element.Dispatch(new AngleSharp.Dom.Events.Event(name, true, false));

    public void Dispose() => Ui.Stop();
}

/// <summary>The window's handler: a plain object stands for the native window.</summary>
sealed class WindowHost() : ElementHandler<IWindow, object>(ElementMapper)
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>
/// The handler of a page or a view: a plain object stands for the native view. A layout is measured
/// and arranged by MAUI's own cross-platform layout, as a platform's layout view would ask it to.
/// </summary>
sealed class ViewHost() : ViewHandler<IView, object>(ViewMapper)
{
    protected override object CreatePlatformView() => new();

    /// <summary>A layout measures its children; any other view is as large as its requests, else empty.</summary>
    public override Size GetDesiredSize(double widthConstraint, double heightConstraint) =>
        VirtualView is ICrossPlatformLayout layout ? layout.CrossPlatformMeasure(widthConstraint, heightConstraint)
            : new Size(Math.Max(0, VirtualView.Width), Math.Max(0, VirtualView.Height));

    public override void PlatformArrange(Rect frame)
    {
        if (VirtualView is ICrossPlatformLayout layout) layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
    }
}

/// <summary>
/// The app's services, where MAUI also finds the dialog delegates that its alert manager calls
/// (keyed by "Microsoft.Maui.Controls.DisplayAlert" and its two siblings).
/// </summary>
sealed class DialogServices(IServiceProvider app, IReadOnlyDictionary<string, object> dialogs) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type type) => type == typeof(IServiceProvider) || type == typeof(IKeyedServiceProvider) ? this : app.GetService(type);

    public object? GetKeyedService(Type type, object? key) =>
        key is string name && dialogs.TryGetValue(name, out var dialog) && type.IsInstanceOfType(dialog) ? dialog
            : (app as IKeyedServiceProvider)?.GetKeyedService(type, key);

    public object GetRequiredKeyedService(Type type, object? key) =>
        GetKeyedService(type, key) ?? throw new InvalidOperationException($"No hay servicio {type} con la clave {key}.");
}

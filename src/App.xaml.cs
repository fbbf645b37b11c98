namespace parcheo;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the merged Colors and Styles dictionaries are already
        // loaded.
        UiPreferences.ApplyTheme();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell()) { Title = "DRARIZA nano" };

        // Al pasar a segundo plano: dejar la sesión del panel en background y guardar la de la página principal
        window.Stopped += async (_, _) =>
        {
            // Handlers act only when the window hosts a Shell.
            if (window.Page is not Shell shell) return;
            foreach (var page in Pages(shell))
            {
                // Pages are handled in stack order; each panel's backgrounding is awaited before
                // the next page.
                if (page is ControlPanel panel)
                    await panel.BackgroundSession();
                else if (page is MainPage main)
                    main.SaveSession();
            }
        };

        // Al cerrar la ventana: guardar las sesiones abiertas
        window.Destroying += async (_, _) =>
        {
            if (window.Page is not Shell shell) return;
            foreach (var page in Pages(shell))
            {
                if (page is ControlPanel panel)
                    await panel.SaveSession();
                else if (page is MainPage main)
                    main.SaveSession();
            }
        };

        // Al volver: reanudar la conexión automática del panel
        window.Resumed += (_, _) =>
        {
            if (window.Page is not Shell shell) return;
            foreach (var page in Pages(shell))
            {
                // Only control panels reconnect; main pages have nothing to resume.
                if (page is ControlPanel panel)
                    panel.StartAutoConnect();
            }
        };

        return window;
    }

    /// <summary>
    /// The Shell's pages from the bottom: its navigation stack starts with null in place of the page
    /// of its current content, which is the panel.
    /// </summary>
    static IEnumerable<Page> Pages(Shell shell) => shell.Navigation.NavigationStack
        .Select(page => page ?? ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).Page);
}

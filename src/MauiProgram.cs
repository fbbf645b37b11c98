/*
 * Builds the MAUI app around App and registers the two OpenSans font files under short aliases.
 */
using parcheo;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
namespace parcheo;
public static class MauiProgram
{
    public static MauiApp CreateMauiApp() => MauiApp.CreateBuilder().UseMauiApp<App>().ConfigureFonts(fonts =>
    {
        fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
        fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
    }).Build();
}

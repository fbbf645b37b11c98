using System.Text.Json;
using StandIn;

namespace parcheo.Tests;

/// <summary>The app started through the stand-in platform, as the README's start does, in its own data folder.</summary>
sealed class TestApp : IDisposable
{
    public Host Host { get; }
    public string Data { get; }
    /// <summary>Answers for the dialogs to come, in order; with none left a dialog is cancelled.</summary>
    public Queue<string?> Answers { get; } = new();
    public List<Dialog> Dialogs { get; } = [];

    public TestApp(string? data = null)
    {
        Data = data ?? Directory.CreateTempSubdirectory("parcheo-").FullName;
        Host = Host.Start(Data, dialog =>
        {
            lock (Dialogs) Dialogs.Add(dialog);
            return Task.FromResult(Answers.TryDequeue(out var answer) ? answer : null);
        });
    }

    /// <summary>A data folder whose editor session holds this patch, where the panel and the editor read it at start.</summary>
    public static string DataWith(PatchDocument session)
    {
        var data = Directory.CreateTempSubdirectory("parcheo-").FullName;
        File.WriteAllText(Path.Combine(data, "parcheo-v2.json"), JsonSerializer.Serialize(session));
        return data;
    }

    /// <summary>Adds a memory in the panel, with a zone of that colour on each output named.</summary>
    public void AddMemory(params (string Output, string Colour)[] zones)
    {
        Host.Click("Añadir memoria");
        for (int i = 0; i < zones.Length; i++)
        {
            Host.Click("Añadir zona");
            Host.Pick($"zone{i}output", zones[i].Output);
            Host.Type($"zone{i}color", zones[i].Colour);
        }
    }

    public ControlPanel Panel => Host.Ui.Invoke(() => (ControlPanel)((IShellContentController)Host.Shell.CurrentItem.CurrentItem.CurrentItem).Page);

    public MainPage? Editor => Host.Ui.Invoke(() => Host.Shell.Navigation.NavigationStack.OfType<MainPage>().LastOrDefault());

    /// <summary>Runs a script in the panel page.</summary>
    public string? Js(string script) => Host.Ui.Invoke(() =>
        ((WebBrowser)Host.Shell.GetVisualTreeDescendants().OfType<WebView>().First().Handler!.PlatformView!).Evaluate(script));

    public string Status => Host.Ui.Invoke(() => Panel.GetVisualTreeDescendants().OfType<Label>().Last().Text ?? "");

    /// <summary>Waits for a condition the app reaches on its own, such as a reply from the board.</summary>
    public void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Host.Ui.Invoke(condition))
        {
            Assert.True(DateTime.UtcNow < end, "The app did not get there in time.");
            Thread.Sleep(50);
        }
        Host.WaitIdle();
    }

    public void Dispose()
    {
        Host.Dispose();
        Assert.Empty(Host.Errors);
    }
}

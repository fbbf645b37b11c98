// The stand-in platform as a console program, the app's start here:
//   dotnet run --project stubs/host [-- [--data FOLDER] [FILE ...]]
// It prints the page on top as a numbered list of its controls and reads commands; a dialog is answered
// on the next line. Files given on the command line reach the app as a launch would hand them over.
using Microsoft.Maui.Graphics;
using StandIn;

string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
var data = Option("--data", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "parcheo"));
TaskCompletionSource<string?>? pending = null;

Task<string?> Ask(Dialog dialog)
{
    var answer = new TaskCompletionSource<string?>();
    Console.WriteLine($"\n-- {dialog.Kind}: {dialog.Title} --");
    if (!string.IsNullOrEmpty(dialog.Message)) Console.WriteLine(dialog.Message);
    for (int i = 0; i < dialog.Choices.Length; i++) Console.WriteLine($" {i + 1}. {dialog.Choices[i]}");
    if (dialog.Initial is not null) Console.WriteLine($"(vacío = cancelar; «.» acepta «{dialog.Initial}»)");
    pending = answer;
    return answer.Task.ContinueWith(t => t.Result == "." ? dialog.Initial : t.Result, TaskContinuationOptions.ExecuteSynchronously);
}

using var host = Host.Start(data, Ask);
Console.WriteLine("Órdenes: click N | type N texto | pick N elemento | toggle N | drag N x1 y1 x2 y2 … | back | wait S | show | quit (N: número, palabra o \"texto\")");
Print();
while (Console.ReadLine() is { } line)
{
    try
    {
        if (pending is { } dialog)
        {
            pending = null;
            dialog.SetResult(line.Length == 0 ? null : line);
            host.WaitIdle();
        }
        else if (!Run(line.Trim())) break;
    }
    catch (Exception ex) { Console.WriteLine("(!) " + ex.Message); }
    Print();
}
return;

bool Run(string line)
{
    // A command, the control (its number, a word, or words in quotes) and the rest of the line.
    var command = line.Split(' ', 2)[0];
    var rest = line.Length > command.Length ? line[(command.Length + 1)..].Trim() : "";
    var quoted = rest.StartsWith('"') && rest.IndexOf('"', 1) > 0;
    var target = quoted ? rest[1..rest.IndexOf('"', 1)] : rest.Split(' ', 2)[0];
    var argument = (quoted ? rest[(rest.IndexOf('"', 1) + 1)..] : rest.Length > target.Length ? rest[target.Length..] : "").Trim();
    switch (command)
    {
        case "click": host.Click(rest.Trim('"')); break;
        case "type": host.Type(target, argument); break;
        case "pick": host.Pick(target, argument); break;
        case "toggle": host.Toggle(rest.Trim('"')); break;
        case "drag" or "tap":
            var numbers = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(float.Parse).ToArray();
            host.Drag(target, numbers.Chunk(2).Select(p => new PointF(p[0], p[1])).ToArray());
            break;
        case "back": host.Back(); break;
        case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest.Length > 0 ? rest : "1"))); host.WaitIdle(); break;
        case "show" or "": host.WaitIdle(); break;
        case "quit": host.Quit(); return false;
        default: Console.WriteLine("(!) Orden desconocida."); break;
    }
    return true;
}

void Print()
{
    lock (host.Errors)
    {
        foreach (var error in host.Errors) Console.WriteLine("(error) " + error.Message);
        host.Errors.Clear();
    }
    if (pending is not null) { Console.Write("respuesta> "); return; }
    Console.WriteLine($"\n== {host.Ui.Invoke(() => host.Top.Title)} ==");
    foreach (var control in host.Controls()) Console.WriteLine($"{control.Number,3}. {control.Text.Replace("\n", " / ")}");
    Console.Write("> ");
}

// The stand-in board as a console program: dotnet run --project stubs/board -- [--host 127.0.0.1]
// [--port 8480] [--id NANO-1] [--firmware 43] [--plain] [--silent] [--usb]. It prints what it stores and receives until Ctrl+C;
// with --usb it also serves its USB side on a pseudo-terminal and prints the port to give the app.
using StandIn;

string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
var host = Option("--host", "127.0.0.1");
using var board = new Board(host, int.Parse(Option("--port", "8480")), args.Contains("--id") ? Option("--id", "") : null)
{
    FirmwareVersion = int.Parse(Option("--firmware", "43")),
    Reliable = !args.Contains("--plain"),
    Discoverable = !args.Contains("--silent")
};
board.Log += line => Console.WriteLine($"[{board.Name}] {line}");
Console.WriteLine($"Tarjeta de prueba {board.Id} en http://{host}:{board.Port}/ (descubrimiento UDP 4210, LIVE UDP 4211). Ctrl+C termina.");
using var usb = args.Contains("--usb") ? new UsbSide(board) : null;
if (usb is not null) Console.WriteLine($"Puerto USB: {usb.PortName} (PARCHEO_USB_PORTS={usb.PortName})");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

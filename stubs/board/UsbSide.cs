// The stand-in board's USB side: it serves the master end of a pseudo-terminal pair (libc's openpty)
// whose other end the app opens as a serial port. Requests arrive one per line as the app's
// DrarizaWinUsbProtocol makes them; replies go out in the protocol's reply form. The stand-in holds no
// signing key, so it checks no request and its replies carry a proof of zeros, which fails the app's
// check as it must.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace StandIn;

public sealed class UsbSide : IDisposable
{
    readonly FileStream master;
    readonly SafeFileHandle slave;
    readonly Board board;

    /// <summary>The serial port the app opens: the pseudo-terminal's other end.</summary>
    public string PortName { get; }

    [DllImport("libc", SetLastError = true)]
    static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr size);
    [DllImport("libc")]
    static extern IntPtr ptsname(int fd);

    public UsbSide(Board board)
    {
        this.board = board;
        if (openpty(out int masterFd, out int slaveFd, 0, 0, 0) != 0) throw new IOException("openpty: " + Marshal.GetLastPInvokeError());
        PortName = Marshal.PtrToStringAnsi(ptsname(masterFd))!;
        // The other end stays open here too, so the master never reads end-of-file between the app's
        // sessions; raw mode keeps the line discipline from echoing or editing.
        slave = new SafeFileHandle(slaveFd, true);
        System.Diagnostics.Process.Start("stty", ["-F", PortName, "raw", "-echo"])!.WaitForExit();
        master = new FileStream(new SafeFileHandle(masterFd, true), FileAccess.ReadWrite, 1);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        var line = new List<byte>();
        try
        {
            for (int b; (b = master.ReadByte()) >= 0;)
            {
                if (b != '\n') { line.Add((byte)b); continue; }
                var reply = Reply(Encoding.UTF8.GetString(line.ToArray()));
                line.Clear();
                master.Write(Encoding.UTF8.GetBytes(reply + "\n"));
                master.Flush();
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>A request is the 32-character nonce, a 64-character signature and the JSON body.</summary>
    string Reply(string request)
    {
        object body;
        if (request.Length < 96) body = new { ok = false, error = "Petición USB incompleta." };
        else try { body = Answer(JsonNode.Parse(request[96..])!.AsObject()); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { body = new { ok = false, error = ex.Message }; }
        board.Note("USB: " + (request.Length < 96 ? "petición incompleta" : request[96..Math.Min(request.Length, 136)]));
        return JsonSerializer.Serialize(new { nonce = request[..Math.Min(32, request.Length)], proof = new string('0', 64), body = JsonSerializer.Serialize(body) });
    }

    object Answer(JsonObject request) => (request["command"] ?? request["event"])?.GetValue<string>() switch
    {
        "hello" => new { ok = true, name = board.Name, mode = board.Mode == 2 ? "live" : "scenes" },
        "live" => new { ok = true, interval = 33 },
        "frame" => board.Received(Convert.FromBase64String(request["data"]!.GetValue<string>())),
        var other => new { ok = false, error = "Orden USB desconocida: " + other }
    };

    public void Dispose()
    {
        master.Dispose();
        slave.Dispose();
    }
}

using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using StandIn;

// The app's tests wait for it to settle; unit tests running beside them would only slow that down.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace parcheo.Tests;

static class Loopback
{
    /// <summary>No test reaches past this machine: the board's addresses point at 127.0.0.1.</summary>
    [ModuleInitializer]
    internal static void PointAtThisMachine() => DeviceLink.AccessPoint = DeviceLink.DiscoveryAddress = "127.0.0.1";

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A stand-in board on 127.0.0.1, with DeviceLink pointed at its port.</summary>
    public static Board Board()
    {
        var board = new Board("127.0.0.1", FreePort());
        DeviceLink.Port = board.Port;
        return board;
    }

    public static DrarizaDevice Device(Board board) => new(board.Id, board.Name, "127.0.0.1", "DRARIZA_NANO_PIXEL");

    /// <summary>A scene file as SaveToBoardAsync writes it: magic, header length, header, frames.</summary>
    public static string SceneFile(int slot, string name, int frameBytes)
    {
        var header = Encoding.UTF8.GetBytes($"{{\"page\":{slot},\"cueLists\":[{{\"id\":\"c{slot}\",\"name\":\"{name}\"}}]}}");
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, [.. Encoding.ASCII.GetBytes("XRCNANO2"), .. BitConverter.GetBytes(header.Length), .. header, .. new byte[frameBytes]]);
        return path;
    }
}

/// <summary>Tests that use a board, the fixed live and discovery ports or the app's platform run one at a time.</summary>
[CollectionDefinition("platform", DisableParallelization = true)]
public class BoardCollection;

using System.Collections.Concurrent;
using System.Text.Json;
using UsbPixel.Nano;
#if WINDOWS
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
#endif

namespace parcheo;

public sealed partial class ControlPanel : ContentPage
{
    private async Task RunLiveNanoAsync(DrarizaDevice device, UsbPixelLink? port, CancellationToken token)
    {
        if (port is null) await RunNetworkInterfaces(token);
        NanoLiveStream? stream = null;
        Task? previous = null;
        try
        {
            var patch = CurrentPatch();
            using var source = JsonDocument.Parse(JsonSerializer.Serialize(ReadPatch()));
            var counts = new int[2];
            foreach (var led in source.RootElement.GetProperty("leds").EnumerateArray())
            {
                var rawOutput = led.GetProperty("output");
                var output = rawOutput.ValueKind == JsonValueKind.String ? (rawOutput.GetString() ?? "A")[0] - 'A' : rawOutput.GetInt32();
                if (output is < 0 or > 1)
                    throw new InvalidOperationException("Esta tarjeta admite dos salidas LED.");
                counts[output] = Math.Max(counts[output], led.GetProperty("number").GetInt32());
            }
            if (counts.Sum() == 0 || counts.Any(n => n > OutputCapacity.PixelsPerOutput))
                throw new InvalidOperationException("Configura entre 1 y 1024 píxeles por salida.");
            var outputs = DeviceOutputs(patch, counts);
            if (port is null) stream = await DeviceLink.OpenLiveStream(device, outputs, counts[0], counts[1], token);
            bool livePanelReady = false;
            string pixelSignature = "";
            long pixelRevision = -1, lastPixelSample = -1000;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!token.IsCancellationRequested)
            {
                var started = System.Diagnostics.Stopwatch.StartNew();
                if (pixelRevision != CurrentLivePatchRevision && clock.ElapsedMilliseconds - lastPixelSample >= 100)
                {
                    lastPixelSample = clock.ElapsedMilliseconds;
                    long revision = CurrentLivePatchRevision;
                    var current = CurrentPatch();
                    string nextSignature = JsonSerializer.Serialize(ReadPatch(current));
                    if (nextSignature != pixelSignature)
                    {
                        try
                        {
                            var nextCounts = PatchCounts(current).Take(2).ToArray();
                            var nextOutputs = DeviceOutputs(current, nextCounts);
                            for (int i = 0; i < 2; i++)
                            {
                                if (nextCounts[i] == 0) nextOutputs[i] = outputs[i];
                                nextCounts[i] = Math.Max(nextCounts[i], Math.Min(counts[i], nextOutputs[i].Capacity));
                            }
                            await panel.EvaluateJavaScriptAsync($"window.setPatch({nextSignature},true)").WaitAsync(TimeSpan.FromSeconds(3), token);
                            counts = nextCounts;
                            outputs = nextOutputs;
                            pixelSignature = nextSignature;
                            pixelRevision = revision;
                        }
                        catch (InvalidOperationException ex) { status.Text = $"Parcheo LIVE: {ex.Message}"; }
                    }
                    else pixelRevision = revision;
                }
                string raw = await panel.EvaluateJavaScriptAsync($"window.captureDeviceLive({counts[0]},{counts[1]});encodeURIComponent(JSON.stringify(window.deviceFrameResult))").WaitAsync(TimeSpan.FromSeconds(3), token);
                using var frame = JsonDocument.Parse(Uri.UnescapeDataString(raw.Trim().Trim('"')));
                if (frame.RootElement.TryGetProperty("error", out var error)) throw new InvalidDataException(error.GetString());
                byte[] bytes = Convert.FromBase64String(frame.RootElement.GetProperty("data").GetString()!);
                if (bytes.Length != counts.Sum() * 3) throw new InvalidDataException("Fotograma incompleto.");
                byte[]? white = frame.RootElement.TryGetProperty("whiteData", out var whiteValue) ? Convert.FromBase64String(whiteValue.GetString()!) : null;
                byte[] encoded = EncodeOutputs(bytes, white, counts, outputs);
                if (stream is not null) await stream.Frame(encoded, token);
                else
                {
                    string payload = JsonSerializer.Serialize(new { @event = "frame", outputA = counts[0], outputB = counts[1], outputs = outputs.Select(x => new { name = x.Name, protocol = x.Protocol, mapping = x.Mapping, mappingTable = x.MappingTable }), data = Convert.ToBase64String(encoded) });
                    if (port is not null)
                    {
                        if (previous is not null) await previous;
                        previous = port.Frame(payload, token);
                    }
                    else await DeviceLink.LiveFrame(device, payload, token);
                }
                if (!livePanelReady)
                {
                    await panel.EvaluateJavaScriptAsync("window.setLiveState&&window.setLiveState(true)").WaitAsync(token);
                    livePanelReady = true;
                }
                int delay = stream?.FrameInterval ?? port?.FrameInterval ?? 33;
                await Task.Delay(Math.Max(1, delay - (int)started.ElapsedMilliseconds), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { status.Text = $"LIVE detenido: {ex.Message}"; }
        finally
        {
            if (previous is not null) try { await previous; } catch { }
            stream?.Dispose();
            if (activeUsbId is not null) { usbAttempted.Remove(activeUsbId); activeUsbId = null; }
            liveUsingUsb = false; liveUsbName = null; port?.Dispose();
            PublishDevice();
            try { await panel.EvaluateJavaScriptAsync("window.setLiveState&&window.setLiveState(false)").WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
    }
}

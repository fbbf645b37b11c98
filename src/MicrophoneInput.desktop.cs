/*
 * Start always throws on this platform and points the user to the browser microphone. Spectrum
 * turns raw samples into 24 byte-sized band levels.
 */
namespace parcheo;

internal sealed class MicrophoneInput : IDisposable
{
    private volatile bool running;
    public void Start(Action<byte[]> receive)
    {
        Dispose();
        running = true;
        running = false;
        throw new PlatformNotSupportedException("Usa el micrófono del navegador en este equipo.");
    }
    internal static byte[] Spectrum(float[] samples, int rate)
    {
        var result = new byte[24];
        var count = Math.Min(2048, samples.Length);
        if (count < 2) return result;
        for (var b = 0; b < result.Length; b++)
        {
            // Bands are spaced logarithmically from 80 Hz up to the lower of 7000 Hz and 45% of
            // the rate; at 44100 Hz they span 80 to 7000 Hz.
            var f = 80 * Math.Pow(Math.Min(7000, rate * .45) / 80, b / 23.0);
            double re = 0, im = 0;
            for (var i = 0; i < count; i++)
            {
                var w = .5 - .5 * Math.Cos(2 * Math.PI * i / (count - 1));
                var a = samples[i] * w;
                var p = 2 * Math.PI * f * i / rate;
                re += a * Math.Cos(p); im -= a * Math.Sin(p);
            }
            // With a Hann window, 4/count rescales the single-bin sum to amplitude. The 1e-6 floor
            // limits silence to -120 dB.
            var db = 20 * Math.Log10(Math.Max(1e-6, 4 * Math.Sqrt(re * re + im * im) / count));
            // Maps -65 dB to 0 and 0 dB to 255; for example, -32.5 dB gives 127.
            result[b] = (byte)Math.Clamp((db + 65) / 65 * 255, 0, 255);
        }
        return result;
    }
    public void Dispose() => running = false;
}

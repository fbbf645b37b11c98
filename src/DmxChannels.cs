/*
 * Rewrites a buffer of three-byte pixels in place: each pixel keeps only its largest byte, placed
 * at the 1-based channel slot, and the other two are zeroed.
 */
namespace parcheo;

static class DmxChannels
{
    public static void Mono(byte[] data, int channel)
    {
        if (channel < 1 || channel > 3 || data.Length % 3 != 0)
            throw new InvalidDataException("DMX mono inválido.");
        for (int index = 0; index < data.Length; index += 3)
        {
            byte value = Math.Max(data[index], Math.Max(data[index + 1], data[index + 2]));
            data[index] = data[index + 1] = data[index + 2] = 0;
            data[index + channel - 1] = value;
        }
    }
}

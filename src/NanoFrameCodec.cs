/*
 * Two lossless frame coders, each marking its format in the first byte. NanoFrameCodec run-length
 * codes whole pixels of 3 to 5 channels (marker 1) and falls back to a raw copy (marker 0).
 * NanoFrameLz (marker 2) mixes literal runs with back references. Both decoders need the exact
 * output length and throw InvalidDataException on truncated, overrunning or short input.
 */
namespace parcheo;
public static class NanoFrameCodec
{
    public static byte[] Encode(byte[] frame, int channels)
    {
        if (channels is < 3 or > 5 || frame.Length % channels != 0) throw new InvalidDataException("Canales inválidos");
        // Each run is a little-endian 16-bit count followed by one pixel, so 10 identical RGB
        // pixels take 1 + 5 = 6 bytes instead of 30.
        using var ms = new MemoryStream(); ms.WriteByte(1);
        for (var i = 0; i < frame.Length;)
        {
            var count = 1;
            // The count stops at 65535 so it fits two bytes, and it never reads past the frame.
            while (i + (count + 1) * channels <= frame.Length && count < ushort.MaxValue &&
                frame.AsSpan(i, channels).SequenceEqual(frame.AsSpan(i + count * channels, channels))) count++;
            ms.WriteByte((byte)count); ms.WriteByte((byte)(count >> 8)); ms.Write(frame, i, channels); i += count * channels;
        }
        // When runs save no space, the frame is stored unchanged after a 0 byte, which is the new
        // array's default.
        if (ms.Length < frame.Length + 1) return ms.ToArray();
        var raw = new byte[frame.Length + 1]; frame.CopyTo(raw, 1); return raw;
    }
    public static byte[] Decode(byte[] data, int channels, int bytes)
    {
        var result = new byte[bytes];
        if (data.Length < 1) throw new InvalidDataException();
        if (data[0] == 0)
        {
            // A raw payload must be exactly bytes long.
            if (data.Length != bytes + 1) throw new InvalidDataException();
            data.AsSpan(1).CopyTo(result); return result;
        }
        if (data[0] != 1) throw new InvalidDataException();
        var o = 0;
        for (var i = 1; i < data.Length; i += 2 + channels)
        {
            if (i + 2 + channels > data.Length) throw new InvalidDataException();
            // Zero counts and runs that pass the expected length are rejected before copying.
            var count = data[i] | (data[i + 1] << 8); if (count == 0 || o + count * channels > bytes) throw new InvalidDataException();
            for (var c = 0; c < count; c++) { data.AsSpan(i + 2, channels).CopyTo(result.AsSpan(o)); o += channels; }
        }
        if (o != bytes) throw new InvalidDataException(); return result;
    }
}
public static class NanoFrameLz
{
    public static byte[] Encode(byte[] frame)
    {
        // Match tokens carry length - 3 in 7 bits, giving lengths 4..130. Distances fit 16 bits
        // inside the 65535 window.
        const int hashBits = 16, minMatch = 4, lengthBias = 3, maxMatch = lengthBias + 127, window = 65535;
        using var stream = new MemoryStream();
        var table = new int[1 << hashBits];
        Array.Fill(table, -1);
        var start = 0;
        // Hashes three bytes into 16 bits, and the table keeps the latest position per hash.
        // Matches are checked byte by byte, so collisions only shorten them.
        int Hash(int position) => ((frame[position] * 251 * 251) + (frame[position + 1] * 251) + frame[position + 2]) & ((1 << hashBits) - 1);
        void Literal(int end)
        {
            while (start < end)
            {
                // A literal token below 128 stores count - 1, for up to 128 bytes per token.
                var count = Math.Min(128, end - start);
                stream.WriteByte((byte)(count - 1));
                stream.Write(frame, start, count);
                start += count;
            }
        }
        stream.WriteByte(2);
        var position = 0;
        while (position + 2 < frame.Length)
        {
            var hash = Hash(position);
            var candidate = table[hash];
            table[hash] = position;
            var length = 0;
            if (candidate >= 0 && position - candidate <= window)
                while (length < maxMatch && position + length < frame.Length && frame[candidate + length] == frame[position + length]) length++;
            if (length < minMatch) { position++; continue; }
            Literal(position);
            stream.WriteByte((byte)(0x80 | (length - lengthBias)));
            var distance = position - candidate;
            stream.WriteByte((byte)distance); stream.WriteByte((byte)(distance >> 8));
            var end = position + length;
            // Positions inside the match are hashed too, so later data can refer back to them.
            for (var p = position + 1; p < end && p + 2 < frame.Length; p++) table[Hash(p)] = p;
            position = end; start = position;
        }
        // The bytes left after the loop, including the last two that cannot start a hash, go out
        // as literals.
        Literal(frame.Length);
        return stream.ToArray();
    }
    public static byte[] Decode(byte[] data, int bytes)
    {
        if (data.Length == 0 || data[0] != 2) throw new InvalidDataException();
        var result = new byte[bytes]; var i = 1; var o = 0;
        while (i < data.Length)
        {
            var token = data[i++];
            if (token < 128)
            {
                var count = token + 1; if (i + count > data.Length || o + count > bytes) throw new InvalidDataException();
                data.AsSpan(i, count).CopyTo(result.AsSpan(o)); i += count; o += count;
            }
            else
            {
                var count = (token & 127) + 3;
                if (i + 2 > data.Length) throw new InvalidDataException();
                var distance = data[i] | (data[i + 1] << 8); i += 2;
                // The distance must point back into output already written.
                if (distance == 0 || distance > o || o + count > bytes) throw new InvalidDataException();
                for (var c = 0; c < count; c++) { result[o] = result[o - distance]; o++; }
            }
        }
        if (o != bytes) throw new InvalidDataException(); return result;
    }
}

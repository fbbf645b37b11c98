using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace parcheo;

/// <summary>The rules for the files the app opens and stores: shows, patches and their media.</summary>
public static partial class DrarizaDocuments
{
    [GeneratedRegex("^[0-9a-f]{32}\\.[a-z0-9]{1,5}$")]
    private static partial Regex MediaKeyPattern();

    /// <summary>A stored medium's name: 32 hex digits and its extension, as PickMedia and OpenShow make them.</summary>
    public static bool MediaKey(string key) => MediaKeyPattern().IsMatch(key);

    public static bool Supported(string path) => Path.GetExtension(path).ToLowerInvariant() is ".xrcshow" or ".xrcn" or ".pxrc" or ".json";

    /// <summary>
    /// A file name with no folder and no character a file system may refuse, ending in the extension:
    /// "../Mi show?.xrcshow" gives "Mi show_.xrcshow".
    /// </summary>
    public static string SafeName(string name, string extension)
    {
        static string Keep(string text, Func<char, bool> allowed) => new(text.Select(c => allowed(c) ? c : '_').ToArray());
        var stem = Keep(Path.GetFileNameWithoutExtension(Path.GetFileName(name)), c => char.IsLetterOrDigit(c) || c is '-' or '_' or ' ' or '.').Trim(' ', '.');
        return (stem.Length == 0 ? "documento" : stem[..Math.Min(stem.Length, 80)]) + Keep(extension.ToLowerInvariant(), c => c is '.' or (>= 'a' and <= 'z') or (>= '0' and <= '9'));
    }

    /// <summary>
    /// A show archive holds its manifest of format DRARIZA_SHOW version 1, effects.json, patch.json
    /// and media/ files named by their keys, and nothing else.
    /// </summary>
    public static void ValidateArchive(ZipArchive zip)
    {
        var manifest = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("No es un proyecto DRARIZA.");
        using (var stream = manifest.Open())
        using (var json = JsonDocument.Parse(stream))
            if (!json.RootElement.TryGetProperty("format", out var format) || format.GetString() != "DRARIZA_SHOW"
                || !json.RootElement.TryGetProperty("version", out var version) || version.GetInt32() != 1)
                throw new InvalidDataException("Versión de proyecto no compatible.");
        foreach (var entry in zip.Entries)
            if (entry.FullName is not ("manifest.json" or "effects.json" or "patch.json")
                && !(entry.FullName.StartsWith("media/", StringComparison.Ordinal) && MediaKey(entry.FullName[6..])))
                throw new InvalidDataException("El proyecto contiene un archivo no válido: " + entry.FullName);
    }
}

/// <summary>Documents handed to the app from outside, waiting for the panel to open them.</summary>
public static class IncomingDocuments
{
    public sealed record Document(string Name, Func<Task<Stream>> Open);

    static readonly ConcurrentQueue<Document> queue = new();

    public static void Enqueue(string name, Func<Task<Stream>> open) => queue.Enqueue(new Document(name, open));

    public static bool TryTake([NotNullWhen(true)] out Document? item) => queue.TryDequeue(out item);
}

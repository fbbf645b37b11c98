/*
 * A mutable settings object for a text patch, with defaults; Breaks and Points start empty.
 */
namespace parcheo;

public sealed class TextPatchSettings
{
    public string Text { get; set; } = "DRARIZA";
    public string Direction { get; set; } = "contour";
    public string Font { get; set; } = "sans-serif";
    public int Count { get; set; } = 128;
    public float Width { get; set; } = 500;
    public float Height { get; set; } = 200;
    public bool Fill { get; set; }
    public List<int> Breaks { get; set; } = [];
    public List<V> Points { get; set; } = [];
}

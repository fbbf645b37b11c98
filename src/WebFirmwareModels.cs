namespace parcheo;

/// <summary>
/// Complete defaults to true and Detail to null unless given.
/// </summary>
internal sealed record StoredScene(
    int Slot,
    string Name,
    string Id,
    long Bytes,
    bool Complete = true,
    string? Detail = null)
{
    /// <summary>When the board stored the scene, and the cue lists it holds.</summary>
    public DateTime Saved { get; init; }
    public string[] Cues { get; init; } = [];
}

internal sealed record SceneCue(string Id, string Name);

/// <summary>
/// Interface is 0 unless given.
/// </summary>
internal sealed record SceneChoice(
    string Action,
    int Slot,
    string CueId,
    int Interface = 0);

internal sealed record SceneTarget(int Number, string Name);

internal sealed record SceneCapacity(string Name, long Free, long Capacity);

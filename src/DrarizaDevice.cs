using System.Text.Json.Serialization;

namespace parcheo;

/// <summary>A device that can be linked, reached over Wi-Fi or a USB cable.</summary>
public sealed record DrarizaDevice(string Id, string Name, string Address, string Type,
    string Transport = "WIFI")
{
    /// <summary>
    /// Derived from Transport, so it is left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool UsesUsbCable => Transport == "USB";
}

/*
 * Stores which device is linked to the phone as JSON in MAUI Preferences, along with a set of
 * device ids that are barred from automatic linking. Every read goes through All, which prefers
 * the assignment list and falls back to an older single-device key. Save and SaveIgnored rewrite
 * the current keys and delete the older ones. Assign and Link put a device in slot 1 and lift its
 * bar; Forget bars it and drops it.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace parcheo;

/// <summary>
/// Local equipment associated with the phone: the paired interface and its outputs.
/// </summary>
internal static class DeviceBinding
{
    private const string Key = "nano.linkedDevice";
    private const string Ignored = "nano.unlinkedId";
    private const string Interfaces = "nano.interfaces.v1";

    public static IReadOnlyList<Assignment> All
    {
        get
        {
            try
            {
                if (Preferences.Default.ContainsKey(Interfaces))
                {
                    // Keeps entries numbered 1 or 2 that have a device, takes the first per number
                    // and per device id, then keeps only the lowest and renumbers it 1; for
                    // example (2,A),(1,B),(1,C) becomes (1,B).
                    return (JsonSerializer.Deserialize<List<Assignment>>(
                            Preferences.Default.Get(Interfaces, "[]")) ?? [])
                        .Where(a => a.Number is 1 or 2 && a.Device is not null)
                        .GroupBy(a => a.Number).Select(g => g.First())
                        .DistinctBy(a => a.Device!.Id).OrderBy(a => a.Number)
                        .Take(1).Select(a => new Assignment(1, a.Device!)).ToList();
                }

                // Configuración anterior: una sola interfaz.
                var legacy = JsonSerializer.Deserialize<DrarizaDevice>(
                    Preferences.Default.Get(Key, "null"));
                // A missing older key yields "null", which deserializes to null and gives an empty
                // list.
                return legacy is null
                    ? Array.Empty<Assignment>()
                    : [new Assignment(1, legacy)];
            }
            catch
            {
                // Unreadable stored JSON gives an empty list instead of an exception.
                return Array.Empty<Assignment>();
            }
        }
    }

    public static DrarizaDevice? Current => All.FirstOrDefault()?.Device;

    /// <summary>
    /// Returns 0 when the id holds no slot.
    /// </summary>
    public static int NumberOf(string id) => All.FirstOrDefault(a => a.Device.Id == id)?.Number ?? 0;

    public static int OutputCount => 2; // CH1 / CH2

    private static HashSet<string> IgnoredIds()
    {
        try
        {
            var ids = JsonSerializer.Deserialize<HashSet<string>>(
                Preferences.Default.Get("nano.unlinkedIds", "[]")) ?? [];
            var legacy = Preferences.Default.Get(Ignored, "");
            // Merges the older single barred id into the set; SaveIgnored then deletes that key.
            if (legacy.Length > 0) ids.Add(legacy);
            return ids;
        }
        catch
        {
            return [];
        }
    }

    private static void SaveIgnored(HashSet<string> ids)
    {
        Preferences.Default.Set("nano.unlinkedIds", JsonSerializer.Serialize(ids));
        Preferences.Default.Remove(Ignored);
    }

    public static bool CanAutoLink(string id) => !IgnoredIds().Contains(id);

    public static void Assign(int number, DrarizaDevice device)
    {
        if (number != 1)
            throw new InvalidOperationException("Sólo se admite un dispositivo.");

        var items = All.ToList();
        // Throws only when a different device holds the number, so re-linking the same device
        // replaces its entry.
        if (items.Any(a => a.Number == number && a.Device.Id != device.Id))
            throw new InvalidOperationException("Esa interfaz ya está asignada. Desvincúlala primero.");

        // Un dispositivo sólo puede tener un número.
        items.RemoveAll(a => a.Device.Id == device.Id);
        items.Add(new Assignment(number, device));
        Save(items);

        var ignored = IgnoredIds();
        ignored.Remove(device.Id);
        SaveIgnored(ignored);
    }

    // Conveniencia para el flujo de vinculación: asigna al primer hueco libre.
    public static void Link(DrarizaDevice device)
    {
        var n = NumberOf(device.Id);
        // Only slot 1 is tried; if it is taken, FirstOrDefault yields 0 and the next line throws.
        if (n == 0) n = Enumerable.Range(1, 1).FirstOrDefault(n => All.All(a => a.Number != n));
        if (n == 0) throw new InvalidOperationException("Desvincula el dispositivo actual antes de enlazar otro.");
        Assign(n, device);
    }

    public static void Forget(string? id = null)
    {
        // Without an id, the current device is forgotten; with none linked, nothing changes.
        id ??= Current?.Id;
        if (id is null) return;
        var ignored = IgnoredIds();
        ignored.Add(id);
        SaveIgnored(ignored);
        Save(All.Where(a => a.Device.Id != id).ToList());
    }

    private static void Save(List<Assignment> items)
    {
        Preferences.Default.Set(Interfaces,
            JsonSerializer.Serialize(items.OrderBy(a => a.Number)));
        // Removing the older key means that an empty saved list still wins over the fallback in
        // All.
        Preferences.Default.Remove(Key);
    }

    public sealed record Assignment(int Number, DrarizaDevice Device);
}

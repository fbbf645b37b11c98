/*
 * Write parses the JSON first, so invalid text throws before any file is touched. It writes and
 * flushes a .tmp file, copies the existing file to .bak, then moves .tmp over the target. Read
 * returns the first of the main, .bak and .tmp files that parses, or the fallback.
 */
using System.Text.Json;
namespace parcheo;
static class SessionStore
{
    public static void Write(string path, string json)
    {
        using var document = JsonDocument.Parse(json);
        string temp = path + ".tmp"; using (var file=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)) using(var writer=new StreamWriter(file)) { writer.Write(json); writer.Flush(); file.Flush(true); }
        if(File.Exists(path))File.Copy(path,path+".bak",true);
        File.Move(temp,path,true);
    }
    public static string Read(string path,string fallback="{}")
    {
        foreach (var name in new[] { path, path + ".bak", path + ".tmp" })
            if (File.Exists(name)) try { string raw=File.ReadAllText(name); using var document = JsonDocument.Parse(raw); return raw; } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return fallback;
    }
}

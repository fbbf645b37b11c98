/*
 * Translates Spanish interface strings and adapts colours to the chosen theme. The catalog maps
 * each Spanish key to an array of translations indexed like languages. T tries an exact match,
 * then a template, then separators, then a longest-prefix match. Watch walks the visual tree and
 * remembers each element's original text and colours. It reapplies translation and theme colours
 * whenever those properties change.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace parcheo;

public static class UiPreferences
{
    static Dictionary<string, string[]> catalog = new();
    /// <summary>
    /// ordered lists keys longest first, so prefix matching prefers the longest key.
    /// </summary>
    static KeyValuePair<string, string[]>[] ordered = []; static (Regex Pattern, string[] Values)[] templates = [];
    static readonly string[] languages = ["en","pt","fr","de"];
    /// <summary>
    /// The weak table lets watched elements be collected while their originals stay attached.
    /// </summary>
    static readonly ConditionalWeakTable<BindableObject, Original> originals = [];
    sealed class Original { public Dictionary<string,object?> Values=new(); public bool Busy; }
    sealed class DisplayTranslation : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => T(value?.ToString());
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value ?? "";
    }
    public static string Language => Preferences.Default.Get("ui.language","es");
    public static string Theme => Preferences.Default.Get("ui.theme","dark");
    public static async Task Load()
    {
        await using var stream=await FileSystem.OpenAppPackageFileAsync("translations.json");
        catalog=await JsonSerializer.DeserializeAsync<Dictionary<string,string[]>>(stream)??[];
        ordered=catalog.OrderByDescending(p=>p.Key.Length).ToArray();
        // Each {n} becomes a lazy capture and the rest is escaped and anchored; "Hola {0}" becomes
        // ^Hola\ (.+?)$.
        templates=ordered.Where(p=>p.Key.Contains("{0}")).Select(p=>(new Regex("^"+string.Concat(Regex.Split(p.Key,"(\\{\\d+\\})").Select(part=>Regex.IsMatch(part,@"^\{\d+\}$")?"(.+?)":Regex.Escape(part)))+"$",RegexOptions.CultureInvariant),p.Value)).ToArray();
        ApplyTheme();
    }
    public static string T(string? value)
    {
        // Spanish is the source language, so it passes through untouched.
        if(string.IsNullOrEmpty(value) || Language=="es") return value??"";
        int i=Array.IndexOf(languages,Language); if(i<0) return value;
        string key=value.Trim();
        // Replacing only the trimmed key keeps the surrounding whitespace.
        if(catalog.TryGetValue(key,out var exact)) return value.Replace(key,exact[i]);
        // Captures are numbered by placeholder position in the key, so {n} in the translation
        // takes capture n+1.
        foreach(var (pattern,values) in templates) { var m=pattern.Match(key); if(m.Success) return Regex.Replace(values[i],@"\{(\d+)\}",mm=>m.Groups[int.Parse(mm.Groups[1].Value)+1].Value); }
        // Compound strings are split and each piece is translated recursively.
        foreach(var separator in new[]{" · ",": ","\n"}) if(value.Contains(separator)) return string.Join(separator,value.Split(separator).Select(T));
        // A prefix matches only for keys longer than three characters followed by a space; the
        // rest is kept untranslated.
        foreach(var p in ordered) if(p.Key.Length>3 && value.StartsWith(p.Key+" ",StringComparison.Ordinal)) return p.Value[i]+value[p.Key.Length..];
        return value;
    }
    public static void Save(string theme,string language) { Preferences.Default.Set("ui.theme",theme); Preferences.Default.Set("ui.language",language); ApplyTheme(); Changed?.Invoke(); }
    /// <summary>
    /// System mode counts as light only while the platform reports a light theme.
    /// </summary>
    public static bool Light => Theme=="light" || Theme=="system" && Application.Current?.RequestedTheme==AppTheme.Light;
    public static void ApplyTheme() { if(Application.Current is not null) Application.Current.UserAppTheme=Theme switch { "light"=>AppTheme.Light, "system"=>AppTheme.Unspecified, _=>AppTheme.Dark }; }
    public static string WebJson()=>JsonSerializer.Serialize(new { language=Language,theme=Light?"light":"dark",mode=Theme,catalog });
    public static event Action? Changed;
    public static void Watch(Element root)
    {
        // Handlers are attached once per element, and children added later are watched too.
        if(!originals.TryGetValue(root,out _)) { originals.Add(root,new()); root.PropertyChanged += (_,e)=>{ if(e.PropertyName is "Text" or "Placeholder" or "Title" or "TextColor" or "BackgroundColor") Update(root,e.PropertyName); }; root.ChildAdded+=(_,e)=>Watch(e.Element); }
        Update(root,null);
        foreach(var child in (root as IVisualTreeElement)?.GetVisualChildren().OfType<Element>()??[]) Watch(child);
    }
    static void Update(Element e,string? changed)
    {
        // Busy blocks re-entry, since SetValue below raises PropertyChanged again.
        if(!originals.TryGetValue(e,out var state) || state.Busy) return;
        state.Busy=true;
        try
        {
            // The original is stored on first sight or when that property itself changed, and the
            // translation is always computed from it, so switching language retranslates from
            // Spanish.
            void Text(BindableProperty property) { string key=property.PropertyName; if(changed==key || !state.Values.ContainsKey(key)) state.Values[key]=e.GetValue(property); e.SetValue(property,T(state.Values[key] as string)); }
            // Nearly transparent colours are skipped. In light mode, dark backgrounds and bright
            // or low-chroma foregrounds get a fixed replacement colour; otherwise the original is
            // restored.
            void ThemeColor(BindableProperty property,bool background) { string key=property.PropertyName; if(changed==key || !state.Values.ContainsKey(key)) state.Values[key]=e.GetValue(property); if(state.Values[key] is not Color original || original.Alpha<.1) return; var chroma=Math.Max(original.Red,Math.Max(original.Green,original.Blue))-Math.Min(original.Red,Math.Min(original.Green,original.Blue)); var value=original; if(Light && background && original.GetLuminosity()<.35f) value=Color.FromArgb("#edf3f8"); else if(Light && !background && (original.GetLuminosity()>.55f || chroma<.15f)) value=Color.FromArgb("#183349"); e.SetValue(property,value); }
            if(e is Label) Text(Label.TextProperty);
            else if(e is Button) Text(Button.TextProperty);
            if(e is InputView) Text(InputView.PlaceholderProperty);
            if(e is Page) Text(Page.TitleProperty);
            // Pickers not marked user-content display their items through translation.
            if(e is Picker picker) { Text(Picker.TitleProperty); if(picker.AutomationId!="user-content") picker.ItemDisplayBinding=new Binding(".",converter: new DisplayTranslation()); }
            if(e is VisualElement ve and not GraphicsView and not WebView) ThemeColor(VisualElement.BackgroundColorProperty,true);
            if(e is Label) ThemeColor(Label.TextColorProperty,false);
            else if(e is Button) ThemeColor(Button.TextColorProperty,false);
            else if(e is Entry) ThemeColor(Entry.TextColorProperty,false);
            else if(e is Picker) ThemeColor(Picker.TextColorProperty,false);
        }
        finally { state.Busy=false; }
    }
}

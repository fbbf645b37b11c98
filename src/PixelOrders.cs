/*
 * Builds and checks channel-order strings made of one R, one G, one B and up to two W, converts
 * RGB bytes into such orders, and writes white bytes into the W slots. SceneCycleTiming validates
 * cue durations and turns seconds into a frame count that must fit the available space.
 */
namespace parcheo;
internal static class PixelOrders
{
    static readonly string[] Rgb=["RGB","RBG","GRB","GBR","BRG","BGR"];
    /// <summary>
    /// For(4) lists the six RGB orders with W appended first, then every permutation of RGBW,
    /// giving 24 distinct strings.
    /// </summary>
    public static List<string> For(int channels) => Rgb.Select(s=>s+new string('W',channels-3))
        .Concat(Permutations("RGB"+new string('W',channels-3))).Distinct().ToList();
    static IEnumerable<string> Permutations(string text)
    {
        if(text.Length==0) { yield return ""; yield break; }
        for(int i=0;i<text.Length;i++)
            foreach(var rest in Permutations(text.Remove(i,1))) yield return text[i]+rest;
    }
    public static bool Valid(string order)
    {
        int c=order.Length;
        return c is>=3 and <=5 && order.Count(x=>x=='R')==1 && order.Count(x=>x=='G')==1
            && order.Count(x=>x=='B')==1 && order.Count(x=>x=='W')==c-3;
    }
    public static void ApplyWhites(byte[] pixels,string order,byte[] whites)
    {
        // The whites array holds two bytes per LED, consumed in W-slot order. With a four-channel
        // order, only the first byte of each pair is read.
        if(!Valid(order) || pixels.Length%order.Length!=0 || whites.Length!=pixels.Length/order.Length*2)
            throw new InvalidDataException("Canales blancos incompletos.");
        for(int led=0;led<pixels.Length/order.Length;led++)
        {
            int w=0;
            for(int i=0;i<order.Length;i++)
                if(order[i]=='W') pixels[led*order.Length+i]=whites[led*2+w++];
        }
    }
    public static byte[] FromRgb(byte[] rgb,string order)
    {
        if(!Valid(order) || rgb.Length%3!=0) throw new InvalidDataException("Combinación de colores inválida.");
        var result=new byte[rgb.Length/3*order.Length];
        for(int led=0;led<rgb.Length/3;led++)
            for(int i=0;i<order.Length;i++)
            {
                // W slots get -1 and stay zero. Order GRBW with rgb (10, 20, 30) yields 20, 10,
                // 30, 0.
                int src="RGB".IndexOf(order[i]);
                if(src>=0) result[led*order.Length+i]=rgb[led*3+src];
            }
        return result;
    }
}
internal static class SceneCycleTiming
{
    internal static double TotalSeconds(double cycle,double repetitions)
    {
        // Total must be finite and at most 3.1536e7 seconds, and the cycle must be at least 0.1.
        double total=cycle*repetitions;
        if(!double.IsFinite(cycle) || cycle<.1 || !double.IsFinite(repetitions) || repetitions<1
           || !double.IsFinite(total) || total>3.1536e7)
            throw new InvalidDataException("Duración o repeticiones de Cue inválidas.");
        return total;
    }
    internal static double RecordingSeconds(double requested,double detected)
    {
        if(!double.IsFinite(requested) || requested<.1 || !double.IsFinite(detected) || detected<0)
            throw new InvalidDataException("No se pudo calcular el ciclo de la memoria.");
        if(detected==0) return 0;
        // Returns the smaller of the two values, or 0 when nothing was detected.
        return detected>=requested ? requested : detected;
    }
    internal static int FrameCount(double seconds,int fps,long available)
    {
        // Zero seconds still yields one frame. For example, 2.5 s at 30 fps gives 75 frames,
        // needing 75*4 + 32768 bytes within available.
        double exact=seconds==0?1:Math.Max(1,Math.Ceiling(seconds*fps));
        if(fps<1 || fps>60 || !double.IsFinite(exact) || exact>int.MaxValue
           || exact*4.0+32768.0>available)
            throw new InvalidOperationException("La animación no cabe en el espacio disponible. Reduce su duración o libera una escena.");
        return (int)exact;
    }
}

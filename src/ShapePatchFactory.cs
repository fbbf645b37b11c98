/*
 * Builds a closed polygon figure with count LEDs, fitted to a width × height box.
 */
namespace parcheo;

public static class ShapePatchFactory
{
    public static VectorFigure Create(string kind, int count, float width, float height)
    {
        // Count must be 3 to OutputCapacity.PixelsPerOutput, and sizes finite and positive.
        if (count < 3 || count > OutputCapacity.PixelsPerOutput || !float.IsFinite(width) || !float.IsFinite(height) || width <= 0 || height <= 0) throw new ArgumentException("Revisa el tamaño y la cantidad de LEDs (3 a 1024).");
        // Unknown kinds, Estrella included, get 10 vertices; a star pulls every odd vertex to 0.45
        // radius.
        int sides= kind switch { "Triángulo"=>3, "Cuadrado"=>4, "Pentágono"=>5, "Hexágono"=>6, "Octágono"=>8, _=>10 };
        bool star=kind=="Estrella";
        var figure=new VectorFigure { Name=kind, Closed=true };
        // The first vertex lands at (width/2, 0) because the angle starts at −π/2.
        for (int i=0;i<sides;i++) { float angle=-MathF.PI/2+i*MathF.PI*2/sides; float r=star&&i%2==1?.45f:1; figure.Nodes.Add(Anchor.At(new V(width/2+MathF.Cos(angle)*width/2*r,height/2+MathF.Sin(angle)*height/2*r))); }
        for (int i=0;i<count;i++) figure.Leds.Add(new LedPoint{Number=i+1});
        figure.Rebuild();
        return figure;
    }
}

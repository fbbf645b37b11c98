/*
 * Re-lays LED figures onto the document's integer cell grid. A contour is restored from its saved
 * free shape and walked in short steps to collect distinct cells. The result is thinned or
 * rescaled, then placed into cells by MatrixEditing. Each new layout is built on a copy and is
 * written into the figure only after cell placement succeeds. Existing Number and Output values
 * are carried over in Number order.
 */
using System.Text.Json;
namespace parcheo;
public static class BlockEditing
{
    public static bool ChangeCount(PatchDocument doc,VectorFigure figure,int count,out string error)
    {
        error="";
        if(count<1||count>OutputCapacity.PixelsPerOutput){error="La cantidad debe estar entre 1 y 1024.";return false;}
        var contour=ContourEditing.Restore(figure); var sampled=ContourEditing.SampleCells(contour);
        if(count>sampled.Leds.Count){error=$"En este tamaño caben {sampled.Leds.Count} LEDs sin repetir celdas. Amplía la figura para añadir más.";return false;}
        // Picks count evenly spaced sampled cells. Open contour with 5 cells and count 3: indices
        // round(i*4/2) are 0, 2 and 4, so both ends are kept. Closed contour with 6 cells and
        // count 3: round(i*6/3) gives 0, 2 and 4. A count of 1 takes index 0, which avoids
        // dividing by count-1.
        var points=sampled.Leds; sampled.Leds=Enumerable.Range(0,count).Select(i=>points[count==1?0:(int)MathF.Round(i*(points.Count-(sampled.Closed?0:1))/(float)(sampled.Closed?count:count-1))]).ToList(); sampled.Rebuild();
        if(!MatrixEditing.ToCells(doc,sampled,out var preview)){error="No se puede colocar esa cantidad en celdas distintas.";return false;}
        if(!PixelEditing.Resize(doc,figure,count,out error)) return false;
        var ordered=figure.Leds.OrderBy(p=>p.Number).ToArray();
        // Assumes the figure holds at least count LEDs once Resize succeeds.
        for(int i=0;i<count;i++){preview.Leds[i].Number=ordered[i].Number;preview.Leds[i].Output=ordered[i].Output;}
        MatrixEditing.CopyGeometry(figure,preview); return true;
    }
}
public static class ContourEditing
{
    /// <summary>
    /// Values within 0.0001 of an integer snap to it before flooring, so 2.99995 lands in cell 3
    /// rather than 2, while 2.5 lands in cell 2.
    /// </summary>
    public static int Cell(float value) { float r=MathF.Round(value); return (int)MathF.Floor(Math.Abs(value-r)<.0001f?r:value); }
    public static VectorFigure Clone(VectorFigure f) => JsonSerializer.Deserialize<VectorFigure>(JsonSerializer.Serialize(f))!;
    public static VectorFigure Restore(VectorFigure f)
    {
        // A figure with no FreeShape is returned itself, not a copy.
        if(f.FreeShape==null) return f; var restored=Clone(f.FreeShape); restored.FreeShape=null;
        if(restored.Leds.Count==f.Leds.Count) for(int i=0;i<f.Leds.Count;i++){restored.Leds[i].Number=f.Leds[i].Number;restored.Leds[i].Output=f.Leds[i].Output;restored.Leds[i].BreakAfter=f.Leds[i].BreakAfter;}
        // When the counts differ, the restored LEDs are replaced by copies of the figure's own
        // LEDs, keeping their PathPosition, and then rebuilt.
        if(restored.Leds.Count!=f.Leds.Count){restored.Leds=f.Leds.Select(p=>new LedPoint{Output=p.Output,Number=p.Number,BreakAfter=p.BreakAfter,PathPosition=p.PathPosition}).ToList();restored.Rebuild();}
        restored.WiringReversed=f.WiringReversed;restored.GroupId=f.GroupId;restored.Locked=f.Locked;
        return restored;
    }
    public static VectorFigure SampleCells(VectorFigure f)
    {
        var points=f.Flatten(false); var sampled=Clone(f); sampled.Leds.Clear(); sampled.FreeShape=null;
        float total=f.PathLength(), traveled=0f; var cells=new HashSet<(int,int)>();
        for(int i=1;i<points.Count;i++)
        {
            var delta=points[i]-points[i-1]; float distance=delta.Length;
            // Each step covers at most 0.25 units, with 1 to 10000 steps. A segment of length 1
            // gets 4 steps and 5 samples, both ends included.
            int steps=Math.Clamp((int)MathF.Ceiling(distance/.25f),1,10_000);
            for(int step=0;step<=steps;step++)
            {
                V point=points[i-1]+delta*(step/(float)steps); var key=(Cell(point.X),Cell(point.Y));
                // A cell gets an LED only on its first visit. PathPosition is the fraction of
                // total length: traveled 2, segment 4, step 2 of 4, total 10 gives 0.4.
                if(cells.Add(key))
                {
                    sampled.Leds.Add(new() { Number=sampled.Leds.Count+1, PathPosition=total>0?(traveled+distance*step/steps)/total:0 });
                    // Returns early without Rebuild once the count passes PixelsPerOutput. This
                    // lets ChangeCount's capacity check report the shape as too large.
                    if(sampled.Leds.Count>OutputCapacity.PixelsPerOutput) return sampled;
                }
            }
            traveled+=distance;
        }
        sampled.Rebuild();
        return sampled;
    }
    public static VectorFigure DrawEllipse(V start, V end, bool perfect, bool fromCenter)
    {
        var delta=end-start;
        // Forces a square using the larger extent and keeps the drag direction, so a drag of
        // (3,-5) becomes (5,-5).
        if(perfect) { float size=MathF.Max(MathF.Abs(delta.X),MathF.Abs(delta.Y)); delta=new(delta.X<0?-size:size,delta.Y<0?-size:size); }
        return FigureFactory.FromDrag(fromCenter?start-delta:start,start+delta,true);
    }
    public static bool SetBounds(PatchDocument doc,VectorFigure f,float x,float y,float width,float height,bool blocks,out string error)
    {
        error=""; if(f.Locked){error="Desbloquea la figura para editarla.";return false;}
        if(!float.IsFinite(x)||!float.IsFinite(y)||!float.IsFinite(width)||!float.IsFinite(height)||width<0||height<0||(blocks&&(width<1||height<1))||width>100000||height>100000)
        {error="Introduce posición y dimensiones válidas.";return false;}
        if(blocks&&(x!=MathF.Floor(x)||y!=MathF.Floor(y)||width!=MathF.Floor(width)||height!=MathF.Floor(height)||x<0||y<0||x+width>doc.Width||y+height>doc.Height))
        {error="En bloques usa celdas enteras dentro del área.";return false;}
        if(blocks&&f.Matrix==null)
        {
            var original=SelectionEditing.Bounds([f]);
            // Same cell size means a plain translation. A span of 3.0 matches a width of 4.
            if(MathF.Round(original.Max.X-original.Min.X)+1f==width&&MathF.Round(original.Max.Y-original.Min.Y)+1f==height)
            {
                var delta=new V(x-MathF.Floor(original.Min.X),y-MathF.Floor(original.Min.Y));
                f.Transform(p=>p+delta);return true;
            }
        }
        if(blocks&&f.Matrix!=null)
        {
            var backup=Clone(f); var oldBounds=SelectionEditing.Bounds([f]);
            // Moves the figure's minimum corner to the centre of cell (x,y). If Update fails, the
            // backup geometry is copied back.
            f.Transform(p=>p+new V(x+.5f,y+.5f)-oldBounds.Min);
            if(!MatrixEditing.Update(doc,f,(int)width,(int)height,f.Matrix.Settings.Snake,f.Matrix.Settings.ByColumns,true,out error))
            {MatrixEditing.CopyGeometry(f,backup);return false;}
            return true;
        }
        var edited=blocks?Restore(f):Clone(f); var bounds=SelectionEditing.Bounds([edited]);
        // In block mode the shape spans width-0.02 from x+0.01, for example x+0.01 to x+3.99 for a
        // width of 4, keeping it off the cell edges. The 0.001 floor avoids division by zero for
        // flat shapes.
        float sx=(blocks?Math.Max(.01f,width-.02f):width)/Math.Max(.001f,bounds.Max.X-bounds.Min.X);
        float sy=(blocks?Math.Max(.01f,height-.02f):height)/Math.Max(.001f,bounds.Max.Y-bounds.Min.Y);
        var origin=new V(x+(blocks?.01f:0),y+(blocks?.01f:0));
        edited.Transform(p=>origin+new V((p.X-bounds.Min.X)*sx,(p.Y-bounds.Min.Y)*sy));
        if(blocks)
        {
            var sampled=SampleCells(edited);
            if(!MatrixEditing.ToCells(doc,sampled,out var cellular)){error="No se puede distribuir el contorno en esas celdas.";return false;}
            if(!PixelEditing.Resize(doc,f,cellular.Leds.Count,out error)) return false;
            var old=f.Leds.OrderBy(p=>p.Number).ToArray();
            for(int i=0;i<cellular.Leds.Count;i++){cellular.Leds[i].Output=old[i].Output;cellular.Leds[i].Number=old[i].Number;}
            MatrixEditing.CopyGeometry(f,cellular);
        }
        else MatrixEditing.CopyGeometry(f,edited);
        return true;
    }
}

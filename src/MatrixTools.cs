/*
 * Describes a matrix as a preset grid in unit space mapped into the document by an origin and two
 * axis vectors, and provides editing operations on figures that carry such a layout. Infer
 * recognises a full grid among loose LEDs and attaches a matching layout. ToCells and InCells snap
 * figures onto whole cells and keep the previous shape in FreeShape. Update resizes a matrix while
 * handing the old LED numbers and outputs to the new LEDs in order. Fits checks that every LED
 * center lies inside the document.
 */
using System.IO.Compression;
using System.Text.Json;

namespace parcheo;

// Editable layout for one regular (M × N) matrix inside a VectorFigure.
public class MatrixPlacement
{
    /// <summary>
    /// Origin is where preset point (0,0) lands. AxisX and AxisY are the document vectors for one
    /// preset unit along X and Y.
    /// </summary>
    public V Origin {get;set;}
    /// <summary>
    /// A JSON round trip yields an independent copy, so changing the copy's Settings leaves this
    /// placement unchanged.
    /// </summary>
    public MatrixPlacement Copy() =>
        System.Text.Json.JsonSerializer.Deserialize<MatrixPlacement>(
            System.Text.Json.JsonSerializer.Serialize(this))!;
    /// <summary>
    /// Maps the origin and both axis tips through change and rebuilds the axes as differences, so
    /// moves, rotations and mirrors carry over. Origin is assigned last because both axis lines
    /// read the old value.
    /// </summary>
    public void Transform(Func<V,V> change)
    {
        var origin=change(Origin);
        AxisX=change(Origin+AxisX)-origin;
        AxisY=change(Origin+AxisY)-origin;
        Origin=origin;
    }
    /// <summary>
    /// Builds the preset at (0,0) in preset units, then maps each point p to
    /// Origin+AxisX*p.X+AxisY*p.Y. For example, Origin (2,2), AxisX (1,0), AxisY (0,2) and p (3,1)
    /// give (5,4).
    /// </summary>
    public VectorFigure Create()
    {
        var figure=Settings.Create(new V(),OutputCapacity.PixelsPerOutput);
        figure.Transform(p=>Origin+AxisX*p.X+AxisY*p.Y);
        return figure;
    }

    public MatrixPreset Settings {get;set;}=new();
    public V AxisX {get;set;}=new(1,0);
    public V AxisY {get;set;}=new(0,1);
}

public static class MatrixEditing
{
    /// <summary>Recognises imported/manual arrays that still have no matrix layout.</summary>
    public static void Infer(VectorFigure figure)
    {
        // Only open, plain figures without a layout and with at least four LEDs (the smallest 2 ×
        // 2 grid) are considered.
        if(figure.TextPatch!=null||figure.Matrix!=null||figure.Closed||figure.Leds.Count<4)return;
        var pixels=figure.Leds.OrderBy(p=>p.Number).ToList();
        // Sorts the values and starts a new group whenever a value exceeds its group's first value
        // by more than .1, then returns the group averages. For example, 0, .05, 1, 1.02 gives
        // [.025, 1.01].
        float[] Cluster(IEnumerable<float> values)
        {
            var groups=new List<List<float>>();
            foreach(var value in values.Order()){ if(groups.Count==0||value-groups[^1][0]>.1f)groups.Add([]);groups[^1].Add(value);}
            return groups.Select(g=>g.Average()).ToArray();
        }
        var columns=Cluster(pixels.Select(p=>p.X)); var rows=Cluster(pixels.Select(p=>p.Y));
        // The cluster counts must multiply to the LED count, so each row/column crossing holds
        // exactly one LED.
        if(columns.Length<2||rows.Length<2||columns.Length*rows.Length!=pixels.Count)return;
        // Tries 16 combinations: 4 corners × snake or not × rows or columns. The pitch is the gap
        // between the first two cluster centers, and the first combination that matches wins.
        foreach(int corner in Enumerable.Range(0,4))
            foreach(bool snake in new[]{true,false})
                foreach(bool bycols in new[]{false,true})
                {
                    var preset=new MatrixPreset{Columns=columns.Length,Rows=rows.Length,
                        PitchX=columns[1]-columns[0],PitchY=rows[1]-rows[0],Corner=corner,
                        Snake=snake,ByColumns=bycols};
                    if(!preset.Valid(OutputCapacity.PixelsPerOutput))continue;
                    var candidate=preset.Create(new V(pixels[0].X,pixels[0].Y),OutputCapacity.PixelsPerOutput);
                    // Compares generated LED i with existing LED i in Number order, so both
                    // positions (within .15) and wiring order must agree.
                    if(candidate.Leds.Select((p,i)=>(new V(p.X,p.Y)-new V(pixels[i].X,pixels[i].Y)).Length)
                        .All(d=>d<.15f)){figure.Matrix=candidate.Matrix;return;}
                }
    }

    // Converts a shape to one LED per whole cell.
    public static bool ToCells(PatchDocument doc,VectorFigure f,out VectorFigure result)
    {
        result=f;
        if(f.Matrix!=null)
        {
            // A matrix is rebuilt on whole cells and keeps its free shape.
            var oldBounds=SelectionEditing.Bounds([f]);
            // Snaps at (0,0) first to measure the cell span, which is Max − Min + 1 because bounds
            // run between LED centers.
            result=InCells(f,new V(0,0));
            var c=SelectionEditing.Bounds([result]);
            if(c.Max.X-c.Min.X+1>doc.Width+.001f||c.Max.Y-c.Min.Y+1>doc.Height+.001f)return false;
            // Keeps the old floored top-left but clamps it so the span stays inside. For example,
            // width 10, span 4 and old Min.X 8.3 give floor 8, clamped to 6.
            var origin=new V(Math.Clamp(MathF.Floor(oldBounds.Min.X),0,
                    Math.Max(0,MathF.Floor(doc.Width-(c.Max.X-c.Min.X+1)+.001f))),
                Math.Clamp(MathF.Floor(oldBounds.Min.Y),0,
                    Math.Max(0,MathF.Floor(doc.Height-(c.Max.Y-c.Min.Y+1)+.001f))));
            result.Transform(p=>p+origin);
            // FreeShape keeps the earlier free shape if one exists, otherwise the unsnapped
            // figure. Clearing the clone's own FreeShape avoids nesting.
            result.FreeShape=ContourEditing.Clone(f.FreeShape??f);result.FreeShape.FreeShape=null;
            return Fits(doc,result);
        }
        // Each LED moves to the center of its cell, the cell index plus .5.
        var cells=f.Leds.Select(p=>new V(ContourEditing.Cell(p.X)+.5f,
            ContourEditing.Cell(p.Y)+.5f)).ToList();
        // Fails when two LEDs fall into the same cell or any cell lies outside the document. In
        // that case result stays the original figure.
        if(cells.Distinct().Count()!=cells.Count)return false;
        if(cells.Any(p=>p.X<0||p.Y<0||p.X>=doc.Width||p.Y>=doc.Height))return false;
        result=System.Text.Json.JsonSerializer.Deserialize<VectorFigure>(
            System.Text.Json.JsonSerializer.Serialize(f))!;
        result.FreeShape=ContourEditing.Clone(f.FreeShape??f);result.FreeShape.FreeShape=null;
        result.Nodes=cells.Select(Anchor.At).ToList(); result.Closed=f.Closed;
        // PathPosition is the cumulative distance divided by the total length, with the closing
        // segment added for closed figures. Open cells at x .5, 1.5, 3.5 give 0, .33, 1; closed
        // gives a total of 6, so 0, .17, .5.
        float total=0;float[] starts=new float[cells.Count];
        for(int i=1;i<cells.Count;i++){total+=(cells[i]-cells[i-1]).Length;starts[i]=total;}
        if(f.Closed&&cells.Count>1)total+=(cells[0]-cells[^1]).Length;
        for(int i=0;i<cells.Count;i++)result.Leds[i].PathPosition=total>0?starts[i]/total:0;
        result.Rebuild(); return true;
    }

    /// <summary>Applies M × N dimensions without changing origin, orientation or LED order.</summary>
    public static bool Update(PatchDocument doc,VectorFigure figure,int columns,int rows,
        bool snake,bool byColumns,bool blocks,out string error)
    {
        error="";
        if(figure.Locked){error="Desbloquea la figura para editarla.";return false;}
        if(figure.Matrix==null||!doc.Figures.Contains(figure)){error="Selecciona una matriz.";return false;}
        // Settings are edited on a copy, so the checks before Resize leave the figure's layout
        // untouched on failure.
        var placement=figure.Matrix.Copy();placement.Settings.Columns=columns;
        placement.Settings.Rows=rows;placement.Settings.Snake=snake;
        placement.Settings.ByColumns=byColumns;
        if(!placement.Settings.Valid(OutputCapacity.PixelsPerOutput)){error="La matriz debe tener entre 1 y 1024 LEDs.";return false;}
        // Uses the existing origin and axes, so position and orientation stay as they were.
        var spaced=placement.Create();
        if(blocks)
        {
            var old=SelectionEditing.Bounds([figure]);
            // In block mode the new grid is snapped to whole cells from the floored old top-left
            // and must fit the document.
            spaced=InCells(spaced,new V(MathF.Floor(old.Min.X),MathF.Floor(old.Min.Y)));
            if(!Fits(doc,spaced)){error="La matriz no cabe aquí. Mueve la pieza o amplía el área principal.";return false;}
        }
        // The figure itself is excluded from the overlap test.
        if(!doc.AllowOverlap&&PatchPlacement.Overlaps(doc,[spaced],[figure])){
            error="La matriz se superpone con otros píxeles.";return false;}
        if(!PixelEditing.Resize(doc,figure,columns*rows,out error))return false;
        // After Resize, the figure's outputs and numbers, sorted by Number, are handed to the new
        // LEDs index by index.
        var numbering=figure.Leds.OrderBy(p=>p.Number).Select(p=>(p.Output,p.Number)).ToArray();
        for(int i=0;i<spaced.Leds.Count;i++){spaced.Leds[i].Output=numbering[i].Output;spaced.Leds[i].Number=numbering[i].Number;}
        // When the kept free shape is itself a matrix, it is rebuilt with the same dimensions and
        // numbering so it matches the new size.
        if(blocks&&figure.FreeShape?.Matrix!=null)
        {
            var free=figure.FreeShape.Matrix.Copy();free.Settings.Columns=columns;
            free.Settings.Rows=rows;free.Settings.Snake=snake;free.Settings.ByColumns=byColumns;
            var freeSpaced=free.Create();
            for(int i=0;i<freeSpaced.Leds.Count;i++){freeSpaced.Leds[i].Output=numbering[i].Output;freeSpaced.Leds[i].Number=numbering[i].Number;}
            figure.FreeShape=freeSpaced;
        }
        figure.Nodes=spaced.Nodes;figure.Leds=spaced.Leds;figure.Matrix=spaced.Matrix;
        figure.Closed=false;figure.WiringReversed=false;figure.Name=$"Matriz {columns} × {rows}";
        return true;
    }

    public static VectorFigure InCells(VectorFigure figure,V topLeft)
    {
        if(figure.Matrix==null)throw new ArgumentException("No es una matriz.");
        var placement=figure.Matrix.Copy();var preset=placement.Settings;
        preset.PitchX=preset.PitchY=1;
        // The sign of the cross product records whether the axes are mirrored. AxisX snaps to the
        // nearest of ±X/±Y, and AxisY is its 90° turn on the same side. For example, AxisX (.9,.3)
        // becomes (1,0), and AxisY becomes (0,1), or (0,-1) when side < 0.
        float side=placement.AxisX.X*placement.AxisY.Y-placement.AxisX.Y*placement.AxisY.X;
        var rawX=placement.AxisX;
        placement.AxisX=MathF.Abs(rawX.X)>=MathF.Abs(rawX.Y) ?new V(rawX.X<0 ?-1:1,0)
            :new V(0,rawX.Y<0 ?-1:1);
        placement.AxisY=side<0 ?new V(placement.AxisX.Y,-placement.AxisX.X)
            :new V(-placement.AxisX.Y,placement.AxisX.X);
        placement.Origin=new V();
        var result=placement.Create();
        var bounds=SelectionEditing.Bounds([result]);
        // Move each LED once to its final offset.
        result.Transform(p=>p+topLeft+new V(.5f,.5f)-bounds.Min);
        // Keep each LED's number, output and break from the original figure.
        var oldLeds=figure.Leds.OrderBy(p=>p.Number).ToList();
        // Keeps only as many LEDs as the original had and copies number, output and break by
        // Number order.
        result.Leds=result.Leds.Take(oldLeds.Count).ToList();
        for(int i=0;i<result.Leds.Count;i++)
        {
            result.Leds[i].Number=oldLeds[i].Number;
            result.Leds[i].Output=oldLeds[i].Output;
            result.Leds[i].BreakAfter=oldLeds[i].BreakAfter;
        }
        return result;
    }
    /// <summary>
    /// An LED fits when its center is at least half a cell from every edge, with .001 tolerance.
    /// </summary>
    public static bool Fits(PatchDocument doc,VectorFigure f)=>
        f.Leds.All(p=>p.X>=.499f&&p.Y>=.499f&&p.X<=doc.Width-.499f&&p.Y<=doc.Height-.499f);
    /// <summary>
    /// Reflects across the center of the figure's bounds, either horizontally or vertically.
    /// </summary>
    public static void Mirror(VectorFigure figure,bool horizontal){
        var b=SelectionEditing.Bounds([figure]);var c=(b.Min+b.Max)*.5f;
        figure.Transform(p=>horizontal?new V(2*c.X-p.X,p.Y):new V(p.X,2*c.Y-p.Y));}
    /// <summary>
    /// Assigns references, so target and source share the same node and LED lists afterwards.
    /// </summary>
    public static void CopyGeometry(VectorFigure target,VectorFigure source){
        target.FreeShape=source.FreeShape;target.Nodes=source.Nodes;target.Leds=source.Leds;target.Matrix=source.Matrix;target.Closed=source.Closed;target.WiringReversed=source.WiringReversed;}
}

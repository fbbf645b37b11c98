/*
 * Grid helpers for snapping, clamping moves and fitting a matrix to an area, plus a library of
 * reusable modules stored as JSON. LibraryCatalog.Read enforces size, version, item count and name
 * limits and re-reads each module's document through PatchDocument.Read. Capture and Merge both
 * send their output back through Read, so stored items pass the same checks. BuiltIns builds five
 * fixed matrix modules.
 */
using System.Text.Json.Serialization;

namespace parcheo;

public static class LayoutEditing
{
    /// <summary>
    /// Limits a move so the moved bounds keep LED centers at least .5 from each edge, in whole
    /// steps. For example, width 10, min.X 2.5 and max.X 7.5 allow delta.X from -2 to 2.
    /// </summary>
    public static V ClampCells(V delta,V min,V max,float width,float height)=>
        new(Math.Clamp(delta.X,MathF.Ceiling(.5f-min.X-.001f),MathF.Floor(width-.5f-max.X+.001f)),
            Math.Clamp(delta.Y,MathF.Ceiling(.5f-min.Y-.001f),MathF.Floor(height-.5f-max.Y+.001f)));

    /// <summary>
    /// Rounds half away from zero: Snap(2.5,1)=3 and Snap(-2.5,1)=-3. A non-finite or non-positive
    /// step returns the value unchanged.
    /// </summary>
    public static float Snap(float value,float step)=>float.IsFinite(step)&&step>0 ?MathF.Round(value/step,MidpointRounding.AwayFromZero)*step :value;
    public static V Snap(V point,float step)=>new(Snap(point.X,step),Snap(point.Y,step));
    /// <summary>
    /// Snaps to whole units, the cell edges of a block document.
    /// </summary>
    public static V Snap(V point)=>Snap(point,1);
    /// <summary>
    /// Multiplies the step by the smallest whole factor that makes step × scale at least 6. For
    /// example, requested 1 at scale 2 gives factor 3, so the step is 3. Values below 1 count as 1.
    /// </summary>
    public static float DisplayGridStep(float requested,float scale)
    {
        if(!float.IsFinite(requested)||requested<1)requested=1;
        return requested*Math.Max(1f,MathF.Ceiling(6f/Math.Max(.00001f,requested*scale)));
    }

    /// <summary>
    /// Divides the area evenly and returns the center of the starting cell. Corners 1 and 3 start
    /// at the far X side, and corners 2 and 3 at the far Y side. For example, width 10, 4 columns
    /// and corner 1 give pitch 2.5 and x 8.75.
    /// </summary>
    public static (float pitchX,float pitchY,V origin) FitMatrix(float width,float height,int columns,int rows,int corner)
    {
        if(!float.IsFinite(width)||!float.IsFinite(height)||width<=0||height<=0||columns<1||rows<1||corner<0||corner>3)throw new ArgumentException("Dimensiones inválidas.");
        float pitchX=width/columns,pitchY=height/rows,x=corner is 1 or 3 ?width-pitchX/2 :pitchX/2,y=corner is 2 or 3 ?height-pitchY/2 :pitchY/2;
        return(pitchX,pitchY,new V(x,y));
    }
}

public class LibraryItem
{
    public string Id{get;set;}=Guid.NewGuid().ToString("N");
    public string Name{get;set;}="Módulo";
    public PatchDocument Document{get;set;}=new();
}

public class LibraryCatalog
{
    public int Version{get;set;}=1;
    public List<LibraryItem> Items{get;set;}=[];
    public static LibraryCatalog Read(string json)
    {
        // Limits: 12 million characters, version 1, at most 256 items, and names non-blank and up
        // to 100 characters.
        if(json.Length>12_000_000)throw new InvalidDataException("La librería es demasiado grande.");
        var library=System.Text.Json.JsonSerializer.Deserialize<LibraryCatalog>(json)??throw new InvalidDataException("Librería vacía.");
        if(library.Version!=1||library.Items==null||library.Items.Count>256)throw new InvalidDataException("Formato de librería no compatible.");
        foreach(var item in library.Items)
        {
            if(item==null||string.IsNullOrWhiteSpace(item.Name)||item.Name.Length>100||item.Document==null) throw new InvalidDataException("Módulo inválido.");
            // A serialize-and-Read round trip applies the document checks, and modules without
            // LEDs are rejected.
            item.Document=PatchDocument.Read(System.Text.Json.JsonSerializer.Serialize(item.Document));
            if(item.Document.Figures.Count==0||item.Document.Figures.Sum(f=>f.Leds.Count)==0)throw new InvalidDataException("El módulo no contiene LEDs.");
        }
        return library;
    }
    public static LibraryItem Capture(string name,PatchDocument document,IEnumerable<VectorFigure> selection)
    {
        // Works on unlocked clones shifted so their bounds start at (0,0), or at (.5,.5), the
        // first cell center, in block documents. Each side is at least 10.
        var figures=selection.Select(ContourEditing.Clone).ToList();
        if(figures.Count==0)throw new InvalidDataException("Selecciona las figuras que quieres guardar.");
        var b=SelectionEditing.Bounds(figures);
        var origin=document.Blocks?new V(.5f,.5f):new V(0,0);
        foreach(var f in figures){f.Locked=false;f.Transform(p=>p+origin-b.Min);}
        var item=new LibraryItem{Name=name.Trim(),Document=new PatchDocument{Width=Math.Max(10,MathF.Ceiling(b.Max.X-b.Min.X+1)),Height=Math.Max(10,MathF.Ceiling(b.Max.Y-b.Min.Y+1)),
            Blocks=document.Blocks,OutputCount=document.OutputCount,ChipType=document.ChipType,ColorOrder=document.ColorOrder,Figures=figures}};
        return Read(System.Text.Json.JsonSerializer.Serialize(new LibraryCatalog{Items=[item]})).Items[0];
    }
    public void Merge(LibraryCatalog incoming)
    {
        // Validates a copy first and checks the 256 cap before adding anything. Each item gets a
        // new Id, and a repeated name becomes "name (2)", "name (3)" and so on.
        var clean=Read(System.Text.Json.JsonSerializer.Serialize(incoming));
        if(Items.Count+clean.Items.Count>256)throw new InvalidDataException("Máximo 256 módulos por librería.");
        foreach(var item in clean.Items)
        {
            item.Id=Guid.NewGuid().ToString("N");
            var baseName=item.Name;
            for(int i=2;Items.Any(x=>x.Name==item.Name);i++)item.Name=$"{baseName} ({i})";
            Items.Add(item);
        }
    }
    public static List<LibraryItem> BuiltIns()
    {
        var result=new List<LibraryItem>();
        (int c,int r,bool snake,string name)[] presets={(8,8,true,"Pista 8 × 8 · Snake"),(8,8,false,"Pista 8 × 8 · Lineal"),
            (16,16,true,"Panel 16 × 16 · Snake"),(10,10,true,"Pista 10 × 10 · Snake"),(32,1,false,"Tira de 32 píxeles")};
        foreach(var p in presets)
        {
            // Each preset has unit pitch and starts at the first cell center in a block document
            // of at least 10 × 10.
            var figure=new MatrixPreset{Columns=p.c,Rows=p.r,Snake=p.snake,PitchX=1,PitchY=1,Name=p.name}.Create(new V(.5f,.5f),OutputCapacity.PixelsPerOutput);
            result.Add(new LibraryItem{Name=p.name,Document=new PatchDocument{Width=Math.Max(10,p.c),Height=Math.Max(10,p.r),Blocks=true,Figures=[figure]}});
        }
        return result;
    }
}

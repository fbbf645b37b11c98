namespace parcheo;
/// <summary> Mapa de teclado nativo unificado. </summary>
public partial class MainPage
{
#if WINDOWS
/// <summary> Instala los atajos de teclado nativos. </summary>
void InstallKeyboard()
{
    var window=Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
    if(window is null)return;
    // The same root means the accelerators are already installed. Re-adding would duplicate them.
    if(window.Content==keyboardRoot)return;
    // Accelerators are detached from a previous root before switching to the new content.
    RemoveKeyboard();
    keyboardRoot=window.Content;
    if(keyboardRoot is null)return;
    const Windows.System.VirtualKeyModifiers C=Windows.System.VirtualKeyModifiers.Control,N=Windows.System.VirtualKeyModifiers.None,S=Windows.System.VirtualKeyModifiers.Shift;
    Add(Windows.System.VirtualKey.R,C,ToggleRulers,false);
    Add(Windows.System.VirtualKey.Delete,N,Delete,true);
    Add(Windows.System.VirtualKey.C,C,async()=>await CopySelection(),true);
    Add(Windows.System.VirtualKey.X,C,async()=>await CutSelection(),true);
    Add(Windows.System.VirtualKey.V,C,async()=>await PasteSelection(),true);
    Add(Windows.System.VirtualKey.D,C,DuplicateSelection,true);Add(Windows.System.VirtualKey.A,C,SelectAll,true);
    Add(Windows.System.VirtualKey.G,C,GroupSelection,true);Add(Windows.System.VirtualKey.G,C|S,UngroupSelection,true);
    Add(Windows.System.VirtualKey.Z,C,Undo,true);Add(Windows.System.VirtualKey.Y,C,Redo,true);Add(Windows.System.VirtualKey.Z,C|S,Redo,true);
    Add(Windows.System.VirtualKey.Escape,N,ClearSelection,true);
    Add(Windows.System.VirtualKey.N,C,async()=>await NewDocument(),false);
    Add(Windows.System.VirtualKey.O,C,async()=>await Open(),false);
    Add(Windows.System.VirtualKey.S,C,async()=>await Save(),false);
    Add(Windows.System.VirtualKey.S,C|S,async()=>await SaveAs(),false);
    Add(Windows.System.VirtualKey.Left,N,()=>Nudge(-1,0),true);Add(Windows.System.VirtualKey.Right,N,()=>Nudge(1,0),true);
    Add(Windows.System.VirtualKey.Up,N,()=>Nudge(0,-1),true);Add(Windows.System.VirtualKey.Down,N,()=>Nudge(0,1),true);
    Add(Windows.System.VirtualKey.Left,S,()=>Nudge(-10,0),true);Add(Windows.System.VirtualKey.Right,S,()=>Nudge(10,0),true);
    Add(Windows.System.VirtualKey.Up,S,()=>Nudge(0,-10),true);Add(Windows.System.VirtualKey.Down,S,()=>Nudge(0,10),true);
}
/// <summary> Libera las referencias de teclado. </summary>
void RemoveKeyboard()
{
    if(keyboardRoot is not null)foreach(var a in accelerators)keyboardRoot.KeyboardAccelerators.Remove(a);
    accelerators.Clear();keyboardRoot=null;
}
#endif
/// <summary> Devuelve el teclado nativo al editor. </summary>
void FocusEditor()
{
    // Text fields give up focus so the canvas, or the Select button, can take it.
    foreach(var entry in new[]{count,first,scale,angle,spacing,ledAddress,figureCount,areaWidth,areaHeight,gridSpacing,matrixColumns,matrixRows,matrixX,matrixY,matrixPitchX,matrixPitchY,editMatrixColumns,editMatrixRows,positionX,positionY,shapeWidth,shapeHeight})entry.Unfocus();
#if WINDOWS
    var canvasView=canvas.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.Control;
    if(canvasView is not null)canvasView.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
    else if(tools.TryGetValue(Tool.Select,out var selectButton)&&selectButton.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Control selectView)selectView.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
#endif
}
#if WINDOWS
/// <summary> Comprueba si el centro permanece físicamente pulsado. </summary>
bool MiddleMouseDown()
{
    return(Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.MiddleButton)&Windows.UI.Core.CoreVirtualKeyStates.Down)!=0;
}
/// <summary> Instala rueda y desplazamiento nativos. </summary>
void InstallMouse()
{
    var view=canvas.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
    if(view is null||view==mouseCanvas)return;RemoveMouse();mouseCanvas=view;
    // Passing true receives events that the canvas's own handlers already marked handled.
    view.AddHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseWheel),true);
    view.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MousePressed),true);
    view.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseMoved),true);
    view.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseReleased),true);
    view.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCaptureLostEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseReleased),true);
    view.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCanceledEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseReleased),true);
}
/// <summary> Libera receptores del lienzo. </summary>
void RemoveMouse()
{
    if(mouseCanvas is null)return;
    // A fresh delegate works here because delegate equality compares target and method.
    mouseCanvas.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseWheel));
    mouseCanvas.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MousePressed));
    mouseCanvas.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseMoved));
    mouseCanvas.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseReleased));
    mouseCanvas.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerCaptureLostEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseReleased));
    mouseCanvas.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerCanceledEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(MouseReleased));
    // Clearing the pan state keeps a detached canvas from leaving panning stuck on.
    mouseCanvas.ReleasePointerCaptures();mouseCanvas=null;mousePanning=false;
}
/// <summary> Traduce la rueda nativa en desplazamiento horizontal o zoom. </summary>
void MouseWheel(object sender,Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
{
    if(mouseCanvas is null)return;
    // The event is marked handled before the early return, so the wheel never reaches a parent
    // scroller, even during a drag.
    e.Handled=true;
    if(dragging||marquee||mousePanning)return;
    var point=e.GetCurrentPoint(mouseCanvas);
    // A horizontal wheel pans instead of zooming. One notch (delta 120) moves 48 px.
    if(point.Properties.IsHorizontalMouseWheel){panOffset+=new V(point.Properties.MouseWheelDelta*.4f,0);Refresh();}
    else ZoomAt(new V((float)point.Position.X,(float)point.Position.Y),point.Properties.MouseWheelDelta/120f);
}
/// <summary> Inicia el paneo con el botón central. </summary>
void MousePressed(object sender,Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
{
    if(mouseCanvas is null)return;
    var point=e.GetCurrentPoint(mouseCanvas);
    if(!point.Properties.IsMiddleButtonPressed)return;
    // A middle press aborts an ongoing drag or marquee before panning.
    if(dragging||marquee)Cancel();
    mousePanning=true;previousMouse=new V((float)point.Position.X,(float)point.Position.Y);
    // Capture keeps moves arriving while the pointer leaves the canvas.
    mouseCanvas.CapturePointer(e.Pointer);e.Handled=true;
}
/// <summary> Actualiza el desplazamiento arrastrado. </summary>
void MouseMoved(object sender,Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
{
    if(mouseCanvas is null)return;
    var point=e.GetCurrentPoint(mouseCanvas);
    lastCanvasPointer=World(new Microsoft.Maui.Graphics.PointF((float)point.Position.X,(float)point.Position.Y));
    // PointerPressed is raised only for the first button held. A middle press made while another
    // button is down arrives as a move, so panning starts here.
    if(!mousePanning){if(point.Properties.IsMiddleButtonPressed)MousePressed(sender,e);return;}
    // A release that was never reported ends the pan as soon as the middle button is seen up.
    if(!point.Properties.IsMiddleButtonPressed){MouseReleased(sender,e);return;}
    var current=new V((float)point.Position.X,(float)point.Position.Y);panOffset+=current-previousMouse;previousMouse=current;
    e.Handled=true;canvas.Invalidate();
}
/// <summary> Finaliza el paneo. </summary>
void MouseReleased(object sender,Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
{
    if(!mousePanning)return;mousePanning=false;mouseCanvas?.ReleasePointerCapture(e.Pointer);e.Handled=true;Refresh();
}
#else
// Without a platform there are no keyboard accelerators, no mouse wheel and no middle button.
void InstallKeyboard() { }
void RemoveKeyboard() { }
bool MiddleMouseDown() => false;
void InstallMouse() { }
void RemoveMouse() { }
#endif
/// <summary> Amplía o reduce manteniendo fijo el punto señalado. </summary>
void ZoomAt(V screenPoint,float wheelSteps)
{
    var before=World(new Microsoft.Maui.Graphics.PointF(screenPoint.X,screenPoint.Y));
    // Steps are clamped to ±10, so one event scales by at most 1.2^10 ≈ 6.19. Zoom stays between
    // 5% and 10000%; for example, one notch at 100% gives 120%.
    zoom=Math.Clamp(zoom*MathF.Pow(1.2f,Math.Clamp(wheelSteps,-10,10)),.05f,100);
    // The world point under the cursor is re-projected after the zoom, and the pan is shifted by
    // the gap so that point stays put.
    panOffset+=screenPoint-Screen(before);Refresh($"Zoom: {zoom*100:0}% · Rueda: acercar/alejar. Rueda presionada: desplazar.");
}
/// <summary> Construye el lienzo con controles propios de zoom. </summary>
View BuildCanvasViewport()
{
    var viewport=new Grid();viewport.Add(canvas);
    var controls=new HorizontalStackLayout{Spacing=4,Padding=4,HorizontalOptions=LayoutOptions.Start,VerticalOptions=LayoutOptions.End,Margin=6,ZIndex=10,BackgroundColor=Color.FromArgb("#101c2b")};
    controls.Children.Add(ActionButton("+","Acercar",()=>ZoomAt(new V((float)canvas.Width/2,(float)canvas.Height/2),1)));
    controls.Children.Add(ActionButton("−","Alejar",()=>ZoomAt(new V((float)canvas.Width/2,(float)canvas.Height/2),-1)));
    controls.Children.Add(ActionButton("⊡","Centrar y ajustar vista",()=>{zoom=1;panOffset=new V(0,0);Refresh("Vista centrada · ×1.");}));
    foreach(var button in controls.Children.OfType<Button>())
    {
        var text=button.Text;
        LabelTool(button,text=="+"?"Acercar":text=="−"?"Alejar":"Centrar",text=="+"?"plus":text=="−"?"minus":"center");
        // The glyph was saved before LabelTool and is restored afterwards, with any image cleared.
        button.ImageSource=null;button.Text=text;button.WidthRequest=30;button.HeightRequest=29;button.MinimumWidthRequest=30;button.MinimumHeightRequest=29;button.Padding=0;button.FontSize=16;
    }
    viewport.Add(controls);return viewport;
}
void UpdateVisibilityIcons()
{
    if(gridButton!=null){gridButton.Text="Malla";gridButton.ImageSource=gridVisible?"drariza_grid_on.png":"drariza_grid_off.png";}
    if(rulersButton!=null){rulersButton.Text="Reglas";rulersButton.ImageSource=rulersVisible?"drariza_ruler_on.png":"drariza_ruler_off.png";}
}
/// <summary> Acumula un desplazamiento de un máximo por actualización visible. </summary>
void QueueMove(PointF[] points)
{
    // Only a single-pointer drag with the Select tool, a handle below 3 and no touch zoom is
    // throttled. Anything else moves at once and drops any queued point, so a later flush finds
    // nothing stale.
    if(points.Length!=1||!dragging||tool!=Tool.Select||handle>=3||touchZoom){pendingDragPoint=null;Move(points);LiveRevision++;return;}
    pendingDragPoint=points[0];
    if(dragFrameScheduled)return;
    dragFrameScheduled=true;
    // At most one flush is pending. Points that arrive within the 16 ms window overwrite
    // pendingDragPoint, so only the latest is applied, about once per 60 Hz frame.
    Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(16),()=>
    {
        dragFrameScheduled=false;FlushDragMove();
    });
}
/// <summary> Aplica el último puntero dentro del ciclo de cuadro. </summary>
void FlushDragMove()
{
    var point=pendingDragPoint;pendingDragPoint=null;
    // The drag may have ended before the delayed flush runs, so the stored point is applied only
    // while dragging is still true.
    if(point is PointF actual&&dragging){Move(new[]{actual});LiveRevision++;}
}
/// <summary> Prepara la selección y el límite de una figura arrastrada. </summary>
void PrepareFastDrag()
{
    movingFigures=Selection;dragBounds=SelectionEditing.Bounds(movingFigures);dragTranslation=new(0,0);
    dragCollision=new(document,movingFigures);
    // The wire order is sorted by output, then number, once per drag rather than on every move.
    dragWireOrder=document.Figures.SelectMany(f=>f.Leds.Select(p=>(f,p))).OrderBy(p=>p.p.Output).ThenBy(p=>p.p.Number).ToList();
}
/// <summary> Traslada la selección arrastrada. </summary>
void MoveSelectionFast(V position)
{
    var movement=position-last;
    if(blockMode)
    {
        // In block mode the total offset from the press point is snapped and clamped. Only its
        // difference from the translation already applied is moved, so rounding does not
        // accumulate.
        var target=LayoutEditing.ClampCells(LayoutEditing.Snap(position-pressPoint,1),dragBounds.min,dragBounds.max,document.Width,document.Height);
        movement=target-dragTranslation;
    }
    // When the move is ignored, last keeps its old value. The blocked delta is then retried as
    // part of the next, larger movement.
    if(movement.Length<.0001f||dragCollision?.Blocks(movement)==true)return;
    foreach(var figure in movingFigures)figure.Translate(movement);dragTranslation+=movement;
    // A custom pivot travels with the selection.
    if(customPivot is V pivot)customPivot=pivot+movement;
    last=position;changed=true;canvas.Invalidate();
}
/// <summary> Interpreta el margen de rejilla escrito. </summary>
float GridSpacing=>int.TryParse(gridSpacing.Text,out var value)&&value>=1&&value<=100000?value:1;
/// <summary> Añade los botones de vista y los controles de rejilla. </summary>
void BuildLayoutControls(HorizontalStackLayout top,VerticalStackLayout inspector)
{
    compactProjectButton=ActionButton("⚙","Ajustes del parcheo",()=>{compactProjectPanel=!compactProjectPanel;UpdateResponsiveLayout();});
    compactProjectButton.IsVisible=false;top.Children.Insert(1,compactProjectButton);
    blocksButton=ActionButton($"Modo bloques: no","Un LED por celda; sin giro ni escala",ToggleBlocks);
    gridButton=ActionButton("","Mostrar u ocultar las rejillas",()=>{gridVisible=!gridVisible;UpdateVisibilityIcons();canvas.Invalidate();});
    top.Children.Insert(2,blocksButton);top.Children.Insert(3,gridButton);
    propertiesButton=ActionButton("Propiedades","Mostrar u ocultar el panel de propiedades",()=>{compactProjectPanel=false;propertiesVisible=!propertiesVisible;UpdateResponsiveLayout();});
    // Inserting at 3 pushes the grid button to 4. The final order is settings, blocks, properties,
    // grid, rulers, and top must already have a child at 0.
    top.Children.Insert(3,propertiesButton);
    rulersButton=ActionButton("","Mostrar u ocultar reglas · Ctrl+R",ToggleRulers);
    top.Children.Insert(5,rulersButton);
    UpdateVisibilityIcons();
    inspector.Children.Add(Heading("CUADRÍCULA"));
    inspector.Children.Add(Field("Separación de rejillas (píxeles)",gridSpacing));inspector.Children.Add(gridHint);
    gridSpacing.TextChanged+=(_,_)=>{UpdateGridHint();canvas.Invalidate();};
    figureCount.TextChanged+=PixelCountChanged;
    // Bumping pixelRevision cancels any pending debounced apply. The count is then applied at once
    // if the text differs from the selected figure's LED count.
    figureCount.Unfocused+=(_,_)=>{pixelRevision++;if(!syncPixelCount&&Selection.Count==1&&selected!=null&&figureCount.Text!=(selected.Leds.Count).ToString())ApplyPixelCount();};
}
/// <summary> Campo numérico con botones de paso. </summary>
View PixelCountControl()
{
    var row=new Grid{ColumnDefinitions={new(GridLength.Star),new(GridLength.Auto),new(GridLength.Auto)},ColumnSpacing=2};
    row.Add(figureCount,0,0);var plus=ActionButton("+","Añadir un píxel",()=>StepCount(1));var minus=ActionButton("−","Quitar un píxel",()=>StepCount(-1));plus.Padding=minus.Padding=new(10,4);plus.MinimumWidthRequest=minus.MinimumWidthRequest=36;
    row.Add(plus,1,0);row.Add(minus,2,0);return Field("Píxeles de la figura seleccionada",row);
}
async void PixelCountChanged(object? sender,TextChangedEventArgs e)
{
    // This is a debounce. Each edit takes a new revision and captures the figure and document, and
    // after 350 ms it applies only if nothing changed meanwhile.
    if(syncPixelCount)return;int revision=++pixelRevision;var figure=selected;var owner=document;
    await Task.Delay(350);
    if(revision!=pixelRevision||figure==null||figure!=selected||owner!=document||Selection.Count!=1||dragging)return;
    ApplyPixelCount();
}
/// <summary> Describe la separación de rejilla visible. </summary>
void UpdateGridHint()
{
    var visual=LayoutEditing.DisplayGridStep(GridSpacing,Unit);
    gridHint.Text=blockMode?
        $"Cada celda = 1 LED. Rejillas cada {GridSpacing:0} celdas. Giro desactivado; tamaño editable a la derecha."
        :visual>GridSpacing
        ?$"Ajuste: {GridSpacing:0} px. A esta escala se dibuja una línea cada {visual:0} px; acerca para ver más."
        :$"Una línea cada {GridSpacing:0} px.";
}
/// <summary> Coloca el lienzo flexible y paneles compactos o extensibles. </summary>
void UpdateResponsiveLayout()
{
    // Width is 0 or less before the first layout pass.
    if(responsiveWorkspace==null||responsiveRail==null||responsiveInspector==null||Width<=0)return;
    var narrow=Width<600;var intermediate=Width<1000;ResizeToolbars(narrow);
    var showProperties=propertiesVisible&&Selection.Count>0;
    if(propertiesButton!=null)propertiesButton.ImageSource=propertiesVisible?"drariza_properties_on.png":"drariza_properties_off.png";
    if(compactProjectButton!=null)
    {
        compactProjectButton.IsVisible=true;
        compactProjectButton.Text="Ajustes";
    }
    // On Android and on narrow widths the flag means "shown". On wider desktop layouts the flag is
    // inverted, so the panel is shown by default.
    var showProject=DeviceInfo.Platform==DevicePlatform.Android?compactProjectPanel:narrow?compactProjectPanel:!compactProjectPanel;
    // On narrow widths an open project panel hides the inspector.
    responsiveRail.IsVisible=showProject;responsiveInspector.IsVisible=showProperties&&(!narrow||!compactProjectPanel);
    responsiveWorkspace.ColumnSpacing=narrow?0:10;
    responsiveWorkspace.ColumnDefinitions[0].Width=new(narrow||!showProject?0:intermediate?205:260);
    responsiveWorkspace.ColumnDefinitions[2].Width=new(0);
    // The bottom row holds the project panel only when narrow and open. It takes 38% of the
    // height, clamped to 130–320; a height of 600 gives 228.
    responsiveWorkspace.RowDefinitions[1].Height=new(narrow&&compactProjectPanel?Math.Clamp(Height*.38,130,320):0);
    Grid.SetColumn(responsiveInspector,1);Grid.SetRow(responsiveInspector,0);
    responsiveInspector.HorizontalOptions=LayoutOptions.End;responsiveInspector.VerticalOptions=LayoutOptions.Fill;
    // For example, a width of 500 gives 175, and a width of 800 gives 250.
    responsiveInspector.WidthRequest=narrow?Width*.35:Math.Min(250,Width*.5);
    responsiveInspector.BackgroundColor=Color.FromArgb("#101c2b");
    responsiveInspector.ZIndex=20;
    // When narrow, the rail moves under the canvas. At intermediate widths it spans both rows.
    Grid.SetColumn(responsiveRail,narrow?1:0);Grid.SetRow(responsiveRail,narrow?1:0);Grid.SetRowSpan(responsiveRail,!narrow&&intermediate?2:1);
    UpdateGridHint();
    canvas.Invalidate();
}
}

/*
 * Handles group dragging of selected figures, draws the background grid clipped to the document,
 * and runs the module library panel. That panel offers built-in modules and a user catalog stored
 * as indented JSON at libraryPath. Save and import share the libraryBusy flag so they cannot run
 * again while a dialog or file picker is awaited. Placing a module does not change the document
 * right away: it stores a copy in pendingPaste and asks for a canvas tap. The dialog wrappers
 * translate text at the boundary, and the action sheet maps its answer back to the untranslated
 * strings.
 */
using Microsoft.Maui.Graphics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace parcheo;

public partial class MainPage
{
   // All selected figures move as one rigid body: rigid grid translation
   // keeps perimeter distances, so spacing and LED pitch are preserved.
   void MoveBlocks( V position )
   {
      // Bounds come from the press-time snapshots, not the live figures, so every move is computed
      // afresh from the original layout and errors do not build up across mouse events.
      var bounds = SelectionEditing.Bounds( dragCopies.Values );
      // The delta is the total offset since the press, not since the previous move.
      var delta = LayoutEditing.Snap( position - pressPoint, 1f );
      // One clamped delta is applied to the whole group, so the figures stop together at the
      // document edge instead of being pushed out of shape one by one.
      delta = LayoutEditing.ClampCells( delta, bounds.Min, bounds.Max, document.Width, document.Height );

      foreach( var item in dragCopies )
      {
         // Live nodes and snapshot nodes are paired by index, so both lists must have the same
         // count and order.
         for( var n = 0; n < item.Key.Nodes.Count; n++ )
         {
            var node = item.Key.Nodes[ n ];
            var origin = item.Value.Nodes[ n ];
            node.Position = origin.Position + delta;
            node.Incoming = origin.Incoming + delta;
            node.Outgoing = origin.Outgoing + delta;
         }
         // The snapshot shape is cloned before it is translated, because transforming it in place
         // would corrupt the origin used by the next move event.
         item.Key.FreeShape = item.Value.FreeShape == null ? null : ContourEditing.Clone( item.Value.FreeShape );
         item.Key.FreeShape?.Transform( p => p + delta );
         // The matrix is copied for the same reason before it is shifted.
         item.Key.Matrix = item.Value.Matrix?.Copy();
         item.Key.Matrix?.Transform( p => p + delta );
         // Rebuild runs only after every piece of geometry has moved, so derived data reflects the
         // final positions.
         item.Key.Rebuild();
      }
      // The custom pivot follows the group with the same delta, taken from its position before the
      // drag.
      if( pivotBeforeDrag is { } pivot )
         customPivot = pivot + delta;
   }

   void DrawGrid( ICanvas c, RectF area )
   {
      if( !gridVisible )
         return;
      var spacing = LayoutEditing.DisplayGridStep( GridSpacing, Unit );
      // The visible screen corners are converted to world coordinates and then clipped to 0..Width
      // and 0..Height, so no lines are drawn outside the document.
      var a = World( new PointF( area.Left, area.Top ) );
      var b = World( new PointF( area.Right, area.Bottom ) );
      var left = MathF.Max( 0, a.X );
      var right = MathF.Min( document.Width, b.X );
      var top = MathF.Max( 0, a.Y );
      var bottom = MathF.Min( document.Height, b.Y );
      c.StrokeColor = Color.FromArgb( "#223044" );
      c.StrokeSize = 1;
      // The first line falls on the smallest multiple of spacing at or past the edge; for example,
      // left 13 with spacing 5 gives ceil(2.6)*5 = 15, then 20, 25 and so on up to right.
      for( var x = MathF.Ceiling( left / spacing ) * spacing; x <= right; x += spacing )
      {
         var p = Screen( new V( x, top ) );
         var q = Screen( new V( x, bottom ) );
         c.DrawLine( p.X, p.Y, q.X, q.Y );
      }
      for( var y = MathF.Ceiling( top / spacing ) * spacing; y <= bottom; y += spacing )
      {
         var p = Screen( new V( left, y ) );
         var q = Screen( new V( right, y ) );
         c.DrawLine( p.X, p.Y, q.X, q.Y );
      }
   }

   void BuildLibraryPanel( VerticalStackLayout rail )
   {
      rail.Children.Add( Heading( "LIBRERÍAS" ) );
      // A read error is kept for later rather than thrown, so the panel is still built and
      // userCatalog keeps its previous contents.
      string? readFailure = null;
      try
      {
         if( File.Exists( libraryPath ) )
            userCatalog = LibraryCatalog.Read( File.ReadAllText( libraryPath ) );
      }
      catch( Exception e )
      {
         readFailure = "No se pudo leer la librería: " + e.Message;
      }
      defaultLibrary.ItemsSource = builtInLibrary.Select( x => x.Name ).ToList();
      defaultLibrary.SelectedIndex = 0;
      rail.Children.Add( Field( "Predeterminadas", defaultLibrary ) );
      // The lambda reads SelectedIndex when clicked, so it places whatever built-in module is
      // chosen at that moment.
      rail.Children.Add( ActionButton( "Colocar módulo", "Insertar sin reemplazar el parcheo", () => QueueLibrary( builtInLibrary[ defaultLibrary.SelectedIndex ] ) ) );
      rail.Children.Add( Field( "Usuario", userLibrary ) );
      rail.Children.Add(
         new HorizontalStackLayout{ Spacing = 2, Children =
         {
            ActionButton( "Colocar", "Colocar módulo de usuario", () => { if( userLibrary.SelectedIndex >= 0 ) QueueLibrary( userCatalog.Items[ userLibrary.SelectedIndex ] ); } ),
            ActionButton( "Guardar selección", "Guardar figuras como módulo", async () => await SaveLibrarySelection() )
         } } );
      rail.Children.Add(
         new HorizontalStackLayout{ Spacing = 2, Children =
         {
            ActionButton( "Importar", "Cargar una librería .pxlib", async () => await ImportLibrary() ),
            ActionButton( "Exportar", "Guardar librería .pxlib", async () => await ExportLibrary() ),
            ActionButton( "Borrar", "Borrar módulo de la librería", async () => await DeleteLibraryItem() )
         } } );
      rail.Children.Add( libraryPreview );
      rail.Children.Add( libraryInfo );
      libraryPreview.Drawable = new LibraryPreview( this );
      // Handlers are attached after the built-in index is set, so that assignment raises no event.
      // RefreshLibraryList below does trigger the user handler, and the final call restores the
      // built-in view, over which a read error is shown.
      defaultLibrary.SelectedIndexChanged += ( _, _ ) => ShowLibraryInfo( true );
      userLibrary.SelectedIndexChanged += ( _, _ ) => ShowLibraryInfo( false );
      RefreshLibraryList();
      ShowLibraryInfo( true );
      if( readFailure != null ) libraryInfo.Text = readFailure;
   }

   void ShowLibraryInfo( bool builtIn )
   {
      // ElementAtOrDefault returns null for index -1 or an out-of-range index, so an empty list
      // shows the hint text instead of throwing.
      displayedLibraryItem = builtIn
         ? builtInLibrary.ElementAtOrDefault( defaultLibrary.SelectedIndex )
         : userCatalog.Items.ElementAtOrDefault( userLibrary.SelectedIndex );
      libraryInfo.Text = displayedLibraryItem == null
         ? "Guarda una selección o importa una librería."
         : $"{displayedLibraryItem.Document.Figures.Count} figuras · {displayedLibraryItem.Document.Figures.Sum( f => f.Leds.Count )} LEDs";
      // The preview reads displayedLibraryItem through the page, so it must be invalidated after
      // that field changes.
      libraryPreview.Invalidate();
   }

   void RefreshLibraryList()
   {
      userLibrary.ItemsSource = userCatalog.Items.Select( x => x.Name ).ToList();
      // Changing the index here can raise SelectedIndexChanged, which shows the user item instead
      // of the built-in one.
      userLibrary.SelectedIndex = userCatalog.Items.Count > 0 ? 0 : -1;
   }

   void QueueLibrary( LibraryItem item )
   {
      SetTool( Tool.Select );
      // Serializing the item and reading it back gives an independent copy, so placing and later
      // editing it never alters the catalog entry.
      pendingPaste = PatchDocument.Read( JsonSerializer.Serialize( item.Document ) );
      Refresh( "Toca el lienzo para colocar: " + item.Name + ". Esc cancela." );
   }

   void StoreLibrary()
   {
      // The catalog is written to a temporary file and then moved over the target, so a failed
      // write leaves the previous library file untouched.
      var temp = libraryPath + ".tmp";
      File.WriteAllText( temp, JsonSerializer.Serialize( userCatalog, new JsonSerializerOptions{ WriteIndented = true } ) );
      File.Move( temp, libraryPath, true );
      // This resets the user selection to the first item, which callers may override afterwards.
      RefreshLibraryList();
   }

   async Task SaveLibrarySelection()
   {
      if( libraryBusy )
         return;
      libraryBusy = true;
      try
      {
         if( Selection.Count == 0 )
         {
            Refresh( "Selecciona las figuras que quieres guardar como módulo." );
            return;
         }
         // The figures are captured before the prompt is awaited, so changes to the selection
         // while the dialog is open do not affect what is saved.
         var captured = LibraryCatalog.Capture( "Módulo", document, Selection );
         var name = await DisplayPromptAsync( "Guardar en librería", "Nombre del módulo", maxLength: 70, initialValue: Selection.Count == 1 ? Selection[ 0 ].Name : "Mi módulo" );
         // Cancel or a blank name ends here, and finally still clears libraryBusy.
         if( string.IsNullOrWhiteSpace( name ) )
            return;
         captured.Name = name.Trim();
         userCatalog.Merge( new LibraryCatalog { Items = [ captured ] } );
         StoreLibrary();
         // This selects the last entry, overriding the reset to index 0 made inside StoreLibrary.
         userLibrary.SelectedIndex = userCatalog.Items.Count - 1;
         Refresh( "Módulo guardado en la librería de usuario." );
      }
      catch( Exception e )
      {
         Refresh( "No se pudo guardar el módulo: " + e.Message );
      }
      finally
      {
         libraryBusy = false;
      }
   }

   async Task ImportLibrary()
   {
      if( libraryBusy )
         return;
      libraryBusy = true;
      try
      {
         var picked = await FilePicker.Default.PickAsync( new PickOptions{ PickerTitle = "Importar librería .pxlib" } );
         if( picked == null )
            return;
         if( !Path.GetExtension( picked.FileName ).Equals( ".pxlib", StringComparison.OrdinalIgnoreCase ) )
         {
            Refresh( "Elige una librería .pxlib. Para diseños completos usa Abrir parcheo." );
            return;
         }
         await using var stream = await picked.OpenReadAsync();
         using var reader = new StreamReader( stream );
         // If the text fails to parse, an exception is thrown before Merge, so the catalog stays
         // unchanged and the error appears in the status line.
         var imported = LibraryCatalog.Read( await reader.ReadToEndAsync() );
         userCatalog.Merge( imported );
         StoreLibrary();
         // The count is of items in the file, which may differ from how many entries Merge
         // actually adds.
         Refresh( $"{imported.Items.Count} módulos importados sin cambiar el parcheo." );
      }
      catch( Exception e )
      {
         Refresh( "No se pudo importar: " + e.Message );
      }
      finally
      {
         libraryBusy = false;
      }
   }

   async Task DeleteLibraryItem()
   {
      if( userLibrary.SelectedIndex < 0 || libraryBusy )
         return;
      // The item is taken before the confirmation is awaited and removed by reference, so the
      // selected index may change meanwhile without deleting the wrong entry.
      var item = userCatalog.Items[ userLibrary.SelectedIndex ];
      if( await DisplayAlertAsync( "Borrar módulo", "¿Quitar " + item.Name + " de la librería? El parcheo no cambia.", "Borrar", "Cancelar" ) )
      {
         try
         {
            userCatalog.Items.Remove( item );
            StoreLibrary();
         }
         catch( Exception e )
         {
            Refresh( e.Message );
         }
      }
   }

   // Translate dialog text at call boundaries without changing stored values.
   Task<bool> DisplayAlertAsync( string title, string message, string accept, string cancel )
      => base.DisplayAlertAsync( UiPreferences.T( title ), UiPreferences.T( message ),
         UiPreferences.T( accept ), UiPreferences.T( cancel ) );

   async Task<string> DisplayActionSheetAsync( string title, string cancel, string destruction, params string[] buttons )
   {
      var result = await base.DisplayActionSheetAsync( UiPreferences.T( title ), UiPreferences.T( cancel ),
         destruction == null ? null : UiPreferences.T( destruction ),
         buttons.Select( UiPreferences.T ).ToArray() );
      // The shown answer is matched back to the untranslated button so callers can compare against
      // their original strings; cancel maps back too, and any other result is returned as is.
      return buttons.FirstOrDefault( b => UiPreferences.T( b ) == result ) ?? (result == UiPreferences.T( cancel ) ? cancel : result);
   }

   /// <summary>
   /// initialValue is passed through untranslated because it holds user data such as a figure name.
   /// </summary>
   Task<string> DisplayPromptAsync( string title, string message, string accept = "OK", string cancel = "Cancelar", string placeholder = null, int maxLength = -1, Keyboard keyboard = null, string initialValue = "" )
      => base.DisplayPromptAsync( UiPreferences.T( title ), UiPreferences.T( message ), UiPreferences.T( accept ),
         UiPreferences.T( cancel ), placeholder == null ? null : UiPreferences.T( placeholder ), maxLength, keyboard, initialValue );

   protected override void OnAppearing()
   {
      base.OnAppearing();
      // The status area is refreshed each time the page appears.
      Refresh( null );
   }
}

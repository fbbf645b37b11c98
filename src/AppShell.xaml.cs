/*
 * Root Shell that App places in its window; the constructor only loads the XAML-declared layout.
 */
namespace parcheo;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}

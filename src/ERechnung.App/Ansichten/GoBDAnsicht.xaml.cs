/*
 * Code-behind for a WPF user control that only loads its markup.
 */
namespace ERechnung.App.Ansichten;

public partial class GoBDAnsicht : System.Windows.Controls.UserControl
{
    public GoBDAnsicht() => InitializeComponent();
}

/*
 * Code-behind for a WPF user control that only loads its markup.
 */
namespace ERechnung.App.Ansichten;

public partial class BelegEditorAnsicht : System.Windows.Controls.UserControl
{
    public BelegEditorAnsicht() => InitializeComponent();
}

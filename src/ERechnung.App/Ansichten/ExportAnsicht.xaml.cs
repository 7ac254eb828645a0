/*
 * Code-behind for a WPF user control that only loads its markup.
 */
namespace ERechnung.App.Ansichten;

public partial class ExportAnsicht : System.Windows.Controls.UserControl
{
    public ExportAnsicht() => InitializeComponent();
}

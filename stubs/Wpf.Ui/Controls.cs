// Stand-in for the WPF UI library (not served here): plain WPF subclasses with only the members this program uses.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public enum ControlAppearance { Secondary, Primary }

public enum SymbolRegular { DocumentText24, ArrowExport24, ShieldCheckmark24 }

public class FluentWindow : Window
{
    public bool ExtendsContentIntoTitleBar { get; set; }
}

public class TitleBar : System.Windows.Controls.TextBlock
{
    public string Title { get => Text; set => Text = value; }
    public TitleBar() => Margin = new Thickness(12, 8, 12, 4);
}

public class TextBox : System.Windows.Controls.TextBox
{
    public string PlaceholderText { get => ToolTip as string ?? ""; set => ToolTip = value; }
}

public class Button : System.Windows.Controls.Button
{
    public ControlAppearance Appearance { get; set; }
}

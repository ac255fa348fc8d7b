// Stand-in for WPF-UI's controls, which no registry here serves: plain WPF controls with the
// members BriteNo.App sets, so the App compiles off Windows. On Windows the App uses the real
// WPF-UI package; this stand-in draws no Fluent styling, backdrop or custom title bar.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]

namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Primary,
    Secondary,
}

public enum WindowBackdropType
{
    None,
    Mica,
}

public enum WindowCornerPreference
{
    Default,
    Round,
}

/// <summary>A plain window; the backdrop and corner settings are kept but not drawn.</summary>
public class FluentWindow : Window
{
    public bool ExtendsContentIntoTitleBar { get; set; }
    public WindowBackdropType WindowBackdropType { get; set; }
    public WindowCornerPreference WindowCornerPreference { get; set; }
}

/// <summary>Draws nothing: the stand-in window keeps the system title bar.</summary>
public class TitleBar : System.Windows.Controls.Control
{
    public string? Title { get; set; }
}

public class Button : System.Windows.Controls.Button
{
    public ControlAppearance Appearance { get; set; }
}

public class TextBox : System.Windows.Controls.TextBox
{
    public string? PlaceholderText { get; set; }
}

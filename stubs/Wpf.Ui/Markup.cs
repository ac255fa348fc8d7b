// Stand-in for WPF-UI's resource dictionaries, which no registry here serves: empty dictionaries
// that App.xaml can merge. On Windows the App uses the real WPF-UI package and its styles.
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    public ApplicationTheme Theme { get; set; }
}

public class ControlsDictionary : ResourceDictionary
{
}

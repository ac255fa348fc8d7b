/*
 * Shows the About window, with the version text taken from SliceManifest.
 */
using System.Windows;
using BriteNo.Core.Slicing;

namespace BriteNo.App;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        VersionText.Text = "Version " + SliceManifest.ResolveToolVersion();
    }
}

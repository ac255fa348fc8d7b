/*
 * Shows a modal Fluent window, built entirely in code, in which the user picks one of the given
 * VSS snapshots, and returns it, or null if none was chosen. Pick lays out a title bar, an
 * explanation, a list of snapshots and Cancel/Open buttons, then blocks in ShowDialog. The event
 * handlers share the local result variable and the list through closures, so Pick can read result
 * once the window has closed. BuildItemTemplate supplies each list row as two bound text lines.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using ListBox = System.Windows.Controls.ListBox;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BriteNo.App;

/// <summary>
/// Fluent dialog listing VSS snapshots so one can be chosen and opened read-only.
/// </summary>
public static class ShadowCopyPrompt
{
    public static BriteNo.Core.Vss.ShadowCopyInfo? Pick(
        Window? owner,
        System.Collections.Generic.IReadOnlyList<BriteNo.Core.Vss.ShadowCopyInfo> snapshots)
    {
        // Only Open assigns this, and only when a snapshot is selected. Cancel, the title bar's
        // close button or any other way of closing leaves it null, which the caller receives as
        // "no choice".
        BriteNo.Core.Vss.ShadowCopyInfo? result = null;

        var window = new FluentWindow
        {
            Title = "Open shadow copy",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ExtendsContentIntoTitleBar = true,
            WindowBackdropType = WindowBackdropType.Mica,
            WindowCornerPreference = WindowCornerPreference.Round,
        };

        // Content = Grid(rows: Auto TitleBar, Auto content).
        var root = new Grid { Margin = new Thickness(0) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The window extends its content into the title area, so this TitleBar in row 0 provides
        // the visible caption above the content in row 1.
        var titleBar = new TitleBar { Title = "Open shadow copy" };
        Grid.SetRow(titleBar, 0);
        root.Children.Add(titleBar);

        var content = new StackPanel { Margin = new Thickness(20, 12, 20, 18) };
        Grid.SetRow(content, 1);
        root.Children.Add(content);
        window.Content = root;

        content.Children.Add(new TextBlock
        {
            Text = "Choose a Volume Shadow Copy to open and read as a historical NTFS volume. " +
                   "Opening a snapshot requires Administrator.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // The caller's list is bound directly. If it is empty, no selection can happen, Open never
        // becomes enabled, and Pick can only return null.
        var list = new ListBox
        {
            ItemsSource = snapshots,
            // Nothing preselected: Open stays disabled until the user actually
            // picks a snapshot.
            SelectedIndex = -1,
            MaxHeight = 320,
            Margin = new Thickness(0, 0, 0, 16),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = BuildItemTemplate(),
        };
        content.Children.Add(list);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var cancel = new Button
        {
            Content = "Cancel",
            Appearance = ControlAppearance.Secondary,
            MinWidth = 90,
            Margin = new Thickness(0, 0, 10, 0),
        };
        cancel.Click += (_, _) => window.Close();

        var ok = new Button
        {
            Content = "Open",
            Appearance = ControlAppearance.Primary,
            MinWidth = 90,
            IsDefault = true,
            IsEnabled = false, // nothing selected yet — see SelectedIndex = -1
        };

        // Shared by the Open button and by double-clicking the list. The type test means a click
        // with no selection does nothing and the window stays open.
        void Open()
        {
            if (list.SelectedItem is BriteNo.Core.Vss.ShadowCopyInfo info)
            {
                result = info;
                window.Close();
            }
        }

        ok.Click += (_, _) => Open();
        // Re-evaluated on every selection change, so Open is enabled exactly while a snapshot is
        // selected.
        list.SelectionChanged += (_, _) => ok.IsEnabled = list.SelectedItem is BriteNo.Core.Vss.ShadowCopyInfo;
        // Double-clicking an item selects it first, so Open finds it in SelectedItem and closes
        // the dialog in one gesture.
        list.MouseDoubleClick += (_, _) => Open();

        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        content.Children.Add(buttons);

        // Blocks until the window closes. By then any Open call has already stored its choice in
        // result.
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// Builds the row template in code. Display is shown in semibold 13pt, and Id below it in 11pt
    /// monospace. The foregrounds are resource references rather than fixed brushes, so they follow
    /// theme resource changes.
    /// </summary>
    private static DataTemplate BuildItemTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 4, 2, 4));

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(BriteNo.Core.Vss.ShadowCopyInfo.Display)));
        name.SetValue(TextBlock.FontSizeProperty, 13.0);
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        var id = new FrameworkElementFactory(typeof(TextBlock));
        id.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Id"));
        id.SetValue(TextBlock.FontSizeProperty, 11.0);
        id.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, monospace"));
        id.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 0));
        id.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        panel.AppendChild(name);
        panel.AppendChild(id);
        return new DataTemplate { VisualTree = panel };
    }
}

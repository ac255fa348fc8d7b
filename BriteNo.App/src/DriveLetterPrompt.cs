/*
 * Shows a modal Fluent-styled dialog that lists ready NTFS volumes and returns the chosen drive
 * letter, or null when the user cancels, closes the window or no volume exists. Pick enumerates
 * drives first, then builds a two-row grid with a title bar and a content stack, and branches on
 * whether any drive was found. The Load handler writes the selection into a captured local before
 * closing the window. Because ShowDialog blocks, the method reads that local only after the dialog
 * has ended. Volumes whose probing throws are skipped, and a failing label read falls back to no
 * label.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BriteNo.App;

/// <summary>
/// Modal picker that lists the mounted NTFS volumes (letter + label) and returns the
/// chosen drive letter. When no volume is found, this is reported inside the dialog.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DriveLetterPrompt
{
    /// <summary>
    /// Returns a letter only when Load is pressed with a selection; Cancel, the window's own close
    /// and the empty-list path all yield null.
    /// </summary>
    public static char? Pick(Window? owner)
    {
        var drives = EnumerateNtfsDrives();
        // Captured by the Load click handler and read after ShowDialog returns.
        char? result = null;

        var window = new FluentWindow
        {
            Title = "Load volume",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner == null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ExtendsContentIntoTitleBar = true,
            WindowBackdropType = WindowBackdropType.Mica,
            WindowCornerPreference = WindowCornerPreference.Round
        };

        // With ExtendsContentIntoTitleBar set, the window draws no title bar of its own, so row 0
        // hosts the TitleBar control.
        var grid = new Grid { Margin = new Thickness(0) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var titleBar = new TitleBar { Title = "Load volume" };
        Grid.SetRow(titleBar, 0);
        grid.Children.Add(titleBar);
        var stack = new StackPanel
        {
            Margin = new Thickness(20, 12, 20, 18)
        };
        Grid.SetRow(stack, 1);
        grid.Children.Add(stack);
        window.Content = grid;

        if (drives.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "No mounted NTFS volume was found. Mount a forensic image read-only as a "
                    + "drive letter, then try again.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });
            var closeButton = new Button
            {
                Content = "Close",
                Appearance = ControlAppearance.Secondary,
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 90
            };
            closeButton.Click += (_, _) => window.Close();
            stack.Children.Add(closeButton);
            // Blocks until the message dialog is closed, then returns null whatever button was
            // used.
            window.ShowDialog();
            return null;
        }

        stack.Children.Add(new TextBlock
        {
            Text = "Choose an NTFS volume to read. Reading a live system volume requires "
                + "Administrator.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var combo = new ComboBox
        {
            ItemsSource = drives,
            DisplayMemberPath = nameof(NtfsDrive.Display),
            SelectedIndex = 0,
            Margin = new Thickness(0, 0, 0, 16),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        stack.Children.Add(combo);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = new Button
        {
            Content = "Cancel",
            Appearance = ControlAppearance.Secondary,
            MinWidth = 90,
            Margin = new Thickness(0, 0, 10, 0)
        };
        cancel.Click += (_, _) => window.Close();
        var ok = new Button
        {
            Content = "Load",
            Appearance = ControlAppearance.Primary,
            MinWidth = 90,
            IsDefault = true
        };
        ok.Click += (_, _) =>
        {
            // The pattern check leaves result null if nothing is selected.
            if (combo.SelectedItem is NtfsDrive chosen)
                result = chosen.Letter;
            window.Close();
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        stack.Children.Add(buttons);

        // Blocks until the window closes.
        window.ShowDialog();

        return result;
    }

    /// <summary>Every mounted, ready NTFS volume.</summary>
    private static List<NtfsDrive> EnumerateNtfsDrives()
    {
        var list = new List<NtfsDrive>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // IsReady is checked before DriveFormat is read; any IO or access exception while
                // probing skips that drive, and the format match ignores case.
                if (!drive.IsReady || !string.Equals(
                        drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            // Name starts with the drive letter, for example "d:\" gives 'D'.
            var letter = char.ToUpperInvariant(drive.Name[0]);
            var label = SafeLabel(drive);
            // For letter 'D' and label "Evidence" this gives "D:  (Evidence)"; an empty label
            // gives "D:".
            var display = label.Length > 0 ? $"{letter}:  ({label})" : $"{letter}:";
            list.Add(new NtfsDrive(letter, display));
        }

        return list;
    }

    private static string SafeLabel(DriveInfo drive)
    {
        // A null label or any exception yields an empty string, so the display falls back to the
        // letter alone.
        try { return drive.VolumeLabel ?? string.Empty; }
        catch { return string.Empty; }
    }

    private sealed record NtfsDrive(char Letter, string Display);
}

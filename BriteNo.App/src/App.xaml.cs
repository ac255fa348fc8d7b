/*
 * Reads the command line once at startup into static properties, then builds and shows MainWindow,
 * which reads them. Arguments that are unknown or lack a valid value show the usage text and end
 * the process with exit code 2 before any window opens. A forced theme is applied and the drive
 * picker runs before MainWindow is constructed. The shutdown mode switches to closing with
 * MainWindow only after that window exists.
 */
using System.Runtime.Versioning;
using System.Windows;
using Wpf.Ui.Appearance;

namespace BriteNo.App;

/// <summary>
/// The start: reads the command line into the members MainWindow reads, then shows MainWindow.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class App : Application
{
    /// <summary>
    /// Shown in a warning box when any argument is unknown or fails its value check.
    /// </summary>
    private const string Usage =
        "BriteNo [--sample] [--mft <path> [--usn <path>]] [--image <path>] [--volume [<letter>]]\n" +
        "        [--theme light|dark] [--view mft|usn|enriched]";

    public static bool AutoLoadSample { get; private set; }
    public static string? StartupMftPath { get; private set; }
    public static string? StartupUsnPath { get; private set; }
    public static string? StartupImagePath { get; private set; }
    public static string? StartupVolumeLetter { get; private set; }
    public static ApplicationTheme? ForcedTheme { get; private set; }
    /// <summary>
    /// Stays the MFT grid unless --view names another.
    /// </summary>
    public static ViewMode InitialView { get; private set; } = ViewMode.Mft;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The drive picker may close before MainWindow exists; that must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!TryReadArguments(e.Args, out bool pickVolume))
        {
            MessageBox.Show(Usage, "BriteNo", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(2);
            return;
        }

        if (ForcedTheme is { } theme)
            ApplicationThemeManager.Apply(theme, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
        // Cancelling the picker leaves the letter unset, so nothing is loaded.
        if (pickVolume)
            StartupVolumeLetter = DriveLetterPrompt.Pick(null)?.ToString();

        var window = new MainWindow();
        MainWindow = window;
        // From here, closing MainWindow ends the program, replacing the explicit shutdown mode set
        // above.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    /// <summary>
    /// Walks the arguments left to right. A case that takes a value ends with break and reaches the
    /// i++ below, which steps over that value; flag cases use continue and skip only themselves. An
    /// unknown option, or a known one whose value fails its guard, returns false. A repeated option
    /// overwrites the earlier value. Example: "--mft a.bin --view usn" sets StartupMftPath to a.bin
    /// and InitialView to Usn.
    /// </summary>
    private static bool TryReadArguments(string[] args, out bool pickVolume)
    {
        pickVolume = false;
        for (int i = 0; i < args.Length; i++)
        {
            string option = args[i];
            // An option's value is the next argument, unless that is an option itself.
            string? value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[i + 1]
                : null;
            switch (option)
            {
                case "--sample":
                    AutoLoadSample = true;
                    continue;
                // A bare --volume, or one followed by another option, leaves the drive to be
                // picked in OnStartup.
                case "--volume" when value is null:
                    pickVolume = true;
                    continue;
                // Accepts "C" or "C:" and keeps only the letter, since TrimEnd drops every
                // trailing colon; "CD" or "1" reach default and fail.
                case "--volume" when value?.TrimEnd(':').Length == 1 && char.IsAsciiLetter(value[0]):
                    StartupVolumeLetter = value[..1];
                    break;
                case "--mft" when value is not null:
                    StartupMftPath = value;
                    break;
                case "--usn" when value is not null:
                    StartupUsnPath = value;
                    break;
                case "--image" when value is not null:
                    StartupImagePath = value;
                    break;
                case "--theme" when value is "light" or "dark":
                    ForcedTheme = value == "light" ? ApplicationTheme.Light : ApplicationTheme.Dark;
                    break;
                case "--view" when value is "mft" or "usn" or "enriched":
                    InitialView = value switch { "usn" => ViewMode.Usn, "enriched" => ViewMode.Enriched, _ => ViewMode.Mft };
                    break;
                default:
                    return false;
            }
            // Steps over the value the matched case just consumed.
            i++;
        }
        return true;
    }
}

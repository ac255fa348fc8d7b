// Stand-in for WPF-UI's theme manager, which no registry here serves: it keeps the current theme
// and tells its listeners when it changes; it restyles nothing. On Windows the App uses the real
// WPF-UI package.
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}

public delegate void ThemeChangedHandler(ApplicationTheme currentApplicationTheme, Color systemAccent);

public static class ApplicationThemeManager
{
    private static ApplicationTheme s_theme = ApplicationTheme.Light;

    public static event ThemeChangedHandler? Changed;

    public static ApplicationTheme GetAppTheme() => s_theme;

    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent)
    {
        s_theme = theme;
        Changed?.Invoke(theme, SystemParameters.WindowGlassColor);
    }
}

public static class SystemThemeWatcher
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>Applies the Windows app theme now and again whenever the user changes it.</summary>
    public static void Watch(Window window, WindowBackdropType backdrop, bool updateAccents)
    {
        ApplySystemTheme(backdrop, updateAccents);
        UserPreferenceChangedEventHandler onChange = (_, _) => ApplySystemTheme(backdrop, updateAccents);
        SystemEvents.UserPreferenceChanged += onChange;
        window.Closed += (_, _) => SystemEvents.UserPreferenceChanged -= onChange;
    }

    private static void ApplySystemTheme(WindowBackdropType backdrop, bool updateAccents)
    {
        // AppsUseLightTheme is 0 when Windows is set to dark apps; absent means light.
        bool light = Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is not 0;
        ApplicationTheme theme = light ? ApplicationTheme.Light : ApplicationTheme.Dark;
        if (theme != ApplicationThemeManager.GetAppTheme())
            ApplicationThemeManager.Apply(theme, backdrop, updateAccents);
    }
}

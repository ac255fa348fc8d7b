/*
 * Code-behind for the main window: it creates the MainViewModel as the DataContext, runs at most
 * one startup auto-load, keeps the window's own theme brushes in step with the app theme, drives
 * two calendar popups and turns mouse drags over the histogram into a new time window. A drag's
 * pixel edges become fractions of HistogramHost's width, then times between SpanMin and SpanMax,
 * then FromText/ToText, and finally ApplyWindowCommand runs. In the other direction, changes to
 * WindowFrom, WindowTo, DensityBins or the host size move SelectionBand back onto the applied
 * window. The _isDraggingBand flag stops that repositioning while a drag is in progress.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BriteNo.Core.Slicing;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace BriteNo.App;

[SupportedOSPlatform("windows")]
public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// True only while PreselectCalendar writes SelectedDate programmatically. The SelectionChanged
    /// handlers then ignore that change instead of rewriting the text and closing the popup.
    /// </summary>
    private bool _suppressDatePick;

    // A release closer than this to the press point is a click, not a drag.
    private const double DragThresholdPx = 4d;

    /// <summary>
    /// Set from left-button press to release on the histogram. While it is set, size, bin and
    /// window changes leave the band alone so they cannot overwrite the band being dragged.
    /// </summary>
    private bool _isDraggingBand;
    /// <summary>
    /// Press position in HistogramHost pixels, clamped to [0, width]. It is the fixed anchor of the
    /// drag, and the other edge follows the mouse.
    /// </summary>
    private double _dragStartX;

    public MainWindow()
    {
        InitializeComponent();

        _viewModel = new MainViewModel();
        _viewModel.InitialView = App.InitialView;
        _viewModel.Owner = this;
        DataContext = _viewModel;

        // These subscriptions keep the band aligned when the bins or the applied window change.
        _viewModel.DensityBins.CollectionChanged += OnDensityBinsChanged;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Closed += OnClosed;

        // Only the first matching startup source is used, in the order image, volume, MFT path,
        // then sample. Each handler unsubscribes itself, so it runs once.
        if (App.StartupImagePath is not null)
            Loaded += OnLoadedAutoLoadImage;
        else if (App.StartupVolumeLetter is not null)
            Loaded += OnLoadedAutoLoadVolume;
        else if (App.StartupMftPath is not null)
            Loaded += OnLoadedAutoLoadPaths;
        else if (App.AutoLoadSample)
            Loaded += OnLoadedAutoSample;

        // Theme: unless one was forced, follow the Windows preference and track its changes.
        if (App.ForcedTheme is null)
        {
            // The watcher and the static Changed subscription are set up only when no theme was
            // forced. OnClosed removes the subscription.
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
            ApplicationThemeManager.Changed += OnApplicationThemeChanged;
        }
        // Brushes and glyph are set once here for the current theme, whether it was forced or not.
        ApplyThemeBrushes(ApplicationThemeManager.GetAppTheme());
        UpdateThemeToggleGlyph(ApplicationThemeManager.GetAppTheme());
    }

    private void OnLoadedAutoSample(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first means a later Loaded event cannot load the sample a second time.
        Loaded -= OnLoadedAutoSample;
        // The load goes through CanExecute, so it obeys the same guard as the button.
        if (_viewModel.LoadSampleCommand.CanExecute(null))
            _viewModel.LoadSampleCommand.Execute(null);
    }

    private void OnLoadedAutoLoadPaths(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoadedAutoLoadPaths;
        var mftPath = App.StartupMftPath;
        // StartupUsnPath may be null and is passed on unchanged.
        if (mftPath is not null)
            _viewModel.LoadPaths(mftPath, App.StartupUsnPath);
    }

    private void OnLoadedAutoLoadImage(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoadedAutoLoadImage;
        var imgPath = App.StartupImagePath;
        if (imgPath is not null)
            _viewModel.LoadImagePath(imgPath);
    }

    private void OnLoadedAutoLoadVolume(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoadedAutoLoadVolume;
        var letter = App.StartupVolumeLetter;
        if (letter is not null)
            _viewModel.LoadVolumeLetter(letter);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // ApplicationThemeManager.Changed is static, so it would keep calling this window after
        // close unless it is detached. The view model's provider is disposed last.
        Closed -= OnClosed;
        ApplicationThemeManager.Changed -= OnApplicationThemeChanged;
        _viewModel.DisposeProvider();
    }

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        // The dialog is modal and owned by this window.
        Window dlg = new AboutDialog();
        dlg.Owner = this;
        dlg.ShowDialog();
    }

    private void OnFromCalendarClick(object sender, RoutedEventArgs e)
    {
        // The order matters: suppress, preselect, unsuppress, then open. Otherwise the
        // preselection would count as a user pick.
        _suppressDatePick = true;
        PreselectCalendar(FromCalendar, _viewModel.FromText);
        _suppressDatePick = false;
        FromCalendarPopup.IsOpen = true;
    }

    private void OnToCalendarClick(object sender, RoutedEventArgs e)
    {
        _suppressDatePick = true;
        PreselectCalendar(ToCalendar, _viewModel.ToText);
        _suppressDatePick = false;
        ToCalendarPopup.IsOpen = true;
    }

    private void OnFromDateSelected(object sender, SelectionChangedEventArgs e)
    {
        // A real pick merges the date into the text. If SelectedDate is null, the text stays as it
        // is, but the popup still closes.
        if (_suppressDatePick) return;
        if (FromCalendar.SelectedDate is { } date)
            _viewModel.FromText = MergeDate(_viewModel.FromText, date);
        FromCalendarPopup.IsOpen = false;
    }

    private void OnToDateSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDatePick) return;
        if (ToCalendar.SelectedDate is { } date)
            _viewModel.ToText = MergeDate(_viewModel.ToText, date);
        ToCalendarPopup.IsOpen = false;
    }

    /// <summary>
    /// Parsing uses the invariant culture. If the text does not parse, the calendar keeps whatever
    /// selection and display date it already had.
    /// </summary>
    private static void PreselectCalendar(Calendar calendar, string currentText)
    {
        if (DateTime.TryParse(
                currentText,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed))
        {
            calendar.SelectedDate = parsed.Date;
            calendar.DisplayDate = parsed.Date;
        }
    }

    // Preserves the time-of-day portion of the existing text. Falls back to midnight
    // when the text is empty or unparseable.
    private static string MergeDate(string currentText, DateTime pickedDate)
    {
        // Example: if the text holds 14:30:15 and the user picks some day, the result is that day
        // at 14:30:15. Empty or unparseable text gives 00:00:00.
        var time = DateTime.TryParse(
                       currentText,
                       System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.None,
                       out var parsed)
            ? parsed.TimeOfDay
            : TimeSpan.Zero;

        return (pickedDate.Date + time).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void OnThemeToggle(object sender, RoutedEventArgs e)
    {
        // Only Dark switches to Light. Every other theme value switches to Dark.
        var next = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark
            ? ApplicationTheme.Light
            : ApplicationTheme.Dark;

        // Brushes and glyph are refreshed here directly, in addition to the Changed handler.
        ApplicationThemeManager.Apply(next, WindowBackdropType.Mica, true);
        ApplyThemeBrushes(next);
        UpdateThemeToggleGlyph(next);
    }

    private void OnApplicationThemeChanged(
        ApplicationTheme currentApplicationTheme,
        Color systemAccent)
    {
        // Fires when the system theme watcher applies a theme switch; the window's own
        // brushes need a refresh too.
        ApplyThemeBrushes(currentApplicationTheme);
        UpdateThemeToggleGlyph(currentApplicationTheme);
    }

    private void ApplyThemeBrushes(ApplicationTheme theme)
    {
        // Every theme except Light gets the dark palette.
        if (theme == ApplicationTheme.Light)
        {
            SetBrush("AccentBarBrush",          "#FF0067C0");  // accent as visible bar fill
            SetBrush("AccentTextBrush",         "#FF005FB8");  // accent text on white
            SetBrush("ContentCardBrush",        "#FFFFFFFF");  // top panel surface
            SetBrush("ChipBrush",               "#FFFFFFFF");
            SetBrush("AccentTabFillBrush",      "#FF0067C0");  // selected tab = solid accent
            SetBrush("SelectionBandBrush",      "#380067C0");  // 22% accent on density bar (Light)
            SetBrush("AccentTabBorderBrush",    "#FF0067C0");  // same accent border on tab
            SetBrush("AccentTabForegroundBrush","#FFFFFFFF");  // white text on accent tab
            SetBrush("AltRowBrush",             "#0A000000");  // zebra row alt — subtle black on light
            SetBrush("SelectedRowBrush",        "#335B9DFF");  // 20% accent fill on selected row
            SetBrush("GridHeaderSurfaceBrush",  "#FFFFFFFF");  // pinned grid header backplate
        }
        else
        {
            SetBrush("AccentBarBrush",          "#FF5B9DFF");  // accent as visible bar fill
            SetBrush("AccentTextBrush",         "#FF4CC9F0");  // accent text on dark
            SetBrush("ContentCardBrush",        "#FF272729");  // top panel surface
            SetBrush("ChipBrush",               "#FF313135");
            SetBrush("AccentTabFillBrush",      "#2E5B9DFF");  // selected tab = ~18% accent
            SetBrush("SelectionBandBrush",      "#2E5B9DFF");  // 18% accent on density bar (matches tab opacity)
            SetBrush("AccentTabBorderBrush",    "#7A5B9DFF");  // ~48% accent border
            SetBrush("AccentTabForegroundBrush","#FFFFFFFF");  // white text on accent tab
            SetBrush("AltRowBrush",             "#0AFFFFFF");  // zebra row alt — subtle white on dark
            SetBrush("SelectedRowBrush",        "#3D5B9DFF");  // 24% accent fill on selected row
            SetBrush("GridHeaderSurfaceBrush",  "#FF2E2E30");  // pinned grid header backplate
        }
    }

    private void UpdateThemeToggleGlyph(ApplicationTheme theme)
    {
        // The glyph depends only on the theme passed in: the sun while dark, the moon otherwise.
        ThemeToggleButton.Content = theme == ApplicationTheme.Dark ? "☀\uFE0F" : "🌙";
    }

    private void SetBrush(string key, string hex)
    {
        // Each call replaces the entry under the key in this window's resources with a new brush.
        // ConvertFromString throws if the hex text is not a valid colour.
        Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    // =================================================================================
    // Histogram drag select
    // =================================================================================

    private void OnHistogramMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A drag needs both a loaded span and a laid-out host, because pixels cannot be mapped to
        // times without them.
        if (!_viewModel.HasSpan) return;
        var width = HistogramHost.ActualWidth;
        if (width <= 0) return;

        _isDraggingBand = true;
        _dragStartX = ClampX(e.GetPosition(HistogramHost).X, width);
        // Capturing the mouse makes move and up events keep arriving when the pointer leaves the
        // host, so release always ends the drag.
        HistogramHost.CaptureMouse();
        // The band starts at zero width on the press point.
        SetBand(_dragStartX, _dragStartX);
        ShowDragPreview(_dragStartX, _dragStartX);
        e.Handled = true;
    }

    private void OnHistogramMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingBand) return;
        var width = HistogramHost.ActualWidth;
        if (width <= 0) return;

        var x = ClampX(e.GetPosition(HistogramHost).X, width);
        // Min/Max allow leftward drags. For example, start 200 and mouse 80 give a band from 80 to
        // 200.
        var leftX = Math.Min(_dragStartX, x);
        var rightX = Math.Max(_dragStartX, x);
        SetBand(leftX, rightX);
        ShowDragPreview(leftX, rightX);
    }

    private void OnHistogramMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingBand) return;
        // The flag is cleared and capture released before any early return, so no path leaves the
        // drag active.
        _isDraggingBand = false;
        HistogramHost.ReleaseMouseCapture();
        HideDragPreview();

        var width = HistogramHost.ActualWidth;
        // If the host has collapsed, x falls back to the start, so the span is zero and the
        // release counts as a click.
        var x = width > 0 ? ClampX(e.GetPosition(HistogramHost).X, width) : _dragStartX;
        var leftX = Math.Min(_dragStartX, x);
        var rightX = Math.Max(_dragStartX, x);

        // Anything narrower than the threshold is a click: the band snaps back to the
        // current window and the time fields stay as they are.
        if (rightX - leftX <= DragThresholdPx || width <= 0 || !_viewModel.HasSpan)
        {
            // This restores the band from the applied WindowFrom/WindowTo.
            PositionSelectionBand();
            e.Handled = true;
            return;
        }

        // A real drag becomes the new time window via the same path the Apply button uses.
        var from = TimeAxis.FractionToTime(leftX / width, _viewModel.SpanMin, _viewModel.SpanMax);
        var to = TimeAxis.FractionToTime(rightX / width, _viewModel.SpanMin, _viewModel.SpanMax);
        // Example: at width 400, a left edge of 100 is fraction 0.25 of the way from SpanMin to
        // SpanMax. Both edges are written in the invariant format before the command runs.
        _viewModel.FromText = from.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        _viewModel.ToText = to.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        if (_viewModel.ApplyWindowCommand.CanExecute(null))
            _viewModel.ApplyWindowCommand.Execute(null);
        e.Handled = true;
    }

    private void OnHistogramSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // During a drag the band follows the mouse and is not reset.
        if (!_isDraggingBand)
            PositionSelectionBand();
    }

    private void OnDensityBinsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (!_isDraggingBand)
            PositionSelectionBand();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A load, Apply or drag moves the window; the band follows it.
        if ((e.PropertyName is nameof(MainViewModel.WindowFrom) or nameof(MainViewModel.WindowTo)) && !_isDraggingBand)
            PositionSelectionBand();
    }

    private void PositionSelectionBand()
    {
        // This guards against the named elements not yet being assigned when a handler fires.
        if (SelectionBand is null || HistogramHost is null) return;
        var width = HistogramHost.ActualWidth;
        if (width <= 0 || !_viewModel.HasSpan
            || _viewModel.WindowFrom is not { } windowFrom
            || _viewModel.WindowTo is not { } windowTo)
        {
            // Zero width hides the band when there is no span, no layout width, or no applied
            // window.
            SelectionBand.Width = 0;
            return;
        }

        var fromFraction = TimeAxis.TimeToFraction(windowFrom, _viewModel.SpanMin, _viewModel.SpanMax);
        var toFraction = TimeAxis.TimeToFraction(windowTo, _viewModel.SpanMin, _viewModel.SpanMax);
        // Fractions scale by width. For example, 0.1 and 0.6 at width 500 give a band from 50 to
        // 300 px.
        var leftPx = fromFraction * width;
        var rightPx = toFraction * width;
        SetBand(leftPx, rightPx);
    }

    private void SetBand(double left, double right)
    {
        // A negative width becomes 0 and anything between 0 and 1 becomes 1. So 0.3 px shows as 1
        // px, while exactly 0 stays hidden.
        var width = Math.Max(0, right - left);
        if (width > 0 && width < 1) width = 1;  // 1px floor so a very narrow window stays visible.
        // The band's left edge is set through its left margin within the host.
        SelectionBand.Margin = new Thickness(left, 0, 0, 0);
        SelectionBand.Width = width;
    }

    private static double ClampX(double x, double width)
    {
        // This keeps drag positions inside [0, width], so the fractions passed to FractionToTime
        // stay within 0 to 1.
        if (x < 0) return 0;
        if (x > width) return width;
        return x;
    }

    private void ShowDragPreview(double left, double right)
    {
        var width = HistogramHost.ActualWidth;
        if (width <= 0) return;
        // The label uses the same pixel-to-time mapping as the release handler, so it shows the
        // window a release would apply.
        var from = TimeAxis.FractionToTime(left / width, _viewModel.SpanMin, _viewModel.SpanMax);
        var to = TimeAxis.FractionToTime(right / width, _viewModel.SpanMin, _viewModel.SpanMax);
        DragPreviewLabel.Text = $"{from:yyyy-MM-dd HH:mm:ss} → {to:yyyy-MM-dd HH:mm:ss}";
        DragPreviewLabel.Visibility = Visibility.Visible;
        // The preview replaces the count label while dragging, and HideDragPreview swaps them
        // back.
        WindowCountLabel.Visibility = Visibility.Collapsed;
    }

    private void HideDragPreview()
    {
        // This runs on every release, including clicks, so the count label always returns.
        DragPreviewLabel.Visibility = Visibility.Collapsed;
        WindowCountLabel.Visibility = Visibility.Visible;
    }
}

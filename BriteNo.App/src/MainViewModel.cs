/*
 * Holds the state behind the main window. A source is opened through an IArtifactProvider, its
 * $MFT is parsed into an index and rows, and its USN journal, when present, is enriched into event
 * rows. Every loaded row is kept in the _all lists, and SetWindow filters them by the time window
 * and the filter boxes into the lists the grids bind to. Each property change goes through Set to
 * notify bindings. Load releases the previous provider first, and Read resets the span, density
 * bars and window for each new source.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using BriteNo.Core.Correlate;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;
using BriteNo.Core.Sources;
using BriteNo.Core.Usn;

namespace BriteNo.App;

/// <summary>
/// The main window's state: the loaded source read into MFT, USN and enriched rows, the time span
/// they cover with its density bars, and the window and filter boxes that narrow the grids.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The span is divided into this many equal slices, one bar each.
    /// </summary>
    private const int BinCount = 120;
    // The histogram strip is 80 px high, so the fullest bin fills it.
    private const double HistogramHeight = 80d;
    /// <summary>
    /// Format of the From and To texts when filled from the span, so they hold whole seconds only.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// Passed to Enricher with every journal entry.
    /// </summary>
    private const string JournalLabel = @"$Extend\$UsnJrnl:$J";

    /// <summary>
    /// The open source; Load replaces it and DisposeProvider releases it.
    /// </summary>
    private IArtifactProvider? _provider;
    /// <summary>
    /// Temp files written by LoadSample, deleted when the provider is released.
    /// </summary>
    private readonly List<string> _tempFiles = new();
    /// <summary>
    /// Every row of the current source; the bound row lists are filtered from these and never
    /// replace them.
    /// </summary>
    private List<MftRow> _allMft = new();
    private List<UsnRow> _allUsn = new();
    private List<EnrichedRow> _allEnriched = new();
    private IReadOnlyList<MftRow> _mftRows = Array.Empty<MftRow>();
    private IReadOnlyList<UsnRow> _usnRows = Array.Empty<UsnRow>();
    private IReadOnlyList<EnrichedRow> _enrichedRows = Array.Empty<EnrichedRow>();
    private string _fromText = string.Empty;
    private string _toText = string.Empty;
    private string _extensionsText = string.Empty;
    private string _excludePathsText = string.Empty;
    private string _fileNameText = string.Empty;
    private string _windowCountText = string.Empty;
    private DateTime? _windowFrom;
    private DateTime? _windowTo;

    public MainViewModel()
    {
        LoadSampleCommand = new RelayCommand(LoadSample);
        ApplyWindowCommand = new RelayCommand(ApplyWindow);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The grid tab shown first; ViewMode's values are the tab indexes.</summary>
    public ViewMode InitialView { get; set; }
    public int InitialViewIndex => (int)InitialView;

    /// <summary>Owns the message boxes.</summary>
    public Window? Owner { get; set; }

    /// <summary>Bar heights in pixels, one per equal slice of the span.</summary>
    public ObservableCollection<double> DensityBins { get; } = new();

    public RelayCommand LoadSampleCommand { get; }
    public RelayCommand ApplyWindowCommand { get; }

    /// <summary>
    /// Only ApplyWindow parses these texts, so editing them does not filter anything until the
    /// command runs.
    /// </summary>
    public string FromText { get => _fromText; set => Set(ref _fromText, value); }
    public string ToText { get => _toText; set => Set(ref _toText, value); }

    /// <summary>Extensions to keep, e.g. "docx, xlsx".</summary>
    public string ExtensionsText { get => _extensionsText; set => Set(ref _extensionsText, value); }

    /// <summary>Path prefixes to drop, separated by ';'.</summary>
    public string ExcludePathsText { get => _excludePathsText; set => Set(ref _excludePathsText, value); }
    /// <summary>
    /// Substring a file name must contain; blank text means no name filter, and the text is trimmed
    /// before use.
    /// </summary>
    public string FileNameText { get => _fileNameText; set => Set(ref _fileNameText, value); }

    /// <summary>True once a loaded source has at least one time.</summary>
    public bool HasSpan { get; private set; }
    /// <summary>
    /// Earliest and latest present time across SI times and USN timestamps; default when HasSpan is
    /// false.
    /// </summary>
    public DateTime SpanMin { get; private set; }
    public DateTime SpanMax { get; private set; }
    /// <summary>
    /// Null when there is no span, which switches off time filtering in SetWindow.
    /// </summary>
    public DateTime? WindowFrom { get => _windowFrom; private set => Set(ref _windowFrom, value); }
    public DateTime? WindowTo { get => _windowTo; private set => Set(ref _windowTo, value); }

    public IReadOnlyList<MftRow> MftRows { get => _mftRows; private set => Set(ref _mftRows, value); }
    public IReadOnlyList<UsnRow> UsnRows { get => _usnRows; private set => Set(ref _usnRows, value); }
    public IReadOnlyList<EnrichedRow> EnrichedRows { get => _enrichedRows; private set => Set(ref _enrichedRows, value); }
    public string WindowCountText { get => _windowCountText; private set => Set(ref _windowCountText, value); }

    /// <summary>
    /// Each loader hands Load a factory, so the provider is built inside Load's try block and
    /// failures to open it are reported the same way.
    /// </summary>
    public void LoadPaths(string mftPath, string? usnPath) =>
        Load(() => new ExtractedFilesProvider(mftPath, usnPath));

    public void LoadImagePath(string path) => Load(() => new ImageArtifactProvider(path));

    /// <summary>
    /// Only the first character is used, uppercased, so "c" or "c:" both become the device path
    /// \\.\C:.
    /// </summary>
    public void LoadVolumeLetter(string letter) =>
        Load(() => new VolumeArtifactProvider($@"\\.\{char.ToUpperInvariant(letter[0])}:"));

    /// <summary>Releases the loaded source and deletes the sample's temp files.</summary>
    public void DisposeProvider()
    {
        (_provider as IDisposable)?.Dispose();
        _provider = null;
        foreach (string path in _tempFiles)
            File.Delete(path);
        // Cleared so a later release does not try to delete these files again.
        _tempFiles.Clear();
    }

    /// <summary>
    /// Writes a sample $MFT to a temp file and indexes it, so the sample journal can refer to its
    /// entries and paths. Both files are then loaded like extracted files. Temp paths are recorded
    /// before the provider exists, and since Load has already released the old provider, these
    /// belong to the new load.
    /// </summary>
    private void LoadSample() => Load(() =>
    {
        string mftPath = SampleVolume.CreateSampleMft();
        _tempFiles.Add(mftPath);
        MftIndex idx;
        using (Stream mft = File.OpenRead(mftPath))
            idx = BuildIndex(mft);
        string? usnPath = SampleUsnJournal.CreateSampleUsn(idx, new PathResolver(idx));
        // CreateSampleUsn may return null, and the null is passed on as the journal path.
        if (usnPath is not null)
            _tempFiles.Add(usnPath);
        return new ExtractedFilesProvider(mftPath, usnPath);
    });

    /// <summary>
    /// Releases the previous source, opens the new one and reads it. On failure the message is
    /// shown and the rows already loaded stay.
    /// </summary>
    private void Load(Func<IArtifactProvider> open)
    {
        try
        {
            DisposeProvider();
            _provider = open();
            // Read assigns the row lists only after both streams are fully read, so a failure
            // midway leaves the earlier rows in place.
            Read(_provider);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Other exception types are not caught here and reach the caller.
            ShowMessage(ex.Message);
        }
    }

    /// <summary>Builds the index the way SliceEngine does.</summary>
    private static MftIndex BuildIndex(Stream mft)
    {
        // The record size comes from the first record's header. The stream is rewound because
        // detection leaves it after the header, and the reader numbers entries from its starting
        // position.
        int recordSize = MftLayout.DetectRecordSize(mft);
        mft.Position = 0;
        return MftIndex.Build(new RawMftReader(mft, recordSize));
    }

    private void Read(IArtifactProvider provider)
    {
        MftIndex idx;
        // The $MFT stream stays open only while the index is built.
        using (Stream mft = provider.OpenMft())
            idx = BuildIndex(mft);
        var resolver = new PathResolver(idx);
        // One row per parsed record, in ascending entry order, each with the path of its primary
        // name.
        var mftRows = idx.Records.Select(r => MftRow.FromRecord(r, resolver.ResolvePrimary(r))).ToList();
        var usnRows = new List<UsnRow>();
        var enrichedRows = new List<EnrichedRow>();
        // Without a journal, the USN and enriched lists stay empty.
        if (provider.HasUsnJournal)
        {
            using Stream usn = provider.OpenUsnJ();
            // Each journal entry makes one enriched row and one USN row with the same reason and
            // anomaly flag, so both lists have the same length and order.
            foreach (RawUsnEntry entry in new RawUsnReader(usn).Enumerate())
            {
                EnrichedEvent ev = Enricher.Enrich(entry.Record, idx, resolver, JournalLabel);
                EnrichedRow enriched = EnrichedRow.FromEvent(ev);
                enrichedRows.Add(enriched);
                usnRows.Add(new UsnRow
                {
                    Timestamp = ev.Timestamp,
                    Reason = enriched.Reason,
                    Name = ev.FileName,
                    FullPath = ev.FullPath,
                    EntryNumber = ev.EntryNumber,
                    SequenceNumber = ev.SequenceNumber,
                    HasAnomaly = enriched.HasAnomaly,
                });
            }
        }
        _allMft = mftRows;
        _allUsn = usnRows;
        _allEnriched = enrichedRows;

        // Absent times are DateTime.MinValue and are left out, so they neither stretch the span
        // nor fill the first bar.
        List<DateTime> times = mftRows
            .SelectMany(r => new[] { r.SiCreated, r.SiModified, r.SiMftChanged, r.SiAccessed })
            .Concat(usnRows.Select(r => r.Timestamp))
            .Where(t => t != DateTime.MinValue)
            .ToList();
        HasSpan = times.Count > 0;
        SpanMin = HasSpan ? times.Min() : default;
        SpanMax = HasSpan ? times.Max() : default;
        FillDensityBins(times);

        if (!HasSpan)
        {
            // With no times, the window is cleared, so SetWindow shows every row without time
            // filtering.
            FromText = ToText = string.Empty;
            SetWindow(null, null);
            return;
        }
        // The window starts as the whole span, widened to the whole seconds its text can hold.
        var from = new DateTime(SpanMin.Ticks - SpanMin.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        // From is SpanMin cut down to its second, and To is From plus the span rounded up to whole
        // seconds, so both texts parse back to a window holding every time. Example: SpanMin
        // 10:00:00.4 and SpanMax 10:05:07.2 give 307.2 seconds, rounded to 308, so From is
        // 10:00:00 and To is 10:05:08.
        var to = from.AddSeconds(Math.Ceiling((SpanMax - from).TotalSeconds));
        FromText = from.ToString(TimeFormat, CultureInfo.InvariantCulture);
        ToText = to.ToString(TimeFormat, CultureInfo.InvariantCulture);
        SetWindow(from, to);
    }

    /// <summary>
    /// Each time goes to the bin its fraction of the span falls in. Fraction 1, reached only by
    /// SpanMax, would index BinCount, so Math.Min puts it in the last bin. When SpanMin equals
    /// SpanMax, every fraction is 0 and all times land in bin 0. Example: a time halfway through
    /// the span lands in bin 60.
    /// </summary>
    private void FillDensityBins(List<DateTime> times)
    {
        var counts = new int[BinCount];
        foreach (DateTime t in times)
            counts[Math.Min(BinCount - 1, (int)(TimeAxis.TimeToFraction(t, SpanMin, SpanMax) * BinCount))]++;
        // Bars are scaled so the fullest bin is HistogramHeight; a bin of 10 against a fullest of
        // 40 is 20 px. With no times, every count is 0 and every bar stays 0 instead of dividing
        // by zero.
        int fullest = counts.Max();
        DensityBins.Clear();
        foreach (int count in counts)
            DensityBins.Add(fullest == 0 ? 0d : count * HistogramHeight / fullest);
    }

    private void ApplyWindow()
    {
        // Text without an offset is read as UTC, and text with one is converted to UTC.
        if (!TryParseUtc(FromText, out DateTime from) || !TryParseUtc(ToText, out DateTime to))
        {
            ShowMessage("From and To must be UTC times such as 2026-03-14 13:00:00.");
            return;
        }
        // Equal From and To is allowed and keeps rows stamped at exactly that time.
        if (from > to)
        {
            ShowMessage("From must not be after To.");
            return;
        }
        SetWindow(from, to);
    }

    /// <summary>Sets the window and narrows every grid by it and by the filter boxes.</summary>
    private void SetWindow(DateTime? from, DateTime? to)
    {
        // The clause is rebuilt from the filter boxes on every call, so a changed filter takes
        // effect on the next apply or load.
        WindowFrom = from;
        WindowTo = to;
        FilterClause clause = BuildClause();
        // Bounds are inclusive, and a null bound on either side switches time filtering off.
        bool InWindow(DateTime t) => from is null || to is null || (t >= from && t <= to);

        // MFT rows use their own InWindow test and their stored extension, while the other grids
        // derive name and extension from strings.
        MftRows = _allMft
            .Where(r => (from is null || to is null || r.InWindow(from.Value, to.Value))
                        && clause.Matches(r.Extension, r.FullPath, LeafOf(r.FullPath)))
            .ToList();
        UsnRows = _allUsn
            .Where(r => InWindow(r.Timestamp) && clause.Matches(ExtensionOf(r.Name), r.FullPath, r.Name))
            .ToList();
        // Enriched rows take name and extension from the leaf of their full path, whereas USN rows
        // use the event's file name.
        EnrichedRows = _allEnriched
            .Where(r => InWindow(r.Timestamp)
                        && clause.Matches(ExtensionOf(LeafOf(r.FullPath)), r.FullPath, LeafOf(r.FullPath)))
            .ToList();
        // Enriched rows get no count here; Read builds exactly one for each USN row.
        WindowCountText = $"{MftRows.Count} of {_allMft.Count} MFT records · {UsnRows.Count} of {_allUsn.Count} USN events";
    }

    private FilterClause BuildClause()
    {
        // Entries split on commas, semicolons or spaces, lose leading dots and are lowercased, so
        // ".DOCX; xlsx" gives docx and xlsx; a lone "." trims to empty and is dropped.
        HashSet<string> extensions = ExtensionsText
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => e.TrimStart('.').ToLowerInvariant())
            .Where(e => e.Length > 0)
            .ToHashSet();
        string[] excluded = ExcludePathsText.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty inputs are passed as null rather than as empty collections.
        return new FilterClause(
            IncludeExtensions: extensions.Count > 0 ? extensions : null,
            ExcludePathPrefixes: excluded.Length > 0 ? excluded : null,
            FilenameContains: string.IsNullOrWhiteSpace(FileNameText) ? null : FileNameText.Trim());
    }

    /// <summary>
    /// Text after the last backslash, so "\Users\bob\a.txt" gives "a.txt"; a path without one is
    /// returned whole, since LastIndexOf gives -1.
    /// </summary>
    private static string LeafOf(string path) => path[(path.LastIndexOf('\\') + 1)..];

    private static string ExtensionOf(string name)
    {
        // "report.DOCX" gives "docx", ".gitignore" gives "gitignore", and "file." or "README" give
        // empty.
        int dot = name.LastIndexOf('.');
        return dot < 0 || dot == name.Length - 1 ? string.Empty : name[(dot + 1)..].ToLowerInvariant();
    }

    private static bool TryParseUtc(string text, out DateTime utc) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);

    private void ShowMessage(string text)
    {
        // Boxes are parented to the window once Owner is set, and shown unowned before that.
        if (Owner is null)
            MessageBox.Show(text, "BriteNo", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            MessageBox.Show(Owner, text, "BriteNo", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Lists compare by reference here, so each new filtered list raises PropertyChanged even
        // when its contents are unchanged.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

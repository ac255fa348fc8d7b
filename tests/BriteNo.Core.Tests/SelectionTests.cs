/*
 * Tests record selection. FilterPredicate decides which records fall in a time window,
 * SelectionBuilder.PrimaryEntries narrows that set by extension, path prefix and name through
 * resolved paths, FilterClause is checked one axis at a time, and RetentionSet.Compute widens a
 * selection to the records it depends on.
 */
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;

namespace BriteNo.Core.Tests;

public class SelectionTests
{
    private static readonly DateTime T = new(2026, 3, 14, 13, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The window runs one hour, from 13:00 to 14:00 UTC.
    /// </summary>
    private static readonly TimeWindow Window = new(T, T.AddHours(1));

    [Fact]
    public void WindowSelectsBySiTimesOnly()
    {
        MftIndex idx = Records.Index(
            (20, Records.File(1, Records.Times(T.AddDays(-1)), Records.Name("fn-only.txt", 5, 5, 1, Records.Times(T)))),
            (21, Records.File(1, new MacbTimes(T.AddDays(-1), T.AddDays(-1), T.AddDays(-1), T.AddHours(1)), Records.Name("edge.txt", 5))),
            (22, Records.File(1, null, Records.Name("no-si.txt", 5))));
        MftRecord[] r = idx.Records.ToArray();

        // Entry 21 is kept, so the end bound counts as inside. Entry 20 is kept only once
        // $FILE_NAME times are also checked.
        Assert.Equal(new[] { false, true, false }, r.Select(FilterPredicate.SiOnly(Window).Keeps));
        Assert.Equal(new[] { true, true, false }, r.Select(FilterPredicate.SiAndFn(Window).Keeps));
        // An absent time never counts, even for a window that starts at MinValue.
        Assert.False(FilterPredicate.SiOnly(new TimeWindow(DateTime.MinValue, T)).Keeps(r[2]));
    }

    [Fact]
    public void SelectionNarrowsByExtensionPathAndName()
    {
        MacbTimes inWindow = Records.Times(T.AddMinutes(5));
        MftIndex idx = Records.Index(
            Records.Root(),
            (30, Records.Directory(1, Records.Name("Windows", 5, 5))),
            (40, Records.File(1, inWindow, Records.Name("Report.DOCX", 5, 5))),
            (41, Records.File(1, inWindow, Records.Name("notes.txt", 5, 5))),
            (42, Records.File(1, inWindow, Records.Name("setup.docx", 30))),
            (43, Records.File(1, inWindow)),
            (44, Records.File(1, Records.Times(T.AddDays(1)), Records.Name("late.docx", 5, 5))));
        var resolver = new PathResolver(idx);
        HashSet<long> Select(ExportFilter f) => SelectionBuilder.PrimaryEntries(idx, resolver, f);

        // Entry 44 is a day late and drops out. The root and directory 30 have no
        // $STANDARD_INFORMATION, so they do not appear. Nameless entry 43 still passes the window.
        Assert.Equal(new long[] { 40, 41, 42, 43 }, Select(new ExportFilter(Window)).Order());
        // Report.DOCX matches "docx", so extensions compare without regard to case.
        Assert.Equal(new long[] { 40, 42 }, Select(new ExportFilter(Window, IncludeExtensions: new HashSet<string> { "docx" })).Order());
        Assert.Equal(new long[] { 41, 43 }, Select(new ExportFilter(Window, ExcludeExtensions: new HashSet<string> { "docx" })).Order());
        // The empty prefix removes nothing here, and \WINDOWS removes \Windows\setup.docx despite
        // the different case.
        Assert.Equal(new long[] { 40, 41, 43 }, Select(new ExportFilter(Window, ExcludePathPrefixes: new[] { "", @"\WINDOWS" })).Order());
        // Nameless entry 43 drops out once an include prefix is required.
        Assert.Equal(new long[] { 42 }, Select(new ExportFilter(Window, IncludePathPrefixes: new[] { @"\windows\" })).Order());
        // "rep" matches Report.DOCX without regard to case, but does not match setup.docx or
        // notes.txt.
        Assert.Equal(new long[] { 40 }, Select(new ExportFilter(Window, FilenameContains: "rep")).Order());
    }

    [Fact]
    public void FilterClauseMatchesEveryAxis()
    {
        // The empty extension appears in both the include and the exclude set, to check which one
        // wins.
        var clause = new FilterClause(
            IncludeExtensions: new HashSet<string> { "docx", "" },
            ExcludeExtensions: new HashSet<string> { "" },
            ExcludePathPrefixes: new[] { @"\Users\bob\Temp" },
            IncludePathPrefixes: new[] { @"\users" },
            FilenameContains: "REP");

        Assert.True(clause.Matches("docx", @"\Users\bob\report.docx", "report.docx"));
        Assert.False(clause.Matches("pdf", @"\Users\bob\report.pdf", "report.pdf"));
        // An extension in both sets is rejected, so the exclude set wins.
        Assert.False(clause.Matches("", @"\Users\bob\report", "report"));
        Assert.False(clause.Matches("docx", @"\Windows\report.docx", "report.docx"));
        // The exclude prefix \Users\bob\Temp still removes the lower-case \temp path.
        Assert.False(clause.Matches("docx", @"\Users\bob\temp\report.docx", "report.docx"));
        Assert.False(clause.Matches("docx", @"\Users\bob\notes.docx", "notes.docx"));
        // A null file name fails the FilenameContains check rather than passing it.
        Assert.False(clause.Matches("docx", @"\Users\bob\x.docx", null!));
    }

    [Fact]
    public void RetentionClosesOverParentsBasesAndExtensions()
    {
        MacbTimes inWindow = Records.Times(T.AddMinutes(5));
        MftIndex idx = Records.Index(
            Records.Root(),
            (30, Records.Directory(1, Records.Name("Users", 5, 5))),
            (31, Records.Directory(1, Records.Name("bob", 30))),
            (32, Records.Directory(1, Records.Name("other", 5, 5))),
            (40, Records.File(1, inWindow, Records.Name("a.txt", 31))),
            (41, Records.Encode(1, 0x01, 40, null, -1)),
            (50, Records.File(1, null, Records.Name("b.txt", 32))),
            (51, Records.Encode(1, 0x01, 50, inWindow, -1)),
            (60, Records.File(1, null, Records.Name("c.txt", 32))));

        // Entry 1000 is not in the MFT at all; it comes only from the extra set.
        HashSet<long> keep = RetentionSet.Compute(idx, FilterPredicate.SiOnly(Window), new HashSet<long> { 1000 });

        // The expected set is traced as follows. Entries 0–15 are always kept. 40 is in the window
        // and brings its extension 41 and its parents 31 and 30. 51 is in the window and brings
        // its base 50 and 50's parent 32. 1000 comes from the extra set. 60 is never touched.
        long[] expected = [.. Enumerable.Range(0, 16).Select(i => (long)i), 30, 31, 32, 40, 41, 50, 51, 1000];
        Assert.Equal(expected, keep.Order());
    }
}

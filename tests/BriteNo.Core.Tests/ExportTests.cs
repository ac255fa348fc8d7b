/*
 * Checks how CSV fields are quoted and timestamps formatted, and how the log2timeline writer
 * merges equal MACB times and drops times outside the window.
 */
using BriteNo.Core.Export;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;

namespace BriteNo.Core.Tests;

public class ExportTests
{
    private static readonly DateTime T = new(2026, 3, 14, 13, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void CsvQuotesOnlyFieldsThatNeedIt()
    {
        // Only fields holding a comma, quote or line break are quoted, with inner quotes doubled;
        // an empty field stays bare and the line ends in CRLF.
        Assert.Equal("plain,\"a,b\",\"say \"\"hi\"\"\",\"two\r\nlines\",\r\n",
            Csv.Line("plain", "a,b", "say \"hi\"", "two\r\nlines", ""));
        // DateTime.MinValue becomes an empty cell.
        Assert.Equal("", Csv.Ts(DateTime.MinValue));
        Assert.Equal("2026-03-14 13:00:00.1234567", Csv.Ts(T.AddTicks(1234567)));
    }

    [Fact]
    public void L2tCollapsesEqualTimesAndDropsOutOfWindowOnes()
    {
        // The two times equal to T merge into one M..B row at 13:00. The time five minutes later
        // gives a separate .A.. row, and the time a day earlier falls outside the window and
        // yields no row.
        MftIndex idx = Records.Index(
            Records.Root(),
            (40, Records.File(1, new MacbTimes(T, T, T.AddDays(-1), T.AddMinutes(5)), Records.Name("a, b.txt", 5, 5))));
        var w = new StringWriter();

        L2tCsvWriter.Write(idx, new PathResolver(idx), new ExportFilter(new TimeWindow(T, T.AddHours(1))), w);

        string[] rows = w.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries)[1..];
        Assert.Equal(2, rows.Length);
        Assert.StartsWith("03/14/2026,13:00:00,UTC,M..B,FILE,NTFS $MFT,$SI [M..B],-,-,\"a, b.txt\",\"\\a, b.txt\"", rows[0]);
        Assert.StartsWith("03/14/2026,13:05:00,UTC,.A..,", rows[1]);
    }
}

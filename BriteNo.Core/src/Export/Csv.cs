using System.Globalization;

namespace BriteNo.Core.Export;

/// <summary>RFC 4180 CSV lines with CRLF endings, as the exporters write them.</summary>
public static class Csv
{
    private static readonly char[] NeedsQuoting = { ',', '"', '\r', '\n' };

    /// <summary>The fields joined by commas and ended with CRLF; a field holding a comma, quote, CR or LF is quoted.</summary>
    public static string Line(params string[] fields) =>
        string.Join(',', fields.Select(Escape)) + "\r\n";

    /// <summary>"" for an absent time, else the time to the 100-ns tick, invariant.</summary>
    public static string Ts(DateTime t) =>
        t == DateTime.MinValue ? string.Empty : t.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    private static string Escape(string field) =>
        field.IndexOfAny(NeedsQuoting) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
}

using System;
using System.Globalization;

namespace BriteNo.Core.Vss;

/// <summary>
/// Parses the DMTF CIM_DATETIME values Win32_ShadowCopy reports for <c>InstallDate</c> — a fixed
/// 25-character string of the form <c>yyyymmddHHMMSS.ffffff±UUU</c> (year/month/day, 24-hour
/// time to microsecond precision, and the source's UTC offset in minutes). Pure and no OS
/// access: automation cannot test the later WMI binding, so the parsing is pinned here.
/// </summary>
public static class CimDateTime
{
    private const int ExpectedLength = 25;

    /// <summary>
    /// Parses a CIM_DATETIME into its exact UTC instant — the wall-clock fields plus the
    /// embedded offset, preserving the offset in the result's <see cref="DateTimeOffset.Offset"/>.
    /// </summary>
    /// <exception cref="FormatException">
    /// <paramref name="value"/> is null, of the wrong length, or does not fit the CIM_DATETIME layout.
    /// </exception>
    public static DateTimeOffset Parse(string value)
    {
        // A null value is also rejected here, so Malformed may be given null and print it as an
        // empty quote.
        if (value is null || value.Length != ExpectedLength)
            throw Malformed(value, $"expected a {ExpectedLength}-character CIM_DATETIME string of the form " +
                                   "yyyymmddHHMMSS.ffffff±UUU");

        if (value[14] != '.')
            throw Malformed(value, "the 15th character must be a '.' separating seconds from microseconds");

        // Position 21 holds the offset sign; for example "20240102030405.123456+060" gives sign
        // '+' and offset "060".
        char sign = value[21];
        if (sign != '+' && sign != '-')
            throw Malformed(value, "the offset must begin with '+' or '-'");

        int year = Field(value, 0, 4);
        int month = Field(value, 4, 2);
        int day = Field(value, 6, 2);
        int hour = Field(value, 8, 2);
        int minute = Field(value, 10, 2);
        int second = Field(value, 12, 2);
        int microseconds = Field(value, 15, 6);
        // The offset is three digits of minutes, so "+060" becomes +60 minutes and "-300" becomes
        // -300 minutes.
        int offsetMinutes = Field(value, 22, 3);
        if (sign == '-') offsetMinutes = -offsetMinutes;

        var offset = TimeSpan.FromMinutes(offsetMinutes);
        // The digit checks pass values like month 13 or second 61; the DateTimeOffset constructor
        // rejects those, and its exception is rethrown as a FormatException.
        try
        {
            var instant = new DateTimeOffset(year, month, day, hour, minute, second, offset);
            // Microseconds are added as ticks because the constructor takes no sub-millisecond
            // part; for example 123456 µs becomes 1,234,560 ticks.
            return instant.AddTicks(microseconds * TimeSpan.TicksPerMicrosecond);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            throw Malformed(value, ex.Message);
        }
    }

    private static int Field(string value, int start, int length)
    {
        var span = value.AsSpan(start, length);
        // int.Parse with NumberStyles.None would already refuse signs and spaces, but this check
        // gives a message that names the field's position.
        foreach (var c in span)
            if (c is < '0' or > '9')
                throw Malformed(value, $"the field at position {start} must be {length} digits");
        return int.Parse(span, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    private static FormatException Malformed(string? value, string reason)
        => new($"'{value}' is not a valid CIM_DATETIME value — {reason}.");
}

/*
 * Selects which kind of CSV row layout an export writes.
 */
namespace BriteNo.Core.Export;

public enum CsvKind
{
    Mft,
    Usn,
    Enriched,
    Bodyfile,
    L2tCsv,
}

using BriteNo.Core.Slicing;

namespace BriteNo.App;

/// <summary>A filter clause paired with its human-readable form.</summary>
public sealed record FilterClauseRow(FilterClause Clause, string Display);

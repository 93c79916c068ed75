namespace Quaverix.SyncClient.NaturalKeys;

/// <summary>
/// How an FK column maps to its parent row: the parent table, its Id column, and the business
/// columns forming the parent's natural key. NestedResolutions covers business columns that are
/// themselves FKs.
/// </summary>
public sealed record FkResolution(
    string ParentTable,
    string ParentIdColumn,
    string[] ParentBusinessColumns,
    Dictionary<string, FkResolution>? NestedResolutions = null);

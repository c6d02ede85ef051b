/*
 * Immutable unit record, compared by value across all its fields.
 */
namespace IxroVio.Models;

/// <summary>
/// BaseUnitId is nullable, so a unit may have none.
/// </summary>
public sealed record Unit(int Id, string SyncId, string Code, string Name, int? BaseUnitId, double Factor, bool IsSystem, bool IsArchived, int SortOrder);

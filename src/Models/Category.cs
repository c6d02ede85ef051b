/*
 * Immutable category record; two instances are equal when every field matches.
 */
namespace IxroVio.Models;

/// <summary>
/// Direction defaults to MoneyOut when a caller omits it.
/// </summary>
public sealed record Category(int Id, string SyncId, string Name, CategoryKind Kind, string IconEmoji, bool IsArchived, int SortOrder, MoneyDirection Direction = MoneyDirection.MoneyOut);

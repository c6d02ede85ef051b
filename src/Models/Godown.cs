namespace IxroVio.Models;

// A named stock location (a factory, a shop, a warehouse...).
public sealed record Godown(int Id, string SyncId, string Name, bool IsArchived);

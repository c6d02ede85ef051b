namespace IxroVio.Models;

// =============================================================
// Party - mirrors the `parties` row.
// =============================================================
public sealed record Party(
    int Id,
    string SyncId,
    string Name,
    PartyKind Kind,
    string Phone,
    string Email,
    string Address,
    string Gstin,
    double OpeningBalance,
    bool IsArchived);

using IxroVio.Data;

namespace IxroVio.Services;

/// <summary>Stock postings: every change of stock is a move in the stock ledger (stock_moves).</summary>
public sealed class PostingService
{
    private readonly AppDatabase _db;

    public PostingService(AppDatabase db) => _db = db;

    /// <summary>
    /// Run at every start, after the upgrade check: brings stock kept outside the ledger into it.
    /// Every data shape this build opens keeps stock only as moves, with no total of its own, so
    /// there is nothing to bring in and this does nothing.
    /// </summary>
    public void MigrateLegacyLedger() { }
}

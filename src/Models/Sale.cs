namespace IxroVio.Models;

// An outgoing-bill summary as shown in the list and the summary totals.
// Due = Total − PaidAmount. A bill whose number is still pending reports
// NumberPending and awaits its real number.
public sealed record Sale(
    int Id,
    string SyncId,
    string DeviceId,
    string InvoiceNo,
    int? PartyId,
    DateTime OccurredAt,
    double Subtotal,
    double DiscountAmount,
    double TaxAmount,
    double RoundOff,
    double Total,
    double PaidAmount,
    PaymentMode PaymentMode,
    DocStatus Status,
    string Note,
    string? StoreSyncId = null,
    bool NumberPending = false)
{
    // Remaining balance: total less what was paid upfront.
    public double Due => Total - PaidAmount;

    // "Number pending" in place of the invoice number for a bill awaiting its
    // real number, otherwise the invoice number itself.
    public string DisplayNo => NumberPending ? "Number pending" : InvoiceNo;
}

namespace IxroVio.Data;

/// <summary>One document in the tax report's list — either an invoice the store issued (tax it collected)
/// or a bill it received (tax it paid).</summary>
public sealed record TaxEntry(int Id, string Number, System.DateTime Date, string? Party, int? PartyId,
    double Taxable, double Tax, bool Incoming)
{
    /// <summary>"collected" for tax charged on an invoice, "paid" for tax that came in on a bill.</summary>
    public string Direction => Incoming ? "paid" : "collected";
}

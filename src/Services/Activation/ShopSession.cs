using System.Text.Json.Serialization;

namespace IxroVio.Services.Activation
{
    /// <summary>
    /// What the server posts to activate this install.
    /// </summary>
    public sealed record ShopSession(
        [property: JsonPropertyName("shopId")] Guid ShopId,
        [property: JsonPropertyName("shopName")] string ShopName,
        [property: JsonPropertyName("memberId")] Guid MemberId,
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("permissions")] IReadOnlyList<string> Permissions,
        [property: JsonPropertyName("syncKey")] string SyncKey,
        [property: JsonPropertyName("invoicePrefix")] string InvoicePrefix,
        [property: JsonPropertyName("booksOwnerKey")] string BooksOwnerKey,
        [property: JsonPropertyName("hasBooks")] bool HasBooks = false,
        [property: JsonPropertyName("billingMode")] string BillingMode = "offline");
}

using System.Text.Json.Serialization;

namespace IxroVio.Services.Activation
{
    /// <summary>
    /// What the server posts when membership changes, so this install can be brought
    /// back in line with it.
    /// </summary>
    public sealed record ShopSessionRefresh(
        [property: JsonPropertyName("shopId")] Guid ShopId,
        [property: JsonPropertyName("shopName")] string ShopName,
        [property: JsonPropertyName("memberId")] Guid MemberId,
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("permissions")] IReadOnlyList<string> Permissions,
        [property: JsonPropertyName("invoicePrefix")] string InvoicePrefix,
        [property: JsonPropertyName("booksOwnerKey")] string BooksOwnerKey);
}

using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxroVio.Data;

namespace IxroVio.Services.Activation;

/// <summary>
/// One shop's record, read and written through the server's HTTP API.
///
/// <para>
/// Figures are computed on the server; this client only carries requests and
/// answers, so it has nothing to invent.
/// </para>
///
/// <para>
/// The same promise as <see cref="ActivationService"/>, which this sits
/// beside: an unreachable server is not a verdict. Every failure comes back as
/// a message rather than an exception.
/// </para>
/// </summary>
public sealed class ShopApiClient
{
    private const string Offline = "Could not reach our servers. This one needs the internet - a firm or a login has to be checked against the whole shop before it can be made.";
    private readonly AppDatabase _db;

    /// <summary>
    /// Held only in memory, so each new client and each app launch fetches a fresh shop token.
    /// </summary>
    private string? _token;

    // MinValue rather than nullable because the comparison is the whole
    // decision — "do I have a token I can still use" is one sentence.
    private DateTime _expiresAt = DateTime.MinValue;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    public ShopApiClient(AppDatabase db)
    {
        _db = db;
    }

    public Task<ShopApiResult> GetAsync(string path, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, path, null, cancellationToken);

    public Task<ShopApiResult> PostAsync(string path, object body, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, path, body, cancellationToken);

    public Task<ShopApiResult> PutAsync(string path, object body, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Put, path, body, cancellationToken);

    private async Task<ShopApiResult> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        var (token, failure) = await TokenAsync(cancellationToken);
        if (failure != null)
        {
            return ShopApiResult.Failed(failure);
        }

        try
        {
            using var request = new HttpRequestMessage(method, Origin() + path);
            request.Headers.Add("Authorization", "Bearer " + token);
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }

            using var response = await Http.SendAsync(request, cancellationToken);
            // Read as text rather than as JSON so that an error page still reaches Parse and comes
            // back as null instead of throwing.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            var node = Parse(text);

            if (response.IsSuccessStatusCode)
            {
                return new ShopApiResult(true, node, null);
            }

            // Surface the server's own message rather than the status, which
            // says nothing a customer can act on.
            var message = node?["error"]?.GetValue<string>()
                          ?? node?["detail"]?.GetValue<string>()
                          ?? FirstValidationError(node)
                          ?? $"The server answered {(int)response.StatusCode}.";

            return ShopApiResult.Failed(message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return ShopApiResult.Failed(Offline);
        }
    }

    /// <summary>
    /// Reuses the token until a minute before it dies, then goes for another.
    /// </summary>
    private async Task<(string? Token, string? Failure)> TokenAsync(CancellationToken cancellationToken)
    {
        // The one-minute margin keeps a token from expiring while a request is in flight; a token
        // due within the minute is fetched again.
        if (_token != null && _expiresAt > DateTime.UtcNow.AddMinutes(1))
        {
            return (_token, null);
        }

        var account = TokenStore.Read();
        if (account == null)
        {
            return (null, "Sign in on this computer first.");
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://shop-server.example/api/v1/activation/shop-token");
            request.Headers.Add("X-App-Key", "YOUR_APP_KEY");
            request.Headers.Add("Authorization", "Bearer " + account);
            request.Content = JsonContent.Create(new { });

            using var response = await Http.SendAsync(request, cancellationToken);
            var node = Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var token = node?["accessToken"]?.GetValue<string>();

            if (string.IsNullOrWhiteSpace(token))
            {
                // A missing access token covers both a refusal and a non-JSON reply; the server's
                // message is shown when there is one.
                return (null, node?["message"]?.GetValue<string>()
                              ?? "This computer is not signed in to a shop kept on our servers.");
            }

            _token = token;
            // Without an expiry from the server, a token is assumed to last ten minutes, so it is
            // reused for about nine.
            _expiresAt = node?["expiresAtUtc"]?.GetValue<DateTime>() ?? DateTime.UtcNow.AddMinutes(10);
            return (_token, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (null, Offline);
        }
    }

    /// <summary>
    /// The server's <i>origin</i>, not its API base: shop paths are sent from
    /// the root of the host.
    /// </summary>
    private static string Origin()
    {
        return Uri.TryCreate("https://shop-server.example/api/v1", UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority)
            : "https://shop-server.example/api/v1";
    }

    /// <summary>
    /// Null on anything that isn't JSON. An error page that comes back as a
    /// plain string or HTML must not turn into an exception that takes the
    /// whole screen down.
    /// </summary>
    private static JsonNode? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? FirstValidationError(JsonNode? body)
    {
        if (body?["errors"] is not JsonObject errors)
        {
            return null;
        }
        // Returns the first non-empty list in the object's order; later fields' messages are not
        // shown.
        foreach (var (_, value) in errors)
        {
            if (value is JsonArray items && items.Count > 0)
            {
                return items[0]?.GetValue<string>();
            }
        }
        return null;
    }
}

/// <summary>
/// Outcome of one API call: the parsed body on success, a readable message
/// otherwise.
/// </summary>
public sealed record ShopApiResult(bool Ok, JsonNode? Body, string? Error)
{
    public static ShopApiResult Failed(string why) => new(false, null, why);
}

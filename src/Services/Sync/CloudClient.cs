using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxroVio.Data;

namespace IxroVio.Services.Sync;

/// <summary>
/// Talks to the same server Android uses (server/src), once this computer
/// has been joined to a cloud shop from Settings.
///
/// The sync URL is /api/sync on that server — there is no separate desktop
/// route. Android's shop key works here unchanged; this side just carries a
/// second string with it, so the server can tell the desktop folder apart
/// from the phone and remember each one's own `since`.
/// </summary>
public sealed class CloudClient : IDisposable
{
    // Stored as a plain setting, read back through these two names.
    private const string UrlKey = "cloud_base_url_v1";
    private const string ShopKeyKey = "cloud_shop_key_v1";
    private const string ShopKeyHeader = "x-shop-key";
    private const string DeviceHeader = "x-device-id";

    private readonly AppDatabase _db;
    private readonly HttpClient _http;

    public CloudClient(AppDatabase db)
    {
        _db = db;
        // A whole day's bills amount to a few hundred KB, so the timeout is only
        // ever a guard against a dead connection, not a realistic limit.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>
    /// Pulls a reason out of a failed HTTP answer, wherever the server put it.
    /// Account endpoints answer with { "error": ... }; the sync endpoint answers the
    /// same shape through its error handler, but an older deployment could still send
    /// { "detail": ... }. Read both before settling for the status code, so the line
    /// under the buttons says what actually went wrong rather than just the number.
    /// </summary>
    private static string Complaint(JsonNode? body, HttpStatusCode status, string what)
    {
        // The server's "error" wins, then "detail", then the status code; for example, what "Sync
        // failed" with a 503 and neither field gives "Sync failed (503).".
        return body?["error"]?.GetValue<string>() ?? body?["detail"]?.GetValue<string>() ?? $"{what} ({(int)status}).";
    }

    public string? BaseUrl => Blank(_db.GetSetting(UrlKey));
    public string? ShopKey => Blank(_db.GetSetting(ShopKeyKey));
    public bool IsConnected => BaseUrl != null && ShopKey != null;

    /// <summary>
    /// Whitespace-only counts as unset, so the empty strings Disconnect writes read back as null
    /// and IsConnected turns false.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Accepts the address with or without the protocol and a trailing slash,
    /// so the paths built below are always well-formed.
    /// </summary>
    public static string NormaliseAddress(string address)
    {
        // Every trailing slash goes, so "host//" becomes "host". An empty or blank input comes
        // back as "" with no scheme added, which Blank later treats as unset.
        var a = address.Trim().TrimEnd('/');
        if (a.Length == 0) return a;
        if (!a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            a = "https://" + a;
        }
        return a;
    }

    /// <summary>
    /// Checks an address and key against the server WITHOUT saving anything. The answer
    /// drives the whole first minute of use — connected to the shop or a plain reason why
    /// not — so it is worth a round trip that the normal sync path would not bother with.
    /// /api/shop is the server's simplest authenticated endpoint and answers with the
    /// team name, which makes it the right thing to ask after.
    /// </summary>
    public async Task<(bool Ok, string? Name, string? Problem)> ProbeAsync(
        string baseUrl, string shopKey, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, NormaliseAddress(baseUrl) + "/api/shop");
            // Trimmed the same way Connect trims before saving, so a probe that passes tests
            // exactly the key that will be stored.
            request.Headers.TryAddWithoutValidation(ShopKeyHeader, shopKey.Trim());
            using var response = await _http.SendAsync(request, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            return response.IsSuccessStatusCode
                ? (true, body?["name"]?.GetValue<string>(), null)
                : (false, null, Complaint(body, response.StatusCode, "The server answered"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or UriFormatException or InvalidOperationException)
        {
            // UriFormatException and InvalidOperationException cover an address that cannot form a
            // request URI. Every failure here ends in the same one message.
            return (false, null, "Could not reach the cloud server.");
        }
    }

    /// <summary>
    /// Moves the open run of bill numbers on to this device's prefix once pulled rows
    /// have been applied.
    /// </summary>
    private void ResumeTheRun()
    {
        // Same "A" default as the device header sent with each request.
        var letter = Blank(_db.GetSetting("device_letter_v1")) ?? "A";
        // With no prefix set, the prefix comes from the letter; for example, "B" gives "B-".
        var prefix = Blank(_db.GetSetting("invoice_prefix_v1")) ?? letter + "-";
        new SaleRepository(_db, null).ResumeRunFor(prefix);
    }

    /// <summary>
    /// Takes the next unused bill number(s) from the cloud for this shop, so two devices can
    /// never be handed the same one. Empty when offline or when the server hands out none:
    /// a device without its own number just keeps accruing locally.
    /// </summary>
    public async Task<IReadOnlyList<string>> TakeInvoiceNumbersAsync(
        int count, CancellationToken cancellationToken = default)
    {
        var baseUrl = BaseUrl;
        var shopKey = ShopKey;
        // Not connected means no request at all and an empty list, the same answer as offline.
        if (baseUrl == null || shopKey == null) return Array.Empty<string>();

        try
        {
            // count goes in as a bare JSON number; for example, 3 gives {"count":3}.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{baseUrl}/api/sync/invoice-number")
            {
                Content = new StringContent(
                    $"{{\"count\":{count}}}", Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation(ShopKeyHeader, shopKey);
            // This desktop's OWN billing range.
            request.Headers.TryAddWithoutValidation(DeviceHeader,
                Blank(_db.GetSetting("device_letter_v1")) ?? "A");

            // Bounded much tighter than a whole sync: saving a bill must stay instant, so
            // an unreachable server costs a few seconds and never minutes.
            using var cutOff = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The six seconds cover the body read as well as the send. Because the source is
            // linked, the caller's own cancellation still stops it sooner.
            cutOff.CancelAfter(TimeSpan.FromSeconds(6));

            using var response = await _http.SendAsync(request, cutOff.Token);
            var body = await ReadJsonAsync(response, cutOff.Token);
            if (!response.IsSuccessStatusCode)
            {
                App.Log("Taking a bill number: " + Complaint(body, response.StatusCode, "the server refused"), null);
                return Array.Empty<string>();
            }

            // A missing or non-array "numbers", or blank entries inside it, shrink the list; an
            // empty list here means the same as offline.
            if (body?["numbers"] is not JsonArray numbers) return Array.Empty<string>();
            return numbers
                .Select(n => n?.GetValue<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .ToList();
        }
        catch (Exception ex)
        {
            // Every failure, including the six-second cut-off, is only logged, so saving a bill
            // never fails because of this call.
            App.Log("Taking a bill number from the server", ex);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Keeps what the cloud says about sharing numbers, so the answer is already on hand
    /// while offline — the books carry on accruing locally and nothing is lost when the
    /// link comes back.
    /// </summary>
    private void RememberBillingMode(JsonNode? billing)
    {
        // A missing or non-object "billing" leaves every stored billing setting as it was.
        if (billing is not JsonObject o) return;

        var mode = o["mode"]?.GetValue<string>();
        // An empty or missing mode leaves the stored answer untouched.
        if (mode == null || mode.Length == 0) return;

        _db.SetSetting("billing_mode_v1", mode);
        // Once a mode is present, a missing prefix or device count overwrites the earlier values
        // with "" and "0".
        _db.SetSetting("server_number_prefix_v1", o["numberPrefix"]?.GetValue<string>() ?? string.Empty);
        // The invariant culture keeps the stored number free of locale group separators, so it
        // reads back the same on any machine.
        _db.SetSetting("billing_device_count_v1",
            (o["deviceCount"]?.GetValue<int>() ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public void Connect(string baseUrl, string shopKey)
    {
        // Saved as given, with no round trip; ProbeAsync is the check.
        _db.SetSetting(UrlKey, NormaliseAddress(baseUrl));
        _db.SetSetting(ShopKeyKey, shopKey.Trim());
    }

    public void Disconnect()
    {
        // Empty strings rather than removal; Blank reads them as unset.
        _db.SetSetting(UrlKey, "");
        _db.SetSetting(ShopKeyKey, "");
    }

    /// <summary>
    /// Pushes everything since the last successful upload, applies whatever came back, and
    /// advances the pull watermark. Safe to run whenever the network returns: both sides
    /// upsert by <c>id</c>, so a retried upload cannot double a row.
    /// </summary>
    public async Task<CloudOutcome> SyncAsync(CancellationToken cancellationToken = default)
    {
        var baseUrl = BaseUrl;
        var shopKey = ShopKey;
        // Both values are read once, so a Disconnect during the sync does not change the address
        // in use.
        if (baseUrl == null || shopKey == null)
        {
            return CloudOutcome.Failed("This computer is not connected to the cloud yet.");
        }

        // Null until a first pull succeeds, and then sent as JSON null.
        var sinceRaw = Blank(_db.GetSetting("last_pulled_at_v1"));
        // Rows go up from this computer's own clock: a row changed while the request is out, or
        // stamped by a clock behind the server's, still falls after the mark the next sync reads.
        var pushedSince = SyncSerializer.FromIso(Blank(_db.GetSetting("last_pushed_at_v1")) ?? "");

        // A bill still on HOLD gets its number before it is written into the batch
        // below, so the cloud receives a named row rather than an empty one.
        await new SaleRepository(_db,
                count => TakeInvoiceNumbersAsync(count, cancellationToken))
            .NumberTheHeldBillsAsync();

        // A second back from the collect, so a row changed later in that same second goes next time.
        var collectedAt = DateTime.UtcNow.AddSeconds(-1);
        // collectedAt is taken before Collect, so a row written during the collect is sent again
        // next time rather than skipped.
        var payload = new SyncSerializer(_db).Collect(pushedSince);
        var pushed = CountRows(payload);
        // Set after counting; CountRows only sums arrays, so this string never counts anyway.
        payload["since"] = sinceRaw; // the cloud answers from this point onward

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/sync")
            {
                Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation(ShopKeyHeader, shopKey);
            // Which range of bill numbers these rows belong to. Read on every sync,
            // so a desktop named in Settings a minute ago sends its new letter from
            // the very next one.
            request.Headers.TryAddWithoutValidation(DeviceHeader,
                Blank(_db.GetSetting("device_letter_v1")) ?? "A");

            using var response = await _http.SendAsync(request, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return CloudOutcome.Failed(Complaint(body, response.StatusCode, "Sync failed"));
            }
            // A success status with an empty or non-object body moves neither mark.
            if (body == null) return CloudOutcome.Failed("The server sent nothing back.");

            var pulled = new SyncApplier(_db).Apply(body);
            // The catch takes only network errors and cancellation. Anything Apply throws reaches
            // the caller with both marks unmoved, so the same rows go up again.
            RememberBillingMode(body["billing"]);
            // A sync that pulled nothing leaves the open run of numbers where it was.
            if (pulled > 0) ResumeTheRun();

            var watermark = body["highWaterMark"]?.GetValue<string>();
            // Without a high-water mark the old pull mark stays, so the next sync asks from the
            // same point again.
            if (!string.IsNullOrEmpty(watermark))
            {
                _db.SetSetting("last_pulled_at_v1", watermark);
            }
            // Written only after a successful answer; every failure path returns first, so the
            // same rows are resent.
            _db.SetSetting("last_pushed_at_v1", collectedAt.ToString("O"));

            return CloudOutcome.Success(pushed, pulled);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return CloudOutcome.Failed("Could not reach the cloud server.");
        }
    }

    /// <summary>
    /// Sends a copy of the database to the cloud. Uploaded in one request rather than
    /// streamed on purpose: a day of billing is a few megabytes.
    /// </summary>
    public async Task<(bool Ok, string? Error)> UploadBackupAsync(CancellationToken cancellationToken = default)
    {
        var baseUrl = BaseUrl;
        var shopKey = ShopKey;
        if (baseUrl == null || shopKey == null)
        {
            return (false, "This computer is not connected to the cloud yet.");
        }

        var temp = Path.Combine(Path.GetTempPath(), new BackupService(_db).SuggestedName);
        var exported = new BackupService(_db).Export(temp, true);
        // Export returns an error message, or null once the file is written.
        if (exported != null) return (false, exported);

        try
        {
            using var content = new MultipartFormDataContent();
            // The whole file is read into memory for the one request.
            using var bytes = new ByteArrayContent(await File.ReadAllBytesAsync(temp, cancellationToken));
            bytes.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(bytes, "file", Path.GetFileName(temp));

            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/backup")
            {
                Content = content
            };
            request.Headers.TryAddWithoutValidation(ShopKeyHeader, shopKey);
            request.Headers.TryAddWithoutValidation(DeviceHeader,
                Blank(_db.GetSetting("device_letter_v1")) ?? "A");

            using var response = await _http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read only on failure, to find the reason.
                var body = await ReadJsonAsync(response, cancellationToken);
                return (false, Complaint(body, response.StatusCode, "Backup failed"));
            }
            return (true, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "Could not reach the cloud server.");
        }
        finally
        {
            // Runs on every path after a successful export, so the copy never stays in the temp
            // folder unless the delete itself fails.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best effort */ }
        }
    }

    private static async Task<JsonObject?> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            // A JSON array or scalar also yields null, the same as an empty body.
            return string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw) as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    private static int CountRows(JsonObject payload)
    {
        var total = 0;
        foreach (var kv in payload)
        {
            if (kv.Value is JsonArray a) total += a.Count;
        }
        return total;
    }

    public void Dispose() => _http.Dispose();
}

// Stand-in for the shop cloud server that src/Services/Sync/CloudClient.cs talks to, which is not
// part of this program. It serves the four calls CloudClient makes: GET /api/shop, POST /api/sync,
// POST /api/sync/invoice-number and POST /api/backup. Rows are kept in memory, backups in a folder.
//
//   dotnet run --project stubs/ShopCloud -- ADDRESS BACKUP-FOLDER KEY=NAME[=PREFIX] ...
//
// A shop given a PREFIX numbers its bills online: the server hands out PREFIX0001, PREFIX0002, ...
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace ShopCloud;

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = new CloudServer(args[0], args[1], args[2..]);
        Console.WriteLine($"Shop cloud stand-in listening on {args[0]}. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>One shop: its name, its bill-number prefix when it numbers online, and what it was sent.</summary>
internal sealed class Shop(string name, string? numberPrefix)
{
    public string Name => name;
    public string? NumberPrefix => numberPrefix;
    /// <summary>Section ("units", "sales", ...) to sync id to the newest row and the second it arrived.</summary>
    public Dictionary<string, Dictionary<string, (JsonObject Row, long Arrived)>> Rows { get; } = new();
    public HashSet<string> Devices { get; } = new();
    public int LastNumber { get; set; }
}

/// <summary>The server: an HttpListener on the given address, answering one request at a time.</summary>
public sealed class CloudServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Shop> _shops = new();
    private readonly string _backups;

    /// <param name="address">e.g. http://127.0.0.1:5080/</param>
    /// <param name="backupFolder">Uploaded backups go to BACKUP-FOLDER/KEY/.</param>
    /// <param name="shops">KEY=NAME, or KEY=NAME=PREFIX for a shop whose bill numbers come from here.</param>
    public CloudServer(string address, string backupFolder, IEnumerable<string> shops)
    {
        foreach (var shop in shops)
        {
            var parts = shop.Split('=');
            _shops[parts[0]] = new Shop(parts[1], parts.Length > 2 ? parts[2] : null);
        }
        _backups = backupFolder;
        _listener.Prefixes.Add(address.TrimEnd('/') + "/");
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            // One at a time, so a shop's rows and its number count never need a lock.
            await HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            var key = request.Headers["x-shop-key"] ?? string.Empty;
            if (!_shops.TryGetValue(key, out var shop))
            {
                await SendAsync(context, 401, new JsonObject { ["error"] = "No shop has this key." });
                return;
            }
            var answer = (request.HttpMethod, request.Url!.AbsolutePath) switch
            {
                ("GET", "/api/shop") => new JsonObject { ["name"] = shop.Name },
                ("POST", "/api/sync") => Sync(shop, await ReadJsonAsync(request), request.Headers["x-device-id"]),
                ("POST", "/api/sync/invoice-number") => Numbers(shop, await ReadJsonAsync(request)),
                ("POST", "/api/backup") => await BackupAsync(key, request),
                _ => null,
            };
            await SendAsync(context, answer == null ? 404 : 200, answer ?? new JsonObject { ["error"] = "Unknown endpoint." });
        }
        catch (Exception ex)
        {
            await SendAsync(context, 500, new JsonObject { ["error"] = ex.Message });
        }
    }

    /// <summary>
    /// Keeps every row sent, newest updatedAt winning as on the desktop, and answers with every row
    /// that arrived after the given since, in the sections it came in.
    /// </summary>
    private static JsonObject Sync(Shop shop, JsonObject body, string? device)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (device != null) shop.Devices.Add(device);
        foreach (var (section, node) in body)
        {
            if (node is not JsonArray rows) continue;
            if (!shop.Rows.TryGetValue(section, out var kept)) shop.Rows[section] = kept = new();
            foreach (var row in rows.OfType<JsonObject>())
            {
                var id = row["syncId"]?.GetValue<string>();
                if (id == null) continue;
                if (kept.TryGetValue(id, out var old) && Seconds(old.Row["updatedAt"]) >= Seconds(row["updatedAt"])) continue;
                kept[id] = ((JsonObject)row.DeepClone(), now);
            }
        }

        var since = Seconds(body["since"]) ?? long.MinValue;
        var answer = new JsonObject();
        foreach (var (section, kept) in shop.Rows)
        {
            answer[section] = new JsonArray(kept.Values.Where(r => r.Arrived > since)
                .Select(r => (JsonNode)r.Row.DeepClone()).ToArray());
        }
        // A second back from now: rows that reach here later in this same second, and rows the
        // desktop changes in it, still come after the mark.
        answer["highWaterMark"] = DateTimeOffset.FromUnixTimeSeconds(now - 1).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        answer["billing"] = new JsonObject
        {
            ["mode"] = shop.NumberPrefix == null ? "offline" : "online",
            ["numberPrefix"] = shop.NumberPrefix ?? string.Empty,
            ["deviceCount"] = shop.Devices.Count,
        };
        return answer;
    }

    /// <summary>The next count numbers of the shop, passing over any already on a bill it was sent.</summary>
    private static JsonObject Numbers(Shop shop, JsonObject body)
    {
        var count = body["count"]!.GetValue<int>();
        var used = shop.Rows.TryGetValue("sales", out var sales)
            ? sales.Values.Select(s => s.Row["invoiceNo"]?.GetValue<string>()).ToHashSet()
            : [];
        var numbers = new JsonArray();
        while (numbers.Count < count)
        {
            var number = $"{shop.NumberPrefix}{++shop.LastNumber:D4}";
            if (!used.Contains(number)) numbers.Add(number);
        }
        return new JsonObject { ["numbers"] = numbers };
    }

    /// <summary>Stores the one file of a multipart upload under BACKUP-FOLDER/KEY/ by its own name.</summary>
    private async Task<JsonObject> BackupAsync(string key, HttpListenerRequest request)
    {
        var boundary = "--" + MediaTypeHeaderValue.Parse(request.ContentType!).Parameters
            .Single(p => p.Name == "boundary").Value!.Trim('"');
        using var memory = new MemoryStream();
        await request.InputStream.CopyToAsync(memory);
        var data = memory.ToArray().AsSpan();

        // --boundary, the part's headers, a blank line, the file, then CRLF --boundary-- at the end.
        var headersEnd = data.IndexOf("\r\n\r\n"u8);
        var fileEnd = data.LastIndexOf(Encoding.ASCII.GetBytes("\r\n" + boundary + "--"));
        var disposition = Encoding.UTF8.GetString(data[..headersEnd]).Split("\r\n")
            .Where(line => line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
            .Select(line => ContentDispositionHeaderValue.Parse(line[20..].Trim())).Single();
        var name = Path.GetFileName(disposition.FileNameStar ?? disposition.FileName!.Trim('"'));

        var folder = Directory.CreateDirectory(Path.Combine(_backups, key)).FullName;
        await File.WriteAllBytesAsync(Path.Combine(folder, name), data[(headersEnd + 4)..fileEnd].ToArray());
        return new JsonObject { ["stored"] = name, ["bytes"] = fileEnd - headersEnd - 4 };
    }

    /// <summary>ISO text to Unix seconds, or null when there is none.</summary>
    private static long? Seconds(JsonNode? iso) =>
        DateTimeOffset.TryParse(iso?.GetValue<string>(), out var when) ? when.ToUnixTimeSeconds() : null;

    private static async Task<JsonObject> ReadJsonAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? new JsonObject();
    }

    private static async Task SendAsync(HttpListenerContext context, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}

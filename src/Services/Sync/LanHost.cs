using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using IxroVio.Data;
using Microsoft.Data.Sqlite;

namespace IxroVio.Services.Sync;

/// <summary>
/// A cloud-less hub: this desktop serves the shop's data straight over the
/// local network, so a phone on the same Wi-Fi can sync with no server at all.
///
/// This is a plain HttpListener, not ASP.NET Core: the desktop project deliberately
/// keeps no third-party web framework for its own sake.
/// </summary>
public sealed class LanHost : IDisposable
{
    public const int Port = 8088;

    private const string SecretHeader = "x-shop-secret";
    private const string SecretKey = "pairing_secret_v1";
    private const int MaxPairingAttempts = 5;

    private readonly AppDatabase _db;
    private HttpListener? _listener;
    private CancellationTokenSource? _cancellation;
    private string? _pairingCode;
    private DateTime _pairingExpiresAt;
    private int _failedPairingAttempts;

    public LanHost(AppDatabase db)
    {
        _db = db;
    }

    public bool IsRunning => _listener?.IsListening ?? false;

    /// <summary>Non-null only while a fresh pairing window is open.</summary>
    public string? PairingCode => _pairingCode is not null && DateTime.UtcNow < _pairingExpiresAt ? _pairingCode : null;

    public void Start()
    {
        if (IsRunning) return;

        _listener = new HttpListener();

        // "+" binds every interface, which is what another device on the network
        // needs — but binding it requires a urlacl registration on most Windows
        // configurations, and that is a separate step this code can't take without
        // elevation. Fall back to localhost so at least the endpoint still works
        // in a test even when the "+" bind is refused.
        _listener.Prefixes.Add($"http://+:{Port}/");
        try
        {
            _listener.Start();
        }
        catch (HttpListenerException)
        {
            // The refused listener is closed and a new one is made, because its prefix list cannot
            // be used again.
            _listener.Close();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{Port}/");
            _listener.Start();
            NeedsUrlAcl = true;
        }

        // Listened to on the thread that starts the hub, the one the rest of the program uses the
        // database on, so a request's database work never runs beside the program's own.
        _cancellation = new CancellationTokenSource();
        _ = ListenAsync(_cancellation.Token);
    }

    /// <summary>
    /// True when the listener fell back to localhost because the "+" wildcard
    /// registration was refused — a normal user launch cannot add one itself.
    /// </summary>
    public bool NeedsUrlAcl { get; private set; }

    public void Stop()
    {
        _cancellation?.Cancel();
        _listener?.Stop();
        _listener?.Close();
        _listener = null;
        _pairingCode = null;
    }

    /// <summary>Opens a 5-minute window in which a new device can be put on the secret.</summary>
    public string OpenPairing()
    {
        // Each new window starts with a clean count of wrong codes.
        Interlocked.Exchange(ref _failedPairingAttempts, 0);
        // The upper bound is exclusive, so the code always has six digits, from 100000 to 999999.
        _pairingCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        _pairingExpiresAt = DateTime.UtcNow.AddMinutes(5);
        return _pairingCode;
    }

    public void ClosePairing()
    {
        _pairingCode = null;
    }

    public static string? LocalAddress()
    {
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network.OperationalStatus != OperationalStatus.Up) continue;
            if (network.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var unicast in network.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(unicast.Address)) continue;
                return unicast.Address.ToString();
            }
        }
        return null;
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && (_listener?.IsListening ?? false))
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Stop closes the listener under a pending GetContextAsync; with the token
                // cancelled, that throw is just the way out.
                return;
            }
            catch (HttpListenerException)
            {
                // Any other listener error also ends the loop, and no more requests are answered
                // until Start runs again.
                return;
            }

            // Each request is independent — a slow sync on one device should
            // not stop a pairing request from another from being answered. Handled on the thread
            // that started the hub, requests take turns at their awaits, never inside database work.
            _ = HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url?.AbsolutePath ?? string.Empty;

            switch (path)
            {
                case "/health":
                    await HealthAsync(context);
                    break;
                case "/pair":
                    await PairAsync(context);
                    break;
                case "/sync":
                    await SyncAsync(context);
                    break;
                default:
                    await SendAsync(context, 404, new JsonObject { ["error"] = "Unknown endpoint" });
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception message itself goes back as the body of the 500.
            await SendAsync(context, 500, new JsonObject { ["error"] = ex.Message });
        }
    }

    private async Task HealthAsync(HttpListenerContext context)
    {
        using var command = _db.Command("SELECT name FROM business LIMIT 1");
        var shop = command.ExecuteScalar() as string;
        await SendAsync(context, 200, new JsonObject
        {
            ["ok"] = true,
            ["shop"] = shop ?? "Shop",
            ["pairingOpen"] = PairingCode is not null,
        });
    }

    private async Task PairAsync(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST")
        {
            await SendAsync(context, 405, new JsonObject { ["error"] = "POST only" });
            return;
        }

        // Refused before the body is read, while the window is closed.
        if (PairingCode is null)
        {
            await SendAsync(context, 403, new JsonObject { ["error"] = "Pairing is closed. Open Settings on the server device first." });
            return;
        }

        var body = await ReadBodyAsync(context);
        var provided = body["code"]?.GetValue<string>();
        // Read again because the window can expire or close while the body is awaited; a null here
        // always counts as a wrong code.
        var expected = PairingCode;
        if (expected is null || provided != expected)
        {
            // Too many wrong codes end the window; a new one is opened from Settings.
            if (Interlocked.Increment(ref _failedPairingAttempts) >= MaxPairingAttempts)
            {
                // The fifth wrong code closes the window. Later wrong codes keep counting until
                // OpenPairing resets the count.
                ClosePairing();
            }
            await SendAsync(context, 403, new JsonObject { ["error"] = "Wrong pairing code." });
            return;
        }

        // One secret per shop, made at the first successful pairing and handed to every later
        // device; 32 random bytes give 64 lowercase hex characters.
        var secret = _db.GetSetting(SecretKey);
        if (string.IsNullOrEmpty(secret))
        {
            secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _db.SetSetting(SecretKey, secret);
        }

        // A letter is issued on every successful pairing, including a repeat pairing from the same
        // phone.
        var letter = DeviceIdentity.IssueLetter(_db);

        using var shopCommand = _db.Command("SELECT name FROM business LIMIT 1");
        var shop = shopCommand.ExecuteScalar() as string;

        await SendAsync(context, 200, new JsonObject
        {
            ["secret"] = secret,
            ["letter"] = letter,
            ["shop"] = shop ?? "Shop",
        });
    }

    private async Task SyncAsync(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST")
        {
            await SendAsync(context, 405, new JsonObject { ["error"] = "POST only" });
            return;
        }

        var secret = _db.GetSetting(SecretKey);
        var presented = context.Request.Headers[SecretHeader];
        // An empty secret means no device has ever paired, so every sync is refused.
        if (string.IsNullOrEmpty(secret) || presented != secret)
        {
            await SendAsync(context, 401, new JsonObject { ["error"] = "Not paired." });
            return;
        }

        var body = await ReadBodyAsync(context);
        // The device's rows are applied before the answer is collected, so the answer reflects the
        // state after them.
        var applied = new SyncApplier(_db).Apply(body);

        var since = SyncSerializer.FromIso(body["since"]?.GetValue<string>());
        var response = new SyncSerializer(_db).Collect(since);
        response["applied"] = applied;

        await SendAsync(context, 200, response);
    }

    private static async Task<JsonObject> ReadBodyAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var raw = await reader.ReadToEndAsync();
        // An empty or non-object body becomes an empty object, so missing fields read as null
        // instead of throwing.
        if (string.IsNullOrWhiteSpace(raw)) return new JsonObject();
        return JsonNode.Parse(raw) as JsonObject ?? new JsonObject();
    }

    private static async Task SendAsync(HttpListenerContext context, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        // The length is set before the write, so the body goes out whole rather than chunked.
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => Stop();
}

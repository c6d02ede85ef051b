using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using IxroVio.Data;

namespace IxroVio.Services.Activation;

/// <summary>
/// The desktop half of the subscription.
///
/// An expired or unknown subscription is looked at again, and only a
/// <b>confirmed, current</b> answer changes it. Failing to reach the server
/// decides nothing at all — a user on intermittent internet is not told that
/// their shop has closed.
/// </summary>
public sealed class ActivationService
{
    private readonly AppDatabase _db;

    /// <summary>
    /// How often the subscription is asked about again when the last answer
    /// was conclusive.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromDays(7);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public ActivationService(AppDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// True once a token is stored at all. Says nothing about whether it is
    /// still honoured — the next <see cref="RecheckAsync"/> is what finds out.
    /// </summary>
    public bool IsSignedIn => TokenStore.Read() != null;

    /// <summary>
    /// What this computer is currently allowed to do, as far as it knows. The
    /// gate trusts this rather than asking the network: a till you are using
    /// cannot stop because your router blinked.
    /// </summary>
    public Entitlement Current()
    {
        var stored = _db.GetSetting("desktop_entitlement_v1");
        if (string.IsNullOrWhiteSpace(stored))
        {
            return Entitlement.Unknown;
        }
        try
        {
            return JsonSerializer.Deserialize<Entitlement>(stored) ?? Entitlement.Unknown;
        }
        catch (JsonException)
        {
            // A stored value that no longer reads counts as unknown, never as
            // a verdict against the user.
            return Entitlement.Unknown;
        }
    }

    /// <summary>
    /// Signs an account in and, if it has a current subscription, puts this
    /// computer on its shop.
    /// </summary>
    /// <remarks>
    /// Whenever the server hands out a token it is kept, and the entitlement
    /// that came with it is remembered alongside.
    /// </remarks>
    public async Task<LoginResult> SignInAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = Request(HttpMethod.Post, "/activation/login", new
            {
                email = email.Trim(),
                password,
                deviceIdentity = DeviceIdentity.Current.DeviceId,
                deviceName = Environment.MachineName,
                platformVersion = Environment.OSVersion.VersionString,
                appVersion = AppVersion,
                buildNumber = "1",
                appId = "YOUR_APP_ID",
            });

            using var response = await Http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken);

            // Only a non-empty token counts as success; an entitlement sent without a token is
            // reported back but never stored.
            if (!string.IsNullOrEmpty(body?.Token))
            {
                TokenStore.Write(body.Token);
                Remember(body.Entitlement);
                // Stored as typed, only trimmed, not lowercased; ClaimBooks lowercases it when
                // AdoptOwnerFromLastSignIn copies it over.
                _db.SetSetting("desktop_signed_in_email_v1", email.Trim());
                Stamp();
                // A token with no entitlement still signs in, reported as Unknown, and leaves any
                // previously remembered verdict in place.
                return new LoginResult(true, body.Entitlement ?? Entitlement.Unknown, null, body.Shop);
            }

            var entitlement = body?.Entitlement ?? Entitlement.Unknown;
            return new LoginResult(
                false,
                entitlement,
                body?.Message ?? entitlement.Message ?? "Wrong email or password.",
                null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new LoginResult(
                false,
                Entitlement.Unknown,
                "Could not reach our server. Signing in needs internet just this once — everything after it works offline.",
                null);
        }
    }

    /// <summary>
    /// Asks the server, if it is time, whether this computer may still be used.
    /// Returns true when the answer may have <i>changed</i> — the gate
    /// re-installs itself on that, which is what makes a renewal take effect on
    /// a computer sitting open rather than only at the next launch.
    /// </summary>
    /// <param name="force">
    /// Check now rather than respecting the weekly interval.
    /// </param>
    public async Task<bool> RecheckAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        // The interval only spares a trip when the stored verdict is conclusive. An Empty or
        // Unknown verdict is asked about on every call, so a computer that has never had an answer
        // keeps trying rather than waiting a week.
        if (!force
            && DateTime.UtcNow - LastChecked < CheckEvery
            && Current().Access != AccessState.Empty
            && Current().Access != AccessState.Unknown)
        {
            // Checked recently and the answer was conclusive — there is nothing
            // to find out that would change the gate.
            return false;
        }

        var token = TokenStore.Read();
        if (token == null)
        {
            // Nothing to check with, so the verdict stays exactly as it is.
            return false;
        }

        try
        {
            using var request = Request(HttpMethod.Post, "/activation/desktop/verify", new { appId = "YOUR_APP_ID" });
            request.Headers.Add("Authorization", "Bearer " + token);

            using var response = await Http.SendAsync(request, cancellationToken);

            // Unauthorized is the only status that clears anything. Every other failing status
            // falls through to the body check and ends as no decision.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized)
            {
                // A token the server no longer honours can never recover by
                // waiting, so it is dropped along with the verdict it carried.
                TokenStore.Clear();
                // An empty string reads back through Current as Unknown, so the gate sees no
                // verdict rather than a refusal carried over from the dropped token.
                _db.SetSetting("desktop_entitlement_v1", string.Empty);
                return true;
            }

            var body = await response.Content.ReadFromJsonAsync<VerifyResponse>(cancellationToken);
            if (body?.Entitlement == null)
            {
                // A reply with no verdict attached is a broken server, not a
                // broken subscription. Same rule as being offline: no decision
                // either way.
                return false;
            }

            // A rotated token has to be kept or the very next call is
            // unauthorised.
            if (!string.IsNullOrEmpty(body.Token))
            {
                TokenStore.Write(body.Token);
            }

            // Compared before Remember overwrites the stored verdict; read afterwards, it would
            // always match and a renewal would never re-install the gate.
            var changed = body.Entitlement.Access != Current().Access;
            Remember(body.Entitlement);
            Stamp();
            // Refresh the session the cloud screens ride on, but not the storeKey — it never
            // changes while a login lasts.
            if (body.Shop != null) ShopSessionStore.ApplyRefresh(_db, body.Shop);
            return changed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Logs this device out and gives its seat back.
    ///
    /// The <b>server call comes before clearing the token</b>, because the
    /// token is what proves which seat is being released. A call that fails
    /// here (no internet, a replaced token) is swallowed rather than shown:
    /// the person signing out has chosen to, and nothing should stop them.
    /// </summary>
    public void SignOut()
    {
        // Must run before TokenStore.Clear, which deletes the only copy of the token this call
        // authenticates with.
        ReleaseSeat();
        TokenStore.Clear();
        _db.SetSetting("desktop_entitlement_v1", string.Empty);
        // Clearing the stamp makes LastChecked read as MinValue, so the next sign-in's first
        // RecheckAsync cannot be skipped by the weekly interval.
        _db.SetSetting("desktop_last_checked_at_v1", string.Empty);
        // Checked before Clear below wipes the session, since afterwards Read could no longer tell
        // whether a shop was attached.
        if (ShopSessionStore.Read(_db) != null)
        {
            // Session-backed: the shop stays, only the record of which login
            // may use it is forgotten.
            _db.DeleteSetting("cloud_shop_key_v1");
        }
        ShopSessionStore.Clear(_db);
    }

    /// <summary>
    /// The login email these books belong to, or null while nobody has
    /// claimed them.
    /// </summary>
    public string? BooksOwner
    {
        get
        {
            var owner = _db.GetSetting("books_owner_v1");
            return string.IsNullOrWhiteSpace(owner) ? null : owner;
        }
    }

    /// <summary>
    /// Marks these books to that account — compared case-insensitively and stored
    /// lowercase, for the same reason every other place that compares an account
    /// does.
    /// </summary>
    public void ClaimBooks(string email)
    {
        _db.SetSetting("books_owner_v1", email.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Which shop these books belong to, or null until it has been recorded.
    /// </summary>
    public string? BooksOwnerKey
    {
        get
        {
            var owner = _db.GetSetting("books_owner_v2");
            return string.IsNullOrWhiteSpace(owner) ? null : owner;
        }
    }

    /// <summary>
    /// Records the last signed-in account as the owner when nothing has
    /// claimed the books yet. Only ever fills an empty slot — books that
    /// already name their owner are never renamed.
    /// </summary>
    public void AdoptOwnerFromLastSignIn()
    {
        if (!string.IsNullOrWhiteSpace(_db.GetSetting("books_owner_v1")))
        {
            return;
        }
        var email = _db.GetSetting("desktop_signed_in_email_v1");
        if (string.IsNullOrWhiteSpace(email))
        {
            return;
        }
        ClaimBooks(email);
    }

    /// <summary>
    /// Whether these books may be handed to this account. Unclaimed books count as
    /// belonging to anyone — they only become someone's the moment a signed-in person
    /// opens them, and a fresh install has none at all to worry about.
    /// </summary>
    public bool BooksBelongTo(string email)
    {
        var owner = BooksOwner;
        return owner == null || owner == email.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The owner check with a shop attached. Without a <paramref name="session"/>
    /// only the account is compared. Once a shop has been recorded it alone
    /// decides; before that the account is compared, and on a match the
    /// session's shop is recorded as the owner.
    /// </summary>
    public bool BooksBelongTo(string email, ShopSession? session)
    {
        if (session == null)
        {
            return BooksBelongTo(email);
        }

        var ownerKey = BooksOwnerKey;
        if (ownerKey != null)
        {
            // Once a shop key is recorded the email plays no part, so a different login on the
            // same shop still matches.
            return string.Equals(ownerKey, session.BooksOwnerKey, StringComparison.OrdinalIgnoreCase);
        }

        var owner = BooksOwner;
        if (owner == null)
        {
            return true;
        }
        if (owner != email.Trim().ToLowerInvariant())
        {
            return false;
        }
        // First match with a session records the shop key, after which only the key is compared on
        // later calls.
        _db.SetSetting("books_owner_v2", session.BooksOwnerKey);
        return true;
    }

    /// <summary>
    /// Email of the last account signed in on this computer, or
    /// <see cref="string.Empty"/> until the first sign-in.
    /// </summary>
    public string SignedInEmail => _db.GetSetting("desktop_signed_in_email_v1") ?? string.Empty;

    /// <summary>
    /// When this computer last asked, or <see cref="DateTime.MinValue"/> if it
    /// has never managed to. UTC.
    /// </summary>
    private DateTime LastChecked
    {
        get
        {
            var stored = _db.GetSetting("desktop_last_checked_at_v1");
            // An empty or unparseable setting reads as never checked, which forces the next
            // RecheckAsync to ask.
            if (!long.TryParse(stored, out var unix))
            {
                return DateTime.MinValue;
            }
            return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
        }
    }

    private void Stamp()
    {
        // LastChecked parses this back as Unix seconds, so Clock.Now must produce a whole-second
        // Unix value for the interval to hold.
        _db.SetSetting("desktop_last_checked_at_v1", Clock.Now().ToString());
    }

    private void Remember(Entitlement? entitlement)
    {
        if (entitlement == null)
        {
            // Leave the last known verdict alone rather than wiping it. A
            // response that tells us nothing is not permission to forget what
            // we were already staying open on.
            return;
        }

        _db.SetSetting("desktop_entitlement_v1", JsonSerializer.Serialize(entitlement));
    }

    /// <summary>
    /// This build's version as a plain three-part number.
    /// </summary>
    private static string AppVersion
    {
        get
        {
            var version = typeof(ActivationService).Assembly.GetName().Version;
            return version?.ToString(3) ?? "1.0.0";
        }
    }

    /// <summary>
    /// Tells the server this computer is out, so its seat is free straight away.
    ///
    /// Has to travel with the token while it still exists, hence being called
    /// first from <see cref="SignOut"/>.
    ///
    /// Best-effort by design: this must never be the thing that stops someone
    /// signing out.
    /// </summary>
    private void ReleaseSeat()
    {
        var token = TokenStore.Read();
        if (token == null)
        {
            return;
        }

        try
        {
            using var request = Request(HttpMethod.Post, "/activation/sign-out", new { });
            request.Headers.Add("Authorization", "Bearer " + token);

            // Five seconds cap the wait, since this runs synchronously on the sign-out path; the
            // client's 20-second timeout would otherwise apply.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The response is disposed unread; the status does not matter because the local
            // sign-out continues regardless.
            Http.Send(request, cts.Token).Dispose();
        }
        catch
        {
            // No internet, a server that is down, a token already replaced —
            // none of these should be able to keep the computer signed in.
        }
    }

    /// <summary>
    /// Every request carries the app key.
    ///
    /// Kept per request rather than as a default header on <see cref="Http"/>,
    /// so the authorization header never hangs around on the client.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string path, object body)
    {
        var request = new HttpRequestMessage(method, "https://shop-server.example/api/v1" + path)
        {
            Content = JsonContent.Create(body),
            Headers = { { "X-App-Key", "YOUR_APP_KEY" } },
        };
        return request;
    }

    // The envelope each endpoint answers with.
    private sealed record LoginResponse(
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("entitlement")] Entitlement? Entitlement,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("shop")] ShopSession? Shop);

    private sealed record VerifyResponse(
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("entitlement")] Entitlement? Entitlement,
        [property: JsonPropertyName("shop")] ShopSessionRefresh? Shop);
}

/// <summary>
/// Keeps the signed-in account's token on this computer.
/// </summary>
/// <remarks>
/// The token is DPAPI-encrypted for the current Windows user and kept in its own
/// file, never in the database.
/// </remarks>
internal static class TokenStore
{
    /// <summary>
    /// Extra entropy for DPAPI: a fixed string rather than something derived
    /// per-user.
    /// </summary>
    private static readonly byte[] Scope = "Valvidor.Activation.v1"u8.ToArray();

    /// <summary>
    /// Per-user LocalApplicationData keeps the file alongside the CurrentUser DPAPI scope that
    /// encrypted it.
    /// </summary>
    private static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valvidor",
            "activation.bin");

    /// <summary>
    /// Null when there is no token, or when the stored one can no longer be
    /// read as one. Both mean the same thing here: nothing worth decrypting is
    /// left to decrypt.
    /// </summary>
    public static string? Read()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }

            var encrypted = File.ReadAllBytes(Path);
            // The same Scope entropy must be passed here as in Write, or Unprotect fails and the
            // token reads as absent.
            var bytes = ProtectedData.Unprotect(encrypted, Scope, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            // Written by another user profile, or not a DPAPI blob at all.
            return null;
        }
    }

    public static void Write(string token)
    {
        var path = new FileInfo(Path);
        path.Directory?.Create();

        // CurrentUser scope: only this Windows account can read it back.
        var encrypted = ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(token),
            Scope,
            DataProtectionScope.CurrentUser);

        // Overwrites in place, so a rotated token replaces the old one and only one token is ever
        // kept.
        File.WriteAllBytes(Path, encrypted);
    }

    /// <summary>
    /// Logging out is genuinely destructive here, in that this is the only copy
    /// of the token — nothing else recovers it after this runs.
    /// </summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(Path))
            {
                File.Delete(Path);
            }
        }
        catch (IOException)
        {
            // Already gone, or held open elsewhere. Logging out shouldn't fail
            // just because there was nothing left to remove.
        }
    }
}

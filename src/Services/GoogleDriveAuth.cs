using System.Net.Http;
using IxroVio.Data;

namespace IxroVio.Services;

/// <summary>
/// Gives this computer access to the shop's own Google Drive, and nowhere
/// else.
///
/// A bill is the shop's money. A copy that lived only on this computer had
/// gone before, with the computer. Sending it to the shop's own Google account
/// gives it somewhere the owner can reach it from any other computer they have,
/// and afterwards still owns.
///
/// The folder this app makes is the only part of Drive it is allowed to see.
/// A file the owner made themselves stays invisible to the app.
/// </summary>
public sealed class GoogleDriveAuth
{
    /// The one permission this app asks for. It cannot read a single file the
    /// owner made themselves — only the ones this app has created.
    public const string Scope = "https://www.googleapis.com/auth/drive.file";

    /// <summary>
    /// A copy built into the app. Nothing asks the owner to find one of these.
    /// </summary>
    const string BuiltInClientId = "";

    /// The secret a desktop app works with beside its id. Google keeps it to be
    /// compatible with most libraries; for an app like this it is not secret at
    /// all — it travels inside the executable and can never be hidden from the
    /// person who has it. What keeps a shop safe is what still needs a sign-in.
    const string BuiltInClientSecret = "";

    /// <summary>
    /// An environment variable that is set, even to an empty value, wins over the built-in value.
    /// An empty one leaves IsConfigured false.
    /// </summary>
    public static string ClientId =>
        Environment.GetEnvironmentVariable("VALVIDOR_GOOGLE_CLIENT_ID") ?? BuiltInClientId;

    public static string ClientSecret =>
        Environment.GetEnvironmentVariable("VALVIDOR_GOOGLE_CLIENT_SECRET") ?? BuiltInClientSecret;

    /// <summary>
    /// True when a key for Google's side of the sign-in is available. Without
    /// one, signing in is disabled — no user is asked to make one.
    /// </summary>
    public static bool IsConfigured => ClientId.Length > 0;

    readonly AppDatabase _db;

    static readonly HttpClient Http = new();

    public GoogleDriveAuth(AppDatabase db) { _db = db; }

    public bool IsConnected =>
        (_db.GetSetting("drive_refresh_token_v1") ?? "").Trim().Length > 0;

    public string Account =>
        (_db.GetSetting("drive_account_v1") ?? "").Trim();

    /// <summary>
    /// Gets a short-lived key to use Drive now, renewing it with the stored
    /// refresh key.
    /// </summary>
    public async Task<string?> AccessTokenAsync()
    {
        var refresh = (_db.GetSetting("drive_refresh_token_v1") ?? "").Trim();
        // Without a client id Google cannot renew the key, so no request is made.
        if (refresh.Length == 0 || !IsConfigured) return null;

        using var res = await Http.PostAsync("https://oauth2.googleapis.com/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"]     = ClientId,
                ["client_secret"] = ClientSecret,
                ["refresh_token"] = refresh,
                ["grant_type"]    = "refresh_token",
            }));

        // Any refusal, such as a revoked or expired refresh key, comes back as null, and the
        // caller asks the owner to connect again.
        if (!res.IsSuccessStatusCode) return null;
        return ShopCloudBackup.Read(await res.Content.ReadAsStringAsync(), "access_token");
    }

    /// <summary>
    /// Swaps the <c>code</c> Google returned for the long-lived refresh key.
    /// Returns false if Google refused.
    /// </summary>
    public async Task<bool> ExchangeAsync(string code, string redirect)
    {
        if (!IsConfigured) return false;

        using var res = await Http.PostAsync("https://oauth2.googleapis.com/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"]     = ClientId,
                ["client_secret"] = ClientSecret,
                ["code"]          = code,
                ["grant_type"]    = "authorization_code",
                ["redirect_uri"]  = redirect,
            }));

        if (!res.IsSuccessStatusCode) return false;

        var refresh = ShopCloudBackup.Read(await res.Content.ReadAsStringAsync(), "refresh_token");
        // An exchange that brings no refresh key stores nothing, so a key kept from an earlier
        // connection stays in place.
        if (refresh is null || refresh.Length == 0) return false;

        _db.SetSetting("drive_refresh_token_v1", refresh);
        return true;
    }

    /// <summary>
    /// The address to open in the browser to ask the owner's permission.
    ///
    /// <c>prompt=consent</c> matters the first time. Google only hands back a
    /// refresh key when it is explicitly asked for one, and the same key comes
    /// back again if a shop reconnects — so asking every time is safe, and
    /// simpler than remembering whether it has been asked before.
    /// </summary>
    public static string ConsentUrl(string redirect)
    {
        var query = new List<string>
        {
            "client_id="     + Uri.EscapeDataString(ClientId),
            "redirect_uri="  + Uri.EscapeDataString(redirect),
            "response_type=code",
            "scope="         + Uri.EscapeDataString(Scope),
            "access_type=offline",
            "prompt=consent",
        };
        // The values are escaped one by one and joined with "&", so a redirect carrying its own
        // query cannot split into extra parameters.
        return "https://accounts.google.com/o/oauth2/v2/auth?" + string.Join("&", query);
    }

    /// <summary>
    /// Forgets the key without touching Google's side.
    /// </summary>
    public void Disconnect()
    {
        // Clearing the folder id means a reconnected account gets its own folder, not one it may
        // not be able to see.
        _db.SetSetting("drive_refresh_token_v1", "");
        _db.SetSetting("drive_folder_id_v1", "");
        _db.SetSetting("drive_account_v1", "");
    }
}

using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using IxroVio.Data;

namespace IxroVio.Services;

/// <summary>
/// Sends a copy of this shop's bills, stock and books somewhere the owner can
/// reach them: to their Google Drive, or to a Firebase project of their own.
///
/// Bills are the shop's money and its memory. A computer lost, a disk failing,
/// a shop closed down has taken them with it before now. The local copy is
/// still written; this is what stops the shop being the only place they exist.
/// </summary>
public sealed class ShopCloudBackup
{
    /// <summary>
    /// One client is shared by every backup, and its ten-minute limit is for the whole upload of a
    /// large file over a slow line. Running past it throws TaskCanceledException, which UploadAsync
    /// reports as too slow.
    /// </summary>
    static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    readonly AppDatabase _db;

    public ShopCloudBackup(AppDatabase db) { _db = db; }

    /// <summary>
    /// An unset or unknown stored name goes through FromName. WhyNotReady treats the result None as
    /// not set up.
    /// </summary>
    public ShopCloudTarget Target =>
        ShopCloudTargets.FromName(_db.GetSetting("shop_cloud_target_v1"));

    public void SetTarget(ShopCloudTarget to) =>
        _db.SetSetting("shop_cloud_target_v1", ShopCloudTargets.Name(to));

    /// <summary>
    /// The stored value is whatever Clock.From wrote after the last successful upload. Text that
    /// does not parse as a long gives null, the same as never uploaded.
    /// </summary>
    public DateTime? LastUpload =>
        long.TryParse(_db.GetSetting("last_shop_cloud_at_v1"), out var t)
            ? Clock.ToLocal(t)
            : null;

    /// <summary>
    /// Why an upload cannot be attempted right now, or null when it can.
    /// </summary>
    public string? WhyNotReady()
    {
        // Each target is checked only for its own settings. A Firebase setup does not need Drive
        // access, and the other way round.
        var target = Target;
        if (target == ShopCloudTarget.None)
            return "No cloud account is set up on this computer.";

        if (target == ShopCloudTarget.Firebase)
        {
            var key       = (_db.GetSetting("firebase_api_key_v1") ?? "").Trim();
            var bucket    = (_db.GetSetting("firebase_bucket_v1") ?? "").Trim();
            if (key.Length == 0 || bucket.Length == 0)
                return "Your Firebase key and bucket are not filled in yet.";
        }

        if (target == ShopCloudTarget.Drive)
        {
            if (!GoogleDriveAuth.IsConfigured)
                return "Google Drive is not available in this build yet.";
            // Only a stored refresh key is checked here. Whether Google still accepts it is found
            // out when UploadAsync asks for an access key.
            if ((_db.GetSetting("drive_refresh_token_v1") ?? "").Trim().Length == 0)
                return "This computer has not been given access to your Drive yet.";
        }

        return null;
    }

    /// <summary>
    /// Uploads one copy of the database to the configured cloud.
    /// Failures of the upload itself come back as a message rather than an
    /// exception.
    /// </summary>
    public async Task<(bool ok, string message)> UploadAsync(DateTime? now = null)
    {
        var target = Target;
        // Target is read before this check, so the switch below uses the value that was checked.
        if (WhyNotReady() is { } why) return (false, why);

        var when = now ?? DateTime.Now;
        // The name carries only the day, so two uploads on one day share one temp file. On Drive
        // they arrive as two files with the same name.
        var path = Path.Combine(
            Path.GetTempPath(),
            $"valvidor-{BackupService.DayStamp(when)}.db");

        // A file left behind by an earlier run that stopped part way is removed, so the export
        // never writes over an old copy.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException ex) { return (false, $"Could not make a copy: {ex.Message}"); }

        // Written from the open database, so the upload is a complete file
        // even while bills are being made. Copying the live file itself can
        // hand over a backup with pages still missing from it.
        var exportError = new BackupService(_db).Export(path);
        // Export returns null when it worked and an error text when it did not. A failed copy
        // returns before anything is sent.
        if (exportError is not null)
            return (false, $"Could not make a copy: {exportError}");

        try
        {
            var result = target switch
            {
                ShopCloudTarget.Firebase => await ToFirebaseAsync(path),
                ShopCloudTarget.Drive    => await ToDriveAsync(path),
                _                        => (ok: false, message: "Not set up."),
            };

            // The time is stored only on success, and it is the time the copy was named for, not
            // the time the upload finished.
            if (result.ok)
                _db.SetSetting("last_shop_cloud_at_v1", Clock.From(when).ToString());

            return result;
        }
        catch (TaskCanceledException)
        {
            return (false, "The upload was too slow to finish. Try again on a better line.");
        }
        catch (HttpRequestException)
        {
            return (false, "Could not reach the internet. The copy on this computer is fine — try again when the line is back.");
        }
        catch (Exception ex)
        {
            // Anything else, including a failure to read the temp file, becomes a message, so
            // callers never see an exception from the upload itself.
            return (false, $"The upload did not go through. {ex.Message}");
        }
        finally
        {
            // Cleanup must not hide the result. A file still held open is left for the delete at
            // the start of the next run.
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Signs this computer in to the owner's own Firebase project, and puts the
    /// file where they pointed it.
    ///
    /// The rules on their project are theirs to set; this only needs to be able
    /// to write. The usual ones allow a signed-in visitor, which is what
    /// "Anonymous sign-in" on their side is for.
    /// </summary>
    async Task<(bool ok, string message)> ToFirebaseAsync(string path)
    {
        var key    = (_db.GetSetting("firebase_api_key_v1") ?? "").Trim();
        var bucket = (_db.GetSetting("firebase_bucket_v1") ?? "").Trim();

        // accounts:signUp makes a new anonymous user on every upload, so each backup signs in as a
        // different user.
        using var signIn = await Http.PostAsync(
            $"https://identitytoolkit.googleapis.com/v1/accounts:signUp?key={key}",
            new StringContent("{\"returnSecureToken\":true}", Encoding.UTF8, "application/json"));

        var signBody = await signIn.Content.ReadAsStringAsync();
        if (!signIn.IsSuccessStatusCode)
            return (false, FirebaseTrouble(signBody));

        var token = Read(signBody, "idToken");
        if (token is null)
            return (false, "Firebase did not give this computer a token.");

        // The folder slash is escaped along with the rest, so the whole path travels as one object
        // name in the query.
        var name = Uri.EscapeDataString("valvidor-backups/" + Path.GetFileName(path));
        await using var file = File.OpenRead(path);
        using var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"https://firebasestorage.googleapis.com/v0/b/{bucket}/o" +
            $"?uploadType=media&name={name}")
        {
            Content = content,
        };
        // TryAddWithoutValidation is used because the "Firebase" scheme is written out in full by
        // hand, not built through AuthenticationHeaderValue.
        request.Headers.TryAddWithoutValidation("Authorization", "Firebase " + token);

        using var put = await Http.SendAsync(request);
        if (put.IsSuccessStatusCode)
            return (true, "Sent to your Firebase project.");

        var putBody = await put.Content.ReadAsStringAsync();
        return (false, FirebaseTrouble(putBody));
    }

    /// <summary>
    /// Turns Firebase's terse errors into something said plainly.
    /// </summary>
    static string FirebaseTrouble(string body)
    {
        // Checks run in order and the first match wins. Since "bucket" is a broad word, it is
        // tested last.
        if (body.Contains("API_KEY") || body.Contains("API key"))
            return "That Firebase key is not right. Copy it again from your project settings.";
        if (body.Contains("ADMIN_ONLY_OPERATION") || body.Contains("OPERATION_NOT_ALLOWED"))
            return "Turn on Anonymous sign-in in your Firebase project, under Authentication → Sign-in method.";
        if (body.Contains("Permission denied") || body.Contains("storage.objects"))
            return "Your Firebase storage rules will not let this computer write. Allow writes to signed-in users.";
        if (body.Contains("Not Found") || body.Contains("bucket"))
            return "That bucket was not found. Check the name on your project's Storage page.";
        return "Firebase refused the upload.";
    }

    /// <summary>
    /// Sends the file to the shop's own Google Drive, in a folder this app made.
    ///
    /// The app only ever sees files it created itself, which is all the access
    /// the owner was asked to give.
    /// </summary>
    async Task<(bool ok, string message)> ToDriveAsync(string path)
    {
        // A new access key is fetched for every upload. None is kept between runs.
        var access = await new GoogleDriveAuth(_db).AccessTokenAsync();
        if (access is null)
            return (false, "This computer has not been given access to your Drive, or Google would not renew it. Connect your Drive again.");

        var folder = await DriveFolderAsync(access);
        if (folder is null)
            return (false, "Could not make the Valvidor folder in your Drive.");

        var name = Path.GetFileName(path);
        // The metadata part must come before the file part for a multipart upload, so the order of
        // the two Add calls matters.
        using var body = new MultipartContent("related");
        body.Add(new StringContent(
            $"{{\"name\":\"{name}\",\"parents\":[\"{folder}\"]}}",
            Encoding.UTF8, "application/json"));

        // The file stream is not disposed on its own here. It goes when body is disposed together
        // with its parts.
        var file = new StreamContent(File.OpenRead(path));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        body.Add(file);

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart")
        {
            Content = body,
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);

        using var response = await Http.SendAsync(request);
        return response.IsSuccessStatusCode
            ? (true, "Sent to your Google Drive.")
            : (false, $"Google Drive refused the upload ({(int)response.StatusCode}).");
    }

    /// <summary>
    /// Finds the Valvidor folder in the owner's Drive, or makes it.
    /// Remembered by id afterwards, so a folder moved or renamed by them is
    /// not recreated behind their back.
    /// </summary>
    async Task<string?> DriveFolderAsync(string access)
    {
        // An empty stored id, as left by Disconnect, skips the check and makes a new folder.
        var held = (_db.GetSetting("drive_folder_id_v1") ?? "").Trim();
        if (held.Length > 0)
        {
            using var check = new HttpRequestMessage(HttpMethod.Get,
                "https://www.googleapis.com/drive/v3/files/" + held + "?fields=id,trashed");
            check.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);

            using var found = await Http.SendAsync(check);
            // A failed lookup, for example a folder that was deleted or that this scope can no
            // longer see, falls through and makes a new folder.
            if (found.IsSuccessStatusCode)
            {
                var text = await found.Content.ReadAsStringAsync();
                // A folder in the bin is treated as gone. A new one is made rather than filling
                // the bin.
                if (!text.Contains("\"trashed\":true"))
                    return held;
            }
        }

        using var make = new HttpRequestMessage(HttpMethod.Post,
            "https://www.googleapis.com/drive/v3/files")
        {
            Content = new StringContent(
                "{\"name\":\"Valvidor backups\",\"mimeType\":\"application/vnd.google-apps.folder\"}",
                Encoding.UTF8, "application/json"),
        };
        make.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);

        using var made = await Http.SendAsync(make);
        if (!made.IsSuccessStatusCode) return null;

        var id = Read(await made.Content.ReadAsStringAsync(), "id");
        if (id is null) return null;

        // The new id replaces the old one, so later uploads go to this folder until it too is
        // missing or in the bin.
        _db.SetSetting("drive_folder_id_v1", id);
        return id;
    }

    /// <summary>
    /// Reads one top-level string field out of a JSON object, or null if it
    /// is not there or the text is not JSON.
    /// </summary>
    internal static string? Read(string json, string field)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // GetString throws if the field is there but is not a string. Only text that is not
            // JSON gives null.
            return doc.RootElement.TryGetProperty(field, out var v)
                ? v.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/*
 * Loads this device's id, invoice letter and role from settings into the static Current, storing a
 * new GUID id and letter "A" when either is missing. IssueLetter hands unused letters to other
 * devices from a comma-separated issued list. Until Load runs, Current is a host placeholder with
 * an empty id.
 */
using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>
///     This device's id, invoice letter and role, kept in the settings.
/// </summary>
public sealed record DeviceIdentity(string DeviceId, string Letter, DeviceRole Role)
{
    public static DeviceIdentity Current { get; private set; } = new(string.Empty, "A", DeviceRole.Host);

    public bool IsHost => Role == DeviceRole.Host;

    public static DeviceIdentity Load(AppDatabase db)
    {
        var id = db.GetSetting("device_id_v1");
        if (string.IsNullOrEmpty(id)) db.SetSetting("device_id_v1", id = Guid.NewGuid().ToString());
        var letter = db.GetSetting("device_letter_v1");
        if (string.IsNullOrEmpty(letter)) db.SetSetting("device_letter_v1", letter = "A");
        Current = new DeviceIdentity(id, letter,
            EnumText.Parse(db.GetSetting("device_role_v1"), DeviceRole.Host));
        return Current;
    }

    /// <summary>Issues the next unused device letter: B to Z, then "A" followed by a count.</summary>
    public static string IssueLetter(AppDatabase db)
    {
        // An unset list starts as "A", so A itself is never issued.
        var issued = (db.GetSetting("issued_letters_v1") ?? "A")
            .Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        for (var c = 'B'; c <= 'Z'; c++)
        {
            var letter = c.ToString();
            if (issued.Contains(letter)) continue;
            issued.Add(letter);
            db.SetSetting("issued_letters_v1", string.Join(',', issued));
            return letter;
        }
        // Once B to Z are taken the set holds 26 entries, so the first overflow letter is "A26",
        // then "A27".
        var beyond = $"A{issued.Count}";
        issued.Add(beyond);
        db.SetSetting("issued_letters_v1", string.Join(',', issued));
        return beyond;
    }

    public string InvoicePrefix => Letter + "-";
}

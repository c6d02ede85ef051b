using System;
using System.Text.Json.Serialization;

namespace IxroVio.Services.Activation;

/// <summary>
/// What a signed-in shop is allowed to do, as the server sees it.
///
/// A lapsed account keeps access to everything it has; the only thing
/// it loses is the ability to start a <em>new</em> bill, which is what
/// this type reports.
/// </summary>
public sealed record Entitlement(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("endsAt")] DateTime? EndsAt,
    [property: JsonPropertyName("daysLeft")] int? DaysLeft,
    [property: JsonPropertyName("message")] string? Message
)
{
    /// <summary>
    /// Handed to the session when the server cannot be asked — no
    /// network at startup, no configuration yet.
    ///
    /// Nobody has decided the account is lapsed, because nobody asked,
    /// so billing carries on.
    /// </summary>
    public static Entitlement Unknown =>
        new(false, "Unknown", null, null, null);

    /// <summary>The server answered and said no.</summary>
    public static Entitlement Ended(string why)
        => new(false, "Expired", null, 0, why);

    /// <summary>
    /// Status values are compared as exact, case-sensitive strings from the server; "trialing"
    /// would not count as a trial.
    /// </summary>
    public bool IsTrial => Status == "Trialing";

    /// <summary>The verdict's kind: a blank status is Empty, one this build does not know is Unknown.</summary>
    public AccessState Access => string.IsNullOrEmpty(Status) ? AccessState.Empty
        : Enum.TryParse<AccessState>(Status, out var access) ? access : AccessState.Unknown;

    /// <summary>
    /// Whether a NEW bill may be started: everything except an expired
    /// or cancelled plan may.
    /// </summary>
    public bool CanBill => Status switch
    {
        "Expired" => false,
        "Cancelled" => false,
        _ => true
    };

    /// <summary>
    /// One line for a permanent header, or null when there is nothing
    /// to say and the space should be left alone.
    /// </summary>
    public string? Warning => Status switch
    {
        "Expired" =>
            "Your plan has ended. You can still open everything you have — renew on valvidor.example to start billing again.",
        "Cancelled" =>
            "This plan has been stopped. You can still open everything you have — please contact us.",
        _ => null
    };

    /// <summary>Short phrase for the header's account pill.</summary>
    public string Summary => Status switch
    {
        "Trialing" when DaysLeft is > 0 => "Free trial · " + Days(DaysLeft.Value) + " left",
        "Trialing" => "Free trial · ends today",
        "Active" when DaysLeft is { } d => "Active · renews in " + Days(d),
        "Active" => "Active",
        "AwaitingPayment" => "Waiting for your payment",
        "Expired" => "Ended — renew on our website to carry on",
        "Cancelled" => "Stopped — please contact us",
        _ => "Signed in"
    };

    /// <summary>
    /// Only 1 is singular, so 0 reads "0 days". Summary routes a trial with zero or no days left to
    /// "ends today" rather than through here.
    /// </summary>
    private static string Days(int n) => n == 1 ? "1 day" : n + " days";
}

/// <summary>What the server returned when this till was attached.</summary>
public sealed record LoginResult(
    bool Ok,
    Entitlement Entitlement,
    string? Message,
    ShopSession? Shop = null);

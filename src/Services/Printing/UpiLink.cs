using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxroVio.Services.Printing;

/// <summary>
/// The payment link encoded in a bill's QR code. Printed with the bill,
/// so the customer can pay on their phone without the cashier reading
/// an amount out loud.
/// </summary>
public static class UpiLink
{
    /// <summary>
    /// Builds <c>upi://pay</c> for the VPA the shop registered.
    ///
    /// Returns null when there is no plausible VPA or nothing to pay —
    /// a wrong code is a worse outcome than no code at all.
    /// </summary>
    public static string? Build(string vpa, string? shopName, double amount, string? note = "")
    {
        var payee = (vpa ?? string.Empty).Trim();
        // No link is returned for zero, negative or NaN-free non-positive amounts, or for an
        // implausible VPA, so no QR is printed.
        if (!LooksValid(payee) || amount <= 0) return null;

        // F2 in the invariant culture always yields a point decimal, e.g. 250 becomes "250.00". It
        // needs no escaping.
        var money = amount.ToString("F2", CultureInfo.InvariantCulture);
        // The payee, name and note are escaped because an '&' or space in them would break the
        // query string.
        var parts = new List<string> { "pa=" + Uri.EscapeDataString(payee) };
        if (!string.IsNullOrWhiteSpace(shopName))
            parts.Add("pn=" + Uri.EscapeDataString(shopName.Trim()));
        parts.Add("am=" + money);
        parts.Add("cu=INR");
        if (!string.IsNullOrWhiteSpace(note))
            parts.Add("tn=" + Uri.EscapeDataString(note.Trim()));

        return "upi://pay?" + string.Join("&", parts);
    }

    public static bool LooksValid(string vpa)
    {
        vpa = (vpa ?? string.Empty).Trim();
        if (vpa.Length == 0 || vpa.Any(char.IsWhiteSpace)) return false;
        var bits = vpa.Split('@');
        // Exactly one '@', a non-empty handle and at least two characters after it. No whitespace
        // is allowed anywhere.
        return bits.Length == 2 && bits[0].Length > 0 && bits[1].Length >= 2;
    }
}

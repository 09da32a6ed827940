/*
 * Checks a plan-change quote from the service against a fixed local price table and builds its
 * confirmation text. Tier maps a list index to a tier id, and Offer supplies each tier's name and
 * annual price in cents. Parse reads and validates every field and returns the id, target, message
 * and expiry. Missing or mistyped fields surface as InvalidDataException.
 */
using System.Globalization;
using System.Text.Json;

namespace VelteTix.Viewer;

sealed record CloudPlanQuote(string QuoteId, string TargetPlan, string Confirmation, long ExpiresAt)
{
    /// <summary>
    /// Indexes 0 to 3 map to tiers in ascending size; any other index throws.
    /// </summary>
    internal static string Tier(int index) => index switch
    {
        0 => "pcs5",
        1 => "pcs10",
        2 => "pcs20",
        3 => "unlimited",
        _ => throw new ArgumentException("Choose a plan.")
    };

    /// <summary>
    /// Annual prices are in cents, so 2995 is shown by Money as US$29.95.
    /// </summary>
    static (string Name, int Annual) Offer(string tier) => tier switch
    {
        "pcs5" => ("5 computers", 2995),
        "pcs10" => ("10 computers", 3995),
        "pcs20" => ("20 computers", 4995),
        "unlimited" => ("unlimited computers", 9999),
        _ => throw new InvalidDataException("The service returned an unknown plan.")
    };
    /// <summary>
    /// Unlike Offer, an unknown tier passes through to localization unchanged instead of throwing.
    /// </summary>
    internal static string DisplayName(string tier) => VelteTix.Shared.Localization.UiText.T(tier switch
    {
        "pcs5" => "5 computers",
        "pcs10" => "10 computers",
        "pcs20" => "20 computers",
        "unlimited" => "unlimited computers",
        _ => tier
    });
    /// <summary>
    /// Decimal division keeps the cents, so 4995 gives 49.95 and "US$49.95"; invariant culture
    /// keeps the dot as separator.
    /// </summary>
    static string Money(long cents) => "US$" + (cents / 100M).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// now is in Unix milliseconds, matching expiresAt and effectiveAt.
    /// </summary>
    internal static CloudPlanQuote Parse(JsonElement value, string requestedPlan, long now)
    {
        // GetProperty throws KeyNotFoundException for a missing field, GetString and GetInt64
        // throw InvalidOperationException for a wrong JSON kind, and an out-of-range effective
        // time fails in FromUnixTimeMilliseconds. The filtered catch rewraps each of these.
        try
        {
            var id = value.GetProperty("quoteId").GetString() ?? "";
            var current = value.GetProperty("currentPlan").GetString() ?? "";
            var target = value.GetProperty("targetPlan").GetString() ?? "";
            var kind = value.GetProperty("kind").GetString() ?? "";
            var due = value.GetProperty("amountDue").GetInt64();
            var annual = value.GetProperty("annualAmount").GetInt64();
            var effective = value.GetProperty("effectiveAt").GetInt64();
            var expires = value.GetProperty("expiresAt").GetInt64();
            // Offer's own InvalidDataException for an unknown plan is not in the catch filter, so
            // it propagates with its own message.
            var currentOffer = Offer(current);
            var targetOffer = Offer(target);
            // Rejects the quote unless the id is a GUID, the target is the requested plan and not
            // the current one, and the currency is usd. The annual amount must equal the local
            // price, with 0 ≤ due ≤ annual. Expiry must fall within the next 10 minutes, and the
            // effective time between 10 minutes ago and 370 days ahead. Going from pcs5 (2995) to
            // pcs20 (4995) must be an "upgrade"; a downgrade must cost nothing and not take effect
            // in the past.
            if (!Guid.TryParse(id, out _) || target != requestedPlan || current == target ||
                value.GetProperty("currency").GetString() != "usd" ||
                annual != targetOffer.Annual || due < 0 || due > annual ||
                expires <= now || expires > now + 600_000 || effective < now - 600_000 ||
                effective > now + 370L * 24 * 60 * 60 * 1000 ||
                kind != (targetOffer.Annual > currentOffer.Annual ? "upgrade" : "downgrade") ||
                (kind == "downgrade" && (due != 0 || effective < now))) throw new InvalidDataException("The service returned an invalid plan quote. Refresh and try again.");
            // Upgrades apply after payment; downgrades show their effective time in local general
            // date format.
            var timing = kind == "upgrade" ? "After successful payment" : DateTimeOffset.FromUnixTimeMilliseconds(effective).ToLocalTime().ToString("g");
            var message = VelteTix.Shared.Localization.UiText.F("Change from {0} to {1}?\n\nDue now: {2}\nNew annual price: {3} / year\nEffective: {4}\n\n{5}\nSubscriptions renew until cancelled.",
                VelteTix.Shared.Localization.UiText.T(currentOffer.Name), VelteTix.Shared.Localization.UiText.T(targetOffer.Name), Money(due), Money(annual),
                VelteTix.Shared.Localization.UiText.T(timing), VelteTix.Shared.Localization.UiText.T(kind == "upgrade"
                    ? "Confirming attempts the quoted payment using your saved payment method. Complete any verification Stripe requests before access increases."
                    : "Your current plan continues until renewal. Revoke computers if needed to meet the new limit."));
            return new(id, target, message, expires);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException or ArgumentOutOfRangeException)
        { throw new InvalidDataException("The service returned an incomplete plan quote. Refresh and try again.", ex); }
    }
}

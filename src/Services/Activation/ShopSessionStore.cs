using System.Text.Json;
using IxroVio.Data;
using IxroVio.Services.Sync;

namespace IxroVio.Services.Activation
{
    /// <summary>
    /// The desktop's offline mirror of the signed in session, and the one place that
    /// reacts when the server changes membership.
    /// </summary>
    public static class ShopSessionStore
    {
        /// <summary>
        /// Stores the whole session first, so Read sees it even if a later step fails. Then the
        /// prefix, billing mode, cloud link, book owner and shop name follow from it.
        /// </summary>
        public static void Apply(AppDatabase db, ShopSession session)
        {
            // The saved JSON includes SyncKey, although Read never returns it.
            db.SetSetting(
                "desktop_shop_session_v1",
                JsonSerializer.Serialize(session));

            ApplyPrefix(db, session.MemberId, session.InvoicePrefix);

            // A blank mode leaves the stored one alone, so an older session without the field
            // keeps the install's current mode.
            if (!string.IsNullOrWhiteSpace(session.BillingMode))
            {
                db.SetSetting(
                    "billing_mode_v1",
                    session.BillingMode);
            }

            // Without a sync key the install stays offline and no connection is attempted.
            if (!string.IsNullOrWhiteSpace(session.SyncKey))
            {
                new CloudClient(db).Connect(
                    Origin("https://cloud.example/api/v1"),
                    session.SyncKey);
            }

            ClaimBooks(db, session.BooksOwnerKey);
            NameTheShop(db, session.ShopName);
        }

        /// <summary>
        /// A desktop installed on its own comes up calling itself "Lorrevan", and that
        /// name is printed on every bill exported from it. When the account being
        /// signed in to has a better one, take it, but never over a shop the user has
        /// already named themselves.
        /// </summary>
        private static void NameTheShop(AppDatabase db, string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var shops = new ShopRepository(db);
            // A shop the user has set up keeps its own name even when the account's name differs.
            if (shops.Get().IsSetUp)
            {
                return;
            }

            shops.Save(shops.Get() with { Name = name.Trim() });
        }

        /// <summary>
        /// Step this install back to what the session says it should be, and nothing
        /// more. Sales, stock, customers and the book already on the laptop are left
        /// untouched, because the laptop may have bills in it that the server has not
        /// been given yet.
        /// </summary>
        public static void ApplyRefresh(AppDatabase db, ShopSessionRefresh refresh)
        {
            // A refresh carries no HasBooks, so the value already stored is kept. With no readable
            // session it becomes false.
            var hasBooks = Read(db)?.HasBooks ?? false;

            db.SetSetting(
                "desktop_shop_session_v1",
                JsonSerializer.Serialize(
                    new ShopSession(
                        refresh.ShopId,
                        refresh.ShopName,
                        refresh.MemberId,
                        refresh.Role,
                        refresh.Permissions,
                        db.GetSetting("cloud_shop_key_v1") ?? string.Empty,
                        refresh.InvoicePrefix,
                        refresh.BooksOwnerKey,
                        hasBooks)));

            ApplyPrefix(db, refresh.MemberId, refresh.InvoicePrefix);
            ClaimBooks(db, refresh.BooksOwnerKey);
        }

        /// <summary>
        /// The prefix the install was minted with is only remembered while the owner
        /// printing on it is the person who set it. When the server hands this install
        /// to someone else, the number is put back down: it belongs to a shop, not to a
        /// laptop, so there must never be the chance of two members holding one.
        ///
        /// A null or empty value means this member has no prefix of their own. If the
        /// one on the laptop was set for someone else, it is dropped and the device's
        /// own letter is the one that will be on its next bill.
        /// </summary>
        private static void ApplyPrefix(AppDatabase db, Guid memberId, string? sent)
        {
            var member = memberId.ToString();
            var printedBy = db.GetSetting("desktop_invoice_prefix_owner_v1");
            var current = db.GetSetting("invoice_prefix_v1");

            if (!string.IsNullOrWhiteSpace(sent))
            {
                var next = sent.Trim();

                // The case-insensitive check means "inv-" over "INV-" neither rewrites the prefix
                // nor resumes the run.
                if (!string.Equals(next, current, StringComparison.OrdinalIgnoreCase))
                {
                    db.SetSetting("invoice_prefix_v1", next);

                    // The numbering is paused against the old prefix. Left alone it
                    // keeps waiting for it to come back, and the next bill would be
                    // refused for "continuing" a prefix nothing is using.
                    new SaleRepository(db, null).ResumeRunFor(next);
                }

                // The owner is recorded even when the prefix is unchanged, so the member who last
                // received it is the one who keeps it.
                db.SetSetting("desktop_invoice_prefix_owner_v1", member);
                return;
            }

            // With no owner recorded, or this member as the owner, the laptop keeps its prefix.
            if (string.IsNullOrWhiteSpace(printedBy) || printedBy == member)
            {
                return;
            }

            db.DeleteSetting("invoice_prefix_v1");
            db.DeleteSetting("desktop_invoice_prefix_owner_v1");

            // The fallback prefix is the device letter plus a dash, for example "B-", or "A-" when
            // no letter is stored.
            var letter = db.GetSetting("device_letter_v1") ?? "A";
            new SaleRepository(db, null).ResumeRunFor(letter + "-");
        }

        /// <summary>
        /// Read locally so the boot screen can gate itself before any network call.
        /// </summary>
        public static StoredSession? Read(AppDatabase db)
        {
            var raw = db.GetSetting("desktop_shop_session_v1");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                // Corrupt or unreadable JSON counts as no session, so the boot screen treats the
                // install as not signed in instead of crashing.
                var session = JsonSerializer.Deserialize<ShopSession>(raw);
                // An older record without a permissions list reads as no permissions, so Can stays
                // safe to call.
                return session is null
                    ? null
                    : new StoredSession(session.ShopId, session.ShopName, session.MemberId, session.Role, session.Permissions ?? Array.Empty<string>(), session.HasBooks);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static void Clear(AppDatabase db)
        {
            // Only the session is removed; prefix, owner, book owner, billing mode and shop name
            // stay as they were.
            db.DeleteSetting("desktop_shop_session_v1");
        }

        private static void ClaimBooks(AppDatabase db, string? booksOwnerKey)
        {
            if (!string.IsNullOrWhiteSpace(booksOwnerKey))
            {
                // A blank key never clears an existing owner; it only sets one.
                db.SetSetting("books_owner_v2", booksOwnerKey.Trim());
            }
        }

        internal static string Origin(string baseUrl)
            => Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
                ? uri.GetLeftPart(UriPartial.Authority)
                : baseUrl;
    }
}

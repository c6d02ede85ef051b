/*
 * Tests what the desktop may do under its stored plan and session. ActivationService.Current reads
 * the plan verdict stored as JSON under desktop_entitlement_v1 and turns it into an access state,
 * whether billing is allowed, an optional warning and a summary line. ShopSessionStore applies and
 * reads the signed-in session, whose Can answers permission checks from the role and the granted
 * list.
 */
using IxroVio.Data;
using IxroVio.Services.Activation;

namespace IxroVio.Tests;

public class PlanTests
{
    /// <summary>
    /// No verdict, broken JSON and an unknown status such as "Frozen" all fall back to Unknown and
    /// still allow billing. Only Expired and Cancelled stop billing; AwaitingPayment still bills
    /// although allowed is false. daysLeft 0 reads "ends today", and 1 reads "1 day" in the
    /// singular.
    /// </summary>
    [Theory]
    [InlineData(null, "Unknown", true, null, "Signed in")]
    [InlineData("{not json", "Unknown", true, null, "Signed in")]
    [InlineData("""{"allowed":true,"status":"Trialing","daysLeft":3}""", "Trialing", true, null, "Free trial · 3 days left")]
    [InlineData("""{"allowed":true,"status":"Trialing","daysLeft":0}""", "Trialing", true, null, "Free trial · ends today")]
    [InlineData("""{"allowed":true,"status":"Active","daysLeft":1}""", "Active", true, null, "Active · renews in 1 day")]
    [InlineData("""{"allowed":true,"status":"Active"}""", "Active", true, null, "Active")]
    [InlineData("""{"allowed":false,"status":"AwaitingPayment"}""", "AwaitingPayment", true, null, "Waiting for your payment")]
    [InlineData("""{"allowed":false,"status":"Expired","daysLeft":0}""", "Expired", false, "Your plan has ended", "Ended — renew on our website to carry on")]
    [InlineData("""{"allowed":false,"status":"Cancelled"}""", "Cancelled", false, "This plan has been stopped", "Stopped — please contact us")]
    [InlineData("""{"allowed":false,"status":"Frozen"}""", "Unknown", true, null, "Signed in")]
    public void The_stored_plan_verdict_decides_billing_the_warning_and_the_summary(
        string? stored, string access, bool canBill, string? warning, string summary)
    {
        using var shop = new TestDb();
        if (stored != null) shop.Db.SetSetting("desktop_entitlement_v1", stored);

        var plan = new ActivationService(shop.Db).Current();
        Assert.Equal((access, canBill, summary), (plan.Access.ToString(), plan.CanBill, plan.Summary));
        // A warning is checked only by its opening words.
        if (warning is null) Assert.Null(plan.Warning); else Assert.StartsWith(warning, plan.Warning);
    }

    [Fact]
    public void A_stored_session_grants_the_owner_everything_and_staff_only_their_list()
    {
        using var shop = new TestDb();
        Assert.Null(ShopSessionStore.Read(shop.Db));

        // A staff session may do only what is in its list. The plain string "Bill.Create" is not
        // granted, though Perm.BillCreate is.
        ShopSessionStore.Apply(shop.Db, new ShopSession(Guid.NewGuid(), "Lakshmi Stores", Guid.NewGuid(), "Cashier",
            [Perm.BillCreate, Perm.PartyView], "", "", "shop-1"));
        var staff = ShopSessionStore.Read(shop.Db)!;
        Assert.Equal((true, true, false, false), (staff.Can(Perm.BillCreate), staff.Can(Perm.PartyView),
            staff.Can(Perm.SettingsManage), staff.Can("Bill.Create")));
        // Applying a session also stores its shop name as the shop's name.
        Assert.Equal("Lakshmi Stores", new ShopRepository(shop.Db).Get().Name);

        // An Owner with an empty list is still granted everything, here StaffManage.
        ShopSessionStore.Apply(shop.Db, new ShopSession(Guid.NewGuid(), "Lakshmi Stores", Guid.NewGuid(), "Owner", [], "", "", "shop-1"));
        Assert.True(ShopSessionStore.Read(shop.Db)!.Can(Perm.StaffManage));
        // Stored JSON with only a role still reads as a session, but a Cashier without a list gets
        // no permissions.
        shop.Db.SetSetting("desktop_shop_session_v1", """{"role":"Cashier"}""");
        Assert.False(ShopSessionStore.Read(shop.Db)!.Can(Perm.BillCreate));
    }
}

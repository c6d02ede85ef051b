/*
 * Checks that a new file is stamped with the current data shape in SQLite's user_version and
 * passes UpgradeCheck, while a file with a higher stamp is refused with a message naming that
 * shape.
 */
using IxroVio.Data;

namespace IxroVio.Tests;

public class UpgradeCheckTests
{
    [Fact]
    public void A_file_of_this_shape_opens_and_one_stamped_by_a_newer_shape_is_refused()
    {
        using var shop = new TestDb();
        Assert.Equal(Build.Latest.Shape, Convert.ToInt32(shop.Db.Command("PRAGMA user_version").ExecuteScalar()));
        Assert.Null(new UpgradeCheck().Check(shop.Db));

        // Opening a newer file again keeps its stamp, so start-up still refuses it.
        shop.Db.Command($"PRAGMA user_version = {Build.Latest.Shape + 1}").ExecuteNonQuery();
        shop.Db.Dispose();
        using var newer = AppDatabase.Open(shop.Path);
        Assert.Contains($"data shape {Build.Latest.Shape + 1}", new UpgradeCheck().Check(newer));
    }
}

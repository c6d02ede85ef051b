/*
 * Checks the settings kept in the shop database: the single shop profile, product categories, the
 * hidden product fields, godowns, and BackupService's manual and daily backups with restore. Saved
 * text is trimmed, and category names match whatever their case. The backup tests show which
 * settings a restore takes from the file and which it keeps from this computer.
 */
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;

namespace IxroVio.Tests;

public class SettingsTests
{
    [Fact]
    public void The_shop_profile_is_one_row_saved_over_again()
    {
        using var shop = new TestDb();
        var profile = new ShopRepository(shop.Db);
        // A fresh database has no profile yet.
        Assert.False(profile.Get().IsSetUp);

        profile.Save(new Shop(0, "Lakshmi Stores ", " Lakshmi", "98450", "", "MG Road", "27AAAPL1234C1Z5"));
        // The second save replaces the first: fields are trimmed and a blank GSTIN is stored as
        // null.
        profile.Save(new Shop(0, "Lakshmi General", "Lakshmi", "98450", "", "MG Road ", "  "));

        var saved = profile.Get();
        Assert.Equal(new Shop(saved.Id, "Lakshmi General", "Lakshmi", "98450", "", "MG Road", null), saved);
        // Saving again still leaves one row.
        Assert.Equal(1L, shop.Db.Command("SELECT COUNT(*) FROM business").ExecuteScalar());
    }

    [Fact]
    public void Categories_are_added_once_whatever_the_case_and_an_archived_one_comes_back()
    {
        using var shop = new TestDb();
        var products = new ProductRepository(shop.Db);
        var snacks = products.CreateCategory(" Snacks ");
        // "snacks" and "DAIRY" match names already added, so they add nothing.
        foreach (var line in "Dairy\nsnacks\nRice\nDAIRY".Split('\n')) products.CreateCategory(line);
        // The first spelling is kept, in the order added.
        Assert.Equal(["Snacks", "Dairy", "Rice"], products.ListCategories().Select(c => c.Name));

        products.ArchiveCategory(snacks);
        Assert.Equal(["Dairy", "Rice"], products.ListCategories().Select(c => c.Name));
        // Creating an archived name again, in any case, brings back the same category.
        Assert.Equal(snacks, products.CreateCategory("SNACKS"));
        Assert.Equal(3, products.ListCategories().Count);
        Assert.Throws<ArgumentException>(() => products.CreateCategory("  "));
    }

    [Fact]
    public void Hidden_product_fields_are_saved_one_toggle_at_a_time()
    {
        using var shop = new TestDb();
        // Each toggle reads the stored list, changes one field and saves, so the toggles add up.
        HiddenProductFields.Read(shop.Db).WithField(ProductField.Mrp, false).Save(shop.Db);
        HiddenProductFields.Read(shop.Db).WithField(ProductField.Hsn, false).Save(shop.Db);
        HiddenProductFields.Read(shop.Db).WithField(ProductField.Mrp, true).Save(shop.Db);

        var hidden = HiddenProductFields.Read(shop.Db);
        // Hiding and then showing MRP leaves only HSN stored.
        Assert.Equal(("hsn", true, true), (shop.Db.GetSetting("hidden_product_fields_v1"), hidden.Hides(ProductField.Hsn), hidden.Shows(ProductField.Mrp)));
        // Parse trims, drops blanks and unknown names, removes repeats of any case, and stores the
        // rest sorted.
        Assert.Equal("mrp,rack", HiddenProductFields.Parse(" rack,,bogus,mrp,MRP,rack").Stored);
    }

    [Fact]
    public void Godowns_are_switched_on_added_and_archived()
    {
        using var shop = new TestDb();
        var godowns = new GodownRepository(shop.Db);
        // Turns the godown feature on before godowns are added.
        shop.Db.SetFlag("desktop_godown_enabled_v1", true);
        var back = godowns.Create(" Back room ");
        godowns.Create("annexe");

        // The list sorts regardless of case, so "annexe" comes before "Back room".
        Assert.Equal(["annexe", "Back room"], godowns.ListActive().Select(g => g.Name));
        godowns.Archive(back, true);
        Assert.Equal(["annexe"], godowns.ListActive().Select(g => g.Name));
        // An archived godown still shows in All, marked as archived.
        Assert.True(godowns.All().Single(g => g.Id == back).IsArchived);
    }

    [Fact]
    public void A_backup_file_is_saved_checked_and_restored_keeping_this_computers_own_settings()
    {
        using var shop = new TestDb();
        var parties = new PartyRepository(shop.Db);
        parties.Create("Before");
        // Set before the backup and removed after it, to see which copy a restore keeps.
        shop.Db.SetSetting("cloud_base_url_v1", "https://cloud.example");
        var backups = new BackupService(shop.Db);
        var file = Path.Combine(shop.Folder, backups.SuggestedName);
        var device = shop.Db.GetSetting("device_id_v1");

        Assert.Null(backups.LastBackup);
        Assert.Null(backups.Export(file));
        // Export stamps the time of the last manual backup.
        Assert.Equal(DateTime.Now, backups.LastBackup!.Value, TimeSpan.FromMinutes(1));
        parties.Create("After");
        shop.Db.DeleteSetting("cloud_base_url_v1");
        // Changed only after the backup.
        shop.Db.SetSetting("invoice_prefix_v1", "B-");
        var notOurs = Path.Combine(shop.Folder, "notes.db");
        // A plain text file, to show that Inspect and Restore turn away a file that is not a
        // database.
        File.WriteAllText(notOurs, "shopping list");

        Assert.Null(BackupService.Inspect(file));
        Assert.StartsWith("That file could not be opened", BackupService.Inspect(notOurs));
        Assert.Equal("That file could not be opened", BackupService.Restore(notOurs, shop.Path)?[..29]);
        // The database is closed before its file is replaced.
        shop.Db.Dispose();
        Assert.Null(BackupService.Restore(file, shop.Path));

        using var restored = AppDatabase.Open(shop.Path);
        // The restore brings the parties back as they were at the backup.
        Assert.Equal(["Before"], new PartyRepository(restored).All().Select(p => p.Name));
        // Device id and invoice prefix come from the replaced file, and the cloud address deleted
        // after the backup stays gone, so these are kept from this computer.
        Assert.Equal((device, "B-", null), (restored.GetSetting("device_id_v1"), restored.GetSetting("invoice_prefix_v1"),
            restored.GetSetting("cloud_base_url_v1")));
        // The replaced file is kept beside it under a "replaced" name.
        Assert.Single(Directory.GetFiles(shop.Folder, "shop.db.replaced-*"));
    }

    [Fact]
    public void The_daily_backup_runs_once_a_day_tries_again_after_a_failure_and_keeps_the_last_three()
    {
        using var shop = new TestDb();
        var backups = new BackupService(shop.Db);
        var folder = Path.Combine(shop.Folder, "backups");
        var day = new DateTime(2026, 5, 1, 9, 0, 0);

        // Pointing at the shop file instead of a folder gives null, and the same day's run on the
        // next line still goes ahead.
        Assert.Null(backups.RunDailyBackup(day, shop.Path));
        // Each new day writes a file named for its date and returns its path.
        for (var i = 0; i < 4; i++) Assert.EndsWith($"valvidor-2026-05-0{i + 1}.db", backups.RunDailyBackup(day.AddDays(i), folder));
        // A second run on the same day returns null.
        Assert.Null(backups.RunDailyBackup(day.AddDays(3).AddHours(8), folder));
        // Only the three latest are kept, listed newest first.
        Assert.Equal(["valvidor-2026-05-04.db", "valvidor-2026-05-03.db", "valvidor-2026-05-02.db"],
            BackupService.BackupsIn(folder).Select(Path.GetFileName));
        Assert.Null(BackupService.Inspect(BackupService.BackupsIn(folder)[0]));
        // Daily runs leave the manual LastBackup unset.
        Assert.Null(backups.LastBackup);

        shop.Db.SetFlag("auto_backup_v1", false);
        // With automatic backup switched off, a new day writes nothing.
        Assert.Null(backups.RunDailyBackup(day.AddDays(4), folder));
        Assert.Equal(3, BackupService.BackupsIn(folder).Count);
    }
}

/*
 * Names the string keys under which the app's settings are read and written, gathered as constants
 * so every caller uses the same spelling; it also defines the two-value TaxMode enum. Each key is
 * a distinct string ending in a version suffix, and the C# compiler copies const values into the
 * code that uses them.
 */
namespace IxroVio.Data;

/// <summary>
/// Editing a string turns it into a different key: anything already saved under the old spelling is
/// no longer reached through the constant, and callers built against the old value keep using it
/// until they are recompiled.
/// </summary>
public static class SettingKeys
{
    public const string Mode = "mode_v1";
    public const string SetupDone = "setup_done_v1";
    public const string DefaultUnitId = "default_unit_id_v1";
    public const string EnabledUnitIds = "enabled_unit_ids_v1";
    public const string NextItemNo = "next_item_no_v1";
    public const string InvoicePrefix = "invoice_prefix_v1";
    public const string NextInvoiceNo = "next_invoice_no_v1";
    public const string BillingMode = "billing_mode_v1";
    public const string ServerNumberPrefix = "server_number_prefix_v1";
    public const string BillingDeviceCount = "billing_device_count_v1";
    public const string CurrentStore = "current_store_v1";
    /// <summary>
    /// The stored string does not always follow the constant's name: fourteen keys here carry a
    /// desktop_ prefix, for example InvoicePrefixOwner maps to desktop_invoice_prefix_owner_v1, so
    /// search by the string value rather than the name.
    /// </summary>
    public const string InvoicePrefixOwner = "desktop_invoice_prefix_owner_v1";
    public const string ShopSession = "desktop_shop_session_v1";
    public const string PrinterWidth = "printer_width_v1";
    public const string PrinterName = "desktop_printer_name_v1";
    public const string PrintAfterSaving = "desktop_print_after_saving_v1";
    public const string BillFooterLine = "bill_footer_line_v1";
    public const string StaffModeOn = "staff_mode_on_v1";
    public const string PricingMode = "pricing_mode_v1";
    public const string RoundOff = "desktop_round_off_v1";
    public const string Edition = "edition_v1";
    public const string DeviceId = "device_id_v1";
    public const string DeviceRole = "device_role_v1";
    public const string DeviceLetter = "device_letter_v1";
    public const string ServerAddress = "server_address_v1";
    public const string PairingSecret = "pairing_secret_v1";
    public const string LastPulledAt = "last_pulled_at_v1";
    public const string LastPushedAt = "last_pushed_at_v1";
    public const string IssuedLetters = "issued_letters_v1";
    public const string Entitlement = "desktop_entitlement_v1";
    public const string LastCheckedAt = "desktop_last_checked_at_v1";
    public const string SignedInEmail = "desktop_signed_in_email_v1";
    public const string UpiId = "upi_id_v1";
    public const string BatchTracking = "batch_tracking_v1";
    public const string TaxOn = "tax_on_v1";
    public const string TaxMode = "tax_mode_v1";
    public const string TaxDefaultRatePct = "tax_default_rate_pct_v1";
    public const string TaxRateOptions = "desktop_tax_rate_options_v1";
    public const string BooksOwner = "books_owner_v1";
    /// <summary>
    /// BooksOwner and BooksOwnerKey differ only in their suffix, books_owner_v1 versus
    /// books_owner_v2; they are two separate keys, and a value written under one is not seen
    /// through the other.
    /// </summary>
    public const string BooksOwnerKey = "books_owner_v2";
    public const string CloudBaseUrl = "cloud_base_url_v1";
    public const string CloudShopKey = "cloud_shop_key_v1";
    public const string LastBackupAt = "last_backup_at_v1";
    public const string ShopCloudTarget = "shop_cloud_target_v1";
    public const string FirebaseApiKey = "firebase_api_key_v1";
    public const string FirebaseBucket = "firebase_bucket_v1";
    public const string DriveRefreshToken = "drive_refresh_token_v1";
    public const string DriveFolderId = "drive_folder_id_v1";
    public const string DriveAccount = "drive_account_v1";
    public const string LastShopCloudAt = "last_shop_cloud_at_v1";
    public const string AutoBackup = "auto_backup_v1";
    public const string LastAutoBackupOn = "last_auto_backup_on_v1";
    public const string GodownEnabled = "desktop_godown_enabled_v1";
    public const string HiddenProductFields = "hidden_product_fields_v1";
    public const string QuickPicksEnabled = "desktop_quick_picks_enabled_v1";
    public const string QuickAddItemEnabled = "desktop_quick_add_item_enabled_v1";
    public const string QuickAddCustomerEnabled = "desktop_quick_add_customer_enabled_v1";
    public const string SaveOptionsMenuEnabled = "desktop_save_options_menu_enabled_v1";
}

/// <summary>
/// The members carry explicit numbers, Exclusive 0 and Inclusive 1, so reordering or inserting
/// members leaves these two numbers unchanged.
/// </summary>
public enum TaxMode
{
    Exclusive = 0,
    Inclusive = 1,
}

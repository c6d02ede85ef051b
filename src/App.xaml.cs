using System.IO;
using System.Windows;
using IxroVio.Data;
using IxroVio.Services;
using IxroVio.Services.Activation;
using IxroVio.Services.Sync;

namespace IxroVio;

public partial class App : System.Windows.Application
{
    public static AppDatabase Db { get; private set; } = null!;

    /// <summary>
    /// Who has signed in at this shop right now, and which screens they may open.
    /// While no one is known, every permission is granted.
    /// </summary>
    public static StoredSession? Session { get; set; }

    /// <summary>
    /// A null session means nobody has signed in yet, so every permission check passes until a
    /// session is read.
    /// </summary>
    public static bool Can(string permission) => Session?.Can(permission) ?? true;

    /// <summary>
    /// Whether this ACCOUNT may bill — one switch per customer, deciding whether
    /// the BILLING BUTTONS appear. Refreshed on each start; the safe default is
    /// true so a missed update never locks a paying customer out.
    /// </summary>
    public static bool CanBill { get; set; } = true;

    private static CloudSyncScheduler? _sync;

    public static CloudSyncScheduler Sync =>
        _sync ??= new CloudSyncScheduler(Db);

    private static CloudClient? _cloud;

    public static CloudClient Cloud => _cloud ??= new CloudClient(Db);

    /// <summary>The LAN hub phones pair and sync with, while this device is the shop's host.</summary>
    public static LanHost? Lan { get; private set; }

    /// <summary>
    /// Switch to another shop's database at run time. The session is read from
    /// the new shop, and the old shop's sync and cloud client are stopped and
    /// started fresh on next use.
    /// </summary>
    internal static void UseDatabase(AppDatabase db)
    {
        Db = db;
        Session = ShopSessionStore.Read(db);

        // Sync and Cloud are built on first use from whatever Db is current then; clearing them
        // makes the next use bind to the new shop instead of the old one.
        _sync?.Dispose();
        _sync = null;
        _cloud?.Dispose();
        _cloud = null;
    }

    /// <summary>
    /// Where a crash is written down — one plain file that each crash is added
    /// to, readable by anyone with Notepad.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valvidor", "last-error.log");

    public static void Log(string what, Exception? error = null)
    {
        try
        {
            // The folder is created on every call, so the first crash on a fresh machine is still
            // recorded.
            new FileInfo(LogPath).Directory?.Create();
            File.AppendAllText(LogPath,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {what}" + Environment.NewLine +
                error + Environment.NewLine + Environment.NewLine);
        }
        catch (IOException) { /* recording a failure must never be the failure */ }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // One screen of buttons and a grid needs no GPU compositing; software
        // rendering works on every machine.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;

        // An error that escapes an event handler kills the process; write it
        // down first and tell the user where.
        DispatcherUnhandledException += (_, args) =>
        {
            // Handled is left false, so the process still closes once the box is dismissed, as the
            // message says.
            Log("Unhandled on the UI thread", args.Exception);
            System.Windows.MessageBox.Show(
                "Something went wrong and Valvidor has to close." + Environment.NewLine + Environment.NewLine +
                "The details are in:" + Environment.NewLine + LogPath,
                "Valvidor", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // This covers errors from threads other than the UI thread. A thrown object that is not an
        // Exception is logged with no details.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log("Unhandled", args.ExceptionObject as Exception);

        Db = AppDatabase.Open();
        DeviceIdentity.Load(Db);
        Seed.EnsureBasics(Db);

        // Whatever shape the last version of this database was, say so plainly
        // rather than run it against one it was never written for.
        var incompatibleWith = new UpgradeCheck().Check(Db);
        // The check runs before the ledger migration and the backup, so a refused database is
        // neither migrated nor backed up.
        if (incompatibleWith != null)
        {
            Services.Upgrade.RefuseWindow.Show(incompatibleWith, Build.Latest.VersionText);
            Shutdown();
            return;
        }

        new PostingService(Db).MigrateLegacyLedger();

        // Once today's dated backup file exists, it is also copied off to the
        // cloud in the background, on this thread as all other database work is;
        // a failure there only logs.
        if (new BackupService(Db).RunDailyBackup() != null)
            Dispatcher.InvokeAsync(async () =>
            {
                var (ok, note) = await new ShopCloudBackup(Db).UploadAsync();
                if (!ok) Log($"Shop cloud backup: {note}");
            });

        new ActivationService(Db).AdoptOwnerFromLastSignIn();
        CanBill = new ActivationService(Db).Current().CanBill;
        Session = ShopSessionStore.Read(Db);
        // Only the host device runs a LAN hub; on other devices Lan stays null.
        if (DeviceIdentity.Current.IsHost) (Lan = new LanHost(Db)).Start();

        MainWindow = new ActivationService(Db).IsSignedIn
            ? FirstScreen()
            : new SignInWindow();
        MainWindow.Show();
    }

    internal static Window FirstScreen() => new ShopRepository(Db).Get().IsSetUp
        ? new MainWindow()
        : new SetupWindow();

    protected override void OnExit(ExitEventArgs e)
    {
        // The hub is disposed before the database it was given.
        Lan?.Dispose();
        Db.Dispose();
        base.OnExit(e);
    }
}

using System.Windows.Threading;
using IxroVio.Data;

namespace IxroVio.Services.Sync;

/// <summary>
/// Pushes the shop up while the app is open. Changes travel shortly after each
/// bill instead of waiting for Settings to be opened; the 5-minute timer catches
/// whatever a quiet moment in the shop missed.
///
/// It only runs once this computer is joined to a cloud shop — until someone
/// sets the pairing up, there is nothing to push to and no request is made.
/// </summary>
public sealed class CloudSyncScheduler : IDisposable
{
    private readonly AppDatabase _db;
    private readonly DispatcherTimer _timer;
    private CloudClient? _cloud;
    private bool _running;
    private bool _disposed;

    public CloudSyncScheduler(AppDatabase db)
    {
        _db = db;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // RunAsync swallows every exception, so this async tick handler never throws on the
        // dispatcher.
        _timer.Tick += async (_, _) => await RunAsync();
    }

    /// <summary>
    /// True while a sync or other exclusive work is using the single database
    /// connection — callers must refuse to start their own database work until
    /// this clears.
    /// </summary>
    public bool Busy => _running;

    public void Start()
    {
        if (_disposed) return;
        // Start after a Disconnect halts the timer as well.
        if (!Connected())
        {
            _timer.Stop();
            return;
        }
        if (!_timer.IsEnabled) _timer.Start();
        // One pass at once instead of waiting out the first five minutes.
        _ = RunAsync();
    }

    // Never overlaps with itself: a quiet retry is skipped rather than queued.
    public void Nudge()
    {
        if (_disposed || _running || !Connected()) return;
        _ = RunAsync();
    }

    /// <summary>
    /// Runs work while holding the same one-at-a-time lock as sync — the same
    /// rule Nudge and RunAsync's own passes already follow. The database is one
    /// shared connection, not safe to use from two tasks at once. While busy it gives ifBusy,
    /// or null when none is passed.
    /// </summary>
    public async Task<T> ExclusiveAsync<T>(Func<CloudClient, Task<T>> what, T ifBusy = default!)
    {
        // When busy it returns ifBusy straight away without running the work or waiting for it.
        if (_disposed || _running) return ifBusy;
        _running = true;
        try
        {
            return await what(Client());
        }
        finally
        {
            _running = false;
        }
    }

    public void Stop() => _timer.Stop();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _cloud?.Dispose();
        _cloud = null;
    }

    private async Task RunAsync()
    {
        // No await falls between this check and the set below, so a second caller cannot slip in
        // between them.
        if (_running) return;
        _running = true;
        try
        {
            await Client().SyncAsync();
        }
        catch
        {
            // Offline and HTTP errors are normal and already reported by the client.
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>
    /// Created once, reused by every pass, and disposed with the scheduler.
    /// </summary>
    private CloudClient Client() => _cloud ??= new CloudClient(_db);

    private bool Connected() => Client().IsConnected;
}

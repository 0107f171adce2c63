using AutoIngest.Core;

namespace AutoIngest.Engine;

/// <summary>
/// Background polling loop:
///  - registered device  -> import silently (resume where left off)
///  - unknown source     -> ask the UI for a decision
/// A per-session "handled" set prevents re-imports while a card stays connected.
/// </summary>
public class ImportCoordinator : IDisposable
{
    /// <summary>
    /// Also sets how often retention scheduling is checked, since both run in the same loop.
    /// </summary>
    private const int CHECK_INTERVAL_MS = 4000;

    private readonly DeviceImporter _importer;
    private readonly DeviceRegistry _registry;
    private readonly List<IDeviceSource> _sources;
    private readonly AppConfig _config;

    private Thread? _thread;
    private volatile bool _running;
    private volatile bool _importing;
    private readonly HashSet<string> _handledThisSession = new();
    private readonly HashSet<string> _ignoredThisSession = new();
    private readonly object _lock = new();

    // Resolves an unknown source. Called on the background thread; the UI is
    // responsible for marshalling to its own thread if needed.
    public event Func<DeviceIdentity, UnknownDeviceResolution>? ResolveUnknownDevice;

    public event Action<string, string>? DriveFound;      // device id, display name
    public event Action<int, int, string>? ImportProgress;// current, total, file name
    public event Action<int, int, string, string>? ImportDone; // moved, converted, size, folder
    public event Action<string>? ImportError;
    public event Action<string, string>? LogMessage;       // message, color

    private static readonly TimeSpan RETENTION_INTERVAL = TimeSpan.FromHours(24);
    private static readonly TimeSpan RETENTION_STARTUP_DELAY = TimeSpan.FromSeconds(30);
    private DateTime _startTime = DateTime.UtcNow;
    private DateTime _lastSweep = DateTime.MinValue;

    /// <summary>
    /// Fires after a retention sweep completes. Args: deleted file count, freed
    /// bytes. Only fires when retention is enabled and the sweep ran.
    /// </summary>
    public event Action<int, long>? RetentionSweepDone;

    public ImportCoordinator(DeviceImporter importer, DeviceRegistry registry,
        AppConfig config, IEnumerable<IDeviceSource> sources)
    {
        _importer = importer;
        _registry = registry;
        _config = config;
        _sources = sources.ToList();

        // Re-raise the importer's events so the UI subscribes only to the coordinator.
        _importer.DriveFound += (m, c) => DriveFound?.Invoke(m, c);
        _importer.ImportProgress += (d, t, dev) => ImportProgress?.Invoke(d, t, dev);
        _importer.ImportError += m => ImportError?.Invoke(m);
        _importer.LogMessage += (m, c) => LogMessage?.Invoke(m, c);
    }

    // Tracks whether the NTFS "access/read time" feature is on system-wide,
    // so we can decide which date to use for retention. Read once at start.
    private bool _accessTimeTrackingEnabled = false;

    public bool IsAccessTimeTrackingEnabled => _accessTimeTrackingEnabled;

    public void Start()
    {
        _running = true;
        _startTime = DateTime.UtcNow;

        try
        {
            _accessTimeTrackingEnabled = AccessTimeTracker.IsEnabled();
        }
        catch
        {
            // If the setting cannot be read, retention falls back to the import date.
            _accessTimeTrackingEnabled = false;
        }

        _thread = new Thread(RunLoop) { IsBackground = true };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // Wait at most 5 seconds. A poll in progress may still be running after Stop returns. The
        // thread is a background thread, so it does not keep the process alive.
        _thread?.Join(5000);
    }

    /// <summary>Forget the in-memory "already handled" set so a still-connected
    /// drive gets treated as fresh. Without this, a drive that was just imported
    /// once would be silently skipped by the per-session memory until
    /// unplug/replug.</summary>
    public void ResetMemory()
    {
        // Clears both sets under the same lock the poll uses, so a reset cannot interleave with a
        // pass over the devices.
        lock (_lock)
        {
            _handledThisSession.Clear();
            _ignoredThisSession.Clear();
        }
    }

    /// <summary>All currently-connected devices from every source.</summary>
    public List<DeviceIdentity> GetCurrentlyConnected()
    {
        var all = new List<DeviceIdentity>();
        foreach (var source in _sources)
        {
            // One failing source is logged and skipped, so devices from the other sources are
            // still reported.
            try { all.AddRange(source.GetConnectedDevices()); }
            catch (Exception ex) { LogMessage?.Invoke($"{source.SourceName} scan failed: {ex.Message}", "#f85149"); }
        }
        return all;
    }

    /// <summary>Fires a retention sweep right now (button-triggered). Returns
    /// the count and freed-bytes of what was deleted.</summary>
    public (int deleted, long freed) RunRetentionSweepNow()
    {
        return DoRetentionSweep(forceLog: true);
    }

    private (int deleted, long freed) DoRetentionSweep(bool forceLog)
    {
        if (!_config.RetentionEnabled)
        {
            if (forceLog) LogMessage?.Invoke("Retention is off — sweep skipped.", "#8b949e");
            return (0, 0);
        }
        var root = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var days = _config.RetentionDays;
        // Read once per sweep. The flag is set only in Start, and a failed check counts as off,
        // which selects the import date.
        var useAccessTime = _accessTimeTrackingEnabled;
        if (forceLog)
            LogMessage?.Invoke($"Retention sweep starting (>{days} days, {(useAccessTime ? "access time" : "import date")}): {root}", "#d29922");
        try
        {
            // A scheduled sweep runs on a thread-pool task, so LogMessage and RetentionSweepDone
            // may fire from that thread as well as from the polling thread.
            var (deleted, freed) = FolderRetentionPolicy.Sweep(root, days, useAccessTime,
                (msg, color) => LogMessage?.Invoke(msg, color));
            RetentionSweepDone?.Invoke(deleted, freed);
            return (deleted, freed);
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke("Retention sweep failed: " + ex.Message, "#f85149");
            return (0, 0);
        }
    }

    private void RunLoop()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        LogMessage?.Invoke("Auto-import monitor active. Insert a registered SD card, USB drive, or phone.", "#58a6ff");
        LogMessage?.Invoke("Destination: " + root + "\\<today>\\", "#58a6ff");

        while (_running)
        {
            try { PollOnce(); }
            catch (Exception ex)
            {
                LogMessage?.Invoke(ex.Message, "#f85149");
                ImportError?.Invoke(ex.Message);
                // Clear the flag after a failed poll so the next poll is not skipped because of a
                // stale import state.
                _importing = false;
            }
            TryScheduleRetention();
            Thread.Sleep(CHECK_INTERVAL_MS);
        }
    }

    private void PollOnce()
    {
        var connected = GetCurrentlyConnected();
        var connectedIds = new HashSet<string>(connected.Select(d => d.Id));

        lock (_lock)
        {
            // While an import is marked in progress, the whole poll is skipped. The prune step
            // below is skipped too.
            if (_importing) return;

            foreach (var device in connected)
            {
                if (_handledThisSession.Contains(device.Id) || _ignoredThisSession.Contains(device.Id))
                    continue;
                // Start at most one import per poll. Any remaining unhandled devices wait for a
                // later pass.
                if (HandleDevice(device)) break;
            }

            // Drop handled ids whose device is no longer connected, so unplugging and reinserting
            // a card imports it again. The ignored set is not pruned, so a dismissed device stays
            // ignored until ResetMemory. ToList copies the ids first because a HashSet cannot be
            // changed while it is being enumerated.
            _handledThisSession.ExceptWith(
                _handledThisSession.Where(id => !connectedIds.Contains(id)).ToList());
        }
    }

    /// <summary>Returns true if an import was started for this device.</summary>
    private bool HandleDevice(DeviceIdentity device)
    {
        if (_registry.IsRegistered(device.Id))
        {
            // Mark the device handled before importing. A failed import is then not retried every
            // poll while the card stays connected.
            _handledThisSession.Add(device.Id);
            _importing = true;
            ImportDevice(device);
            return true;
        }

        // With prompting off, an unknown device is neither asked about nor imported. It stays
        // unhandled, so Settings lists it as connected and it can be registered there.
        if (!_config.PromptOnUnknown) return false;

        // With no subscriber, the result is Dismissed, so an unknown device is ignored for the
        // session instead of imported.
        var resolution = ResolveUnknownDevice?.Invoke(device) ?? UnknownDeviceResolution.Dismissed;
        switch (resolution)
        {
            case UnknownDeviceResolution.RegisterAndImport:
                // Register and save before importing. The device stays registered even if the
                // import throws.
                _registry.Register(device.Id, device.DisplayName, device.Kind);
                _registry.Save();
                _handledThisSession.Add(device.Id);
                _importing = true;
                ImportDevice(device);
                LogMessage?.Invoke($"Registered '{device.DisplayName}' ({device.Kind}).", "#3fb950");
                return true;
            case UnknownDeviceResolution.ImportOnce:
                _handledThisSession.Add(device.Id);
                _importing = true;
                ImportDevice(device);
                return true;
            default:
                _ignoredThisSession.Add(device.Id);
                LogMessage?.Invoke($"Ignoring '{device.DisplayName}' for this session.", "#8b949e");
                return false;
        }
    }

    private void TryScheduleRetention()
    {
        try
        {
            if (!_config.RetentionEnabled) return;
            var now = DateTime.UtcNow;
            var tooSoonToStart = (now - _startTime) < RETENTION_STARTUP_DELAY;
            // _lastSweep starts at MinValue, so the first sweep runs as soon as the startup delay
            // has passed, e.g. about 30 seconds after Start.
            var tooSoonToSweepAgain = (now - _lastSweep) < RETENTION_INTERVAL;
            // No scheduled sweep starts while an import is marked in progress.
            if (tooSoonToStart || tooSoonToSweepAgain || _importing) return;

            // Record the sweep time before launching the task. The next loop pass, about 4 seconds
            // later, then cannot start a second sweep.
            _lastSweep = now;
            // Run the sweep on a separate background task so it doesn't
            // hold up the next device-poll iteration.
            _ = Task.Run(() => DoRetentionSweep(forceLog: false));
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke("Retention scheduler error: " + ex.Message, "#f85149");
        }
    }

    /// <summary>
    /// The device's Photos is disposed whether the import succeeds or fails, if it implements
    /// IDisposable.
    /// </summary>
    private void ImportDevice(DeviceIdentity device)
    {
        try
        {
            var result = _importer.Import(device);
            // ImportDone is raised only when the device had photos.
            if (result.found > 0)
                ImportDone?.Invoke(result.moved, result.converted, result.size, result.destination);
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke($"Import failed for {device.DisplayName}: {ex.Message}", "#f85149");
            ImportError?.Invoke(ex.Message);
        }
        finally
        {
            _importing = false;
            (device.Photos as IDisposable)?.Dispose();
        }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}

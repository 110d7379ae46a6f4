/*
 * Watches Windows device enumeration for two RFCOMM service selectors and for paired Bluetooth
 * endpoints, and turns their changes into debounced transport.changed events. Start creates one
 * Registration per watcher, and each Registration reports filtered, deduplicated changes through
 * Queue. Queue keeps the latest reason per profile in the shared pending map and arms a one-shot
 * timer, whose callback FlushAsync drains the map and publishes one event per profile. Dispose
 * cancels the timer, drops pending work and disposes the registrations, and a Start after Dispose
 * returns at once.
 */
using System.Text.Json;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Continuum.Native;

internal sealed class BluetoothRecoveryMonitor : IDisposable
{
    /// <summary>
    /// Receives each event object; FlushAsync awaits it once per profile and swallows its
    /// exceptions.
    /// </summary>
    private readonly Func<object, Task> publish;
    private readonly object gate = new();
    private readonly List<Registration> registrations = new();
    /// <summary>
    /// Maps a profile to the latest unpublished reason, so a burst of changes collapses into one
    /// event per profile carrying the last reason.
    /// </summary>
    private readonly Dictionary<string, string> pending = new();
    private System.Threading.Timer? timer;
    private bool disposed;
    private bool started;

    public BluetoothRecoveryMonitor(Func<object, Task> publish)
    {
        this.publish = publish;
    }

    internal void Start()
    {
        lock (gate)
        {
            if (started || disposed)
            {
                return;
            }
            started = true;
            // The timer is created stopped, with infinite due time and period, so only Queue arms
            // it; the FlushAsync task is discarded, and publish failures are caught inside it.
            timer = new System.Threading.Timer(_ => _ = FlushAsync(), null, Timeout.Infinite, Timeout.Infinite);
        }
        // Each Add catches its own failures, so one unavailable watcher does not stop the others
        // from being added.
        Add("map", () => DeviceInformation.CreateWatcher(
            RfcommDeviceService.GetDeviceSelector(
                RfcommServiceId.FromUuid(MapMessageClient.MapMas)),
            Registration.Properties));
        Add("pbap", () => DeviceInformation.CreateWatcher(
            RfcommDeviceService.GetDeviceSelector(
                RfcommServiceId.FromUuid(PbapContactClient.PbapPse)),
            Registration.Properties));
        // Queue maps any change from this paired-device watcher onto both service profiles.
        Add("bluetooth", () => DeviceInformation.CreateWatcher(
            BluetoothDevice.GetDeviceSelectorFromPairingState(true),
            Registration.Properties,
            DeviceInformationKind.AssociationEndpoint));
    }

    /// <summary>
    /// The registration is built before the lock is taken, then disposed is checked again, so a
    /// Dispose that ran in between leaves no live watcher. An exception escaping construction or
    /// Start is recorded with its HResult, and the profile is left unwatched.
    /// </summary>
    private void Add(string profile, Func<DeviceWatcher> create)
    {
        try
        {
            var registration = new Registration(profile, create, Queue);
            lock (gate)
            {
                if (disposed)
                {
                    registration.Dispose();
                    return;
                }
                registrations.Add(registration);
                // Starting under the monitor lock keeps Dispose from taking its snapshot between
                // add and start. Registrations call Queue only after releasing their own lock, so
                // the two locks nest only monitor-first.
                registration.Start();
            }
        }
        catch (Exception exception)
        {
            TransportDiagnostics.Record(profile, "watcher", "unavailable", exception.HResult);
        }
    }

    /// <summary>
    /// Only the change from an empty to a non-empty map arms the timer, so the 600 ms window starts
    /// at the first change of a burst. For example, changes at 0, 200 and 500 ms are all flushed
    /// together at 600 ms.
    /// </summary>
    private void Queue(string profile, string reason)
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            var schedule = pending.Count == 0;
            if (profile == "bluetooth")
            {
                // Any Bluetooth-device change can alter either cached service
                // state.
                pending["map"] = reason;
                pending["pbap"] = reason;
            }
            else
            {
                pending[profile] = reason;
            }
            if (schedule)
            {
                timer?.Change(600, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Pending is copied and cleared under the lock, so changes that arrive during publication
    /// start a new batch and arm the timer again. Disposed is checked before each event because
    /// publish is awaited outside the lock.
    /// </summary>
    private async Task FlushAsync()
    {
        KeyValuePair<string, string>[] changes;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            changes = pending.ToArray();
            pending.Clear();
        }
        foreach (var change in changes)
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
            }
            var at = TransportDiagnostics.Changed();
            TransportDiagnostics.Record(change.Key, "device-change", change.Value);
            try
            {
                await publish(new
                {
                    @event = "transport.changed",
                    at,
                    reason = change.Value,
                    profile = change.Key,
                });
            }
            catch
            {
                // A failed publication does not undo the recorded transport change.
            }
        }
    }

    /// <summary>
    /// Setting disposed first makes Queue, FlushAsync and Add return at their checks. Registrations
    /// are copied and then disposed outside the lock, so their watcher Stop calls run without
    /// holding it.
    /// </summary>
    public void Dispose()
    {
        Registration[] values;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            timer?.Dispose();
            pending.Clear();
            values = registrations.ToArray();
            registrations.Clear();
        }
        foreach (var value in values)
        {
            value.Dispose();
        }
    }

    /// <summary>
    /// Owns the watcher lifecycle for one profile. It stores the watcher's devices, ignores events
    /// from replaced watchers by comparing sender, asks tracker whether a state change is worth
    /// reporting, and restarts the watcher 1.5 s after it stops or 5 s after it fails to start.
    /// </summary>
    private sealed class Registration : IDisposable
    {
        /// <summary>
        /// These extra properties are requested from every watcher, and State reads the same keys
        /// in the same order.
        /// </summary>
        internal static readonly string[] Properties =
        {
            "System.Devices.Aep.IsConnected",
            "System.Devices.Present",
            "System.Devices.Aep.IsPresent",
            "System.Devices.InterfaceEnabled",
        };

        private readonly string profile;
        private readonly Func<DeviceWatcher> create;
        private DeviceWatcher? watcher;
        private readonly System.Threading.Timer restartTimer;
        private readonly Action<string, string> changed;
        private bool disposed;
        private bool hasStarted;
        /// <summary>
        /// Set only when a watcher starts after an earlier one, so that restart's
        /// EnumerationCompleted reports one device-updated; the first start completes silently.
        /// </summary>
        private bool notifyEnumeration;
        private readonly object gate = new();
        // WinRT returns a fresh DeviceInformation instance for each event. Keep
        // the watcher's live object so Updated can mutate Properties in place.
        private readonly Dictionary<string, DeviceInformation> devices = new();
        private readonly TransportChangeTracker tracker = new();

        internal Registration(string profile, Func<DeviceWatcher> create, Action<string, string> changed)
        {
            this.profile = profile;
            this.create = create;
            this.changed = changed;
            restartTimer = new System.Threading.Timer(_ => Start(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Called from Add and from restartTimer. Nothing happens while the current watcher is
        /// started, enumerated or stopping. Otherwise the old watcher is unhooked and device and
        /// tracker state is reset before a new watcher is created, so the new enumeration is not
        /// compared against old state.
        /// </summary>
        internal void Start()
        {
            lock (gate)
            {
                if (disposed
                    || watcher?.Status is DeviceWatcherStatus.Started
                        or DeviceWatcherStatus.EnumerationCompleted
                        or DeviceWatcherStatus.Stopping)
                {
                    return;
                }
                Detach();
                devices.Clear();
                tracker.Reset();
                try
                {
                    watcher = create();
                    watcher.Added += Added;
                    watcher.Updated += Updated;
                    watcher.Removed += Removed;
                    watcher.EnumerationCompleted += Complete;
                    watcher.Stopped += Stopped;
                    notifyEnumeration = hasStarted;
                    watcher.Start();
                    TransportDiagnostics.Record(profile, "watcher", hasStarted ? "restarted" : "started");
                    hasStarted = true;
                }
                catch (Exception exception)
                {
                    // Handlers attached before a failing watcher.Start are removed, so the retry
                    // in 5 s builds a fresh watcher.
                    Detach();
                    TransportDiagnostics.Record(profile, "watcher", "unavailable", exception.HResult);
                    restartTimer.Change(5_000, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Callers hold gate. Once watcher is cleared, callbacks still queued from the old watcher
        /// fail their sender != watcher check.
        /// </summary>
        private void Detach()
        {
            if (watcher is null)
            {
                return;
            }
            watcher.Added -= Added;
            watcher.Updated -= Updated;
            watcher.Removed -= Removed;
            watcher.EnumerationCompleted -= Complete;
            watcher.Stopped -= Stopped;
            watcher = null;
        }

        /// <summary>
        /// Builds a fingerprint from the enabled flag and then each Properties key, rendered as
        /// true, false or unknown (missing or not a bool) and joined by '|'. An enabled device that
        /// reports only IsConnected = true gives enabled|true|unknown|unknown|unknown.
        /// </summary>
        private static string State(DeviceInformation device)
        {
            return string.Join('|', new[] { device.IsEnabled ? "enabled" : "disabled" }.Concat(
                Properties.Select(key => device.Properties.TryGetValue(key, out var value) && value is bool present
                    ? (present ? "true" : "false")
                    : "unknown")));
        }

        private void Added(DeviceWatcher sender, DeviceInformation device)
        {
            bool publish;
            lock (gate)
            {
                // The paired-device watcher keeps only names containing iPhone,
                // case-insensitively; filtered devices are never stored, so Updated drops their
                // later events too.
                if (disposed || sender != watcher ||
                    (profile == "bluetooth" && !device.Name.Contains(
                         "iPhone", StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                devices[device.Id] = device;
                publish = tracker.Observe(device.Id, State(device), "device-added");
            }
            if (publish)
            {
                changed(profile, "device-added");
            }
        }

        private void Updated(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            bool publish;
            lock (gate)
            {
                if (disposed || sender != watcher || !devices.TryGetValue(update.Id, out var device))
                {
                    return;
                }
                device.Update(update);
                publish = tracker.Observe(update.Id, State(device), "device-updated");
            }
            if (publish)
            {
                changed(profile, "device-updated");
            }
        }

        private void Removed(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            bool publish;
            lock (gate)
            {
                if (disposed || sender != watcher)
                {
                    return;
                }
                devices.Remove(update.Id);
                // Removal is filtered neither by name nor by presence in devices; the empty state
                // stands for a device that is gone.
                publish = tracker.Observe(update.Id, "", "device-removed");
            }
            if (publish)
            {
                changed(profile, "device-removed");
            }
        }

        /// <summary>
        /// A repeated completion does not report again because the flag is cleared here.
        /// </summary>
        private void Complete(DeviceWatcher sender, object _)
        {
            bool publish;
            lock (gate)
            {
                if (disposed || sender != watcher)
                {
                    return;
                }
                tracker.Complete();
                publish = notifyEnumeration;
                notifyEnumeration = false;
            }
            if (publish)
            {
                changed(profile, "device-updated");
            }
        }

        /// <summary>
        /// Only a stop of the current watcher schedules a restart. Dispose detaches before calling
        /// Stop, so its own stop never reaches this handler.
        /// </summary>
        private void Stopped(DeviceWatcher sender, object _)
        {
            lock (gate)
            {
                if (disposed || sender != watcher)
                {
                    return;
                }
                TransportDiagnostics.Record(profile, "watcher", "stopped");
                restartTimer.Change(1_500, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Disposed is set and the watcher detached under the lock, then Stop runs outside it, only
        /// from the Started or EnumerationCompleted state; any exception it raises is discarded.
        /// </summary>
        public void Dispose()
        {
            DeviceWatcher? current;
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                restartTimer.Dispose();
                devices.Clear();
                current = watcher;
                Detach();
            }
            try
            {
                if (current?.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
                {
                    current.Stop();
                }
            }
            catch
            {
            }
        }
    }
}

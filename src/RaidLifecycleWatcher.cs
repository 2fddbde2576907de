/*
 * Polls the newest session log folder every 1.5 seconds on a thread-pool timer and turns changes
 * in its parsed raids into RaidStarted and RaidEnded events. Each tick reparses the folder,
 * ignores menu-only entries, and compares the result with the previous snapshot keyed by
 * folder#index. The first tick after Start or after a folder switch reports only raids still open,
 * flagged as replays. The snapshot and the flags change under a lock, and events are raised after
 * it is released; Stop and a folder switch end any raids left unfinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EFT_FPS_PLZ
{
    public sealed class RaidLifecycleWatcher : IDisposable
    {
        private readonly Settings _settings;
        private readonly Action<string>? _log;
        private System.Threading.Timer? _timer;
        /// <summary>
        /// Holds the folder handled by the last tick; a case-insensitive mismatch counts as a
        /// folder switch.
        /// </summary>
        private string? _activeFolder;
        /// <summary>
        /// When set, the next comparison treats all raids it finds as known and reports only the
        /// open ones, as replays.
        /// </summary>
        private bool _firstTick;
        /// <summary>
        /// Tick reads this without the lock for a quick exit and checks it again under the lock
        /// before replacing state.
        /// </summary>
        private bool _running;

        private Dictionary<string, RaidEntry> _lastState =
            new Dictionary<string, RaidEntry>(StringComparer.OrdinalIgnoreCase);

        private readonly object _stateLock = new();

        /// <summary>
        /// The flag is true when the start was found already in progress on a first tick rather
        /// than seen as it happened.
        /// </summary>
        public event Action<RaidEntry, bool>? RaidStarted;
        public event Action<RaidEntry>?       RaidEnded;

        public RaidLifecycleWatcher(Settings settings, Action<string>? log = null)
        {
            _settings = settings;
            _log      = log;
        }

        public bool IsRunning => _running;

        public void Start()
        {
            // Stop first disposes any earlier timer and ends the raids it still tracked, so a
            // restart leaves only one timer.
            Stop();
            lock (_stateLock)
            {
                _firstTick   = true;
                _running     = true;
                _activeFolder = null;
                _lastState   = new Dictionary<string, RaidEntry>(StringComparer.OrdinalIgnoreCase);
            }
            _log?.Invoke("RaidLifecycle: watcher started");
            // The due time of 0 runs the first tick at once; later ticks follow every 1500 ms on
            // thread-pool threads.
            _timer = new System.Threading.Timer(_ => { Tick(); }, null, 0, 1500);
        }

        public void Stop()
        {
            bool wasRunning;
            List<RaidEntry> unfinished;
            lock (_stateLock)
            {
                wasRunning = _running;
                _running   = false;
                // Unfinished raids are collected under the lock and reported after it. When the
                // watcher was not running, nothing is reported, though the timer is still
                // disposed.
                unfinished = _lastState.Values
                    .Where(IsUnfinished)
                    .ToList();
                _lastState.Clear();
            }
            _timer?.Dispose();
            _timer = null;
            if (!wasRunning) return;

            foreach (var u in unfinished)
            {
                try { RaidEnded?.Invoke(u); }
                catch (Exception ex) { _log?.Invoke($"RaidLifecycle: stop-flush handler threw — {ex.Message}"); }
            }
        }

        private void Tick()
        {
            if (!_running) return;
#pragma warning disable CA1031 // never throw out of the timer callback
            try
            {
                var folder = FindActiveFolder();
                if (folder == null) return;

                if (!string.Equals(folder, _activeFolder, StringComparison.OrdinalIgnoreCase))
                {
                    _activeFolder = folder;
                    _log?.Invoke($"RaidLifecycle: active folder = {Path.GetFileName(folder)}");
                    // A new folder resets the baseline so its open raid is reported as a replayed
                    // start; raids left open in the old folder are ended first, as Stop does.
                    List<RaidEntry> unfinished;
                    lock (_stateLock)
                    {
                        unfinished = _lastState.Values
                            .Where(IsUnfinished)
                            .ToList();
                        _lastState = new Dictionary<string, RaidEntry>(StringComparer.OrdinalIgnoreCase); _firstTick = true;
                    }
                    foreach (var u in unfinished)
                    { try { RaidEnded?.Invoke(u); } catch (Exception ex) { _log?.Invoke($"RaidLifecycle: RaidEnded handler threw — {ex.Message}"); } }
                }

                // Parsing runs outside the lock, and menu-only entries never produce events.
                var current = RaidLogParser.ParseSession(folder).Where(r => !r.MenuOnly).ToList();

                var currentMap = new Dictionary<string, RaidEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in current)
                    currentMap[$"{r.SessionFolder}#{r.RaidIndex}"] = r;

                var starts = new List<(RaidEntry r, bool replay)>();
                var ends   = new List<RaidEntry>();

                lock (_stateLock)
                {
                    // Stop may have run while this tick parsed; its cleared state then stays cleared.
                    if (!_running) return;
                    bool first = _firstTick;
                    _firstTick = false;

                    foreach (var (key, entry) in currentMap)
                    {
                        if (!_lastState.TryGetValue(key, out var last))
                        {
                            // On a first tick, only raids that started and have no end are
                            // reported, as replays; finished raids silently become the baseline.
                            if (first)
                            {
                                if (entry.RaidStartUtc.HasValue && !entry.RaidEndUtc.HasValue)
                                    starts.Add((entry, true));
                            }
                            else
                            {
                                // A raid that first appears on a later tick is reported as
                                // started, and it is also ended in the same tick if it already has
                                // an explicit end.
                                if (entry.RaidStartUtc.HasValue) starts.Add((entry, false));
                                if (entry.RaidEndUtc.HasValue && entry.HasExplicitEnd) ends.Add(entry);
                            }
                            continue;
                        }

                        // A raid can end twice: once when an end time first appears, and again
                        // when HasExplicitEnd later turns true.
                        bool justStarted = last.RaidStartUtc == null && entry.RaidStartUtc != null;
                        bool justEnded   = (last.RaidEndUtc == null && entry.RaidEndUtc != null)
                                          || (entry.HasExplicitEnd && !last.HasExplicitEnd);

                        if (justStarted) starts.Add((entry, false));
                        if (justEnded)   ends.Add(entry);
                    }

                    // The new map becomes the baseline, so raids that disappear from the parse are
                    // dropped without an event.
                    _lastState = currentMap;
                }

                foreach (var (r, replay) in starts)
#pragma warning disable CA1031 // a user handler must not crash the timer loop or skip later events
                { try { RaidStarted?.Invoke(r, replay); } catch (Exception ex) { _log?.Invoke($"RaidLifecycle: RaidStarted handler threw — {ex.Message}"); } }
#pragma warning restore CA1031
                foreach (var r in ends)
#pragma warning disable CA1031 // a user handler must not crash the timer loop or skip later events
                { try { RaidEnded?.Invoke(r); } catch (Exception ex) { _log?.Invoke($"RaidLifecycle: RaidEnded handler threw — {ex.Message}"); } }
#pragma warning restore CA1031
            }
            catch (Exception ex) { _log?.Invoke($"RaidLifecycle: tick failed — {ex.Message}"); }
#pragma warning restore CA1031
        }

        /// <summary>A raid that started and has no explicit end yet; Stop and a folder change end it.</summary>
        private static bool IsUnfinished(RaidEntry r) =>
            r.RaidStartUtc.HasValue && (!r.RaidEndUtc.HasValue || !r.HasExplicitEnd);

        private string? FindActiveFolder()
        {
            // The roots come from the "EscapeFromTarkov" profile in the settings and are looked up
            // again on every tick.
            var roots  = EftLogManager.GetAllLogsFolders(_settings.GetProfile("EscapeFromTarkov"));
            return RaidHistoryCache.FindNewestSessionFolder(roots);
        }

        /// <summary>
        /// Because disposal goes through Stop, RaidEnded can fire during Dispose for raids still
        /// open.
        /// </summary>
        public void Dispose() => Stop();
    }
}

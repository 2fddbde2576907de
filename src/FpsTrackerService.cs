using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EFT_FPS_PLZ;

/// <summary>
/// Streaming PresentMon consumer that captures raw FPS samples (NOT 1 Hz aggregates)
/// via PresentMon.exe stdout, filtered to the PID supplied by the tracked-PID provider.
///
///   - -output_stdout makes PresentMon pipe one CSV row per present event
///   - raw FPS = 1000 / msBetweenPresents
///   - samples are held in memory between BeginRaidCapture and FinishRaidCapture
/// </summary>
public sealed class FpsTrackerService : IDisposable
{
    // ETW session name used for the PresentMon capture.
    private const string EtwSessionName = "EFT_FPS_PLZ_FpsTracker";

    private Process? _pmProcess;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    private readonly HardwareMetrics _hwMetrics;
    private readonly Action<string>? _log;
    private readonly Func<int> _trackedPidProvider;

    // Turned on by BeginRaidCapture() at raid start and off by FinishRaidCapture()
    // at raid end, so the buffers only hold samples from the current raid.
    private volatile bool _capturing;

    // True while the capture window belongs to a raid that started with degraded
    // process-tracking coverage. Passed along in the FinishRaidCapture payload.
    private bool _partialCoverage;

    // -------------------------------------------------------------------------
    // Raw FPS buffer — rows matching the tracked PID, collected during the
    // current raid's capture window.
    // -------------------------------------------------------------------------
    private readonly List<FpsSample> _fpsSamples = new(500_000);
    private readonly object _fpsLock = new();

    // -------------------------------------------------------------------------
    // GPU utilization buffer — 1 Hz samples of hwMetrics.GetGpuUsage() during raid.
    // -------------------------------------------------------------------------
    private readonly List<GpuSample> _gpuSamples = new(8_000);
    private readonly object _gpuLock = new();

    // -------------------------------------------------------------------------
    // Present-mode transition buffer — one entry per PresentMode state change
    // observed on the CSV stream.
    // -------------------------------------------------------------------------
    private readonly List<PresentModeSample> _modeSamples = new(16);
    private readonly object _modeLock = new();

    // Last distinct PresentMode seen while capturing, used to record only transitions.
    private PresentMonRunner.PresentMode _lastObservedMode = PresentMonRunner.PresentMode.Unknown;

    // Parsed from the PresentMon CSV header, -1 if not found
    private int _pidCol = -1;
    private int _msBetweenCol = -1;
    private int _modeCol = -1;
    private int _minColumns = 0;

    /// <summary>
    /// trackedPidProvider is called once per matching-candidate CSV row on the output thread;
    /// returning 0 means no process is tracked and rows are dropped.
    /// </summary>
    public FpsTrackerService(HardwareMetrics hwMetrics, Func<int> trackedPidProvider, Action<string>? log = null)
    {
        _hwMetrics = hwMetrics;
        _trackedPidProvider = trackedPidProvider;
        _log = log;
    }

    public bool IsRunning => _pmProcess != null && !_pmProcess.HasExited;
    /// <summary>True only while a raid is in progress — see BeginRaidCapture / FinishRaidCapture.</summary>
    public bool IsCapturing => _capturing;

    /// <summary>
    /// Start PresentMon with raw CSV streaming to stdout.
    /// Returns true on successful launch, false if PresentMon.exe not found or launch failed.
    /// </summary>
    public bool Start()
    {
        // Stop() also resets the header columns, so the first stdout line of the new PresentMon
        // process is parsed as the header again.
        Stop();
        ClearBuffers(); // no capture until BeginRaidCapture()
        _capturing = false;

        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var tool = Path.Combine(baseDir, "PresentMon.exe");
        if (!File.Exists(tool))
            tool = Path.Combine(baseDir, "Resources", "PresentMon", "PresentMon.exe");

        if (!File.Exists(tool))
        {
            _log?.Invoke("FpsTracker: PresentMon.exe not found");
            return false;
        }

        // Stopping a leftover session first means a crashed earlier run can't hold the session
        // name and block the new capture.
        PresentMonRunner.StopEtwSession(EtwSessionName);
        PresentMonRunner.StopSiblingSessionIfDead();

        var psi = new ProcessStartInfo(tool,
            $"-session_name {EtwSessionName} " +
            "-stop_existing_session " + // take over an existing session of the same name
            "-no_top " +
            "-output_stdout")            // route CSV rows to stdout
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            _pmProcess = new Process { StartInfo = psi, EnableRaisingEvents = true };
            _pmProcess.OutputDataReceived += (_, ev) =>
            {
                if (ev.Data != null)
                    OnPresentMonLine(ev.Data);
            };
            _pmProcess.ErrorDataReceived += (_, ev) =>
            {
                if (!string.IsNullOrWhiteSpace(ev.Data))
                    _log?.Invoke($"FpsTracker: PresentMon stderr: {ev.Data}");
            };
            _pmProcess.Exited += (s, _) =>
            {
                // Stop() nulls the field before killing the process, so a null here means the exit
                // was requested and needs no log entry.
                if (_pmProcess == null) return; // deliberate Stop()
                int code = -1;
                try { code = (s as Process)?.ExitCode ?? -1; } catch { }
                _log?.Invoke($"FpsTracker: PresentMon exited unexpectedly (code={code})");
            };

            if (!_pmProcess.Start()) { _pmProcess.Dispose(); _pmProcess = null; return false; }
            // Tethering right after Start() keeps PresentMon from outliving this app if it is
            // killed before Stop() runs.
            PresentMonRunner.TetherToKillOnCloseJob(_pmProcess); // die with us even on hard kill
            _pmProcess.BeginOutputReadLine();
            _pmProcess.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            _log?.Invoke("FpsTracker: PresentMon launch failed: " + ex.Message);
            try { _pmProcess?.Dispose(); } catch { }
            _pmProcess = null;
            return false;
        }

        _cts = new CancellationTokenSource();
        var token = _cts.Token; // taken now, so a later Stop() or Start() can't swap the field under the task

        // GPU utilization sampler — ~1 Hz; records samples only while capturing.
        _ = Task.Run(() => GpuSampleLoop(token));
        return true;
    }

    /// <summary>Stop PresentMon, cancel the sampling loop and release the process.
    /// Also clears _capturing in case a raid was still in progress.
    /// The sample buffers are left as they are.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        _capturing = false;
        if (_pmProcess != null)
        {
            var p = _pmProcess;
            // Clear the field before Kill() so the Exited handler, which can run on another
            // thread, sees null.
            _pmProcess = null; // let the Exited handler spot the deliberate teardown and stay quiet
            try { if (!p.HasExited) p.Kill(); } catch { }
            try { p.Dispose(); } catch { }
            _log?.Invoke("FpsTracker: PresentMon stopped");
        }
        // Re-parse the header on next Start() in case a new PresentMon version reordered columns.
        _pidCol = _msBetweenCol = _modeCol = -1;
        _minColumns = 0;
    }

    /// <summary>Open the capture window for the raid that's starting.
    /// Clears any previously buffered samples so FinishRaidCapture() returns exactly
    /// this raid's data.</summary>
    public void BeginRaidCapture(bool partialCoverage = false)
    {
        // Buffers are cleared before _capturing is set, so no sample from before the raid can slip
        // in between.
        ClearBuffers();
        _partialCoverage = partialCoverage;
        _capturing = true;
    }

    /// <summary>Close the capture window. Returns a snapshot of the three sample lists
    /// accumulated since BeginRaidCapture() and clears the buffers for the next raid.</summary>
    public RaidCapture FinishRaidCapture()
    {
        // Capture is switched off before the snapshots are taken, so rows still arriving on the
        // output thread are discarded instead of going into the cleared buffers.
        _capturing = false;
        var partial = _partialCoverage;
        _partialCoverage = false;
        List<FpsSample> fps;
        List<GpuSample> gpu;
        List<PresentModeSample> modes;
        // Each buffer is copied and cleared under its own lock, so the returned lists share
        // nothing with the tracker.
        lock (_fpsLock) { fps = new List<FpsSample>(_fpsSamples); _fpsSamples.Clear(); }
        lock (_gpuLock) { gpu = new List<GpuSample>(_gpuSamples); _gpuSamples.Clear(); }
        lock (_modeLock) { modes = new List<PresentModeSample>(_modeSamples); _modeSamples.Clear(); }
        return new RaidCapture(fps, gpu, modes, partial);
    }

    private void ClearBuffers()
    {
        lock (_fpsLock) _fpsSamples.Clear();
        lock (_gpuLock) _gpuSamples.Clear();
        lock (_modeLock) _modeSamples.Clear();
        _lastObservedMode = PresentMonRunner.PresentMode.Unknown;
    }

    /// <summary>Snapshot payload returned from FinishRaidCapture. Lists are already
    /// disconnected from the tracker's internal buffers.
    ///
    /// PartialCoverage is true when the raid began with degraded process-tracking
    /// coverage.</summary>
    public sealed class RaidCapture
    {
        public List<FpsSample> Fps { get; }
        public List<GpuSample> Gpu { get; }
        public List<PresentModeSample> Modes { get; }
        public bool PartialCoverage { get; }
        public RaidCapture(List<FpsSample> fps, List<GpuSample> gpu, List<PresentModeSample> modes, bool partialCoverage)
            => (Fps, Gpu, Modes, PartialCoverage) = (fps, gpu, modes, partialCoverage);
    }

    // -------------------------------------------------------------------------
    // Sample types
    // -------------------------------------------------------------------------

    /// <summary>FPS-bearing present event. Timestamp is DateTime.UtcNow.Ticks (100 ns units).</summary>
    public readonly struct FpsSample
    {
        public readonly long TimestampUtcTicks;
        public readonly double Fps;
        public FpsSample(long t, double f) { TimestampUtcTicks = t; Fps = f; }
    }

    /// <summary>1 Hz GPU-utilization sample — percent as returned by
    /// hwMetrics.GetGpuUsage().</summary>
    public readonly struct GpuSample
    {
        public readonly long TimestampUtcTicks;
        public readonly double Pct;
        public GpuSample(long t, double p) { TimestampUtcTicks = t; Pct = p; }
    }

    /// <summary>One present-mode transition observed by PresentMon. Consecutive frames with
    /// the same mode are not repeated; an entry is only appended on transition.</summary>
    public readonly struct PresentModeSample
    {
        public readonly long TimestampUtcTicks;
        public readonly PresentMonRunner.PresentMode Mode;
        public PresentModeSample(long t, PresentMonRunner.PresentMode m) { TimestampUtcTicks = t; Mode = m; }
    }

    // -------------------------------------------------------------------------
    // Shared PresentMon-stdout callback.
    // -------------------------------------------------------------------------
    private void OnPresentMonLine(string line)
    {
        // The first non-empty line is taken as the header; until a header with ProcessID and
        // msBetweenPresents is found, every line is tried as one and never counted as a sample.
        if (line.Length == 0) return;
        if (_msBetweenCol < 0)
        {
            TryParseHeader(line);
            return;
        }
        if (!_capturing) return; // discard rows outside a raid window
        var tracked = _trackedPidProvider();
        if (tracked == 0) return;
        // The pid is checked on the raw span before Split, so rows from other processes cost no
        // allocation.
        if (!PidMatches(line, _pidCol, tracked)) return;

        var cols = line.Split(',');
        // _minColumns covers the highest column index in use, so the indexing below stays in
        // range.
        if (cols.Length < _minColumns) return;

        if (!double.TryParse(cols[_msBetweenCol],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var msBetween)) return;

        if (msBetween <= 0.01) return;
        // Example: 1.5 ms would be 667 fps and is dropped; 2.0 ms gives exactly 500 fps and is
        // kept.
        if (msBetween < 2.0)  return;   // drop < 2 ms/frame (above 500 fps) as spurious rows

        var fps = 1000.0 / msBetween;
        // UTC ticks (100 ns units).
        var ticks = DateTime.UtcNow.Ticks;

        // Raw FPS → buffer, no dedup / quantisation
        lock (_fpsLock) _fpsSamples.Add(new FpsSample(ticks, fps));

        // Present-mode transition → mode buffer. A missing PresentMode column (_modeCol < 0)
        // skips mode capture without disturbing the FPS stream.
        if (_modeCol >= 0 && _modeCol < cols.Length)
        {
            var mode = PresentMonRunner.ClassifyMode(cols[_modeCol]);
            // _lastObservedMode is only touched from the output callback, so it needs no lock;
            // ClearBuffers resets it to Unknown, so every raid records its first mode.
            if (mode != _lastObservedMode)
            {
                _lastObservedMode = mode;
                lock (_modeLock) _modeSamples.Add(new PresentModeSample(ticks, mode));
            }
        }
    }

    /// <summary>
    /// True if field at <paramref name="pidCol"/> in a comma-split PresentMon row equals
    /// <paramref name="trackedPid"/>.  Allocation-free: uses ReadOnlySpan.Slice to parse
    /// the pid field directly from the underlying string span.
    /// </summary>
    private static bool PidMatches(string line, int pidCol, int trackedPid)
    {
        var span = line.AsSpan();
        int col = 0, start = 0;
        // Looping to i == Length handles the last field, which has no trailing comma. If the row
        // has fewer fields than pidCol, it returns false.
        for (int i = 0; i <= span.Length; i++)
        {
            if (i == span.Length || span[i] == ',')
            {
                if (col == pidCol)
                {
                    return int.TryParse(span.Slice(start, i - start), out var pid)
                           && pid == trackedPid;
                }
                col++;
                start = i + 1;
            }
        }
        return false;
    }

    private bool TryParseHeader(string line)
    {
        var cols = line.Split(',');
        int pidCol = -1, msCol = -1, modeCol = -1;
        for (int i = 0; i < cols.Length; i++)
        {
            var c = cols[i].Trim();
            if (string.Equals(c, "ProcessID", StringComparison.OrdinalIgnoreCase)) pidCol = i;
            else if (string.Equals(c, "msBetweenPresents", StringComparison.OrdinalIgnoreCase)) msCol = i;
            else if (string.Equals(c, "PresentMode", StringComparison.OrdinalIgnoreCase))      modeCol = i;
        }
        if (pidCol < 0 || msCol < 0) return false;
        _pidCol = pidCol;
        _msBetweenCol = msCol;
        _modeCol = modeCol; // -1 if PresentMode not found
        // modeCol of -1 never wins the Max, so a missing PresentMode column doesn't raise the
        // minimum. Example: pid 2, ms 9, mode 11 gives 12.
        _minColumns = Math.Max(Math.Max(pidCol, msCol), modeCol) + 1;
        if (modeCol < 0) _log?.Invoke("FpsTracker: PresentMode column not found in PresentMon header — HIF% disabled");
        return true;
    }

    // -------------------------------------------------------------------------
    // GPU sampling loop — 1 Hz, runs until the tracker is stopped
    // -------------------------------------------------------------------------
    private async Task GpuSampleLoop(CancellationToken ct)
    {
        var interval = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            // Cancellation throws out of Delay, which ends the loop; other exceptions in the body
            // are swallowed so one bad reading doesn't stop sampling.
            try { await Task.Delay(interval, ct).ConfigureAwait(false); } catch { break; }
            try
            {
                if (!_capturing) continue; // no samples while no raid is tracked
                var pct = _hwMetrics.GetGpuUsage();
                // Negative values are treated as "no reading" and are not stored.
                if (pct >= 0)
                {
                    var ts = DateTime.UtcNow.Ticks;
                    lock (_gpuLock) _gpuSamples.Add(new GpuSample(ts, pct));
                }
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops; Stop() on its own can also run many times.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}

/*
 * Benchmarks a running game under several CPU affinity setups and picks the fastest one.
 * BuildTestConfigs chooses the candidate setups from the CPU vendor and topology, and RunAutoTune
 * passes each one to RunSingleBenchmark. That method applies the setup's affinity and priority to
 * the monitored process, waits, samples FPS, CPU and GPU usage, and writes the statistics back
 * into the same config object. PickBest then ranks the completed setups, and the winner is run
 * again once at normal and once at high priority. ProgressChanged reports each step as it starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EFT_FPS_PLZ
{
    /// <summary>
    /// One candidate setup together with its benchmark results. The FPS and usage fields stay zero
    /// and Completed stays false until RunSingleBenchmark collects at least one FPS sample.
    /// </summary>
    public class TunerTestConfig
    {
        public string Label { get; set; } = "";
        public AffinityMode AffinityMode { get; set; }
        public bool ExcludeCore0 { get; set; }
        public bool HighPriority { get; set; }
        public float HighFps { get; set; }
        public float AvgFps { get; set; }
        public float LowFps { get; set; }
        public float OnePercentLow { get; set; }
        public float AvgCpuUsage { get; set; }
        public float AvgGpuUsage { get; set; }
        public bool Completed { get; set; }
    }

    public class AffinityTunerEngine
    {
        private readonly CpuInfo _cpuInfo;
        private readonly ProcessMonitor _processMonitor;
        private readonly RTSSSharedMemory _rtss;
        private readonly HardwareMetrics _hwMetrics;
        private readonly int _benchDuration;

        /// <summary>
        /// Raised before each benchmark with the 1-based step number, the total step count and the
        /// label of the setup about to run.
        /// </summary>
        public event Action<int, int, string>? ProgressChanged;

        public AffinityTunerEngine(CpuInfo cpuInfo, ProcessMonitor processMonitor,
            RTSSSharedMemory rtss, HardwareMetrics hwMetrics, int benchDuration = 30)
        {
            _cpuInfo = cpuInfo;
            _processMonitor = processMonitor;
            _rtss = rtss;
            _hwMetrics = hwMetrics;
            _benchDuration = benchDuration;
        }

        /// <summary>
        /// Builds a fresh list on each call: four setups on hybrid Intel CPUs, five on AMD parts
        /// with more than one CCD, and otherwise only the two All Cores variants. HighPriority is
        /// left false on all of them, so the affinity pass runs with ApplyCustomPriority(false).
        /// </summary>
        public List<TunerTestConfig> BuildTestConfigs()
        {
            var configs = new List<TunerTestConfig>();

            if (_cpuInfo.Vendor == CpuVendor.Intel && _cpuInfo.HasHybridArchitecture)
            {
                configs.Add(new TunerTestConfig { Label = "All Cores", AffinityMode = AffinityMode.AllCores });
                configs.Add(new TunerTestConfig { Label = "All Cores + Excl. Core 0", AffinityMode = AffinityMode.AllCores, ExcludeCore0 = true });
                configs.Add(new TunerTestConfig { Label = "P-Cores Only", AffinityMode = AffinityMode.PerfCoresOnly });
                configs.Add(new TunerTestConfig { Label = "P-Cores Only + Excl. Core 0", AffinityMode = AffinityMode.PerfCoresOnly, ExcludeCore0 = true });
            }
            else if (_cpuInfo.Vendor == CpuVendor.AMD && _cpuInfo.CCDCount > 1)
            {
                configs.Add(new TunerTestConfig { Label = "All Cores", AffinityMode = AffinityMode.AllCores });
                configs.Add(new TunerTestConfig { Label = "All Cores + Excl. Core 0", AffinityMode = AffinityMode.AllCores, ExcludeCore0 = true });
                configs.Add(new TunerTestConfig { Label = "CCD0 Only", AffinityMode = AffinityMode.CCD0Only });
                configs.Add(new TunerTestConfig { Label = "CCD0 + Excl. Core 0", AffinityMode = AffinityMode.CCD0Only, ExcludeCore0 = true });
                configs.Add(new TunerTestConfig { Label = "CCD1 Only", AffinityMode = AffinityMode.CCD1Only });
            }
            else
            {
                configs.Add(new TunerTestConfig { Label = "All Cores", AffinityMode = AffinityMode.AllCores });
                configs.Add(new TunerTestConfig { Label = "All Cores + Excl. Core 0", AffinityMode = AffinityMode.AllCores, ExcludeCore0 = true });
            }

            return configs;
        }

        public int GetTotalSteps()
        {
            // Counts the affinity setups plus the two priority reruns. RunAutoTune uses the same
            // total, so the count assumes that some setup completes.
            return BuildTestConfigs().Count + 2;
        }

        public int GetEstimatedSeconds()
        {
            // Each step costs the benchmark window plus the 5-second settle delay. For example, a
            // hybrid Intel CPU gives 4 + 2 = 6 steps, and with the default 30 seconds that is 6 ×
            // 35 = 210 seconds.
            return GetTotalSteps() * (_benchDuration + 5);
        }

        /// <summary>
        /// Mutates config in place with its results. Both cancellation through ct and the game
        /// process disappearing surface as OperationCanceledException, which ends the whole
        /// RunAutoTune call.
        /// </summary>
        private async Task RunSingleBenchmark(TunerTestConfig config, int pid, CancellationToken ct)
        {
            var initialAffinity = _cpuInfo.GetAffinityMask(config.AffinityMode, config.ExcludeCore0, true);
            _processMonitor.ApplyCustomAffinity(initialAffinity);
            _processMonitor.ApplyCustomPriority(config.HighPriority);

            // Gives the game five seconds on the new affinity and priority before sampling, so the
            // first readings do not fall inside the switch.
            await Task.Delay(5000, ct);

            var fpsReadings = new List<float>();
            var cpuReadings = new List<float>();
            var gpuReadings = new List<float>();
            var sw = Stopwatch.StartNew();

            // Samples about every 50 ms until the window elapses. The reads themselves add to each
            // cycle, so the sample count stays below duration × 20.
            while (sw.Elapsed.TotalSeconds < _benchDuration)
            {
                ct.ThrowIfCancellationRequested();
                // GetProcessById throws ArgumentException once the PID no longer exists, and that
                // is turned into a cancellation instead of benchmarking a dead process.
                try { Process.GetProcessById(pid); }
                catch (ArgumentException) { throw new OperationCanceledException("Game process exited"); }

                var fps = _rtss.GetCurrentFPS(pid);
                // Readings of zero or below are left out, so they cannot pull the averages or the
                // minimum toward zero.
                if (fps > 0) fpsReadings.Add(fps);
                var cpu = _hwMetrics.GetCpuUsage();
                if (cpu > 0) cpuReadings.Add(cpu);
                var gpu = _hwMetrics.GetGpuUsage();
                if (gpu > 0) gpuReadings.Add(gpu);

                await Task.Delay(50, ct);
            }

            // With no FPS sample, the config keeps Completed false and its zero results, and
            // PickBest skips it.
            if (fpsReadings.Count > 0)
            {
                config.HighFps = fpsReadings.Max();
                config.AvgFps = fpsReadings.Average();
                config.LowFps = fpsReadings.Min();
                var sorted = fpsReadings.OrderBy(x => x).ToList();
                // The 1 % low is the sorted value at index count × 0.01, truncated. For example,
                // 450 samples give index 4, the fifth-lowest reading, while fewer than 100 samples
                // give index 0, the minimum.
                int p1Index = Math.Max(0, (int)(sorted.Count * 0.01));
                config.OnePercentLow = sorted[p1Index];
                config.AvgCpuUsage = cpuReadings.Count > 0 ? cpuReadings.Average() : 0;
                config.AvgGpuUsage = gpuReadings.Count > 0 ? gpuReadings.Average() : 0;
                config.Completed = true;
            }
        }

        /// <summary>
        /// Highest average FPS wins, and the 1 % low breaks ties; null when no setup completed.
        /// </summary>
        public static TunerTestConfig? PickBest(IEnumerable<TunerTestConfig> configs) => configs
            .Where(c => c.Completed)
            .OrderByDescending(c => c.AvgFps)
            .ThenByDescending(c => c.OnePercentLow)
            .FirstOrDefault();

        /// <summary>
        /// Runs every affinity setup in order, then two priority variants of the winner. The
        /// returned list holds the same config objects that were benchmarked, with their results
        /// filled in.
        /// </summary>
        public async Task<List<TunerTestConfig>> RunAutoTune(int gamePid, CancellationToken ct)
        {
            var affinityConfigs = BuildTestConfigs();
            int totalSteps = affinityConfigs.Count + 2;
            int step = 0;

            foreach (var config in affinityConfigs)
            {
                ct.ThrowIfCancellationRequested();
                step++;
                ProgressChanged?.Invoke(step, totalSteps, config.Label);
                await RunSingleBenchmark(config, gamePid, ct);
            }

            // If no setup completed, best is null: the priority reruns are skipped and progress
            // stops two steps short of totalSteps.
            var best = PickBest(affinityConfigs);

            if (best != null)
            {
                // Both variants copy the winner's affinity settings and differ only in
                // HighPriority. They are benchmarked afresh instead of reusing the winner's
                // numbers.
                var normalPriority = new TunerTestConfig
                {
                    Label = best.Label + " + Normal Priority",
                    AffinityMode = best.AffinityMode,
                    ExcludeCore0 = best.ExcludeCore0,
                    HighPriority = false
                };
                step++;
                ProgressChanged?.Invoke(step, totalSteps, normalPriority.Label);
                await RunSingleBenchmark(normalPriority, gamePid, ct);

                var highPriority = new TunerTestConfig
                {
                    Label = best.Label + " + High Priority",
                    AffinityMode = best.AffinityMode,
                    ExcludeCore0 = best.ExcludeCore0,
                    HighPriority = true
                };
                step++;
                ProgressChanged?.Invoke(step, totalSteps, highPriority.Label);
                await RunSingleBenchmark(highPriority, gamePid, ct);

                // Returns a new list, so the list from BuildTestConfigs is not extended.
                return new List<TunerTestConfig>(affinityConfigs) { normalPriority, highPriority };
            }

            return affinityConfigs;
        }
    }
}

using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using NvAPIWrapper;
using NvAPIWrapper.GPU;

namespace EFT_FPS_PLZ;

/// <summary>
/// Live readings for the tuner, the FPS tracker and the warnings. Every reading is -1 when there is
/// none.
/// </summary>
public sealed class HardwareMetrics
{
    private readonly object _lock = new();
    private PerformanceCounter? _cpuCounter;
    // GPU Engine instances come and go with processes; a counter is kept per instance because a
    // new one reads 0 on its first sample.
    private readonly Dictionary<string, PerformanceCounter> _gpuCounters = new();

    public float GetCpuUsage()
    {
        lock (_lock)
        {
            try
            {
                _cpuCounter ??= new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", true);
                return _cpuCounter.NextValue();
            }
            catch { return -1; }
        }
    }

    /// <summary>The sum of the 3D engines' utilisation over all processes, capped at 100.</summary>
    public float GetGpuUsage()
    {
        lock (_lock)
        {
            try
            {
                var instances = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                    .Where(n => n.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    .ToHashSet();
                foreach (var gone in _gpuCounters.Keys.Where(k => !instances.Contains(k)).ToList())
                {
                    _gpuCounters[gone].Dispose();
                    _gpuCounters.Remove(gone);
                }
                float sum = 0;
                foreach (var instance in instances)
                {
                    if (!_gpuCounters.TryGetValue(instance, out var counter))
                        _gpuCounters[instance] = counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, true);
                    try { sum += counter.NextValue(); }
                    catch (InvalidOperationException) { } // the process ended since the listing
                }
                return Math.Min(100f, sum);
            }
            catch { return -1; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    public float GetMemoryUsedPct()
    {
        try
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref status) ? status.dwMemoryLoad : -1;
        }
        catch { return -1; }
    }

    /// <summary>The hottest ACPI thermal zone; WMI reports tenths of a kelvin.</summary>
    public float GetCpuTemperatureC()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            float hottest = -1;
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                    hottest = Math.Max(hottest, Convert.ToSingle(mo["CurrentTemperature"]) / 10f - 273.15f);
            }
            return hottest;
        }
        catch { return -1; }
    }

    /// <summary>NVIDIA only: the hottest thermal sensor of any GPU.</summary>
    public float GetGpuTemperatureC()
    {
        if (!GpuVendorDetector.HasNvidiaGpu()) return -1;
        try
        {
            NVIDIA.Initialize();
            float hottest = -1;
            foreach (var gpu in PhysicalGPU.GetPhysicalGPUs())
                foreach (var sensor in gpu.ThermalInformation.ThermalSensors)
                    hottest = Math.Max(hottest, sensor.CurrentTemperature);
            return hottest;
        }
        catch { return -1; }
    }
}

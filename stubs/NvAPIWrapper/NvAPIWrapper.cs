// Stand-in for the NvAPIWrapper.Net package, which no registry here serves. It stands for the NVIDIA
// driver: only the members EFT FPS PLZ calls, over one display (digital vibrance levels 0..63), one
// GPU with one thermal sensor, and an empty driver-profile database, all held in memory. A Windows
// build swaps in the real package.

namespace NvAPIWrapper
{
    public static class NVIDIA
    {
        // The in-memory driver is always ready.
        public static void Initialize() { }
    }
}

namespace NvAPIWrapper.Display
{
    public sealed class DVCInformation
    {
        private int _currentLevel;

        public int MinimumLevel => 0;
        public int MaximumLevel => 63;

        public int CurrentLevel
        {
            get => _currentLevel;
            set => _currentLevel = Math.Clamp(value, MinimumLevel, MaximumLevel);
        }
    }

    public sealed class Display
    {
        private static readonly Display[] Displays = { new() };

        public DVCInformation DigitalVibranceControl { get; } = new();

        public static Display[] GetDisplays() => Displays;
    }
}

namespace NvAPIWrapper.GPU
{
    public sealed class GPUThermalSensor
    {
        public int CurrentTemperature => 40;
    }

    public sealed class GPUThermalInformation
    {
        public IEnumerable<GPUThermalSensor> ThermalSensors { get; } = new[] { new GPUThermalSensor() };
    }

    public sealed class PhysicalGPU
    {
        private static readonly PhysicalGPU[] Gpus = { new() };

        public GPUThermalInformation ThermalInformation { get; } = new();

        public static PhysicalGPU[] GetPhysicalGPUs() => Gpus;
    }
}

namespace NvAPIWrapper.DRS
{
    public sealed class ProfileSetting
    {
        public ProfileSetting(object currentValue) => CurrentValue = currentValue;

        public object CurrentValue { get; }
    }

    public sealed class DriverSettingsProfile
    {
        private readonly Dictionary<uint, ProfileSetting> _settings = new();

        // Null when the profile does not hold the setting.
        public ProfileSetting? GetSetting(uint settingId) => _settings.GetValueOrDefault(settingId);
    }

    public sealed class DriverSettingsSession : IDisposable
    {
        // Application file name -> profile; the stand-in's database starts and stays empty.
        private static readonly Dictionary<string, DriverSettingsProfile> Applications = new(StringComparer.OrdinalIgnoreCase);

        public static DriverSettingsSession CreateAndLoad() => new();

        public DriverSettingsProfile? FindApplicationProfile(string applicationName) =>
            Applications.TryGetValue(applicationName, out var p) ? p : null;

        public void Dispose() { }
    }
}

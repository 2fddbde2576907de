using System.IO.MemoryMappedFiles;

namespace EFT_FPS_PLZ;

/// <summary>
/// Reads a process's frame rate from RivaTuner Statistics Server's shared memory. The header holds
/// DWORDs signature, version, appEntrySize, appArrOffset, appArrSize; an app entry holds
/// dwProcessID at 0, dwTime0 at 268, dwTime1 at 272 and dwFrames at 276.
/// </summary>
public sealed class RTSSSharedMemory
{
    private const string MapName = "RTSSSharedMemoryV2";
    private const uint Signature = 0x52545353; // 'RTSS'

    /// <summary>0 when RTSS is not running or has no entry for the pid.</summary>
    public float GetCurrentFPS(int pid)
    {
        try
        {
            using var mmf = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
            using var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            if (view.ReadUInt32(0) != Signature) return 0;
            uint entrySize = view.ReadUInt32(8);
            uint arrOffset = view.ReadUInt32(12);
            uint arrSize = view.ReadUInt32(16);
            for (uint i = 0; i < arrSize; i++)
            {
                long entry = arrOffset + (long)i * entrySize;
                if (view.ReadUInt32(entry) != (uint)pid) continue;
                uint time0 = view.ReadUInt32(entry + 268);
                uint time1 = view.ReadUInt32(entry + 272);
                uint frames = view.ReadUInt32(entry + 276);
                return time1 > time0 ? 1000f * frames / (time1 - time0) : 0;
            }
        }
        catch { }
        return 0;
    }
}

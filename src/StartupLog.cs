namespace EFT_FPS_PLZ;

/// <summary>
/// startup-crash.log beside the exe: written through start-up and deleted once the main window
/// shows, so a file left behind holds the trace of a start that failed.
/// </summary>
public static class StartupLog
{
    private static readonly object Lock = new();

    public static string FilePath { get; private set; } = "";

    public static void Init()
    {
        FilePath = Path.Combine(AppContext.BaseDirectory, "startup-crash.log");
        lock (Lock)
        {
            try { File.WriteAllText(FilePath, ""); }
            catch { }
        }
    }

    public static void Write(string text)
    {
        lock (Lock)
        {
            try { File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}"); }
            catch { }
        }
    }

    public static void Complete()
    {
        lock (Lock)
        {
            try { File.Delete(FilePath); }
            catch { }
        }
    }
}

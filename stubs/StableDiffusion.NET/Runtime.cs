// Stand-in for StableDiffusion.NET's runtime hooks (not served here): the progress event and the
// backend list. Only the CPU runs here: no GPU backend is available.
namespace StableDiffusion.NET;

public sealed class StableDiffusionProgressEventArgs : EventArgs
{
    public StableDiffusionProgressEventArgs(int step, int steps)
    {
        Step = step;
        Steps = steps;
    }

    public int Step { get; }
    public int Steps { get; }
}

public static class StableDiffusionCpp
{
    private static bool _eventsInitialized;

    /// <summary>Raised once per sampler step while a picture renders.</summary>
    public static event EventHandler<StableDiffusionProgressEventArgs>? Progress;

    public static void InitializeEvents() => _eventsInitialized = true;

    internal static void RaiseProgress(int step, int steps)
    {
        if (_eventsInitialized)
        {
            Progress?.Invoke(null, new StableDiffusionProgressEventArgs(step, steps));
        }
    }
}

public interface IBackend
{
    bool IsAvailable { get; }
    bool IsEnabled { get; set; }
    int Priority { get; }
    string PathPart { get; }
}

public static class Backends
{
    private sealed class Backend(string pathPart, int priority, bool available) : IBackend
    {
        public bool IsAvailable { get; } = available;
        public bool IsEnabled { get; set; }
        public int Priority { get; } = priority;
        public string PathPart { get; } = pathPart;
    }

    /// <summary>Vulkan: not available on this machine.</summary>
    public static IBackend VulkanBackend { get; } = new Backend("vulkan", 10, available: false);

    /// <summary>The GPU backends switched on; with none, rendering runs on the CPU.</summary>
    public static IEnumerable<IBackend> ActiveBackends => new[] { VulkanBackend }.Where(b => b.IsEnabled);
}

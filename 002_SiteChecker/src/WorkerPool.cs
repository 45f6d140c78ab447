using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SiteChecker;

/// <summary>
/// Runs a batch with at most maximum workers, started gradually while whole-machine CPU stays below
/// 60%. Stop starts nothing new and lets active work finish; the work itself is never cancelled.
/// deliver and progress run on the caller's context.
/// </summary>
public static class WorkerPool
{
    public sealed record State(int Completed, int Total, int Active, int Maximum, double? Cpu, int Allowed);
    public static async Task Run(IReadOnlyList<string> items, int maximum, Func<double?> cpu, Func<string, CancellationToken, Task<Finding>> work, Func<Finding, Task> deliver, Action<State> progress, CancellationToken stop, int pollMs)
    {
        if (maximum is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(maximum), "Maximum workers must be 1–32.");
        var policy = new CpuPolicy(maximum, 60); var active = new List<Task<Finding>>(); var sampled = Stopwatch.StartNew();
        int next = 0, completed = 0, allowed = 0; double? load = null; bool first = true;
        void Report() => progress(new(completed, items.Count, active.Count, maximum, load, allowed));
        while (active.Count > 0 || next < items.Count && !stop.IsCancellationRequested)
        {
            // One CPU sample per poll interval, so completions arriving sooner do not speed up the ramp.
            if (!stop.IsCancellationRequested && next < items.Count && (first || sampled.ElapsedMilliseconds >= pollMs)) { load = cpu(); allowed = policy.Update(load); sampled.Restart(); first = false; Report(); }
            // Work runs on the thread pool, so an async work item does not resume on the caller's context.
            while (!stop.IsCancellationRequested && next < items.Count && active.Count < allowed) { var item = items[next++]; active.Add(Task.Run(() => work(item, CancellationToken.None))); }
            var waits = new List<Task>(active);
            // While inputs remain, the wait also ends at the next poll or at Stop.
            if (!stop.IsCancellationRequested && next < items.Count) waits.Add(Task.Delay(Math.Max(1, pollMs - (int)sampled.ElapsedMilliseconds), stop));
            if (await Task.WhenAny(waits) is not Task<Finding> done) continue;
            active.Remove(done);
            // A failed worker fails the batch.
            var finding = await done;
            completed++; await deliver(finding); Report();
        }
    }
}

/// <summary>
/// Adds one worker per reading below the target, up to the maximum. A reading at or above the
/// target, or no reading, pauses new work; afterwards it starts again from one.
/// </summary>
public sealed class CpuPolicy(int maximum, double target)
{
    int allowed;
    public int Update(double? cpu) => allowed = cpu is not double value || value >= target ? 0 : Math.Min(maximum, allowed + 1);
}

/// <summary>
/// Whole-machine CPU use in percent since the previous reading; the first reading gives null, as
/// does a machine with no readable counters.
/// </summary>
public sealed class SystemCpu
{
    (ulong Idle, ulong Total)? last;
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    static (ulong Idle, ulong Total)? Sample()
    {
        // Windows kernel time includes idle time.
        if (OperatingSystem.IsWindows()) return GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel + user) : null;
        // Linux: the first line of /proc/stat sums user nice system idle iowait irq softirq steal.
        try { var t = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(ulong.Parse).ToArray(); return (t[3] + t[4], t.Aggregate(0UL, (a, b) => a + b)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or IndexOutOfRangeException) { return null; }
    }
    public double? Read()
    {
        var now = Sample(); var before = last; last = now;
        if (now is not { } n || before is not { } b || n.Total <= b.Total) return null;
        return Math.Clamp(100.0 * (1 - (double)(n.Idle - b.Idle) / (n.Total - b.Total)), 0, 100);
    }
}

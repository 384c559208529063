/*
 * Runs and tracks cancellable launcher jobs. Each LauncherJob holds a bounded log buffer, a
 * progress record, a state and its attached child processes, all under one lock, and raises
 * Changed after each log line, progress update, cancel or finish. No constructor sets the state,
 * so a job starts at the enum's default value, and only the first Cancel or Finish call moves it
 * on. LauncherJobManager creates jobs and indexes them by id and by repository. It forwards each
 * job's Changed to its own event and drops the repository entry once that job stops running.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace LauncherVI.Engine;

/// <summary>Long-running launcher work: build, clean, repair, and managed-tool downloads have one cancellable lifecycle.</summary>
internal sealed class LauncherJob
{
    /// <summary>
    /// Guards logs, children, state, progress and the debug counters; Changed is always raised
    /// after the lock is released.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<LauncherJobLogEntry> _logs = new();
    private readonly List<Process> _children = new();
    private readonly CancellationTokenSource _cancel = new();
    private LauncherJobProgress _progress = new(0, string.Empty, string.Empty);
    private LauncherJobState _state;
    private DateTime _endedAt;
    /// <summary>
    /// Shared by all jobs; the interlocked increment keeps ids distinct even when two jobs of one
    /// kind start in the same tick.
    /// </summary>
    private static int _counter;
    private const int MaxLogLines = 4000;

    // Debug-level subprocess lines flood the log; only this many reach the disk log.
    // Other levels always land.
    private const int MaxDebugLinesToFile = 400;
    private int _debugLinesWritten;
    private int _debugLinesSkipped;

    internal LauncherJob(string kind, string label, string repo = "")
    {
        Kind = kind;
        Label = label;
        Repo = repo;
        // Id takes the form kind-hexTicks-ordinal.
        var ordinal = Interlocked.Increment(ref _counter);
        Id = $"{kind}-{DateTime.UtcNow.Ticks:x}-{ordinal}";
        StartedAt = DateTime.UtcNow;
    }

    internal string Id { get; }
    internal string Kind { get; }
    internal string Label { get; }
    internal string Repo { get; }
    internal DateTime StartedAt { get; }
    internal CancellationToken Token => _cancel.Token;
    internal LauncherJobState State { get { lock (_gate) return _state; } }
    internal bool IsRunning => State == LauncherJobState.Running;
    internal event Action<LauncherJob>? Changed;
    internal object? Result { get; private set; }
    internal string? Error { get; private set; }

    /// <summary>
    /// One complete line. The job buffer is bounded, and debug lines stop reaching the disk log
    /// after <see cref="MaxDebugLinesToFile"/>; the skipped count is reported when the job finishes.
    /// </summary>
    internal void Log(string line, string level = "info")
    {
        // Splits multi-line input, so "a\r\nb\n\n" gives entries "a" and "b"; blank lines are
        // dropped, and Changed fires once per kept line.
        foreach (var raw in (line ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            lock (_gate)
            {
                _logs.Add(new LauncherJobLogEntry(DateTime.Now, level, raw));
                // Trims from the front, so only the newest lines survive; the 4001st line evicts
                // the oldest one.
                if (_logs.Count > MaxLogLines) _logs.RemoveRange(0, _logs.Count - MaxLogLines);
            }
            bool persist;
            lock (_gate)
            {
                if (string.Equals(level, "debug", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first 400 debug lines reach disk; later ones are counted and
                    // reported by Finish.
                    persist = _debugLinesWritten < MaxDebugLinesToFile;
                    if (persist) _debugLinesWritten++; else _debugLinesSkipped++;
                }
                else persist = true;
            }
            // The disk write happens outside the lock, so snapshot readers are not held up by file
            // I/O.
            if (persist) LauncherLog.Write("job/" + Kind, raw);
            Changed?.Invoke(this);
        }
    }

    private void ReportSkippedDebugLines()
    {
        int skipped;
        lock (_gate) skipped = _debugLinesSkipped;
        if (skipped > 0) LauncherLog.Write("job/" + Kind, $"另有 {skipped} 行端口输出没有写进日志（debug 行上限 {MaxDebugLinesToFile}；完整内容见命令行窗口或运行日志面板）");
    }

    internal void SetProgress(double percent, string? phase = null, string detail = "")
    {
        lock (_gate)
            _progress = new LauncherJobProgress((int)Math.Round(Math.Clamp(percent, 0, 100)), string.IsNullOrWhiteSpace(phase) ? _progress.Phase : phase, detail ?? string.Empty);
        Changed?.Invoke(this);
    }

    internal void Attach(Process process)
    {
        lock (_gate)
        {
            _children.Add(process);
            // A process attached after cancellation is killed at once, so a late-started child
            // cannot outlive the job.
            if (_state == LauncherJobState.Cancelled) LauncherJob.KillTree(process);
        }
        process.EnableRaisingEvents = true;
        // Exited only fires with EnableRaisingEvents set. The handler prunes exited processes so
        // Cancel only targets live ones.
        process.Exited += (_, _) => { lock (_gate) _children.Remove(process); };
    }

    internal void Detach(Process process)
    {
        lock (_gate) _children.Remove(process);
    }

    internal void Cancel()
    {
        Process[] children;
        lock (_gate)
        {
            // A second Cancel, or a Cancel after Finish, returns without logging or killing
            // anything.
            if (_state != LauncherJobState.Running) return;
            _state = LauncherJobState.Cancelled;
            _endedAt = DateTime.UtcNow;
        }
        Log("已请求取消…", "warn");
        try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
        // Children are copied under the lock and killed outside it, because the Exited handler
        // takes the same lock.
        lock (_gate) children = _children.ToArray();
        foreach (var child in children) LauncherJob.KillTree(child);
        Changed?.Invoke(this);
    }

    internal void Finish(LauncherJobState state = LauncherJobState.Done, object? result = null, string? error = null)
    {
        lock (_gate)
        {
            // A Finish that arrives after Cancel is ignored, so the job keeps its Cancelled state.
            if (_state != LauncherJobState.Running) return;
            _state = state;
            _endedAt = DateTime.UtcNow;
            Result = result;
            if (error is not null) Error = error;
            if (state == LauncherJobState.Done) _progress = new LauncherJobProgress(100, "完成", _progress.Detail);
        }
        if (error is not null) Log(error, "error");
        // Reached only while still running, so a cancelled job never reports its skipped debug
        // count.
        ReportSkippedDebugLines();
        Changed?.Invoke(this);
    }

    internal void ThrowIfCancelled() => Token.ThrowIfCancellationRequested();

    internal LauncherJobSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new LauncherJobSnapshot
            {
                Id = Id,
                Kind = Kind,
                Label = Label,
                Repo = Repo,
                State = _state,
                StartedAt = StartedAt,
                EndedAt = _endedAt,
                Progress = _progress,
                Error = Error,
                Logs = _logs.Count > MaxLogLines
                    ? _logs.GetRange(_logs.Count - MaxLogLines, MaxLogLines).ToArray()
                    : _logs.ToArray()
            };
        }
    }

    /// <summary>Job children are processes, not threads. Cancellation has to reach Git and build tools too.</summary>
    internal static void KillTree(Process? process)
    {
        if (process is null) return;
        // Kills the whole tree so grandchildren spawned by Git or build tools stop too. Errors
        // from exited or inaccessible processes are swallowed.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException or AggregateException) { }
    }
}

/// <summary>Tracks launcher-owned work without letting two workflows compete for one repository.</summary>
internal sealed class LauncherJobManager
{
    private readonly ConcurrentDictionary<string, LauncherJob> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive, so repository paths that differ only in case share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, LauncherJob> _byRepo = new(StringComparer.OrdinalIgnoreCase);

    internal event Action<LauncherJob>? Changed;

    internal LauncherJob Start(string kind, string label, string repo = "")
    {
        var job = new LauncherJob(kind, label, repo);
        job.Changed += snapshot => Changed?.Invoke(snapshot);
        _jobs[job.Id] = job;
        // A newer job for the same repository replaces the older entry.
        if (!string.IsNullOrWhiteSpace(repo)) _byRepo[repo] = job;
        // Removes the entry only if it still maps to this job, so an older job that ends late
        // cannot evict a newer one.
        job.Changed += _ => { if (!job.IsRunning) _byRepo.TryRemove(new KeyValuePair<string, LauncherJob>(repo, job)); };
        Changed?.Invoke(job);
        return job;
    }

    internal LauncherJob? Get(string id) => _jobs.TryGetValue(id, out var job) ? job : null;

    /// <summary>
    /// The IsRunning check covers an entry that lingers until the job's next Changed event.
    /// </summary>
    internal LauncherJob? ForRepo(string repo) => _byRepo.TryGetValue(repo, out var job) && job.IsRunning ? job : null;

    internal bool Cancel(string id)
    {
        // Returns true for any known id, even when the job had already ended and Cancel did
        // nothing.
        if (string.IsNullOrWhiteSpace(id) || !_jobs.TryGetValue(id, out var job)) return false;
        job.Cancel();
        return true;
    }

    internal void CancelAll()
    {
        foreach (var job in _jobs.Values)
            job.Cancel();
    }

    internal IReadOnlyList<LauncherJobSnapshot> Active()
    {
        return _jobs.Values.Where(job => job.IsRunning).Select(job => job.Snapshot()).ToList();
    }

    internal LauncherJob? Latest()
    {
        // Finished jobs count too; the result is null when no job exists.
        return _jobs.Values.OrderByDescending(job => job.StartedAt).FirstOrDefault();
    }

    /// <summary>Keep the recent dismissed-work ledger small; it is a status table, not persistent history.</summary>
    internal void Prune(int keep = 40)
    {
        // Running jobs are never pruned; with 45 finished jobs and keep 40, the 5 oldest go.
        // ToList materialises the list before removal.
        foreach (var old in _jobs.Values.Where(job => !job.IsRunning).OrderByDescending(job => job.StartedAt).Skip(keep).ToList())
            _jobs.TryRemove(old.Id, out _);
    }
}

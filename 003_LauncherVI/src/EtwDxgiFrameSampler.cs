/*
 * Measures the frame-to-frame intervals of one process by listening to DXGI present events through
 * a real-time ETW session, then summarizes them as benchmark statistics. TryStart checks the pid
 * and the performance counter. StartSession then stops any leftover session with the same name,
 * starts a new one, enables the provider, opens a real-time consumer and runs ProcessTrace on a
 * background thread. OnEventRecord runs on that thread for each event: it filters by process and
 * event id, applies the optional gates and the warmup, and stores intervals in a fixed ring
 * guarded by _gate. TryFinalize stops the session before taking a snapshot of the ring, then
 * computes average fps, slow-percentile fps and the long-frame ratio.
 */
using System.Runtime.InteropServices;
using LauncherVI.Engine;

namespace LauncherVI;

// 独立 ETW 实时线程，在系统 ETW 线程上记录 DXGI Present 出帧间隔。
internal sealed class EtwDxgiFrameSampler : IBenchmarkFrameSampler
{
    public string TelemetryMode => "etw";

    /// <summary>
    /// StartSession first stops any session with this name, so a session left running by an earlier
    /// run is replaced instead of making StartTraceW fail.
    /// </summary>
    private const string SessionName = "LauncherVI-StarScout-ETW";
    private static readonly Guid DxgiProviderGuid = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private const ushort DxgiPresentStartEventId = 42;
    /// <summary>
    /// OpenTraceW returns this value on failure, and _traceHandle holds it while no consumer is
    /// open; ProcessTrace and CloseTrace are skipped when the handle equals it.
    /// </summary>
    private const ulong InvalidTraceHandle = ulong.MaxValue;
    private const uint WnodeFlagTracedGuid = 0x00020000;
    private const uint EventTraceRealTimeMode = 0x00000100;
    private const uint EventTraceControlStop = 1;
    private const uint EventControlCodeEnableProvider = 1;
    private const byte TraceLevelInformation = 4;
    private const uint ProcessTraceModeRealTime = 0x00000100;
    private const uint ProcessTraceModeEventRecord = 0x10000000;
    /// <summary>
    /// Ring capacity. Once it is full, the oldest intervals are overwritten while _totalValidFrames
    /// keeps counting; at 60 fps it holds 600 seconds.
    /// </summary>
    private const int MaxStoredFrames = 36000;

    private readonly int _pid;
    private readonly double _warmupSeconds;
    private readonly double[] _frameTimesMs = new double[MaxStoredFrames];
    /// <summary>
    /// Milliseconds per performance-counter tick. For example, a 10,000,000 Hz frequency gives
    /// 0.0001, so 166,667 ticks become about 16.67 ms.
    /// </summary>
    private readonly double _ticksToMs;
    /// <summary>
    /// Optional gates, evaluated for each event inside the lock; a gate returning false drops the
    /// event and breaks the interval chain.
    /// </summary>
    private readonly Func<bool>? _isRecordingActive;
    private readonly Func<bool>? _isGameForeground;
    private readonly Func<bool>? _isInWorld;
    /// <summary>
    /// Guards the ring, the counters and the timestamps, which the ETW callback thread and
    /// TryFinalize both touch.
    /// </summary>
    private readonly object _gate = new();

    private ulong _sessionHandle;
    private ulong _traceHandle = InvalidTraceHandle;
    private Thread? _worker;
    /// <summary>
    /// Keeps the delegate reachable so the garbage collector does not reclaim it while native code
    /// may still call its function pointer.
    /// </summary>
    private EventRecordCallbackDelegate? _callbackPin;
    /// <summary>
    /// Anchor for the warmup check; zero means no event has been accepted yet.
    /// </summary>
    private long _firstTimestamp;
    /// <summary>
    /// Zero means the next accepted event only starts a new interval instead of completing one.
    /// </summary>
    private long _lastTimestamp;
    private int _writeIndex;
    private int _storedCount;
    private int _totalValidFrames;
    private bool _disposed;

    private EtwDxgiFrameSampler(
        int pid,
        double warmupSeconds,
        double ticksToMs,
        Func<bool>? isRecordingActive,
        Func<bool>? isGameForeground,
        Func<bool>? isInWorld)
    {
        _pid = pid;
        // A negative warmup is clamped to zero.
        _warmupSeconds = Math.Max(0, warmupSeconds);
        _ticksToMs = ticksToMs;
        _isRecordingActive = isRecordingActive;
        _isGameForeground = isGameForeground;
        _isInWorld = isInWorld;
    }

    [DllImport("kernel32.dll")]
    private static extern bool QueryPerformanceFrequency(out long lpFrequency);

    internal static EtwDxgiFrameSampler? TryStart(int pid, double warmupSeconds) =>
        TryStart(pid, warmupSeconds, null, null, null);

    internal static EtwDxgiFrameSampler? TryStart(
        int pid,
        double warmupSeconds,
        Func<bool>? isRecordingActive,
        Func<bool>? isGameForeground = null,
        Func<bool>? isInWorld = null)
    {
        // Returns null for a non-positive pid, an unavailable counter or a failed session start; a
        // failed sampler is disposed so that a partly created session is stopped.
        if (pid <= 0)
            return null;
        if (!QueryPerformanceFrequency(out var frequency) || frequency <= 0)
            return null;

        var sampler = new EtwDxgiFrameSampler(pid, warmupSeconds, 1000.0 / frequency, isRecordingActive, isGameForeground, isInWorld);
        if (!sampler.StartSession())
        {
            sampler.Dispose();
            return null;
        }
        return sampler;
    }

    private bool StartSession()
    {
        StopNamedSession();

        var propsSize = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>();
        // UTF-16 name plus terminator: 24 characters give (24+1)*2 = 50 bytes, placed right after
        // the struct, with 64 spare bytes added to the total.
        var loggerNameSize = (SessionName.Length + 1) * 2;
        var totalSize = propsSize + loggerNameSize + 64;
        var propsPtr = Marshal.AllocHGlobal(totalSize);
        try
        {
            // Zeroing supplies the name's terminator and leaves every unset field at zero.
            ZeroMemory(propsPtr, totalSize);
            var props = new EVENT_TRACE_PROPERTIES
            {
                Wnode = new WNODE_HEADER
                {
                    BufferSize = (uint)totalSize,
                    Flags = WnodeFlagTracedGuid,
                    ClientContext = 1
                },
                BufferSize = 64,
                MinimumBuffers = 4,
                MaximumBuffers = 16,
                LogFileMode = EventTraceRealTimeMode,
                FlushTimer = 1,
                LoggerNameOffset = (uint)propsSize
            };
            Marshal.StructureToPtr(props, propsPtr, false);

            var nameChars = SessionName.ToCharArray();
            // Copies only the characters to LoggerNameOffset; the terminator comes from the zeroed
            // buffer.
            Marshal.Copy(nameChars, 0, IntPtr.Add(propsPtr, propsSize), nameChars.Length);

            var status = StartTraceW(out _sessionHandle, SessionName, propsPtr);
            // Status 5 returns false without logging; every other nonzero code is logged.
            if (status == 5)
                return false;
            if (status != 0)
            {
                LauncherLog.Write("telemetry", $"ETW StartTrace skipped (code={status})");
                return false;
            }

            var providerId = DxgiProviderGuid;
            // Information level with zero keyword masks.
            status = EnableTraceEx2(_sessionHandle, ref providerId, EventControlCodeEnableProvider,
                TraceLevelInformation, 0, 0, 0, IntPtr.Zero);
            if (status != 0)
            {
                LauncherLog.Write("telemetry", $"ETW EnableTraceEx2 failed (code={status})");
                return false;
            }

            // Stored in a field before its pointer is taken, so the delegate stays referenced for
            // the sampler's lifetime.
            _callbackPin = OnEventRecord;
            var logFile = new EVENT_TRACE_LOGFILEW
            {
                LoggerName = SessionName,
                ProcessTraceMode = ProcessTraceModeRealTime | ProcessTraceModeEventRecord,
                EventRecordCallback = Marshal.GetFunctionPointerForDelegate(_callbackPin)
            };
            _traceHandle = OpenTraceW(ref logFile);
            if (_traceHandle == InvalidTraceHandle)
            {
                LauncherLog.Write("telemetry", $"ETW OpenTrace failed (err={Marshal.GetLastWin32Error()})");
                return false;
            }

            // A background thread does not keep the process alive; ProcessTrace blocks on it until
            // the trace is closed.
            _worker = new Thread(RunTraceLoop)
            {
                Name = SessionName,
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            _worker.Start();
            LauncherLog.Write("telemetry", $"ETW DXGI 帧率采样已启动（pid={_pid}）");
            return true;
        }
        catch
        {
            // Any exception yields false, and TryStart then disposes the sampler; the finally
            // block frees the properties buffer on every path, success included.
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(propsPtr);
        }
    }

    private void RunTraceLoop()
    {
        try
        {
            // Local copy because ProcessTrace takes the handle by reference. It returns after
            // StopSession calls CloseTrace, and any exception is swallowed so the thread just
            // ends.
            var handle = _traceHandle;
            if (handle != InvalidTraceHandle)
                ProcessTrace(ref handle, 1, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
        }
    }

    private void OnEventRecord(IntPtr recordPtr)
    {
        // After Dispose, events still in flight are ignored.
        if (_disposed || recordPtr == IntPtr.Zero)
            return;

        // Process id, event id and timestamp are read at fixed byte offsets into the native
        // record, so cheap filters run before the lock is taken.
        var processId = Marshal.ReadInt32(recordPtr, 12);
        if (processId != _pid)
            return;

        var eventId = (ushort)Marshal.ReadInt16(recordPtr, 40);
        if (eventId != DxgiPresentStartEventId)
            return;

        var timestamp = Marshal.ReadInt64(recordPtr, 16);
        if (timestamp <= 0)
            return;

        lock (_gate)
        {
            // Each failing gate zeroes _lastTimestamp, so no interval spans the paused stretch.
            if (_isRecordingActive is not null && !_isRecordingActive())
            {
                _lastTimestamp = 0;
                return;
            }
            if (_isGameForeground is not null && !_isGameForeground())
            {
                _lastTimestamp = 0;
                return;
            }
            if (_isInWorld is not null && !_isInWorld())
            {
                _lastTimestamp = 0;
                return;
            }

            // The very first accepted event only anchors both timestamps.
            if (_firstTimestamp == 0)
            {
                _firstTimestamp = timestamp;
                _lastTimestamp = timestamp;
                return;
            }
            // After a gate reset, the next event restarts the chain without producing an interval.
            if (_lastTimestamp == 0)
            {
                _lastTimestamp = timestamp;
                return;
            }

            // For example, timestamps 1,000,000 and 1,166,667 at 0.0001 ms per tick give 16.67 ms.
            var deltaMs = (timestamp - _lastTimestamp) * _ticksToMs;
            _lastTimestamp = timestamp;
            // Intervals under 0.5 ms or over 2000 ms are discarded; _lastTimestamp has already
            // moved, so the next interval is measured from this event.
            if (deltaMs is < 0.5 or > 2000.0)
                return;
            // Warmup applies only when there is no recording gate and is measured from
            // _firstTimestamp. With 5 seconds, intervals ending less than 5 s after the first
            // event are dropped.
            if (_isRecordingActive is null && (timestamp - _firstTimestamp) * _ticksToMs / 1000.0 < _warmupSeconds)
                return;

            _frameTimesMs[_writeIndex] = deltaMs;
            _writeIndex = (_writeIndex + 1) % MaxStoredFrames;
            if (_storedCount < MaxStoredFrames)
                _storedCount++;
            _totalValidFrames++;
        }
    }

    /// <summary>
    /// Stops the session first so no callbacks race the snapshot. Returns null with fewer than 30
    /// stored intervals, a non-positive total, or an average outside 1–500 fps.
    /// </summary>
    public BenchmarkFrameStats? TryFinalize()
    {
        StopSession();

        double[] sorted;
        int totalFrames;
        lock (_gate)
        {
            if (_storedCount < 30)
                return null;

            sorted = new double[_storedCount];
            // Before the ring wraps, this copies the written prefix; after it wraps, _storedCount
            // equals the capacity and the whole ring is copied. Order is irrelevant because the
            // copy is sorted.
            Array.Copy(_frameTimesMs, 0, sorted, 0, _storedCount);
            totalFrames = _totalValidFrames;
        }

        double totalMs = 0;
        for (var i = 0; i < sorted.Length; i++)
            totalMs += sorted[i];
        if (totalMs <= 0)
            return null;

        // Average fps is intervals per total seconds: 100 intervals summing to 1666.7 ms give
        // 60.0.
        var average = Math.Round(sorted.Length * 1000.0 / totalMs, 1);
        if (average is < 1 or > 500)
            return null;

        Array.Sort(sorted);
        var slowestPercentileFps = ComputeSlowestPercentileFps(sorted, 0.01);
        // The 0.1% figure needs at least 500 samples, where Ceiling(500*0.001) gives exactly one
        // frame.
        double? verySlowSampleFps = sorted.Length >= 500
            ? ComputeSlowestPercentileFps(sorted, 0.001)
            : null;

        // For even counts this takes the upper of the two middle values.
        var medianMs = sorted[sorted.Length / 2];
        // A median of 16.7 ms gives a 50 ms threshold; a median of 40 ms gives 80 ms.
        var stallThresholdMs = Math.Max(50.0, medianMs * 2.0);
        var stallCount = 0;
        // Walks down from the slowest intervals, since the array is ascending, and stops at the
        // first one not above the threshold.
        for (var i = sorted.Length - 1; i >= 0 && sorted[i] > stallThresholdMs; i--)
            stallCount++;
        var longFrameRatioPercent = Math.Round(stallCount * 100.0 / sorted.Length, 2);

        return new BenchmarkFrameStats(average, slowestPercentileFps, verySlowSampleFps,
            totalFrames, longFrameRatioPercent);
    }

    private static double? ComputeSlowestPercentileFps(double[] sortedAscMs, double fraction)
    {
        // At fraction 0.01, 3000 samples give the slowest 30 and 50 samples give the slowest 1.
        // Their mean in milliseconds is converted to fps, clamped to 0.1–500 and rounded to one
        // decimal.
        var count = Math.Max(1, (int)Math.Ceiling(sortedAscMs.Length * fraction));
        var start = Math.Max(0, sortedAscMs.Length - count);
        double accum = 0;
        for (var i = start; i < sortedAscMs.Length; i++)
            accum += sortedAscMs[i];
        var avgMs = accum / (sortedAscMs.Length - start);
        if (avgMs <= 0)
            return null;
        var fps = 1000.0 / avgMs;
        return Math.Round(Math.Clamp(fps, 0.1, 500), 1);
    }

    private void StopSession()
    {
        // Stops the session by name, then closes the consumer handle so ProcessTrace can return,
        // then waits up to 500 ms for the worker.
        if (_sessionHandle != 0)
        {
            StopNamedSession();
            _sessionHandle = 0;
        }
        if (_traceHandle != InvalidTraceHandle)
        {
            try { CloseTrace(_traceHandle); } catch { }
            _traceHandle = InvalidTraceHandle;
        }
        try
        {
            if (_worker?.IsAlive == true)
                _worker.Join(500);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a minimal properties buffer sized as in StartSession; handle 0 addresses the session
    /// by name, and the result is ignored whether or not such a session exists.
    /// </summary>
    private static void StopNamedSession()
    {
        var propsSize = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>();
        var totalSize = propsSize + (SessionName.Length + 1) * 2 + 64;
        var propsPtr = Marshal.AllocHGlobal(totalSize);
        try
        {
            ZeroMemory(propsPtr, totalSize);
            var props = new EVENT_TRACE_PROPERTIES
            {
                Wnode = new WNODE_HEADER
                {
                    BufferSize = (uint)totalSize
                },
                LoggerNameOffset = (uint)propsSize
            };
            Marshal.StructureToPtr(props, propsPtr, false);
            ControlTraceW(0, SessionName, propsPtr, EventTraceControlStop);
        }
        catch
        {
        }
        finally
        {
            Marshal.FreeHGlobal(propsPtr);
        }
    }

    private static void ZeroMemory(IntPtr ptr, int size)
    {
        // Fills the native block by copying a managed zero array.
        var zeros = new byte[size];
        Marshal.Copy(zeros, 0, ptr, size);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;
        _disposed = true;
        StopSession();
    }

    /// <summary>
    /// Managed mirrors of native ETW layouts for marshaling; fields must stay in this order and
    /// keep these sizes.
    /// </summary>
    private struct WNODE_HEADER
    {
        public uint BufferSize;
        public uint ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        public Guid Guid;
        public uint ClientContext;
        public uint Flags;
    }

    private struct EVENT_TRACE
    {
        public EVENT_TRACE_HEADER Header;
        public uint InstanceId;
        public uint ParentInstanceId;
        public Guid ParentGuid;
        public IntPtr MofData;
        public uint MofLength;
        public uint ClientContext;
    }

    private struct EVENT_TRACE_HEADER
    {
        public ushort Size;
        public ushort FieldTypeFlags;
        public uint Version;
        public uint ThreadId;
        public uint ProcessId;
        public long TimeStamp;
        public Guid Guid;
        public uint KernelTime;
        public uint UserTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_LOGFILEW
    {
        /// <summary>
        /// Left null because the consumer attaches to the live session by name.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? LogFileName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? LoggerName;
        public long CurrentTime;
        public uint BuffersRead;
        public uint ProcessTraceMode;
        public EVENT_TRACE CurrentEvent;
        public TRACE_LOGFILE_HEADER LogfileHeader;
        public IntPtr BufferCallback;
        public uint BufferSize;
        public uint Filled;
        public uint EventsLost;
        public IntPtr EventRecordCallback;
        public uint IsKernelTrace;
        public IntPtr Context;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TRACE_LOGFILE_HEADER
    {
        public uint BufferSize;
        public uint Version;
        public uint ProviderVersion;
        public uint NumberOfProcessors;
        public long EndTime;
        public uint TimerResolution;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint BuffersWritten;
        public Guid LogInstanceGuid;
        public IntPtr LoggerName;
        public IntPtr LogFileName;
        public TIME_ZONE_INFORMATION TimeZone;
        public long BootTime;
        public long PerfFreq;
        public long StartTime;
        public uint ReservedFlags;
        public uint BuffersLost;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TIME_ZONE_INFORMATION
    {
        public int Bias;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public short[] StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public short[] DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEMTIME
    {
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EVENT_TRACE_PROPERTIES
    {
        public WNODE_HEADER Wnode;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        public IntPtr LoggerThreadId;
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;
    }

    /// <summary>
    /// Signature of the native event-record callback that ETW invokes on the ProcessTrace thread.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EventRecordCallbackDelegate(IntPtr eventRecord);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint StartTraceW(out ulong sessionHandle, string sessionName, IntPtr properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ControlTraceW(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);

    [DllImport("advapi32.dll")]
    private static extern uint EnableTraceEx2(
        ulong traceHandle,
        ref Guid providerId,
        uint controlCode,
        byte level,
        ulong matchAnyKeyword,
        ulong matchAllKeyword,
        uint timeout,
        IntPtr enableParameters);

    /// <summary>
    /// SetLastError lets the failure log report Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ulong OpenTraceW(ref EVENT_TRACE_LOGFILEW logfile);

    /// <summary>
    /// Called with a count of 1, pointing at the single trace handle.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern uint ProcessTrace(ref ulong handleArray, uint handleCount, IntPtr startTime, IntPtr endTime);

    [DllImport("advapi32.dll")]
    private static extern uint CloseTrace(ulong traceHandle);
}

/*
 * Gates telemetry sampling on real player input. A background thread polls three sources: the
 * foreground window's process, the WASD keys and up to four XInput controllers. It sets a one-way
 * armed flag once it sees a long key hold, a long stick push or enough key presses inside a
 * sliding window, all while the game window is in front. After arming, the same thread switches to
 * a slower loop that only adds elapsed time while the game stays in front. Other threads read the
 * volatile flags and the interlocked millisecond total through the properties, and Dispose cancels
 * the token that both loops wait on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using LauncherVI.Engine;

namespace LauncherVI;

// ─────────────────────────────────────────────────────────────────────────────
// PlayerActivityGate
//
// StarScout FPS telemetry 仅在"游戏窗口真正前台 + 检测到玩家操作"时进入采样：
//   * 前台窗口 PID == 游戏 PID 才有资格（切走等场景自动暂停）；
//   * 判定信号为 WASD 与手柄摇杆推动，不把鼠标操作算入开始条件；
//   * 满足任一条件即触发采样：
//       - 键盘 W/A/S/D 任一键按住 ≥1 秒；
//       - XInput 左右手柄摇杆任一超过 ±16000 deadzone、连续推动 ≥1.2 秒；
//       - 窗口期内 WASD 按键次数达到阈值；
//   * 判定一旦生效会永久锁定，避免后续游戏画面静止时把启动流程重新卡住。
//
// 生命周期：
//   * Start：建立后台轮询线程；
//   * IsActive：供 telemetry 门控（等同于"条件已生效"）；
//   * ActiveGameplaySeconds：条件首次生效、且游戏窗口继续保持前台后才累计；
//   * Dispose：发信号退出线程并等待其结束。
// ─────────────────────────────────────────────────────────────────────────────
internal sealed class PlayerActivityGate : IDisposable
{
    private const int DefaultRequiredInputs = 6;        // 窗口期内所需的 WASD 按键次数（默认）
    private const int DefaultWindowMs = 5_000;          // 按键计数窗口（默认）
    private const int WasdHoldMs = 1_000;              // 单键长按 1 秒，按 WASD 判定
    private const int PadStickHoldMs = 1_200;          // 左右摇杆推动 1.2 秒，按手柄判定
    private const int PollIntervalMs = 100;
    private const int ForegroundPollIntervalMs = 500;   // 判定生效后低频轮询前台状态，记录有效游玩耗时
    /// <summary>
    /// Compared against the absolute value of each axis, so a stick counts as pushed only past
    /// about half its travel in either direction.
    /// </summary>
    private const short StickDeadzone = 16000;          // XInput ±32767 → ±50%，避免 idle 漂移

    private readonly int _gamePid;
    private readonly int _requiredInputs;
    private readonly int _windowMs;
    private readonly Thread _worker;
    /// <summary>
    /// Written only by the worker thread and read by callers through IsActive and IsGameForeground;
    /// volatile keeps those cross-thread reads current.
    /// </summary>
    private volatile bool _armed;
    private volatile bool _gameForeground;
    /// <summary>
    /// Read and added with Interlocked because this 64-bit total is written by the worker and read
    /// from other threads.
    /// </summary>
    private long _activeForegroundMs;
    private bool _disposed;

    // VKs WASD（GetAsyncKeyState 取 bit15 = 当前按下）
    private static readonly int[] WatchedVirtualKeys = new[] { 0x57, 0x41, 0x53, 0x44 };

    // ── Win32 import（GetForegroundWindow / GetWindowThreadProcessId / GetAsyncKeyState）
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

    // ── XInput v1.4 / v9.1.0 fallback
    // 用 XInputGetState，先尝试 xinput1_4.dll，缺失时回退到 xinput9_1_0.dll。
    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState14(uint dwUserIndex, out XINPUT_STATE pState);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState910(uint dwUserIndex, out XINPUT_STATE pState);

    public bool IsActive => _armed;

    // 轮询线程最近一次观察到的前台状态
    public bool IsGameForeground => _gameForeground;

    // 条件已生效后，只有游戏进程的窗口当前真实前台时才累计；切出/最小化/被其他窗口盖住都不计时。
    public int ActiveGameplaySeconds => (int)Math.Round(Interlocked.Read(ref _activeForegroundMs) / 1000.0);

    // Dispose 时通过这个 CTS 信号让轮询线程退出
    private readonly CancellationTokenSource _cts = new();

    private PlayerActivityGate(int gamePid, int requiredInputs, int windowMs)
    {
        _gamePid = gamePid;
        // The clamps mean at least one press is always required and the count window is never
        // shorter than the 1 s hold, e.g. windowMs 300 becomes 1000.
        _requiredInputs = Math.Max(1, requiredInputs);
        _windowMs = Math.Max(WasdHoldMs, windowMs);
        _worker = new Thread(PollLoop)
        {
            Name = "LauncherVI-StarScout-InputGate",
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal
        };
        // Polling starts here, so it is already running by the time Start returns the instance.
        _worker.Start();
    }

    internal static PlayerActivityGate? Start(int gamePid, int requiredInputs = DefaultRequiredInputs, int windowMs = DefaultWindowMs)
    {
        // A non-positive PID gets no gate at all, so callers must handle null.
        if (gamePid <= 0)
            return null;
        return new PlayerActivityGate(gamePid, requiredInputs, windowMs);
    }

    private void PollLoop()
    {
        // 每个 WASD 键独立追踪"当前是否处于按下状态"（只在上升沿 +1），
        // 另记录按键首次按下的时间戳——按住 ≥1000ms 即视为长按，松开则清零。
        var wasdDown = new bool[WatchedVirtualKeys.Length];
        // Stamps come from Environment.TickCount64, and zero means "not held" in this array and in
        // stickPushingSinceUtc.
        var wasdDownSinceUtc = new long[WatchedVirtualKeys.Length];
        // 摇杆推动计时：连续推动 ≥1200ms 视为长推
        var stickPushingSinceUtc = new long[4];   // XInput User0..3
        // Holds one stamp per key-down edge. It is not cleared when focus is lost, so old presses
        // leave only by aging out of the window.
        var inActivityWindow = new Queue<long>(12);

        bool use14 = true;
        bool use910 = true;
        try
        {
            // Phase one ends either on cancellation or when one of the three signals sets _armed
            // and breaks.
            while (!_cts.IsCancellationRequested && !_armed)
            {
                // 先查前台 PID：不在游戏窗口就什么都不累积、等待下一轮。
                var foreground = IsGameWindowForeground(_gamePid);
                _gameForeground = foreground;
                if (!foreground)
                {
                    // Losing focus restarts every hold and push timer, so a hold only counts if
                    // the game stays in front for the whole second.
                    Array.Clear(wasdDown);
                    Array.Clear(wasdDownSinceUtc);
                    Array.Clear(stickPushingSinceUtc);
                    if (_cts.Token.WaitHandle.WaitOne(PollIntervalMs))
                        break;
                    continue;
                }

                long nowMs = Environment.TickCount64;
                int keyPressEdgesThisStep = 0;
                bool anyHeldGone1s = false;
                bool anyStickHeld = false;
                for (int i = 0; i < WatchedVirtualKeys.Length; i++)
                {
                    var pressed = (GetAsyncKeyState(WatchedVirtualKeys[i]) & 0x8000) != 0;
                    // With 100 ms polling, a hold is detected on the first poll at least 1000 ms
                    // after the sampled down edge, so roughly 1.0 to 1.1 s of real holding.
                    if (pressed && !wasdDown[i])
                    {
                        keyPressEdgesThisStep++;
                        wasdDownSinceUtc[i] = nowMs;   // 首次按下时间戳
                    }
                    else if (pressed && wasdDown[i])
                    {
                        // 长按阈值：按住首次记录起 ≥ WasdHoldMs 后，本次长按成立
                        if (wasdDownSinceUtc[i] > 0 && nowMs - wasdDownSinceUtc[i] >= WasdHoldMs)
                            anyHeldGone1s = true;
                    }
                    else
                    {
                        wasdDownSinceUtc[i] = 0;  // 松开清零，下次按下从头开始
                    }
                    wasdDown[i] = pressed;
                }

                // Once both DLLs have thrown DllNotFoundException, controller polling is skipped
                // for the rest of phase one.
                if (use14 || use910)
                {
                    // 依次检测 XInput 的 User0..3。
                    for (uint slot = 0; slot < 4; slot++)
                    {
                        // Any non-success read resets that slot's push timer, so a disconnect
                        // interrupts a push.
                        if (!TryReadXInput(slot, ref use14, ref use910, out var state))
                        {
                            stickPushingSinceUtc[slot] = 0;
                            continue;
                        }
                        // Axes are widened to int first because Math.Abs on a short of -32768
                        // throws OverflowException. Any single axis past the deadzone counts.
                        var pushing = Math.Abs((int)state.Gamepad.sThumbLX) > StickDeadzone
                                       || Math.Abs((int)state.Gamepad.sThumbLY) > StickDeadzone
                                       || Math.Abs((int)state.Gamepad.sThumbRX) > StickDeadzone
                                       || Math.Abs((int)state.Gamepad.sThumbRY) > StickDeadzone;
                        if (pushing)
                        {
                            if (stickPushingSinceUtc[slot] == 0)
                                stickPushingSinceUtc[slot] = nowMs;  // 首次进入"摇杆推动"状态
                            else if (nowMs - stickPushingSinceUtc[slot] >= PadStickHoldMs)
                                anyStickHeld = true;
                        }
                        else
                        {
                            stickPushingSinceUtc[slot] = 0;   // 松开清零
                        }
                    }
                }

                // 长按即激活：WASD 长按 ≥ WasdHoldMs OR 摇杆长推 ≥ PadStickHoldMs，拿到即跳 break
                if (anyHeldGone1s)
                {
                    // Arming forces _gameForeground true, since this branch is only reached with
                    // the game in front. The break leaves phase one for the accumulation loop.
                    _armed = true;
                    _gameForeground = true;
                    LauncherLog.Write("telemetry", $"检测到玩家操作（WASD 单次长按 ≥ {WasdHoldMs / 1000.0:0.0} 秒），正式开始帧率性能采样");
                    break;
                }
                if (anyStickHeld)
                {
                    _armed = true;
                    _gameForeground = true;
                    LauncherLog.Write("telemetry", $"检测到玩家操作（手柄左右摇杆长推 ≥ {PadStickHoldMs / 1000.0:0.0} 秒），正式开始帧率性能采样");
                    break;
                }

                // Counting and pruning run only on polls that saw a new edge. With the defaults,
                // six stamps within 5000 ms of the newest arm the gate. Keys going down in the
                // same poll add several stamps with one time.
                if (keyPressEdgesThisStep > 0)
                {
                    for (int i = 0; i < keyPressEdgesThisStep; i++)
                        inActivityWindow.Enqueue(nowMs);

                    // 滑动窗口整理：丢掉滑出窗口的旧按键
                    while (inActivityWindow.Count > 0 && nowMs - inActivityWindow.Peek() > _windowMs)
                        inActivityWindow.Dequeue();

                    if (inActivityWindow.Count >= _requiredInputs)
                    {
                        _armed = true;
                        _gameForeground = true;
                        LauncherLog.Write("telemetry", $"检测到玩家操作（{_windowMs / WasdHoldMs} 秒内 {_requiredInputs} 次 WASD 按键），正式开始帧率性能采样");
                        break;
                    }
                }

                // WaitOne returns true when Dispose cancels, which ends the loop without waiting
                // out the interval.
                if (_cts.Token.WaitHandle.WaitOne(PollIntervalMs))
                    break;
            }

            // 玩家操作信号成立后仍继续低频监视前台窗口；只有游戏窗口身处前台才增加游玩累计。
            long lastTickMs = Environment.TickCount64;
            // Phase two runs only if phase one armed. An exit caused by cancellation leaves _armed
            // false and skips it.
            while (_armed && !_cts.IsCancellationRequested)
            {
                if (_cts.Token.WaitHandle.WaitOne(ForegroundPollIntervalMs))
                    break;

                long nowMs = Environment.TickCount64;
                bool foreground = IsGameWindowForeground(_gamePid);
                _gameForeground = foreground;
                if (foreground)
                {
                    // Each foreground tick credits the time since the previous check, capped at
                    // 2000 ms so one long stall cannot add a large jump; e.g. a 520 ms gap adds
                    // 520.
                    long elapsedMs = Math.Clamp(nowMs - lastTickMs, 0, 2000);
                    Interlocked.Add(ref _activeForegroundMs, elapsedMs);
                }
                // The reference moves on even while in the background, so out-of-focus time is
                // never credited on the next foreground tick.
                lastTickMs = nowMs;
            }
        }
        catch
        {
            // 轮询线程不能让任何互操作异常冒到外层
        }
    }

    private static bool IsGameWindowForeground(int gamePid)
    {
        try
        {
            var hwnd = GetForegroundWindow();
            // With no foreground window, the game cannot be in front.
            if (hwnd == IntPtr.Zero)
                return false;
            GetWindowThreadProcessId(hwnd, out var pid);
            return (int)pid == gamePid;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when XInputGetState returns 0. A missing xinput1_4.dll clears use14
    /// through the ref, so later calls go straight to xinput9_1_0.dll. Any other exception fails
    /// just this read and does not disable the DLL.
    /// </summary>
    private static bool TryReadXInput(uint slot, ref bool use14, ref bool use910, out XINPUT_STATE state)
    {
        state = default;
        if (use14)
        {
            try
            {
                return XInputGetState14(slot, out state) == 0;
            }
            catch (DllNotFoundException)
            {
                use14 = false;
            }
            catch
            {
                return false;
            }
        }
        if (use910)
        {
            try
            {
                return XInputGetState910(slot, out state) == 0;
            }
            catch (DllNotFoundException)
            {
                use910 = false;
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Repeated calls do nothing. The worker is cancelled and given at most 300 ms to finish before
    /// the token source is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        try
        {
            if (_worker.IsAlive)
                _worker.Join(300);
        }
        catch { }
        _cts.Dispose();
    }
}

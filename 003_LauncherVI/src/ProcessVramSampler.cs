/*
 * Measures a process's dedicated GPU memory through Windows performance counters. TryCreate opens
 * a PDH query with one wildcard counter covering every GPU Process Memory instance of a PID, and
 * hands both handles to the sampler. Each SampleDedicatedBytes call collects fresh data and sums
 * the valid instance values. Failures yield null or 0 rather than exceptions, and after Dispose
 * closes the query every sample returns 0.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace LauncherVI;

// ─────────────────────────────────────────────────────────────────────────────
// ProcessVramSampler（PDH）
//
// 进程显存采样器：
//   * PdhOpenQueryW / PdhAddEnglishCounterW 打开并登记 `\GPU Process Memory(pid_X_*)\Dedicated Usage`；
//   * 每次采样通过 PdhGetFormattedCounterArrayW 取回所有 pid_X_* 实例的显存用量并累加；
//   * 任何失败都返回 0，不向调用方抛异常。
// ─────────────────────────────────────────────────────────────────────────────
internal sealed class ProcessVramSampler : IDisposable
{
    private readonly IntPtr _query;
    private readonly IntPtr _counter;
    private bool _disposed;

    // PDH 格式化计数器值的格式
    private const uint PdhFmtDouble = 0x00000200;        // PDH_FMT_DOUBLE
    /// <summary>
    /// Stops PDH from capping the formatted value at 100, which byte counts far exceed.
    /// </summary>
    private const uint PdhFmtNoCap100 = 0x00008000;      // PDH_FMT_NOCAP100
    private const uint PdhMoreData = 0x800007D2;         // PDH_MORE_DATA —— 数组 API 探测缓冲区大小时的返回码（非真正失败）

    [StructLayout(LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE
    {
        public uint CStatus;
        /// <summary>
        /// Pads the status to 8 bytes so DoubleValue lines up with the value union that follows the
        /// status in the native struct.
        /// </summary>
        public uint Padding;
        public double DoubleValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE_ITEM
    {
        /// <summary>
        /// Points at an instance name inside the same PDH buffer; the name is not read here.
        /// </summary>
        public IntPtr SzName;
        public PDH_FMT_COUNTERVALUE FmtValue;
    }

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQueryW", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? dataSource, IntPtr userData, out IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounterW", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(IntPtr query, string fullCounterPath, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bufferSize, ref uint itemCount, IntPtr itemBuffer);

    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    private static extern uint PdhCloseQuery(IntPtr query);

    private ProcessVramSampler(IntPtr query, IntPtr counter)
    {
        _query = query;
        _counter = counter;
    }

    internal static ProcessVramSampler? TryCreate(int pid)
    {
        if (pid <= 0)
            return null;

        IntPtr query = IntPtr.Zero;
        try
        {
            // From here the sampler owns the query handle, and each failure exit below closes it.
            if (PdhOpenQueryW(null, IntPtr.Zero, out query) != 0 || query == IntPtr.Zero)
                return null;

            // Counter 路径：`\<ObjectName>(<InstanceName>)\<CounterName>`
            // pid_<PID>_* 通配匹配该 PID 下的所有 GPU 内存实例，取 Dedicated Usage 作为"显存占用"。
            string counterPath = $"\\GPU Process Memory(pid_{pid}_*)\\Dedicated Usage";
            // The English counter name does not depend on the display language. The pid_<PID>_*
            // wildcard matches each GPU memory instance of that process, e.g. every pid_1234_
            // instance for PID 1234.
            if (PdhAddEnglishCounterW(query, counterPath, IntPtr.Zero, out var counter) != 0
                || counter == IntPtr.Zero)
            {
                PdhCloseQuery(query);
                return null;
            }

            return new ProcessVramSampler(query, counter);
        }
        catch
        {
            if (query != IntPtr.Zero)
            {
                try { PdhCloseQuery(query); } catch { }
            }
            return null;
        }
    }

    // 返回当前所有 `pid_<PID>_*` 实例的 Dedicated Usage 之和（字节）；失败返回 0（不污染 telemetry，也不影响主循环）。
    //
    // 流程：
    //   * PdhCollectQueryData 采集一次；
    //   * PdhGetFormattedCounterArrayW 调用两次：先探测所需缓冲区大小（期望 PDH_MORE_DATA），再分配并取值；
    //   * 所有匹配实例中状态正常、值为正且有限的部分全部累加；
    //   * 用 PDH_FMT_DOUBLE 让 PDH 把实例计数器值转成 double 字节。
    internal long SampleDedicatedBytes()
    {
        if (_disposed)
            return 0;

        try
        {
            uint status = PdhCollectQueryData(_query);
            if (status != 0)   // 0 = ERROR_SUCCESS；任何错误都按采样空跑处理（不向主循环抛）
                return 0;

            const uint format = PdhFmtDouble | PdhFmtNoCap100;

            // 第一轮探测所需字节数 + count，第二轮按该容量再调一次取值；
            // 第二轮失败则本次采样返回 0。
            uint bufferSize = 0, itemCount = 0;
            // The probe passes a null buffer so PDH reports the needed size and item count with
            // PDH_MORE_DATA. Any other outcome, including zero items, makes this sample 0.
            uint probe = PdhGetFormattedCounterArrayW(_counter, format, ref bufferSize, ref itemCount, IntPtr.Zero);
            if (probe != PdhMoreData || bufferSize == 0 || itemCount == 0)
                return 0;

            // Allocated at exactly the reported size, which is what the second call is told it may
            // fill.
            IntPtr buf = Marshal.AllocHGlobal((int)bufferSize);
            try
            {
                uint fetchStatus = PdhGetFormattedCounterArrayW(_counter, format, ref bufferSize, ref itemCount, buf);
                if (fetchStatus != 0)
                    return 0;

                // 同一 PID 可能对应多个实例，全部累加。
                double totalBytes = 0;
                // Items are read at Marshal.SizeOf stride from the start of the buffer, e.g. the
                // third item sits at 2 × stride.
                int stride = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
                for (int i = 0; i < itemCount; i++)
                {
                    var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(IntPtr.Add(buf, i * stride));
                    if (item.FmtValue.CStatus != 0)   // 每个实例行的 counter status；0 = ERROR_SUCCESS
                        continue;

                    if (item.FmtValue.DoubleValue <= 0)
                        continue;

                    // NaN / 无穷大当成采样空洞
                    if (!double.IsFinite(item.FmtValue.DoubleValue))
                        continue;

                    // E.g. instances reporting 300 MB and 200 MB, plus one with a non-zero status,
                    // total 500 MB.
                    totalBytes += item.FmtValue.DoubleValue;
                }

                // The cast to long truncates any fractional bytes.
                return totalBytes > 0 ? (long)totalBytes : 0;
            }
            finally
            {
                // Freed on every path after allocation, including the early return when the fetch
                // fails.
                Marshal.FreeHGlobal(buf);
            }
        }
        catch
        {
            return 0;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Closing the query also releases the counter added to it, so
        // no separate counter cleanup is needed.
        if (_disposed) return;
        _disposed = true;
        if (_query != IntPtr.Zero)
        {
            try { PdhCloseQuery(_query); } catch { }
        }
    }
}

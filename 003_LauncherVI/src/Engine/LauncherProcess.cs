/*
 * Runs child processes for the launcher and turns their results into ProcessResult values.
 * StartInfo builds the shared configuration. RunAsync starts the process, collects stdout and
 * stderr line by line, and kills the whole process tree on timeout or cancellation. Version does a
 * short blocking run to grab the first output line. ResolveOnPath and SystemTool locate
 * executables, and Describe turns an exit code into text. Launch failures, timeouts and
 * cancellations all come back as exit code -1 instead of exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace LauncherVI.Engine;

/// <summary>子进程执行结果；<c>Combined</c> 合并 stdout/stderr。</summary>
internal readonly record struct ProcessResult(int ExitCode, string Output, string Error)
{
    /// <summary>
    /// Only exit code 0 counts as success; the -1 used here for start failures, timeouts and
    /// cancellations is never Ok.
    /// </summary>
    internal bool Ok => ExitCode == 0;

    /// <summary>
    /// The newline separator is added only when Error has text, so output-only runs stay unchanged.
    /// </summary>
    internal string Combined =>
        string.IsNullOrEmpty(Error) ? Output : Output + Environment.NewLine + Error;
}

/// <summary>
/// 子进程层：启动进程、异步收集输出、超时或取消时终止进程树。
/// </summary>
internal static class LauncherProcess
{
    /// <summary>配置 stdio 的进程启动信息。</summary>
    internal static ProcessStartInfo StartInfo(
        string fileName,
        IEnumerable<string> arguments,
        string? workdir = null,
        IReadOnlyDictionary<string, string>? environment = null,
        bool redirect = true,
        bool nativeConsole = false,
        Encoding? encoding = null)
    {
        // UseShellExecute must be false for redirection and for the Environment overrides to
        // apply; a window is created only when nativeConsole is set.
        var psi = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = !nativeConsole,
            RedirectStandardInput = redirect,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect
        };
        if (redirect)
        {
            // Both streams decode as UTF-8 unless the caller passes another encoding; without
            // redirection the encodings stay unset.
            psi.StandardOutputEncoding = encoding ?? Encoding.UTF8;
            psi.StandardErrorEncoding = encoding ?? Encoding.UTF8;
        }
        if (!string.IsNullOrWhiteSpace(workdir))
        {
            psi.WorkingDirectory = workdir;
        }
        foreach (var arg in arguments)
        {
            // ArgumentList passes each argument separately, so arguments with spaces are quoted by
            // the runtime and not by callers.
            psi.ArgumentList.Add(arg);
        }
        if (environment is not null)
        {
            foreach (var (key, value) in environment)
            {
                // Entries overwrite inherited variables of the same name; all other inherited
                // variables are kept.
                psi.Environment[key] = value;
            }
        }
        return psi;
    }

    /// <summary>
    /// 异步运行子进程并读取 stdout/stderr，<paramref name="timeout"/> 超时或取消时
    /// 终止整个进程树。
    /// </summary>
    /// <param name="onLine">逐行实时回调，可为空。</param>
    internal static async Task<ProcessResult> RunAsync(
        string fileName,
        IEnumerable<string> arguments,
        TimeSpan timeout,
        string? workdir = null,
        CancellationToken cancellation = default,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onLine = null)
    {
        try
        {
            using var process = new Process { StartInfo = StartInfo(fileName, arguments, workdir, environment) };
            var output = new StringBuilder();
            var error = new StringBuilder();
            // Output and error events can fire on different threads, so both appenders share one
            // lock; onLine is called outside it and may run concurrently.
            var gate = new object();
            void Collect(StringBuilder target, string? line)
            {
                // A null line marks the end of that stream and is not recorded.
                if (line is null)
                {
                    return;
                }
                lock (gate)
                {
                    target.AppendLine(line);
                }
                onLine?.Invoke(line);
            }
            process.OutputDataReceived += (_, args) => Collect(output, args.Data);
            process.ErrorDataReceived += (_, args) => Collect(error, args.Data);
            // A false Start becomes exit code -1 with a message instead of an exception.
            if (!process.Start())
            {
                return new ProcessResult(-1, string.Empty, "无法启动进程");
            }
            // Asynchronous reading can only begin after Start, and it must begin before waiting so
            // that full pipe buffers cannot block the child.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // 关闭 stdin，避免子进程等待输入。
            try
            {
                // Stdin is redirected by StartInfo and closed at once, so a child that reads input
                // sees end of file rather than hanging.
                process.StandardInput.Close();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                LauncherLog.Write("process", $"关闭 {Path.GetFileName(fileName)} stdin 失败：{ex.Message}");
            }

            // The linked source ends the wait when either the caller cancels or the timeout
            // elapses.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            attempt.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(attempt.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The tree kill also stops grandchildren; output gathered up to that point is
                // still returned.
                LauncherJob.KillTree(process);
                return new ProcessResult(-1, output.ToString(), error.ToString() + "（进程超时或已取消）");
            }
            // The parameterless WaitForExit waits for the redirected output events to drain, so
            // the builders are complete before they are read.
            process.WaitForExit();
            return new ProcessResult(process.ExitCode, output.ToString(), error.ToString());
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // A missing file or unsupported platform is returned as a result with exit code -1
            // rather than thrown.
            return new ProcessResult(-1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// 在 PATH 上解析可执行文件（含常见扩展名），返回找到的路径，找不到返回 null。
    /// </summary>
    internal static string? ResolveOnPath(string fileName)
    {
        // A fully qualified name is only checked for existence and never searched on PATH.
        if (Path.IsPathFullyQualified(fileName))
        {
            return File.Exists(fileName) ? fileName : null;
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // The empty suffix comes first, so an exact file name wins over "name.exe", then .cmd,
        // .bat and .ps1.
        string[] suffixes = ["", ".exe", ".cmd", ".bat", ".ps1"];
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Quotes around PATH entries are removed so that quoted directories still combine into
            // valid paths.
            var clean = dir.Trim().Trim('"');
            if (clean.Length == 0)
            {
                continue;
            }
            foreach (var suffix in suffixes)
            {
                try
                {
                    var candidate = Path.Combine(clean, fileName + suffix);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (ArgumentException)
                {
                    // PATH 里残留的非法条目静默跳过。
                }
            }
        }
        return null;
    }

    /// <summary>优先取 <c>%SystemRoot%\System32</c> 下的系统工具，否则在 PATH 上查找。</summary>
    internal static string? SystemTool(string name)
    {
        // System32 is tried first so that a same-named file earlier on PATH is not picked.
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        if (!string.IsNullOrWhiteSpace(systemRoot))
        {
            var system32 = Path.Combine(systemRoot, "System32", name);
            if (File.Exists(system32))
            {
                return system32;
            }
        }
        return ResolveOnPath(name);
    }

    /// <summary>运行 <c>--version</c> 风格命令取第一行输出，超时或失败返回空串。</summary>
    internal static string Version(string fileName, IEnumerable<string> arguments, TimeSpan? timeout = null)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = StartInfo(fileName, arguments)
            };
            if (!process.Start())
            {
                return string.Empty;
            }
            // Both streams are read concurrently before waiting, so a child that fills one pipe
            // cannot block the wait.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // The timeout defaults to 6 seconds; on expiry the tree is killed and an empty string
            // returned.
            if (!process.WaitForExit((int)(timeout ?? TimeSpan.FromSeconds(6)).TotalMilliseconds))
            {
                LauncherJob.KillTree(process);
                return string.Empty;
            }
            var output = outputTask.GetAwaiter().GetResult();
            var error = errorTask.GetAwaiter().GetResult();
            // Stdout is preferred and stderr is used only when stdout is empty; the first
            // non-blank line is cut to 160 characters.
            var first = FirstLine(output.Length > 0 ? output : error);
            return first.Length > 160 ? first[..160] : first;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return string.Empty;
        }
    }

    internal static string FirstLine(string text)
    {
        // Splitting on '\n' followed by Trim also removes the '\r' of CRLF output.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                return trimmed;
            }
        }
        return string.Empty;
    }

    internal static string Describe(int exitCode)
    {
        if (exitCode == 0)
        {
            return "正常退出";
        }
        // Any negative code, including the -1 produced by RunAsync, is reported as terminated.
        if (exitCode < 0)
        {
            return "进程被终止";
        }
        // Formatting uses the invariant culture, so the number has no locale-specific grouping.
        return string.Create(CultureInfo.InvariantCulture, $"退出码 {exitCode}");
    }
}

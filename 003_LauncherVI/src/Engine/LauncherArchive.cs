/*
 * Classifies archive names by extension and unpacks an archive into a destination folder,
 * returning the extracted file paths relative to that folder. ZIP files are read in-process, with
 * every entry's path checked and entry-count and byte caps applied. Other formats, and ZIPs the
 * built-in reader rejects, go to external tools tried in turn: tar, tar with --force-local, 7-Zip,
 * then unrar for RAR. The destination is wiped before each retry. While a tool runs, the output
 * tree is measured every 500 ms against the same caps, under a 10-minute limit. ResolvePortRoot
 * then uses the returned list to step into a lone top-level folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherVI.Engine;

/// <summary>本地解压：ZIP 用内置 ZipArchive，其余格式调用 tar.exe / 7-Zip / unrar（必须在系统或 PATH 中）。</summary>
internal static class LauncherArchive
{
    /// <summary>单次解压最多写入的条目数，防止恶意文件耗尽磁盘。</summary>
    internal const int MaxEntries = 60000;
    /// <summary>单次解压最多写出的总字节数（24 GB），防止 zip bomb。</summary>
    internal const long MaxExpandedBytes = 24L * 1024 * 1024 * 1024;

    /// <summary>按扩展名识别压缩类型；用于是否可解压与界面提示。</summary>
    internal static string KindOf(string name)
    {
        // A null name becomes empty and ends up as "other". Compound suffixes are tested before
        // their single parts, so "pkg.tar.gz" yields "tar.gz" rather than "gz"; moving the
        // single-suffix checks above them would change the result.
        string lower = (name ?? string.Empty).Trim().ToLowerInvariant();
        if (lower.EndsWith(".tar.gz", StringComparison.Ordinal) || lower.EndsWith(".tgz", StringComparison.Ordinal)) return "tar.gz";
        if (lower.EndsWith(".tar.bz2", StringComparison.Ordinal) || lower.EndsWith(".tbz2", StringComparison.Ordinal) || lower.EndsWith(".tbz", StringComparison.Ordinal)) return "tar.bz2";
        if (lower.EndsWith(".tar.xz", StringComparison.Ordinal) || lower.EndsWith(".txz", StringComparison.Ordinal)) return "tar.xz";
        if (lower.EndsWith(".tar.zst", StringComparison.Ordinal) || lower.EndsWith(".tzst", StringComparison.Ordinal)) return "tar.zst";
        if (lower.EndsWith(".tar.lzma", StringComparison.Ordinal) || lower.EndsWith(".tlz", StringComparison.Ordinal)) return "tar.lzma";
        if (lower.EndsWith(".zip", StringComparison.Ordinal)) return "zip";
        if (lower.EndsWith(".7z", StringComparison.Ordinal)) return "7z";
        if (lower.EndsWith(".rar", StringComparison.Ordinal)) return "rar";
        if (lower.EndsWith(".tar", StringComparison.Ordinal)) return "tar";
        if (lower.EndsWith(".gz", StringComparison.Ordinal)) return "gz";
        if (lower.EndsWith(".bz2", StringComparison.Ordinal)) return "bz2";
        if (lower.EndsWith(".xz", StringComparison.Ordinal)) return "xz";
        if (lower.EndsWith(".zst", StringComparison.Ordinal)) return "zst";
        if (lower.EndsWith(".lzma", StringComparison.Ordinal)) return "lzma";
        if (lower.EndsWith(".cab", StringComparison.Ordinal)) return "cab";
        if (lower.EndsWith(".iso", StringComparison.Ordinal)) return "iso";
        if (lower.EndsWith(".lzh", StringComparison.Ordinal) || lower.EndsWith(".lha", StringComparison.Ordinal)) return "lzh";
        if (lower.EndsWith(".cpio", StringComparison.Ordinal)) return "cpio";
        // Installers are recognised only so they can be excluded; ExtractAsync rejects this kind.
        if (lower.EndsWith(".exe", StringComparison.Ordinal) || lower.EndsWith(".msi", StringComparison.Ordinal)) return "installer";
        return "other";
    }

    /// <summary>是否应在「解压当前版本」中提供解压按钮（非安装包）。</summary>
    internal static bool IsExtractable(string name)
    {
        string kind = KindOf(name);
        // Every kind except the two catch-all results counts as extractable, including single-file
        // compressors such as "gz" or "xz", which are handed to the external tools.
        return kind is not "installer" and not "other";
    }

    /// <summary>解压到独立目录；ZIP 走 ZipArchive（不依赖 PATH），其余格式调用 bsdtar/7z/unrar。</summary>
    internal static async Task<IReadOnlyList<string>> ExtractAsync(string archive, string destination, Action<string>? log, CancellationToken cancellation)
    {
        // The kind comes from the archive name only; the destination is created first because both
        // the ZIP path and the tool path write straight into it.
        LauncherPaths.EnsureDir(destination);
        string kind = KindOf(archive);

        // 优先用内置 ZipArchive（不依赖 PATH）；它对 Deflate64 等算法会抛 NotSupportedException
        // 已经写进 destination 的只是截断的垃圾，先清空再交给 bsdtar。
        if (kind == "zip")
        {
            try
            {
                return await ExtractZipAsync(archive, destination, log, cancellation).ConfigureAwait(false);
            }
            catch (NotSupportedException)
            {
                // Partial output from the failed in-process attempt is removed so it is neither
                // mixed with the tool's output nor counted against the size caps.
                ResetDirectory(destination);
                return await ExtractWithExternalToolsAsync(archive, destination, kind, log, cancellation).ConfigureAwait(false);
            }
        }

        // Only non-ZIP kinds reach this point; an unknown or installer name fails before any tool
        // is started.
        if (kind is "installer" or "other")
        {
            throw new NotSupportedException("不支持的压缩格式：" + Path.GetExtension(archive));
        }

        return await ExtractWithExternalToolsAsync(archive, destination, kind, log, cancellation).ConfigureAwait(false);
    }

    /// <summary>ZIP 用内置 ZipArchive（不依赖 PATH），对输出路径逐条校验防穿越。</summary>
    private static async Task<IReadOnlyList<string>> ExtractZipAsync(string archive, string destination, Action<string>? log, CancellationToken cancellation)
    {
        List<string> written = [];
        long totalExpanded = 0;
        int entryCount = 0;
        using ZipArchive zip = ZipFile.OpenRead(archive);
        string root = Path.GetFullPath(destination);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            // Directory entries and blank names are counted too, so the cap applies to raw
            // entries, not just to files written.
            entryCount++;
            if (entryCount > MaxEntries) throw new InvalidDataException($"压缩包条目超过上限（{MaxEntries}）");
            string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relative)) continue;
            string target;
            try
            {
                // GetFullPath collapses ".." segments, so an entry such as "../x" resolves outside
                // root and is rejected by the IsInside check below. The rejection aborts the whole
                // extraction with InvalidDataException, and files already written stay on disk.
                target = Path.GetFullPath(Path.Combine(root, relative));
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                throw new InvalidDataException("压缩包内路径无效：" + entry.FullName, exception);
            }
            if (!LauncherPaths.IsInside(root, target)) throw new InvalidDataException("压缩包包含越界路径：" + entry.FullName);

            // A trailing separator marks a directory entry; only the folder is created, and it
            // adds nothing to the byte total or the returned list.
            if (relative.EndsWith(Path.DirectorySeparatorChar) || entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            // 先做体积上限检查（用条目声明的 Length 累计，超限直接抛错）
            totalExpanded += entry.Length;
            if (totalExpanded > MaxExpandedBytes)
            {
                throw new InvalidDataException("解压后体积超过上限（" + LauncherPaths.FormatBytes(MaxExpandedBytes) + "）");
            }

            // Parent folders are created on demand because archives need not contain explicit
            // directory entries.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // FileMode.Create overwrites an existing file, so a name repeated in the archive keeps
            // the last copy but is listed twice in written.
            await using (Stream input = entry.Open())
            await using (FileStream output = new(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await input.CopyToAsync(output, cancellation).ConfigureAwait(false);
            }
            try
            {
                FileInfo file = new(target);
                // The read-only flag is cleared so later updates or deletion of the extracted tree
                // are not blocked. An IOException here is ignored because the file itself was
                // already written.
                if (file.Attributes.HasFlag(FileAttributes.ReadOnly)) file.Attributes &= ~FileAttributes.ReadOnly;
            }
            catch (IOException) { }
            // Paths use the platform separator, which ResolvePortRoot relies on when it splits off
            // the first segment.
            written.Add(Path.GetRelativePath(root, target));
        }
        log?.Invoke($"解压完成：{written.Count} 个文件");
        return written;
    }

    private static void ResetDirectory(string destination)
    {
        // Each fallback attempt starts from an empty folder, so leftovers from an earlier tool
        // cannot inflate the measured size or the collected file list.
        LauncherPaths.DeleteTree(destination);
        LauncherPaths.EnsureDir(destination);
    }

    private static async Task<IReadOnlyList<string>> ExtractWithExternalToolsAsync(string archive, string destination, string kind, Action<string>? log, CancellationToken cancellation)
    {
        // The tar that LauncherProcess.SystemTool resolves is preferred; otherwise the bare name
        // is left to the process start to resolve.
        string tar = LauncherProcess.SystemTool("tar.exe") ?? "tar";
        ProcessResult result = await RunBoundedExtractorAsync(tar, ["-xf", archive, "-C", destination], destination, log, cancellation).ConfigureAwait(false);
        if (!result.Ok)
        {
            ResetDirectory(destination);
            // The retry differs only by --force-local, which tells tar to treat a colon in the
            // archive path as part of a local file name.
            result = await RunBoundedExtractorAsync(tar, ["-xf", archive, "-C", destination, "--force-local"], destination, log, cancellation).ConfigureAwait(false);
        }
        if (!result.Ok)
        {
            // 7-Zip is tried for any kind, but only after both tar attempts have failed.
            string? sevenZip = FindSevenZip();
            if (sevenZip is not null)
            {
                ResetDirectory(destination);
                result = await RunBoundedExtractorAsync(sevenZip, ["x", "-y", "-p-", "-o" + destination, archive], destination, log, cancellation).ConfigureAwait(false);
            }
        }
        if (!result.Ok && kind == "rar")
        {
            string? unrar = FindUnrar();
            if (unrar is not null)
            {
                ResetDirectory(destination);
                // unrar receives the destination with a trailing separator so the last argument is
                // read as the output folder.
                string outputDir = destination.EndsWith(Path.DirectorySeparatorChar) ? destination : destination + Path.DirectorySeparatorChar;
                result = await RunBoundedExtractorAsync(unrar, ["x", "-y", "-o+", "-p-", archive, outputDir], destination, log, cancellation).ConfigureAwait(false);
            }
        }
        if (!result.Ok)
        {
            // Only the first line of the tool's combined output goes into the error. The RAR hint
            // below replaces it only when that line is empty and neither 7-Zip nor unrar could be
            // found.
            string detail = LauncherProcess.FirstLine(result.Combined);
            if (kind == "rar" && FindSevenZip() is null && FindUnrar() is null && detail.Length == 0)
                detail = "当前系统内置解压工具不支持此 RAR 格式，请安装 7-Zip 或 WinRAR 后重试";
            throw new InvalidOperationException("解压失败：" + detail);
        }
        // External tools return no file list, so the result is rebuilt by walking the destination
        // afterwards.
        List<string> files = CollectWrittenFiles(destination);
        log?.Invoke($"解压完成：{files.Count} 个文件");
        return files;
    }

    private static string? FindSevenZip()
    {
        return FindInstalledTool("7z.exe", @"7-Zip\7z.exe", @"7-Zip\7za.exe");
    }

    private static string? FindUnrar()
    {
        return FindInstalledTool("UnRAR.exe", @"WinRAR\UnRAR.exe", @"WinRAR\WinRAR.exe") ?? FindOnPath("WinRAR.exe");
    }

    /// <summary>
    /// The PATH lookup wins. Otherwise the 64-bit and then the x86 Program Files folders are
    /// searched, trying the relative paths in the order given, and the first existing file is
    /// returned.
    /// </summary>
    private static string? FindInstalledTool(string pathCommand, params string[] programFilesRelativePaths)
    {
        if (FindOnPath(pathCommand) is { } onPath) return onPath;
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            foreach (string relative in programFilesRelativePaths)
            {
                string candidate = Path.Combine(root, relative);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    private static string? FindOnPath(string fileName)
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path)) return null;
        foreach (string segment in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // PATH segments may carry surrounding spaces or quotes. A segment with characters that
            // Path.Combine rejects throws ArgumentException and is skipped.
            string trimmed = segment.Trim().Trim('"');
            if (trimmed.Length == 0) continue;
            try
            {
                string candidate = Path.Combine(trimmed, fileName);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    private static List<string> CollectWrittenFiles(string destination)
    {
        List<string> files = [];
        string root = Path.GetFullPath(destination);
        // Depth-first walk with an explicit stack, listing each folder's files before queuing its
        // subfolders. Reparse-point folders are not descended into, and the list stops at
        // MaxEntries files.
        Stack<string> pending = new([root]);
        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            try
            {
                foreach (string file in Directory.EnumerateFiles(directory))
                {
                    files.Add(Path.GetRelativePath(root, file));
                    if (files.Count >= MaxEntries) return files;
                }
                foreach (string child in Directory.EnumerateDirectories(directory))
                {
                    DirectoryInfo info = new(child);
                    if (!info.Attributes.HasFlag(FileAttributes.ReparsePoint)) pending.Push(child);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return files;
    }

    private static async Task<ProcessResult> RunBoundedExtractorAsync(string executable, IEnumerable<string> arguments, string destination, Action<string>? log, CancellationToken cancellation)
    {
        ProcessStartInfo start = LauncherProcess.StartInfo(executable, arguments, destination);
        using Process process = new() { StartInfo = start, EnableRaisingEvents = true };
        StringBuilder output = new();
        StringBuilder error = new();
        // Each stdout or stderr line is kept for the result and echoed to the log. A null line
        // marks the end of a stream and is dropped.
        void Record(StringBuilder target, string? line)
        {
            if (line is null) return;
            target.AppendLine(line);
            log?.Invoke(line);
        }
        process.OutputDataReceived += (_, args) => Record(output, args.Data);
        process.ErrorDataReceived += (_, args) => Record(error, args.Data);
        try
        {
            if (!process.Start()) return new ProcessResult(-1, string.Empty, "无法启动解压程序");
            // Closing redirected input means a tool that prompts for a password or confirmation
            // reads end-of-input instead of waiting forever.
            if (start.RedirectStandardInput)
            {
                try { process.StandardInput.Close(); }
                catch (IOException) { }
            }
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A missing or unstartable program comes back as exit code -1 with the error message,
            // rather than an exception, so it is reported like a failed run.
            return new ProcessResult(-1, string.Empty, exception.Message);
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source fires either on caller cancellation or after 10 minutes, and both the
        // wait and the polling delay observe it.
        attempt.CancelAfter(TimeSpan.FromMinutes(10));
        Task wait = process.WaitForExitAsync(attempt.Token);
        try
        {
            while (!wait.IsCompleted)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), attempt.Token).ConfigureAwait(false);
                // Every 500 ms the partly written tree is measured. Exceeding a cap throws
                // InvalidDataException, which the bare catch below turns into killing the process
                // tree and rethrowing.
                if (!wait.IsCompleted) EnsureExtractedTreeWithinLimits(destination);
            }
            await wait.ConfigureAwait(false);
            // A final measurement covers output written between the last poll and the exit.
            EnsureExtractedTreeWithinLimits(destination);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            LauncherJob.KillTree(process);
            throw new InvalidOperationException("解压超过 10 分钟，已停止");
        }
        catch
        {
            LauncherJob.KillTree(process);
            throw;
        }
        finally
        {
            if (!process.HasExited) LauncherJob.KillTree(process);
        }
        // The parameterless WaitForExit also waits for the asynchronous output readers to finish,
        // so both builders are complete before they are read.
        process.WaitForExit();
        return new ProcessResult(process.ExitCode, output.ToString(), error.ToString());
    }

    private static void EnsureExtractedTreeWithinLimits(string root)
    {
        (int entries, long expanded) = MeasureExtractedTree(root);
        if (entries > MaxEntries) throw new InvalidDataException($"压缩包条目超过上限（{MaxEntries}）");
        if (expanded > MaxExpandedBytes)
            throw new InvalidDataException("解压后体积超过上限（" + LauncherPaths.FormatBytes(MaxExpandedBytes) + "）");
    }

    /// <summary>
    /// Both files and folders count as entries. Any reparse point aborts with InvalidDataException,
    /// and enumeration errors are not caught here, so they reach the polling caller.
    /// </summary>
    private static (int entries, long expanded) MeasureExtractedTree(string root)
    {
        int entries = 0;
        long expanded = 0;
        Stack<string> pending = new([root]);
        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            foreach (string file in Directory.EnumerateFiles(directory))
            {
                entries++;
                FileInfo info = new(file);
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("压缩包包含重解析文件：" + file);
                // The test subtracts instead of adding, so the sum cannot overflow. With 20 GB
                // already counted, a 5 GB file gives 5 > 4 and returns MaxExpandedBytes + 1, which
                // makes the caller throw.
                if (info.Length > MaxExpandedBytes - expanded) return (entries, MaxExpandedBytes + 1);
                expanded += info.Length;
                if (entries > MaxEntries || expanded > MaxExpandedBytes) return (entries, expanded);
            }
            foreach (string child in Directory.EnumerateDirectories(directory))
            {
                entries++;
                DirectoryInfo info = new(child);
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("压缩包包含重解析目录：" + child);
                if (entries > MaxEntries) return (entries, expanded);
                pending.Push(child);
            }
        }
        return (entries, expanded);
    }

    /// <summary>多数便携版 ZIP 带一层根目录；识别并返回真正启动入口所在目录。</summary>
    internal static string ResolvePortRoot(string extractedDir, IReadOnlyList<string> files)
    {
        // An empty list, a file directly at the top level (slash at 0 or absent), or a second
        // distinct first segment keeps extractedDir. For example, "app\a.exe" and "app\lib\b.dll"
        // give the single top folder "app", so extractedDir\app is returned if it exists.
        if (files.Count == 0) return extractedDir;
        HashSet<string> topLevel = new(StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            int slash = file.IndexOf(Path.DirectorySeparatorChar);
            if (slash <= 0) return extractedDir;
            topLevel.Add(file[..slash]);
            if (topLevel.Count > 1) return extractedDir;
        }
        if (topLevel.Count != 1) return extractedDir;
        string innerDir = Path.Combine(extractedDir, topLevel.First());
        return Directory.Exists(innerDir) ? innerDir : extractedDir;
    }
}

using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LauncherVI.Engine;

namespace LauncherVI;

/// <summary>
/// One launcher per user: the first copy holds a named mutex and listens on a named pipe (both
/// named from a hash of the user, the pipe readable by this user only); a later copy sends its
/// protocol request down the pipe as one JSON line and gets one byte back, 1 when the owner took it.
/// </summary>
internal static class LauncherSingleInstance
{
    private const int MaxRequestBytes = 16 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly string UserKey = Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Environment.UserDomainName + "\\" + Environment.UserName)))[..16];

    internal static string PipeName { get; set; } = "LauncherVI.Activation." + UserKey;
    internal static string MutexName { get; set; } = @"Local\LauncherVI.Instance." + UserKey;

    // Held for the life of the process; the system releases it when the process ends.
    private static Mutex? _owner;

    /// <summary>True for the first copy of this user; later copies get false.</summary>
    internal static bool TryBecomeOwner()
    {
        if (_owner is not null) return true;
        var mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }
        _owner = mutex;
        return true;
    }

    /// <summary>
    /// Hands a request to the running owner. False when no owner answered within
    /// <paramref name="timeoutMs"/> or it did not take the request.
    /// </summary>
    internal static bool TrySendRequest(LauncherProtocolRequest request, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            var line = JsonSerializer.SerializeToUtf8Bytes(request, Json);
            pipe.Write(line);
            pipe.WriteByte((byte)'\n');
            pipe.Flush();
            using var answer = new CancellationTokenSource(timeoutMs);
            var reply = new byte[1];
            var read = pipe.ReadAsync(reply, answer.Token).AsTask().GetAwaiter().GetResult();
            return read == 1 && reply[0] == 1;
        }
        catch (Exception error) when (error is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            LauncherLog.Write("protocol", "投递激活请求失败：" + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Serves requests one connection at a time until <paramref name="cancellation"/> ends, passing
    /// each to <paramref name="dispatch"/> and answering with its result.
    /// </summary>
    internal static async Task RunServerAsync(Func<LauncherProtocolRequest, bool> dispatch, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            var nameTaken = false;
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancellation).ConfigureAwait(false);
                var request = await ReadRequestAsync(pipe, cancellation).ConfigureAwait(false);
                var accepted = request is not null && dispatch(request);
                await pipe.WriteAsync(new[] { (byte)(accepted ? 1 : 0) }, cancellation).ConfigureAwait(false);
                await pipe.FlushAsync(cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
            {
                LauncherLog.Write("protocol", "激活请求读取失败：" + error.Message);
                nameTaken = error is UnauthorizedAccessException;
            }
            if (nameTaken)
            {
                // Another process holds the pipe name; retrying at once would spin.
                try { await Task.Delay(1000, cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Reads one line of at most MaxRequestBytes; a longer or empty line gives null.</summary>
    private static async Task<LauncherProtocolRequest?> ReadRequestAsync(Stream pipe, CancellationToken cancellation)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[512];
        while (buffer.Length <= MaxRequestBytes)
        {
            var read = await pipe.ReadAsync(chunk, cancellation).ConfigureAwait(false);
            if (read == 0) break;
            var end = Array.IndexOf(chunk, (byte)'\n', 0, read);
            buffer.Write(chunk, 0, end < 0 ? read : end);
            if (end >= 0)
            {
                return buffer.Length == 0 ? null : JsonSerializer.Deserialize<LauncherProtocolRequest>(buffer.ToArray(), Json);
            }
        }
        return null;
    }
}

/*
 * Exception that pairs a message and optional inner exception with a LauncherThemeDownloadFailure
 * value, exposed through Failure.
 */
namespace LauncherVI;

internal sealed class LauncherThemeDownloadException : Exception
{
    internal LauncherThemeDownloadException(
        LauncherThemeDownloadFailure failure,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }

    internal LauncherThemeDownloadFailure Failure { get; }
}

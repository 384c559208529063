/*
 * Exception carrying a message and optional inner exception, with no members of its own.
 */
namespace LauncherVI;

internal sealed class LauncherThemeCatalogException : Exception
{
    internal LauncherThemeCatalogException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

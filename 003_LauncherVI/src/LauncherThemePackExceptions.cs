namespace LauncherVI;

/// <summary>
/// A store failure tied to a path in or below the theme store. The other store exceptions
/// derive from it, so one catch covers them all.
/// </summary>
internal class LauncherThemePackStoreException : IOException
{
    internal LauncherThemePackStoreException(string message, string? path, Exception? innerException = null)
        : base(message, innerException)
    {
        Path = path;
    }

    internal string? Path { get; }
}

/// <summary>The archive or its theme.json failed validation.</summary>
internal sealed class LauncherThemePackValidationException : LauncherThemePackStoreException
{
    internal LauncherThemePackValidationException(string message, string? sourcePath, Exception? innerException)
        : base(message, sourcePath, innerException)
    {
    }

    internal string? SourcePath => Path;
}

/// <summary>The store volume has too little free space for the pack.</summary>
internal sealed class LauncherThemePackSpaceException : LauncherThemePackStoreException
{
    internal LauncherThemePackSpaceException(string message, string storePath, Exception? innerException = null)
        : base(message, storePath, innerException)
    {
    }
}

/// <summary>A pack with the same id is already installed.</summary>
internal sealed class LauncherThemePackAlreadyInstalledException : LauncherThemePackStoreException
{
    internal LauncherThemePackAlreadyInstalledException(string themeId, string destinationPath)
        : base($"A theme pack with the id '{themeId}' is already installed.", destinationPath)
    {
        ThemeId = themeId;
    }

    internal string ThemeId { get; }
}

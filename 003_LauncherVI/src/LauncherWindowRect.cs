/*
 * Width and Height are plain differences because Right and Bottom are exclusive edges.
 */
namespace LauncherVI;

/// <summary>窗口矩形（屏幕像素，右/下边界不含）。</summary>
internal readonly record struct LauncherWindowRect(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;
}

namespace LauncherVI;

/// <summary>拖动调整窗口大小时所拖的边或角；取值与 WM_SIZING 的 WMSZ_* 一致（1 到 8）。</summary>
internal enum LauncherSizingEdge
{
    Left = 1,
    Right = 2,
    Top = 3,
    TopLeft = 4,
    TopRight = 5,
    Bottom = 6,
    BottomLeft = 7,
    BottomRight = 8
}

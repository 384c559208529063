// Minimal versions of types other areas own, so the MainWindow side compiles in this branch.
// The lead drops each one when the owner's version merges.

namespace LauncherVI;

/// <summary>pending: owned by settings. The WM_SIZING edge (WMSZ_LEFT = 1 … WMSZ_BOTTOMRIGHT = 8).</summary>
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

using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Connects Mica or desktop acrylic for the chosen material, or releases the backdrop for
    /// Solid and when the system supports neither. A controller of the right kind is reconfigured
    /// in place.
    /// </summary>
    private void ApplyWindowMaterial(AppearanceMaterial material)
    {
        var theme = _palette.IsDark ? SystemBackdropTheme.Dark : SystemBackdropTheme.Light;
        switch (material)
        {
            case AppearanceMaterial.Mica or AppearanceMaterial.MicaAlt when MicaController.IsSupported():
                if (_backdropController is not MicaController mica)
                {
                    ReleaseBackdrop();
                    mica = new MicaController();
                    ConfigureMica(mica, material, theme);
                    ConnectBackdrop(mica, theme);
                    return;
                }
                ConfigureMica(mica, material, theme);
                return;
            case AppearanceMaterial.AcrylicThin or AppearanceMaterial.AcrylicBase when DesktopAcrylicController.IsSupported():
                if (_backdropController is not DesktopAcrylicController acrylic)
                {
                    ReleaseBackdrop();
                    acrylic = new DesktopAcrylicController();
                    ConfigureAcrylic(acrylic, material, theme);
                    ConnectBackdrop(acrylic, theme);
                    return;
                }
                ConfigureAcrylic(acrylic, material, theme);
                return;
            default:
                ReleaseBackdrop();
                return;
        }
    }

    /// <summary>
    /// Maximizing is allowed only on a monitor whose shape fits the window ratio. The presenter's
    /// maximize button follows it, and the title bar is refreshed when the answer changes.
    /// </summary>
    private void RefreshMaximizeEligibility()
    {
        if (_closed)
        {
            return;
        }
        var allowed = IsCurrentMonitorRatioCompatible();
        if (AppWindow.Presenter is OverlappedPresenter presenter && presenter.IsMaximizable != allowed)
        {
            presenter.IsMaximizable = allowed;
        }
        if (_lastReportedMaximizeAllowed == allowed)
        {
            return;
        }
        _lastReportedMaximizeAllowed = allowed;
        OnMaximizeAllowedChanged(allowed);
    }
}

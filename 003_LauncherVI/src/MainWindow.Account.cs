/*
 * Holds the window's account state: a gate that admits one holder at a time, and two timestamps
 * that start at the earliest representable value.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace LauncherVI;

public sealed partial class MainWindow
{
    private readonly SemaphoreSlim _accountRenewGate = new(1, 1);
    private DateTimeOffset _lastAuthRejectedAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset _accountPreferencesFetchedAt = DateTimeOffset.MinValue;
}

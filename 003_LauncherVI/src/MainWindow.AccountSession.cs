/*
 * Drives the window's account lifecycle: interactive sign-in and sign-out, restoring a stored
 * session at startup, silent token renewal, avatar decoding, and syncing account preferences with
 * the preferences pane. The account, remembered-profile, status-key and avatar fields are shared
 * by these paths. UpdateAccountDisplay is the common refresher that every path calls after
 * changing them. The sign-in attempt source and the renew gate keep overlapping operations apart.
 * Status values are text keys, passed to the pane or looked up through _text.
 * InitializeAppearance, at the end, hooks window, system-colour and layout events and applies the
 * stored appearance once.
 */
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using Control = Microsoft.UI.Xaml.Controls.Control;
using Color = Windows.UI.Color;
using Colors = Microsoft.UI.Colors;
using Point = Windows.Foundation.Point;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Size = Windows.Foundation.Size;
using System.Buffers.Binary;
using System.Net.Sockets;
namespace LauncherVI{
public sealed partial class MainWindow
{
/// <summary>
/// One handler serves three cases, chosen in this order: a pending sign-in is cancelled, a
/// signed-in account is signed out, otherwise a new sign-in starts.
/// </summary>
private async void AccountActionRequested(object? sender, EventArgs args)
{
    if (_closed)
    {
        return;
    }

    if (_signIn is not null)
    {
        // Cancelling the attempt source makes the pending SignInAsync below end in
        // OperationCanceledException. Because the timeout source stays untouched, that branch
        // reports no timeout.
        _signIn.Cancel();
    }
    else if (_account is not null)
    {
        // Sign-out is not awaited. Local state is cleared whatever the server call does, including
        // every avatar field, so no old picture or sample size carries over.
        _ = LauncherAccountClient.SignOutAsync();
        _account = null;
        _rememberedAccount = null;
        _wornRankTags = null;
        _accountAvatar = null;
        _greetingAvatarSource = null;
        _accountAvatarPng = null;
        // Resetting the sample size to (0,0) makes the next avatar's measured size always count as
        // changed.
        _accountAvatarSampleSize = default;
        _accountStatus = null;
        ApplyAppearance();
        UpdateAccountDisplay();
        if (!_closed)
        {
            ShowLauncherNotice(_text.Get("accountSignOut"), _text.Get("guest"));
        }
    }
    else
    {
        // Three sources: attempt is cancelled by a second click or by the window lifetime, timeout
        // fires after five minutes, and cancellation merges both for the actual calls. Keeping
        // them apart lets the catch blocks tell a timeout from a user or shutdown cancel.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            attempt.Token,
            timeout.Token);
        var signInToken = cancellation.Token;
        // The dispatcher is captured here because the callback below may run off the UI thread.
        var dispatcher = DispatcherQueue;
        // While _signIn is set, the button acts as cancel and the pane is told a sign-in is
        // running.
        _signIn = attempt;
        _accountStatus = "accountConnecting";
        UpdateAccountDisplay();
        try
        {
            var account = await LauncherAccountClient.SignInAsync(
                _text.Language,
                _text.Get("accountReturn"),
                _text.Get("accountReturnOpen"),
                signInToken,
                uri =>
                {
                    if (!dispatcher.TryEnqueue(() =>
                    {
                        if (_closed || signInToken.IsCancellationRequested || !ReferenceEquals(_signIn, attempt))
                        {
                            return;
                        }

                        _authorizationPage = uri;
                        _accountStatus = "accountWaiting";
                        UpdateAccountDisplay();
                        PreferencesPane.SetAuthorizationPageReady(true);
                        _ = OpenPendingAuthorizationPageAsync(uri);
                    }))
                    {
                        // An InvalidOperationException that reaches this handler is shown as
                        // accountUnavailable by the filter below.
                        throw new InvalidOperationException("The launcher dispatcher is shutting down.");
                    }
                });
            // Cancellation can land after SignInAsync returns. Checking here keeps a cancelled or
            // timed-out attempt from installing the account.
            signInToken.ThrowIfCancellationRequested();
            // Resuming on the captured context keeps the account and UI updates that follow on the
            // UI thread.
            await ApplyAccountAsync(account, signInToken).ConfigureAwait(true);
            var name = string.IsNullOrWhiteSpace(account.Nickname)
                ? _text.Get("accountNoNickname")
                : account.Nickname;
            if (!_closed)
            {
                ShowLauncherNotice(_text.Get("account"), _text.Get("accountNickname") + ": " + name);
            }
        }
        catch (LauncherAuthorizationDeniedException)
        {
            _accountStatus = "accountDenied";
            if (!_closed)
            {
                ShowLauncherNotice(_text.Get("account"), _text.Get("accountDenied"));
            }
        }
        catch (OperationCanceledException)
        {
            _ = LauncherAccountClient.RevokeAsync();
            _accountStatus = timeout.IsCancellationRequested && !attempt.IsCancellationRequested
                ? "accountTimedOut"
                : null;
            if (timeout.IsCancellationRequested && !attempt.IsCancellationRequested && !_closed)
            {
                ShowLauncherNotice(_text.Get("account"), _text.Get("accountTimedOut"));
            }
        }
        catch (Exception ex) when (
            ex is LauncherAuthorizationFailedException
            or LauncherAuthorizationUnavailableException
            or HttpRequestException
            or IOException
            or SocketException
            or JsonException
            or InvalidDataException
            or Win32Exception
            or InvalidOperationException
            or TimeoutException)
        {
            _accountStatus = ex is TimeoutException ? "accountTimedOut" : "accountUnavailable";
            if (!_closed)
            {
                ShowLauncherNotice(_text.Get("account"), _text.Get(_accountStatus));
            }
        }
        finally
        {
            // Runs on every exit path, so the button returns to its sign-in state and any pending
            // page address is dropped.
            _signIn = null;
            _authorizationPage = null;
            if (!_closed)
            {
                PreferencesPane.SetAuthorizationPageReady(false);
                UpdateAccountDisplay();
            }
        }
    }
}

/// <summary>
/// Lets the pane reopen the authorization page, but only while an address is pending.
/// </summary>
private async void AuthorizationPageRequested(object? sender, EventArgs args)
{
    if (_authorizationPage is { } uri)
    {
        await OpenPendingAuthorizationPageAsync(uri);
    }
}

/// <summary>
/// Returns at once when the window is closed, no live sign-in exists, or this same address is
/// already being opened. The attempt callback and the pane button can both request it, and the
/// reference check stops a double launch.
/// </summary>
private async Task OpenPendingAuthorizationPageAsync(Uri uri)
{
    if (_closed || _signIn is not { IsCancellationRequested: false } || ReferenceEquals(_openingAuthorizationPage, uri))
    {
        return;
    }

    _openingAuthorizationPage = uri;
    bool opened;
    try
    {
        opened = await LauncherAccountClient.OpenAuthorizationPageAsync(uri);
    }
    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or
                               UnauthorizedAccessException or COMException or OperationCanceledException)
    {
        opened = false;
    }
    finally
    {
        // The marker is cleared only if it still refers to this address, so a later open of
        // another address keeps its marker.
        if (ReferenceEquals(_openingAuthorizationPage, uri))
        {
            _openingAuthorizationPage = null;
        }
    }

    // After the await, the result counts only while this address is still the pending one and the
    // sign-in is still live. Otherwise a stale result would overwrite the status of another
    // attempt.
    if (_closed || !ReferenceEquals(_authorizationPage, uri) ||
        _signIn is not { IsCancellationRequested: false })
    {
        return;
    }

    // The display is refreshed only when the status key actually changes.
    var status = opened ? "accountWaiting" : "accountOpenFailed";
    if (_accountStatus != status)
    {
        _accountStatus = status;
        UpdateAccountDisplay();
    }
}

private async Task OpenPersonalCenterAsync()
{
    // The changed-address flag is computed first and picks the failure message: a changed address
    // gets the hot-change text, otherwise the generic open-failed text.
    var addressChanged = AccountPersonalCenterDescriptor.IsChanged(
        AccountPersonalCenterDescriptor.Current.Address,
        AccountPersonalCenterDescriptor.BuiltInAddress);
    var descriptor = AccountPersonalCenterDescriptor.Current;
    var opened = false;
    try
    {
        opened = await LauncherAccountClient.OpenAccountPageAsync(descriptor);
    }
    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or
                               UnauthorizedAccessException or COMException or OperationCanceledException)
    {
        // Failures are logged and then reported through the same notice as an unopened page.
        LauncherLog.Write("account", $"个人中心打开失败：{ex.Message}");
    }

    if (!opened && !_closed)
    {
        ShowLauncherNotice(
            _text.Get("account"),
            addressChanged ? _text.Get("accountPageHotChanged") : _text.Get("accountPageOpenFailed"));
    }
}

/// <summary>
/// A null name means no signed-in account and hides the greeting identity. An account with a blank
/// nickname still shows the fallback text.
/// </summary>
private void UpdateAccountDisplay()
{
    var name = _account is null
        ? null
        : string.IsNullOrWhiteSpace(_account.Nickname)
            ? _text.Get("accountNoNickname")
            : _account.Nickname;
    var text = name ?? string.Empty;
    GreetingIdentity.Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
    // The entrance animation plays only when the text or rank badges changed, the text element is
    // loaded and reduced motion is off, so a plain refresh does not replay it.
    var ranksChanged = RefreshNicknameRankBadges();
    UpdateGreetingProfile(name, _account?.Uid);
    var changed = NicknameText.Text != text || ranksChanged;
    NicknameText.Text = text;
    if (name is not null && changed && NicknameText.IsLoaded && !_reduceMotion)
    {
        AnimateEntrance(GreetingIdentity, TimeSpan.Zero, 0);
    }

    // The named prompt appears only for a remembered profile waiting for sign-in. It uses the
    // nickname, or the username when the nickname is blank, and the format gets the name and uid
    // as its two arguments.
    string? notice = null;
    if (_account is null && _rememberedAccount is { } remembered &&
        _accountStatus == "accountNeedsSignIn")
    {
        var rememberedName = string.IsNullOrWhiteSpace(remembered.Nickname)
            ? remembered.Username
            : remembered.Nickname;
        notice = string.Format(
            CultureInfo.CurrentCulture,
            _text.Get("accountNeedsSignInNamed"),
            rememberedName,
            remembered.Uid);
    }

    PreferencesPane.SetAccountDanmakuStyle(_account?.DanmakuStyle);
    PreferencesPane.SetAccountDetails(
        name,
        _account?.Username,
        _account?.Uid.ToString(CultureInfo.InvariantCulture),
        _accountAvatar,
        _signIn is not null,
        LauncherAccountClient.CanEditPreferences,
        _accountStatus,
        AccountExpiryText(),
        notice);
    // Called last, because the scale or layout may have changed since the avatar was sampled.
    RequestAccountAvatarResample();
    _pluginHost?.NotifyAccountChanged();
}

/// <summary>
/// Accepts only a PNG data URI. The cap of 98304 Base64 characters decodes to at most 73728 bytes
/// (98304 / 4 × 3), so valid input always fits the fixed buffer. Empty, oversized or malformed
/// input returns null.
/// </summary>
private static byte[]? ReadAccountAvatar(string? data)
{
    const string prefix = "data:image/png;base64,";
    if (data is null || data.Length > prefix.Length + 98304 ||
        !data.StartsWith(prefix, StringComparison.Ordinal))
    {
        return null;
    }

    var bytes = new byte[73728];
    if (!Convert.TryFromBase64Chars(data.AsSpan(prefix.Length), bytes, out var length) || length < 24)
    {
        return null;
    }

    // PNG signature, then the first chunk type at bytes 12–15, then big-endian width and height at
    // 16–19 and 20–23. Both dimensions must equal AccountAvatarSourcePixels exactly.
    const ulong signature = 0x89504E470D0A1A0AUL;
    if (BinaryPrimitives.ReadUInt64BigEndian(bytes) != signature ||
        !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8) ||
        BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)) != AccountAvatarSourcePixels ||
        BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)) != AccountAvatarSourcePixels)
    {
        return null;
    }

    // Returns a copy trimmed to the decoded length.
    return bytes[..length];
}

/// <summary>
/// The avatar's width in device-independent units is turned into physical pixels with the user
/// scale percentage times the rasterization scale. For example, UiScale 125, rasterization 1.5 and
/// width 40 give 40 × 1.875 = 75. The result is clamped to 1..AccountAvatarSourcePixels, so the
/// image is never upscaled.
/// </summary>
private (int Greeting, int Preferences) GetAccountAvatarSampleSize()
{
    var userScale = (_appearance.UiScale ?? 100) / 100.0;
    var raster = Root.XamlRoot?.RasterizationScale ?? 1;
    var pixelsPerDip = userScale * raster;
    int SampleSize(double diameter) => Math.Clamp(
        (int)Math.Round(diameter * pixelsPerDip, MidpointRounding.AwayFromZero),
        1,
        AccountAvatarSourcePixels);
    var greeting = SampleSize(GreetingAvatar.Width);
    // If the settings avatar is missing or has no positive width (NaN fails the check too), the
    // full source size is used.
    return (greeting, PreferencesPane.FindName("AccountAvatar") is FrameworkElement { Width: > 0 } settingsAvatar ?
        SampleSize(settingsAvatar.Width) : AccountAvatarSourcePixels);
}

/// <summary>
/// Does nothing while a resample is running or no decodable PNG is kept. The running resample calls
/// this again when it ends, so a size change that happened meanwhile is still picked up.
/// </summary>
private void RequestAccountAvatarResample()
{
    if (_closed || _accountAvatarResampling ||
        _accountAvatarPng is not { } png)
    {
        return;
    }

    var size = GetAccountAvatarSampleSize();
    if (size != _accountAvatarSampleSize)
    {
        _ = ResampleAccountAvatarAsync(png, size);
    }
}

/// <summary>
/// The flag blocks overlapping decodes. After the await, the result is dropped if the window
/// closed, another PNG replaced this one, or the target size moved again.
/// </summary>
private async Task ResampleAccountAvatarAsync(byte[] png, (int Greeting, int Preferences) size)
{
    _accountAvatarResampling = true;
    try
    {
        var avatar = await DecodeAccountAvatarAsync(png, size).ConfigureAwait(true);
        if (_closed || !ReferenceEquals(_accountAvatarPng, png) || GetAccountAvatarSampleSize() != size)
        {
            return;
        }

        // The size is recorded even when decoding produced nothing, so the same size does not
        // trigger another decode.
        _accountAvatarSampleSize = size;
        if (avatar.Full is not null)
        {
            _greetingAvatarSource = avatar.Greeting;
            _accountAvatar = avatar.Full;
            // This refresh calls RequestAccountAvatarResample again, but the sizes now match, so
            // it does not loop.
            UpdateAccountDisplay();
        }
    }
    finally
    {
        // Clearing the flag before re-requesting lets the recheck start a new decode if the layout
        // changed during this one.
        _accountAvatarResampling = false;
        RequestAccountAvatarResample();
    }
}

/// <summary>
/// Returns no images on non-Windows systems. A single decoder serves both sizes, and both samples
/// start before either is awaited.
/// </summary>
private static async Task<(ImageSource? Greeting, ImageSource? Full)> DecodeAccountAvatarAsync(
    byte[] png,
    (int Greeting, int Preferences) size)
{
    if (!OperatingSystem.IsWindows())
    {
        return (null, null);
    }

    using var stream = new MemoryStream(png, false).AsRandomAccessStream();
    var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
    var greetingTask = SampleAccountAvatarAsync(decoder, size.Greeting);
    var fullTask = SampleAccountAvatarAsync(decoder, size.Preferences);
    return (await greetingTask, await fullTask);
}

/// <summary>
/// Nearest-neighbour keeps each source pixel a hard block rather than blending. Scaling is applied
/// only below source size, and a request at or above it keeps the original dimensions.
/// </summary>
private static async Task<ImageSource?> SampleAccountAvatarAsync(
    Windows.Graphics.Imaging.BitmapDecoder decoder,
    int pixels)
{
    var transform = new Windows.Graphics.Imaging.BitmapTransform
    {
        InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.NearestNeighbor,
    };
    if (pixels < AccountAvatarSourcePixels)
    {
        transform.ScaledWidth = transform.ScaledHeight = (uint)pixels;
    }

    // SoftwareBitmapSource requires premultiplied BGRA8, so the bitmap is decoded straight into
    // that format.
    var bitmap = await decoder.GetSoftwareBitmapAsync(
        Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
        Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
        transform,
        Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
        Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
    var source = new SoftwareBitmapSource();
    await source.SetBitmapAsync(bitmap);
    return source;
}

/// <summary>
/// The avatar is decoded before anything is changed, and the cancellation check then runs before
/// any field is written, so a cancelled sign-in leaves no partial state. A PNG is kept for later
/// resampling only if it decoded.
/// </summary>
private async Task ApplyAccountAsync(LauncherAccount account, CancellationToken cancellation)
{
    var png = ReadAccountAvatar(account.Avatar);
    var sampleSize = GetAccountAvatarSampleSize();
    ImageSource? greeting = null, full = null;
    if (png is not null)
    {
        try
        {
            (greeting, full) = await DecodeAccountAvatarAsync(png, sampleSize);
        }
        catch (COMException)
        {
            // An avatar that cannot be decoded is treated as no avatar.
        }
    }
    cancellation.ThrowIfCancellationRequested();
    _accountAvatarPng = full is null ? null : png;
    _accountAvatarSampleSize = sampleSize;
    (_greetingAvatarSource, _accountAvatar) = (greeting, full);
    _account = account;
    _rememberedAccount = null;
    _wornRankTags = null;
    // A session that cannot edit preferences is marked read-only through its status key.
    _accountStatus = LauncherAccountClient.CanEditPreferences ? null : "accountPreferencesReadOnly";
    ApplyAppearance();
    UpdateAccountDisplay();
    // Preferences are fetched in the background and pushed to the pane, since force is true.
    RefreshAccountPreferences(true);
    // Hardware telemetry is synced only after consent was accepted and if it has not been synced
    // before.
    if (string.Equals(LauncherRuntime.Settings.Telemetry.ConsentState, "accepted", StringComparison.OrdinalIgnoreCase) &&
        !LauncherRuntime.Settings.Telemetry.StarScoutSynced)
    {
        SyncHardwareTelemetryAsync();
    }
}

/// <summary>
/// Startup restore has three outcomes. With no stored session nothing happens. With a stored
/// session but no token, the profile is remembered and the named sign-in prompt is shown. With a
/// token, it is resumed and, if needed, renewed before the account is applied.
/// </summary>
private async Task RestoreAccountAsync()
{
    if (_closed || _account is not null)
    {
        return;
    }

    var stored = LauncherAccountClient.LoadStoredSession();
    if (stored is null)
    {
        return;
    }
    var profile = stored.Profile;

    if (string.IsNullOrWhiteSpace(stored.Token))
    {
        LauncherLog.Write("account", LauncherAccountClient.DescribeMissingTokenLog(stored.TokenClearedReason));
        _rememberedAccount = profile;
        _accountStatus = "accountNeedsSignIn";
        UpdateAccountDisplay();
        return;
    }

    LauncherAccountClient.ResumeStoredToken(stored);
    var keepSession = LauncherAccountClient.CanEditPreferences;
    var pendingTransientRenewal = false;
    // Renewal is tried when the session cannot edit preferences or the token is due for renewal.
    if (!keepSession || LauncherAccountClient.TokenNeedsRenewal)
    {
        var outcome = await TrySilentRenewWithOutcomeAsync(profile).ConfigureAwait(true);
        keepSession = LauncherAccountClient.ShouldKeepSessionOnRestore(
            outcome,
            LauncherAccountClient.CanEditPreferences,
            LauncherAccountClient.TokenExpiresAt,
            DateTimeOffset.UtcNow);
        if (!keepSession)
        {
            // Only a Rejected outcome is logged as rejected, and everything else as expired. The
            // profile is kept on disk so the prompt can name it.
            var reason = outcome == LauncherRenewalOutcome.Rejected ? "rejected" : "expired";
            LauncherAccountClient.ForgetToken(profile, preserveProfile: true, reason);
            _rememberedAccount = profile;
            _accountStatus = "accountNeedsSignIn";
            UpdateAccountDisplay();
            return;
        }

        // On a transient failure the token is kept and the account still applied, so a later
        // renewal can retry.
        if (outcome == LauncherRenewalOutcome.TransientFailure)
        {
            pendingTransientRenewal = true;
            LauncherLog.Write("account", "启动时静默续期遇到临时网络异常，已保留本地会话令牌等待稍后重试");
        }
    }

    // Errors here are only logged, and the window stays signed out.
    try
    {
        await ApplyAccountAsync(profile, _lifetime.Token);
        if (pendingTransientRenewal)
        {
            LauncherLog.Write("account", "临时网络异常，保留令牌等待稍后静默续期");
        }
        else if (LauncherAccountClient.TokenExpiresAt is { } restoredExpiry)
        {
            LauncherLog.Write(
                "account",
                $"账号已恢复，令牌有效期至 {restoredExpiry.ToLocalTime():yyyy-MM-dd HH:mm}");
        }
    }
    catch (Exception restoreException) when (restoreException is OperationCanceledException
                                              or IOException
                                              or InvalidOperationException
                                              or ArgumentException
                                              or Win32Exception)
    {
        LauncherLog.Write("account", "续用登录状态失败：" + restoreException.Message);
    }
}

/// <summary>
/// Without an editable session this returns Rejected without a request. Network, parsing and
/// cancellation errors become TransientFailure, so callers keep the token instead of dropping it.
/// </summary>
private async Task<LauncherRenewalOutcome> TrySilentRenewWithOutcomeAsync(LauncherAccount profile)
{
    if (_closed || !LauncherAccountClient.CanEditPreferences)
    {
        return LauncherRenewalOutcome.Rejected;
    }

    try
    {
        return await LauncherAccountClient.RenewWithOutcomeAsync(profile, _lifetime.Token).ConfigureAwait(true);
    }
    catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidDataException or OperationCanceledException or SocketException)
    {
        LauncherLog.Write("account", "静默续期失败：" + ex.GetType().Name + " — " + ex.Message);
        return LauncherRenewalOutcome.TransientFailure;
    }
}

/// <summary>
/// The token is forgotten but the profile kept. _account is cleared only if it is still the same
/// uid, so a different account signed in meanwhile stays untouched.
/// </summary>
private void ExpireAccountSession(LauncherAccount account)
{
    LauncherAccountClient.ForgetToken(account, preserveProfile: true, "rejected");
    _rememberedAccount = account;
    if (_account?.Uid == account.Uid)
    {
        _account = null;
        _wornRankTags = null;
    }

    _accountStatus = "accountNeedsSignIn";
    if (!_closed)
    {
        ApplyAppearance();
        UpdateAccountDisplay();
    }
}

/// <summary>
/// Skipped when nothing needs renewing or the session cannot edit preferences.
/// </summary>
private async void AccountRenewalTick()
{
    if (_closed || _account is not { } account || !LauncherAccountClient.TokenNeedsRenewal)
    {
        return;
    }

    if (!LauncherAccountClient.CanEditPreferences)
    {
        return;
    }

    // A zero wait makes this a non-blocking try. If a plugin-triggered renewal already holds the
    // gate, this run is skipped. Transient failures change nothing and are retried the next time
    // this runs.
    if (!await _accountRenewGate.WaitAsync(0))
    {
        return;
    }

    try
    {
        var outcome = await TrySilentRenewWithOutcomeAsync(account);
        if (_closed)
        {
            return;
        }

        if (outcome == LauncherRenewalOutcome.Success)
        {
            UpdateAccountDisplay();
            return;
        }

        if (outcome == LauncherRenewalOutcome.Rejected || !LauncherAccountClient.CanEditPreferences)
        {
            ExpireAccountSession(account);
        }
    }
    finally
    {
        _accountRenewGate.Release();
    }
}

/// <summary>
/// Returns true when the caller should retry with a new token. Unlike the renewal check above, this
/// waits for the gate, so concurrent plugin failures run one after another.
/// </summary>
internal async Task<bool> HandlePluginAuthRejectedAsync(string failedToken, CancellationToken cancellation)
{
    if (_closed)
    {
        return false;
    }

    try
    {
        await _accountRenewGate.WaitAsync(cancellation).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
        return false;
    }

    try
    {
        if (_closed || _account is not { } account)
        {
            return false;
        }

        var current = LauncherAccountClient.CurrentAccessToken;
        // If another caller already renewed, the current token differs from the failed one. For
        // example, with a failed token A and a current token B, this returns true without a new
        // request.
        if (!string.IsNullOrEmpty(current) && !string.Equals(current, failedToken, StringComparison.Ordinal))
        {
            return true;
        }

        var now = DateTimeOffset.UtcNow;
        // At most one renewal request every 15 seconds. Callers inside that window get false.
        if (now - _lastAuthRejectedAttempt < TimeSpan.FromSeconds(15))
        {
            return false;
        }

        _lastAuthRejectedAttempt = now;
        // Continuations may run off the UI thread after ConfigureAwait(false), so all UI work
        // below is queued to the dispatcher.
        var outcome = await LauncherAccountClient
            .RenewWithOutcomeAsync(account, _lifetime.Token)
            .ConfigureAwait(false);

        if (_closed)
        {
            return false;
        }

        if (outcome == LauncherRenewalOutcome.Success)
        {
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (!_closed)
                {
                    UpdateAccountDisplay();
                }
            });
            return true;
        }

        if (outcome == LauncherRenewalOutcome.Rejected)
        {
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (_closed)
                {
                    return;
                }

                // The account is expired only if the same uid is still signed in when the queued
                // work runs.
                if (_account is { } currentAccount && currentAccount.Uid == account.Uid)
                {
                    ExpireAccountSession(currentAccount);
                }
            });
        }

        return false;
    }
    finally
    {
        _accountRenewGate.Release();
    }
}

/// <summary>
/// Returns null when signed out, read-only or without a known expiry. A past expiry shows the
/// pending-renewal text, and otherwise the local time is formatted into the expires-at text.
/// </summary>
private string? AccountExpiryText()
{
    if (_account is null || !LauncherAccountClient.CanEditPreferences)
    {
        return null;
    }

    if (LauncherAccountClient.TokenExpiresAt is not { } expiry)
    {
        return null;
    }

    if (expiry <= DateTimeOffset.UtcNow)
    {
        return _text.Get("accountPendingRenewal");
    }

    var date = expiry.ToLocalTime().ToString(
        "yyyy-MM-dd HH:mm",
        CultureInfo.CurrentCulture);
    return string.Format(
        CultureInfo.CurrentCulture,
        _text.Get("accountExpiresAt"),
        date);
}

/// <summary>
/// The uid is captured so a result arriving after sign-out or an account switch is dropped. The
/// fetch is not tied to the window lifetime, so _closed is checked after it.
/// </summary>
private async void AccountPreferencesLoadRequested(object? sender, EventArgs args)
{
    if (_account is not { } account)
    {
        return;
    }

    var accountUid = account.Uid;
    PreferencesPane.SetAccountPreferencesSaving(true, _text.Get("accountPreferenceLoading"));
    try
    {
        var preferences = await LauncherAccountClient.GetPreferencesAsync(CancellationToken.None);
        if (_closed || _account?.Uid != accountUid)
        {
            return;
        }

        _accountPreferencesFetchedAt = DateTimeOffset.UtcNow;
        ApplyAccountPreferences(preferences, true);
    }
    catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidDataException or LauncherAuthorizationUnavailableException or OperationCanceledException)
    {
        if (!_closed)
        {
            PreferencesPane.SetAccountPreferences(null, _text.Get("accountPreferenceUnavailable"));
        }
    }
}

/// <summary>
/// Saves, applies the returned style and worn tags at once, then refetches so the pane receives the
/// full preference set along with the saved message.
/// </summary>
private async void AccountPreferencesSaveRequested(
    object? sender,
    LauncherAccountPreferenceSelection selection)
{
    if (_closed || _account is not { } account)
    {
        return;
    }

    var accountUid = account.Uid;
    PreferencesPane.SetAccountPreferencesSaving(true, _text.Get("accountPreferenceSaving"));
    try
    {
        var saved = await LauncherAccountClient.SavePreferencesAsync(
            selection.Color,
            selection.RankTags,
            CancellationToken.None);
        if (_closed || _account?.Uid != accountUid)
        {
            return;
        }

        // The account's own RankTags are carried over unchanged, and only the worn tags come from
        // the save result.
        _account = _account with { DanmakuStyle = saved.DanmakuStyle, RankTags = _account.RankTags };
        _wornRankTags = saved.Preferences.RankTags;
        UpdateAccountDisplay();
        ApplyAppearance();
        PreferencesPane.SetAccountDanmakuStyle(saved.DanmakuStyle);

        var result = await LauncherAccountClient.GetPreferencesAsync(CancellationToken.None);
        if (_closed || _account?.Uid != accountUid)
        {
            return;
        }

        _accountPreferencesFetchedAt = DateTimeOffset.UtcNow;
        ApplyAccountPreferences(result, true, _text.Get("accountPreferenceSaved"));
    }
    catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidDataException or LauncherAuthorizationUnavailableException or OperationCanceledException)
    {
        if (!_closed)
        {
            // On failure the pane leaves its saving state and shows the failure text.
            PreferencesPane.SetAccountPreferencesSaving(false, _text.Get("accountPreferenceSaveFailed"));
        }
    }
}

private void AccountPreferencesSignedOut()
{
    // Raised whenever the pane loses its nickname, also on expiry where ForgetToken kept the
    // profile on disk; the explicit sign-out already cleared the session through SignOutAsync.
    _ = LauncherAccountClient.RevokeAsync();
}

/// <summary>
/// Background refresh whose failures are silently ignored. The force argument decides whether the
/// pane's preference editor is refilled.
/// </summary>
private async void RefreshAccountPreferences(bool force)
{
    var accountUid = _account?.Uid;
    if (accountUid is null)
    {
        return;
    }

    LauncherAccountPreferencesResponse preferences;
    try
    {
        preferences = await LauncherAccountClient.GetPreferencesAsync(CancellationToken.None);
        if (_closed || _account?.Uid != accountUid)
        {
            return;
        }
    }
    catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or LauncherAuthorizationException or OperationCanceledException)
    {
        return;
    }

    _accountPreferencesFetchedAt = DateTimeOffset.UtcNow;
    ApplyAccountPreferences(preferences, pushToPane: force);
}

/// <summary>
/// A null style from the response keeps the current one. Appearance is reapplied only when the
/// style really changed. The account keeps the available rank tags, while _wornRankTags holds the
/// worn ones.
/// </summary>
private void ApplyAccountPreferences(
    LauncherAccountPreferencesResponse result,
    bool pushToPane,
    string? status = null)
{
    if (_account is null)
    {
        return;
    }

    var style = LauncherAccountClient.StyleFromPreferences(result);
    var styleChanged = style is not null && !Equals(style, _account.DanmakuStyle);
    _account = _account with
    {
        RankTags = result.RankTags,
        DanmakuStyle = style ?? _account.DanmakuStyle,
    };
    _wornRankTags = result.Preferences.RankTags;
    RefreshNicknameRankBadges();
    PreferencesPane.SetAccountDanmakuStyle(_account.DanmakuStyle);
    if (styleChanged)
    {
        ApplyAppearance();
    }

    if (pushToPane)
    {
        PreferencesPane.SetAccountPreferences(result, status);
    }
}

/// <summary>
/// Loads the stored appearance and captures the dispatcher and window handle that the appearance
/// handlers use.
/// </summary>
private void InitializeAppearance()
{
    _appearance = LauncherAppearanceFile.Load();
    _appearanceDispatcher = DispatcherQueue;
    _appearanceHwnd = Win32Interop.GetWindowFromWindowId(AppWindow.Id);
    // The callback is kept in a field for as long as the subclass with id 1 is installed. If
    // installation fails, the field is set back to null.
    _appearanceSubclass = HandleSystemAppearanceMessage;
    if (!SetWindowSubclass(_appearanceHwnd, _appearanceSubclass, 1, 0))
    {
        _appearanceSubclass = null;
    }

    PreferencesPane.AppearanceChanged += AppearanceChanged;
    _systemColors.ColorValuesChanged += SystemColorsChanged;
    ContentViewport.SizeChanged += AdaptiveViewportChanged;
    // Corner radii are synced once each surface loads or opens. The after-layout variant is used
    // where a panel's size is not yet final.
    Root.Loaded += (_, _) => SyncCornerRadii(Root);
    PreferencesPane.Opened += (_, _) => SyncCornerRadiiAfterLayout(PreferencesPane);
    PreferencesPane.Loaded += (_, _) => SyncCornerRadiiAfterLayout(PreferencesPane);
    ParamsFlyout.Loaded += (_, _) => SyncCornerRadiiAfterLayout(ParamsFlyout);
    ConsolePane.Loaded += (_, _) => SyncCornerRadiiAfterLayout(ConsolePane);
    RepositoryPickerPanel.Loaded += (_, _) => SyncCornerRadiiAfterLayout(RepositoryPickerPanel);
    Activated += (_, args) =>
    {
        // Only a Deactivated state counts as inactive, and the backdrop's input-active flag
        // follows it.
        _windowActive = args.WindowActivationState != WindowActivationState.Deactivated;
        if (_backdropConfiguration is not null)
        {
            _backdropConfiguration.IsInputActive = _windowActive;
        }
    };
    // Applied once, after every handler is attached.
    ApplyAppearance();
}
}}

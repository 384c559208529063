/*
 * Connects the host's overlay surface to the danmaku parts. CreateOverlay builds the settings,
 * theme, canvas, actions, overlay and stream in that order. It subscribes the stream's events so
 * each one reaches both the canvas and the overlay, ties window minimizing to pausing, starts the
 * stream and hands the overlay root to the host. Shutdown undoes all of this. OnSettingsChanged
 * pushes reloaded values into the parts that are already running. The part fields stay null until
 * CreateOverlay succeeds and again after Shutdown, which is why every call on them uses
 * null-conditional access.
 */
using System;
using LauncherVI.Plugins;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace LauncherV.Danmaku;

/// <summary>
/// 弹幕台可折叠浮层。它完全走宿主能力：图标、信封、警示、铅笔、删除和手册小红点都用宿主组件。
/// </summary>
internal sealed partial class DanmakuOverlay : IDisposable
{
    private enum SendLock { None, Muted, RateLimited, Closed, LoadingAccount, Off }
}

/// <summary>把宿主稳定浮层真正接到弹幕能力上。</summary>
public sealed class DanmakuPlugin : ILauncherPlugin, IOverlaySurfaceProvider, IPluginSettingsObserver
{
    private IPluginHost? _host;
    private DanmakuSettings? _settings;
    private DanmakuTheme? _theme;
    private DanmakuCanvas? _canvas;
    private DanmakuOverlay? _overlay;
    private DanmakuActions? _actions;
    private DanmakuStream? _stream;
    private IHostWindowState? _window;
    private IPluginLog? _log;
    private EventHandler<bool>? _minimizedHandler;

    /// <summary>
    /// Only stores the host. CreateOverlay returns null until this has run.
    /// </summary>
    public void Initialize(IPluginHost host) => _host = host;

    public void OnSettingsChanged()
    {
        try
        {
            // Reload runs first so that actions, overlay and canvas read the new values when they
            // apply them. Before any overlay exists every call here is a no-op, and a failure is
            // logged rather than thrown back to the host.
            _settings?.Reload();
            _actions?.OnSettingsChanged();
            _overlay?.ApplySettings();
            _canvas?.ApplySettings();
            _log?.Info("设置已更新：" + (_settings?.Describe() ?? "（未挂载）"));
        }
        catch (Exception error)
        {
            _log?.Error("应用新设置失败", error);
        }
    }

    public FrameworkElement? CreateOverlay(IOverlayContext context)
    {
        try
        {
            if (_host is null)
            {
                context.Log.Warn("宿主还没就绪，跳过浮层");
                return null;
            }
            // 重建：先拆掉旧的一份，再构建新的订阅 / 计时器 / 主题。
            if (_stream != null || _overlay != null || _canvas != null) Shutdown();

            var settings = new DanmakuSettings(context.Settings);
            // Missing keys are seeded before the first Describe, although the constructor has
            // already loaded values with the same defaults.
            settings.EnsureDefaultsWritten();
            _settings = settings;
            _log = context.Log;
            context.Log.Info("弹幕插件启动：" + settings.Describe());

            _theme = new DanmakuTheme(context);
            _canvas = new DanmakuCanvas(context, settings, _theme, _host.Badges);
            // The URL is passed as a lambda that reads _settings on each call, so a stream URL
            // changed by a later Reload is picked up without rebuilding the actions or the stream.
            _actions = new DanmakuActions(context.Log, _host.Http, context.Settings,
                () => _settings?.StreamUrl ?? DanmakuSettings.DefaultStreamUrl, _host.Account);
            _overlay = new DanmakuOverlay(context, _theme, _canvas, _actions, _host.Badges);

            _stream = new DanmakuStream(context.Log, _host.Http,
                () => _settings?.StreamUrl ?? DanmakuSettings.DefaultStreamUrl);
            // Every stream event updates the canvas and then the overlay. Null-conditional calls
            // make an event that arrives after Shutdown cleared the fields do nothing.
            _stream.ThinkingChanged += t =>
            {
                _canvas?.SetThinking(t);
                _overlay?.SetThinking(t);
            };
            _stream.LikeReceived += l =>
            {
                _canvas?.ApplyLike(l.MessageId, l.Count, animated: true);
                _overlay?.ApplyLikeFromStream(l.MessageId, l.Count);
            };
            _stream.Removed += id =>
            {
                _canvas?.RemoveMessage(id);
                _overlay?.RemoveMessage(id);
                // A removed message also drops any thinking marker the overlay still shows for it.
                _overlay?.ClearThinking(id);
            };
            _stream.AvailabilityChanged += active =>
            {
                // 断流收走残留的转圈。
                if (!active) _canvas?.ClearAllThinking();
                _overlay?.ApplyAvailability(active);
            };
            _stream.ConnectionChanged += connected => _overlay?.ApplyStreamConnection(connected);
            _stream.Received += OnMessage;

            _window = context.Window;
            // The delegate is kept in a field so that Shutdown can unsubscribe this exact
            // instance.
            _minimizedHandler = (_, _) => ApplyPause();
            _window.MinimizedChanged += _minimizedHandler;
            // Called once before Start so that a window which is already minimized makes the
            // canvas and stream start paused.
            ApplyPause();
            _stream.Start();

            return _overlay.Root;
        }
        catch (Exception error)
        {
            // Shutdown tears down whatever part of the build already happened, and the host
            // receives null instead of a half-wired overlay.
            context.Log.Error("弹幕浮层初始化失败", error);
            Shutdown();
            return null;
        }
    }

    private void OnMessage(DanmakuMessage message)
    {
        _canvas?.Submit(message);
        _overlay?.OnLiveMessage(message);
        // Only AI replies that name a non-empty ReplyTo are reported to the overlay as replies.
        if (message.IsAiReply && !string.IsNullOrEmpty(message.ReplyTo)) _overlay?.NoteReply(message.ReplyTo);
    }

    private void ApplyPause()
    {
        // With no window, for example after Shutdown, the value is false, so nothing is paused.
        var paused = _window?.IsMinimized ?? false;
        _canvas?.SetPaused(paused);
        _stream?.SetPaused(paused);
    }

    /// <summary>
    /// 拆下插件自己建的一切：订阅、弹幕流、浮层、动作、舞台和主题。
    /// </summary>
    public void Shutdown()
    {
        // Every field is copied to a local and cleared before any disposal, so handlers and
        // ApplyPause that run during teardown find nothing to touch. A later CreateOverlay also
        // sees a clean state.
        var stream = _stream;
        var canvas = _canvas;
        var overlay = _overlay;
        var actions = _actions;
        var theme = _theme;
        var window = _window;
        var handler = _minimizedHandler;
        _stream = null;
        _canvas = null;
        _overlay = null;
        _actions = null;
        _theme = null;
        _window = null;
        _minimizedHandler = null;
        if (window is not null && handler is not null)
        {
            try { window.MinimizedChanged -= handler; } catch (Exception) { }
        }
        // The stream is disposed first, ahead of the overlay and canvas that its events feed. Only
        // ObjectDisposedException and InvalidOperationException are swallowed. Any other exception
        // leaves Shutdown and skips the disposals after it.
        try { stream?.Dispose(); } catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException) { }
        try { overlay?.Dispose(); } catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException) { }
        try { actions?.Dispose(); } catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException) { }
        try { canvas?.Dispose(); } catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException) { }
        try { theme?.Dispose(); } catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException) { }
    }
}

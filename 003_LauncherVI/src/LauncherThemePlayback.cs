/*
 * A WinUI control that lays a full-window theme playback surface over the launcher, in two modes:
 * a launcher intro that ends by itself, and a game-loading screen that stays up until hidden. Each
 * session is a PlaybackRun held in _run. BeginPlayback tears down any earlier run, StartRunAsync
 * picks a WebView2 layered-scene renderer, an intro video or a cross-faded image-frame sequence,
 * and OpenSurfaceAsync fades the surface in. Runs report progress through their FirstFrame,
 * Finished and Closed task sources, and every async step and callback re-checks IsActive so that a
 * replaced or closing run changes nothing. A one-second watchdog reads renderer heartbeats and
 * pulses or nudges a stalled renderer, while ClosePlaybackAsync fades out and ResetPlayback
 * releases audio, video, renderer and keyboard hooks.
 */
namespace LauncherVI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.System;
using Windows.UI;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

public sealed partial class LauncherThemePlayback : UserControl
{
	/// <summary>
	/// Used when the pack gives a zero or negative frame duration; TryStartFrames then clamps the
	/// chosen value into 16..10,000 ms.
	/// </summary>
	private const int DefaultFrameDurationMilliseconds = 160;
	/// <summary>
	/// Virtual origin the renderer page loads from; ServeRendererFile answers requests under it
	/// from the in-memory RendererFiles map, so nothing is fetched from the network.
	/// </summary>
	private const string RendererOrigin = "https://launcher-theme.local";
	/// <summary>
	/// Host name mapped to the pack's root folder so the renderer page can load theme assets;
	/// ReleaseWebRenderer clears the mapping again.
	/// </summary>
	private const string ThemeAssetHost = "theme-assets.local";
	/// <summary>
	/// Run only when a closing run had reached its first frame without failing; the optional call
	/// does nothing if the page never defined the function.
	/// </summary>
	private const string StopWebFrames = "window.stopThemePlayback?.();";
	// 帧停摆宽限：播放器约 160 ms 一推进，3 秒内毫无推进远超正常波动。
	private const int FrameStallThresholdMilliseconds = 3_000;
	/// <summary>
	/// While fewer than this many repairs have been made without progress, the watchdog uses the 3
	/// s stall threshold; after that it waits the slow interval. Any observed progress resets the
	/// count to zero.
	/// </summary>
	private const int FastRepairAttempts = 3;
	private const int SlowRepairIntervalMilliseconds = 15_000;
	/// <summary>
	/// Read from assets/themeplayer each time a renderer starts and served by path, for example
	/// "/main.js"; a missing file makes the read throw before the WebView2 is created.
	/// </summary>
	private static readonly string[] RendererFiles =
	[
		"index.html",
		"main.js",
		"loading-indicator.css",
		"loading-indicator.js",
		"iv-renderer.js",
		"v-renderer.js",
		"edition-renderers.js",
		"vi-renderer.js"
	];
	/// <summary>
	/// Applied separately to CoreWebView2 initialization and to the first-frame wait in
	/// StartWebRendererAsync, so a web start can take up to twice this long before it times out.
	/// </summary>
	private static readonly TimeSpan WebStartupTimeout = TimeSpan.FromSeconds(20);
	/// <summary>
	/// Longest time an intro is awaited once started; on expiry WaitAsync throws TimeoutException,
	/// which the intro's catch accepts before closing the surface.
	/// </summary>
	private static readonly TimeSpan IntroWatchdog = TimeSpan.FromMinutes(2);
	/// <summary>
	/// Set by SetSurfaceSuspended; while true the scene host stays collapsed, EnsureSurfaceVisible
	/// does nothing, and the watchdog keeps restarting the stall clock instead of repairing.
	/// </summary>
	private bool _surfaceSuspended;
	/// <summary>
	/// Reported by the host; like suspension, it stops stall detection because paused rendering is
	/// expected.
	/// </summary>
	private bool _windowMinimized;

	/// <summary>
	/// Drives frame-sequence playback only; each Tick carries the elapsed time that
	/// RenderClock_Tick maps to frame indices.
	/// </summary>
	private readonly LauncherThemeRenderClock _renderClock = new();
	/// <summary>
	/// Created once in the constructor and reused across runs: BeginPlayback starts it and
	/// ResetPlayback stops it.
	/// </summary>
	private readonly DispatcherQueueTimer _frameWatchdog;
	/// <summary>
	/// Loaded frame images keyed by full path; the case-insensitive comparer matches the path
	/// comparisons in RenderFrameBlend. ClearFrames empties it.
	/// </summary>
	private readonly Dictionary<string, BitmapImage> _frameBitmaps =
		new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Localization lookup from the latest BeginPlayback; until then it returns the key unchanged.
	/// </summary>
	private Func<string, string> _text = key => key;
	private Grid? _windowRoot;
	private PlaybackRun? _run;
	private Storyboard? _surfaceStoryboard;
	private TaskCompletionSource? _surfaceCompletion;
	/// <summary>
	/// Intro frames followed by loop frames; _loopStartIndex is the intro length, so it points at
	/// the first loop frame. Empty means no frame playback is active.
	/// </summary>
	private string[] _frames = [];
	private int _loopStartIndex;
	private int _frameDurationMilliseconds;
	/// <summary>
	/// Paths now shown in SceneFront and SceneBack, compared each tick so the same image source is
	/// not reassigned.
	/// </summary>
	private string? _displayedFrontPath;
	private string? _displayedBackPath;
	/// <summary>
	/// Status-bar scale between 0.75 and 1.40, sent to the renderer with every loading-status
	/// message.
	/// </summary>
	private double _statusBarScale = 1;
	/// <summary>
	/// Background for the status panel and for game runs without a web renderer; SetPalette
	/// replaces it.
	/// </summary>
	private Windows.UI.Color _fallbackBackground = Color.FromArgb(255, 16, 17, 21);
	private bool _highContrast;
	private bool _reduceMotion;
	private bool _disposed;

	/// <summary>
	/// Passed to the renderer page as its lang query parameter when the document URI is built.
	/// </summary>
	internal string CaptionLanguage { get; set; } = "zh-CN";

	public LauncherThemePlayback()
	{
		InitializeComponent();
		_renderClock.Tick += RenderClock_Tick;
		SceneFront.ImageOpened += Frame_ImageOpened;
		SceneFront.ImageFailed += Frame_ImageFailed;
		SceneBack.ImageFailed += Frame_ImageFailed;
		// The timer is bound to this control's dispatcher queue, so its ticks run on the UI thread
		// alongside the other handlers.
		_frameWatchdog = DispatcherQueue.CreateTimer();
		_frameWatchdog.Interval = TimeSpan.FromSeconds(1);
		_frameWatchdog.Tick += FrameWatchdog_Tick;
	}

	/// <summary>
	/// Raised only for game-loading runs, from RequestReturn, before the run is closed.
	/// </summary>
	internal event EventHandler? ReturnRequested;
	/// <summary>
	/// True when OpenSurfaceAsync presents a run; false from ResetPlayback when a presented run is
	/// torn down.
	/// </summary>
	internal event Action<bool>? PlaybackPresentationChanged;
	/// <summary>
	/// Raised with a reason string each time the watchdog repairs a stalled renderer.
	/// </summary>
	internal event Action<string>? SurfaceRepairRequested;

	/// <summary>
	/// True only from presentation until ResetPlayback clears the run.
	/// </summary>
	internal bool IsOpen => _run is { } run && run.IsPresented;
	/// <summary>
	/// True for an intro run that is not closing, even before it has been presented.
	/// </summary>
	internal bool HasLauncherRun => _run is { IsIntro: true, IsClosing: false };

	private static void ThemeLog(string message) =>
		LauncherLog.Write("theme", message);

	internal void SetPalette(
		LauncherPalette palette,
		bool highContrast,
		string? themeAccentOverride = null)
	{
		// Stored here but only read back by the palette logic; a theme accent override is ignored
		// in high contrast or when it does not parse.
		_highContrast = highContrast;
		var accentColor = palette.Accent;
		if (!highContrast && themeAccentOverride is not null &&
			LauncherPalette.TryParseColor(themeAccentOverride, out var overrideColor))
			accentColor = overrideColor;
		SetBrush("AccentBrush", accentColor);
		SetBrush("TextBrush", palette.Text);
		FallbackProgressRing.Foreground = new SolidColorBrush(accentColor);
		_fallbackBackground = palette.Background;
		// Only a game run with no web renderer shows the fallback background directly; other runs
		// keep their black base or the renderer's own drawing.
		if (_run is { IsIntro: false, Renderer: null })
			PlaybackRoot.Background = new SolidColorBrush(_fallbackBackground);
	}

	internal void SetLoadingScale(int scalePercent)
	{
		// The percent is clamped as an integer before dividing, so 200 gives 1.4 and 50 gives
		// 0.75.
		var scale = Math.Clamp(scalePercent, 75, 140) / 100d;
		// Exact comparison holds because the scale always comes from an integer percent divided by
		// 100.
		if (scale == _statusBarScale)
			return;

		_statusBarScale = scale;
		// Intro runs never show loading status, so only a game run republishes with the new scale.
		if (_run is { IsIntro: false } run) PublishLoadingStatus(run);
	}

	internal void SetWindowMinimized(bool minimized)
	{
		_windowMinimized = minimized;
	}

	internal void SetSurfaceSuspended(bool suspended)
	{
		if (_surfaceSuspended == suspended)
		{
			// A repeated resume still runs the visibility repair, in case the scene host or
			// control was collapsed by another path.
			if (!suspended) EnsureSurfaceVisible("重复的恢复请求");
			return;
		}

		_surfaceSuspended = suspended;
		SceneHost.Visibility = suspended ? Visibility.Collapsed : Visibility.Visible;
		ThemeLog($"场景层{(suspended ? "折叠" : "恢复")}：" +
			$"sceneHost={SceneHost.Visibility} run={_run?.Mode ?? "(无)"}");
	}

	internal void EnsureSurfaceVisible(string reason)
	{
		// No repair while suspended, because the collapsed scene host is then intended.
		if (_disposed || _surfaceSuspended) return;
		var repaired = false;
		if (SceneHost.Visibility != Visibility.Visible)
		{
			SceneHost.Visibility = Visibility.Visible;
			repaired = true;
		}
		// The control itself is only forced visible while a run exists; without one it stays
		// collapsed as ResetPlayback left it.
		if (_run is not null && Visibility != Visibility.Visible)
		{
			Visibility = Visibility.Visible;
			repaired = true;
		}
		if (repaired)
			ThemeLog($"场景层可见性兜底复原（{reason}）：" +
				$"run={_run?.Mode ?? "(无)"} sceneHost={SceneHost.Visibility} self={Visibility}");
	}

	/// <summary>
	/// Progress means a change in the heartbeat frame count or in the timeline position; each
	/// change records the time and resets the repair count. Stall time is measured from the last
	/// such change.
	/// </summary>
	private void FrameWatchdog_Tick(DispatcherQueueTimer sender, object args)
	{
		if (_disposed || _run is not { } run || !IsActive(run) || !run.IsPresented) return;

		var ticks = Environment.TickCount64;
		// Video runs are only logged; stall detection applies to web rendering.
		if (run.Video is { } video)
		{
			LogVideoProgress(run, video, ticks);
			return;
		}

		// WebFrames stays -1 until a heartbeat reports frames, so frame sequences and renderers
		// that have not reported yet are never judged stalled.
		if (run.WebFrames < 0) return;

		if (run.WebFrames != run.WebFramesAtLastProgress)
		{
			run.WebFramesAtLastProgress = run.WebFrames;
			run.LastProgressTicks = ticks;
			run.RepairAttempts = 0;
		}

		// The timeline counts as progress on its own, so a renderer whose frame counter is frozen
		// while its timeline moves is left alone.
		if (run.TimelineElapsed >= 0 && run.TimelineElapsed != run.TimelineAtLastProgress)
		{
			run.TimelineAtLastProgress = run.TimelineElapsed;
			run.LastProgressTicks = ticks;
			run.RepairAttempts = 0;
		}

		// While minimized or suspended, the stall clock is pushed forward every tick, so stall
		// time starts counting afresh once the window is back.
		if (_windowMinimized || _surfaceSuspended)
		{
			run.LastProgressTicks = ticks;
			return;
		}

		// A heartbeat line every 2 s at most, with frame and cue-frame deltas since the previous
		// line.
		if (ticks - run.LastLogTicks >= 2_000)
		{
			run.LastLogTicks = ticks;
			ThemeLog($"渲染器心跳（mode={run.Mode}）：" +
				$"累计帧={run.WebFrames}（+{run.WebFrames - run.WebFramesAtLastLog}）" +
				$" hidden={run.WebHidden} 距上次推进={ticks - run.LastProgressTicks}ms" +
				$" cue帧={run.CueFrames}（+{run.CueFrames - run.CueFramesAtLastLog}） cue挂起={run.CueSuspended} 时间轴={run.TimelineElapsed:0.00}s 本幕={run.TimelineSceneElapsed:0.00}s");
			run.WebFramesAtLastLog = run.WebFrames;
			run.CueFramesAtLastLog = run.CueFrames;
		}

		// For example, at 0 to 2 repairs a stall of 3,000 ms triggers one; from the third repair
		// on it takes 15,000 ms. Since each repair restarts the stall clock and the timer ticks
		// once a second, repairs in a long stall come roughly every 3 to 4 s at first, then every
		// 15 to 16 s.
		var stalled = ticks - run.LastProgressTicks;
		var threshold = run.RepairAttempts < FastRepairAttempts
			? FrameStallThresholdMilliseconds
			: SlowRepairIntervalMilliseconds;
		if (stalled >= threshold)
			RepairStalledFrames(run, stalled);
	}

	private void LogVideoProgress(PlaybackRun run, MediaPlayer video, long now)
	{
		// Shares LastLogTicks with the web heartbeat, giving the same 2 s throttle.
		if (now - run.LastLogTicks < 2_000) return;
		run.LastLogTicks = now;
		// Reading the playback session can throw while the player is being torn down; such errors
		// only drop that log line.
		try
		{
			var session = video.PlaybackSession;
			ThemeLog($"开场视频心跳（mode={run.Mode}）：state={session.PlaybackState} position={session.Position.TotalSeconds:0.0}s");
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
		}
	}

	private void RepairStalledFrames(PlaybackRun run, long stalledMilliseconds)
	{
		// The stall clock restarts before the repair steps, so the next repair waits a full
		// threshold again. The host is notified first, then visibility is restored, the renderer
		// pulsed and the page nudged.
		run.LastProgressTicks = Environment.TickCount64;
		run.RepairAttempts++;
		ThemeLog($"帧停摆自愈（第{run.RepairAttempts}次）：mode={run.Mode} 停摆={stalledMilliseconds}ms " +
			$"hidden={run.WebHidden} sceneHost={SceneHost.Visibility} self={Visibility} " +
			$"windowMinimized={_windowMinimized} surfaceSuspended={_surfaceSuspended}");
		SurfaceRepairRequested?.Invoke("帧停摆自愈");
		EnsureSurfaceVisible("帧停摆自愈");
		PulseRendererVisibility(run);
		NudgeRenderer(run);
	}

	private void PulseRendererVisibility(PlaybackRun run)
	{
		// Only a visible renderer is pulsed: it is collapsed now and shown again on a later,
		// low-priority dispatcher turn.
		if (run.Renderer is not { Visibility: Visibility.Visible } renderer) return;
		renderer.Visibility = Visibility.Collapsed;
		DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
		{
			// Restored only if the same run is still active and still owns this renderer; if it
			// was released meanwhile, it stays collapsed.
			if (IsActive(run) && ReferenceEquals(run.Renderer, renderer))
				renderer.Visibility = Visibility.Visible;
		});
	}

	private void NudgeRenderer(PlaybackRun run)
	{
		var core = run.Core;
		if (core is null) return;
		// The page decides what a nudge does; posting errors are ignored because the next watchdog
		// tick can try again.
		try { core.PostWebMessageAsJson("{\"type\":\"nudge\"}"); }
		catch (Exception error) when (IsPlaybackError(error)) { }
	}

	internal void SetLoadingStatus(string? information, double? percentage)
	{
		// Validation runs before any state check, so a bad value throws even when the update would
		// be dropped.
		ValidateLoadingPercentage(percentage);

		var run = _run;
		// Only active game runs take status; an unchanged pair is skipped so the page is not sent
		// duplicates.
		if (run is not { IsIntro: false } || !IsActive(run)) return;
		if (run.LoadingInformation == information &&
			run.LoadingPercentage == percentage)
			return;

		run.LoadingInformation = information;
		run.LoadingPercentage = percentage;
		PublishLoadingStatus(run);
	}

	private void PublishLoadingStatus(PlaybackRun run)
	{
		// Publishing waits for a successful first frame, a working renderer and a live core.
		// Updates before that are still stored on the run, and MarkFirstFrame publishes them once
		// the frame arrives.
		if (!IsActive(run) ||
			!run.FirstFrame.Task.IsCompletedSuccessfully ||
			run.WebFailed ||
			run.Core is not { } core) return;

		var information = NormalizeLoadingInformation(
			run.LoadingInformation,
			_text);
		try
		{
			core.PostWebMessageAsJson(JsonSerializer.Serialize(new
			{
				type = "loadingStatus",
				layout = run.LoadingTextLayout.ToString(),
				information = information[..Math.Min(information.Length, 512)],
				percentage = run.LoadingPercentage,
				entering = _text("themeLoadingEntering"),
				scale = _statusBarScale
			}));
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
		}
	}

	/// <summary>
	/// Null means unknown progress and passes; NaN, infinities, values below 0 and above 100 throw.
	/// </summary>
	private static void ValidateLoadingPercentage(double? percentage)
	{
		if (percentage is { } checkedPercentage &&
			(!double.IsFinite(checkedPercentage) || checkedPercentage is < 0 or > 100))
			throw new ArgumentOutOfRangeException(
				nameof(percentage),
				"Loading progress must be between 0 and 100.");
	}

	private static string NormalizeLoadingInformation(
		string? information,
		Func<string, string> text)
	{
		// For example "  Loading assets... " becomes "Loading assets": outer whitespace goes, then
		// trailing ASCII, ideographic and fullwidth full stops, then any whitespace they exposed.
		// An empty result falls back to the localized unknown-progress text.
		var normalized = (information?.Trim() ?? string.Empty)
			.TrimEnd('.', '。', '．')
			.TrimEnd();

		return normalized.Length > 0
			? normalized
			: text("themeLoadingProgressUnknown");
	}

	/// <summary>
	/// Host-side text for the same status: the percent is rounded away from zero, so 42.5 shows as
	/// 43%. Iv gives "43% &lt;entering&gt; - info", V gives "info 43%..." or "info…" without a
	/// percent, and any other layout gives "43% info" or just the information.
	/// </summary>
	internal static string FormatLoadingStatus(
		LauncherThemeLoadingTextLayout layout,
		string? information,
		double? percentage,
		Func<string, string> text)
	{
		ValidateLoadingPercentage(percentage);
		var normalized = NormalizeLoadingInformation(information, text);
		var progress = percentage is { } displayedPercentage
			? $"{Math.Clamp((int)Math.Round(
				displayedPercentage,
				MidpointRounding.AwayFromZero),
				0,
				100)}%"
			: string.Empty;
		return layout switch
		{
			LauncherThemeLoadingTextLayout.Iv when string.IsNullOrEmpty(progress) =>
				$"{text("themeLoadingEntering")} - {normalized}",
			LauncherThemeLoadingTextLayout.Iv =>
				$"{progress} {text("themeLoadingEntering")} - {normalized}",
			LauncherThemeLoadingTextLayout.V when string.IsNullOrEmpty(progress) =>
				normalized + "…",
			LauncherThemeLoadingTextLayout.V =>
				normalized + " " + progress + "...",
			_ when string.IsNullOrEmpty(progress) => normalized,
			_ => progress + " " + normalized
		};
	}

	/// <summary>
	/// With no run this completes at once; otherwise it returns the close task, which also covers a
	/// close already in progress.
	/// </summary>
	internal Task HideAsync() =>
		_run is { } run ? ClosePlaybackAsync(run) : Task.CompletedTask;

	internal void DisposePlayback()
	{
		// Repeated calls do nothing; once set, BeginPlayback returns null so no new run can start.
		if (_disposed) return;
		_disposed = true;
		ResetPlayback();
		_frameWatchdog.Tick -= FrameWatchdog_Tick;
		_renderClock.Tick -= RenderClock_Tick;
		_renderClock.Dispose();
		_windowRoot = null;
	}

	/// <summary>
	/// Plays the pack's launcher intro (layered scene, video or frames) and returns when it ends,
	/// is skipped, fails, or the intro watchdog expires. The surface is closed before returning.
	/// </summary>
	internal async Task PlayLauncherIntroAsync(
		LauncherThemePack pack,
		Func<string, string> text,
		bool reduceMotion)
	{
		// Null when disposed or when the control cannot place itself under the window's root grid.
		if (BeginPlayback(pack, text, isIntro: true, reduceMotion) is not { } run) return;
		try
		{
			// False means nothing could be shown and the run is already reset; the finally block's
			// close then returns at once because _run no longer holds this run.
			if (!await StartRunAsync(run, pack)) return;
			// Finished is set when the video ends or fails, the frame sequence ends or fails, or
			// the renderer reports completion or an error. A skip closes the run, which cancels
			// the token and ends this wait.
			await run.Finished.Task.WaitAsync(IntroWatchdog, run.Token);
		}
		catch (Exception error) when (IsPlaybackError(error) || error is OperationCanceledException)
		{
			if (error is not OperationCanceledException)
				ThemeLog($"开场播放结束于异常：{error.GetType().Name}: {error.Message}");
		}
		finally
		{
			await ClosePlaybackAsync(run);
		}
	}

	/// <summary>
	/// Opens the full-screen game-loading screen and returns once its first frame is up (true). It
	/// stays open until <see cref="HideAsync"/> or a return request. False when nothing could be
	/// shown; the surface is then closed again.
	/// </summary>
	internal async Task<bool> ShowGameLaunchAsync(
		LauncherThemePack theme,
		Func<string, string> text,
		bool reduceMotion,
		int statusBarScalePercent)
	{
		// Applied before the run exists, so the first status message already carries this scale.
		SetLoadingScale(statusBarScalePercent);
		if (BeginPlayback(theme, text, isIntro: false, reduceMotion) is not { } run) return false;
		try
		{
			if (!await StartRunAsync(run, theme)) return false;
			// On the web path the first frame was already awaited; on the frame path this waits
			// for the first image to open or fail. A failure also completes FirstFrame after
			// showing the status panel, so the screen still counts as shown.
			await run.FirstFrame.Task.WaitAsync(WebStartupTimeout, run.Token);
			return true;
		}
		catch (OperationCanceledException)
		{
			// Closed by a return request after it was shown.
			return run.IsPresented;
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
			ThemeLog($"加载画面启动失败：{error.GetType().Name}: {error.Message}");
			await ClosePlaybackAsync(run);
			return false;
		}
	}

	/// <summary>
	/// Picks the render mode (layered scene, intro video, else frames), prepares the soundtrack and
	/// opens the surface. False, with the run closed, when the pack has nothing playable.
	/// </summary>
	private async Task<bool> StartRunAsync(PlaybackRun run, LauncherThemePack theme)
	{
		// Audio is set up first but stays silent until the run is both presented and has its first
		// frame; see SetSoundtrackSuspended.
		PrepareSoundtrack(run, theme);
		// Layered scenes open the surface before creating the renderer, so the WebView2 is
		// normally created inside a fully visible surface.
		if (theme.SupportsLayeredScenePlayback)
		{
			await OpenSurfaceAsync(run);
			if (!IsActive(run)) return false;
			await StartWebRendererAsync(run, theme);
			return true;
		}

		// Video is used only for intros; the first frame is marked at once because the player
		// gives no first-frame signal here.
		if (run.IsIntro && theme.LauncherIntroVideo is { } video)
		{
			StartVideo(run, ResolvePath(theme, video));
			MarkFirstFrame(run);
		}
		else if (!TryStartFrames(
			run,
			theme.FrameDurationMilliseconds,
			ResolveFrames(theme, run.IsIntro ? theme.LauncherIntroFrames : theme.GameLaunchIntroFrames),
			run.IsIntro ? [] : ResolveFrames(theme, theme.GameLaunchLoopFrames)))
		{
			await ClosePlaybackAsync(run);
			return false;
		}

		// Video and frame modes open the surface after their content is in place, so the fade-in
		// shows the first image rather than an empty surface.
		await OpenSurfaceAsync(run);
		return IsActive(run);
	}

	private PlaybackRun? BeginPlayback(
		LauncherThemePack theme,
		Func<string, string> text,
		bool isIntro,
		bool reduceMotion)
	{
		// ResetPlayback completes the previous run's Closed task before the new run takes its
		// place.
		if (_disposed || !EnsurePlaybackLayer()) return null;
		ResetPlayback();
		var run = new PlaybackRun(isIntro, reduceMotion);
		_run = run;
		// Preview handlers on the root grid see keys on their way down, before the focused element
		// inside the window handles them.
		if (_windowRoot is { } keyboardRoot)
		{
			keyboardRoot.PreviewKeyDown += Playback_PreviewKeyDown;
			keyboardRoot.PreviewKeyUp += Playback_PreviewKeyUp;
		}
		_text = text;
		_reduceMotion = reduceMotion;
		run.LoadingTextLayout = theme?.LoadingTextLayout ?? LauncherThemeLoadingTextLayout.Vi;
		// Black until the renderer or frames draw; the palette background is used only with the
		// status panel.
		PlaybackRoot.Background = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
		Visibility = Visibility.Visible;
		_frameWatchdog.Start();
		return run;
	}

	private bool EnsurePlaybackLayer()
	{
		// Requires the control to sit in a Panel and the window content to be a Grid. If the
		// parent is not that grid, the control climbs to the grid's direct child that holds it,
		// moves itself into the grid, and copies that child's row, column and spans to cover the
		// same cells.
		if (Parent is not Panel parent ||
			(XamlRoot ?? base.XamlRoot)?.Content is not Grid root) return false;
		if (parent != root)
		{
			DependencyObject? child = parent;
			while (child is not null && VisualTreeHelper.GetParent(child) != root)
				child = VisualTreeHelper.GetParent(child);
			// No ancestor below the root grid was found, so the surface cannot be placed and
			// playback does not start.
			if (child is not FrameworkElement rootChild) return false;
			parent.Children.Remove(this);
			Grid.SetRow(this, Grid.GetRow(rootChild));
			Grid.SetRowSpan(this, Grid.GetRowSpan(rootChild));
			Grid.SetColumn(this, Grid.GetColumn(rootChild));
			Grid.SetColumnSpan(this, Grid.GetColumnSpan(rootChild));
			root.Children.Add(this);
		}
		_windowRoot = root;
		return true;
	}

	private bool IsActive(PlaybackRun run) =>
		ReferenceEquals(_run, run) && !run.IsClosing;

	private async Task OpenSurfaceAsync(PlaybackRun run)
	{
		// Presentation happens at most once per run.
		if (!IsActive(run) || run.IsPresented) return;

		run.IsPresented = true;
		IsTabStop = true;
		IsHitTestVisible = true;
		PlaybackPresentationChanged?.Invoke(true);
		// The frame clock for game runs starts on presentation; intro frames start it in
		// Frame_ImageOpened once the first image has opened.
		if (!run.IsIntro && _frames.Length != 0)
			_renderClock.Start();
		// Before the first frame this only records the wish; MarkFirstFrame repeats the call once
		// the frame arrives.
		if (!run.SoundtrackSuspended) SetSoundtrackSuspended(run, false);
		// Focus can fail before the control is laid out, so it is retried on the next dispatcher
		// turn and once more after the fade-in.
		if (!Focus(FocusState.Programmatic))
			DispatcherQueue.TryEnqueue(() =>
			{
				if (IsActive(run))
					Focus(FocusState.Programmatic);
			});

		await AnimateSurfaceAsync(opening: true, run.ReduceMotion);
		if (IsActive(run) && FocusState == FocusState.Unfocused)
			Focus(FocusState.Programmatic);
	}

	private async Task ClosePlaybackAsync(PlaybackRun run)
	{
		// A second caller for a run that is already closing waits on Closed, which ResetPlayback
		// completes.
		if (!ReferenceEquals(_run, run)) return;
		if (run.IsClosing)
		{
			await run.Closed.Task;
			return;
		}

		run.IsClosing = true;
		// Cancelling ends any pending first-frame, initialization or intro waits with
		// OperationCanceledException.
		run.Cancellation.Cancel();
		_renderClock.Stop();
		ReleaseSoundtrack(run);
		var renderer = run.Renderer;
		// The stop script goes only to a page that reached its first frame without failing; it is
		// not awaited.
		if (renderer is not null && run.FirstFrame.Task.IsCompletedSuccessfully && !run.WebFailed)
			_ = StopWebFramesAsync(renderer);

		try
		{
			if (run.Video is { } video)
				try { video.Pause(); }
				catch (Exception error) when (IsPlaybackError(error)) { }
			if (run.IsPresented)
				await AnimateSurfaceAsync(opening: false, run.ReduceMotion);
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
		}
		finally
		{
			// Reset only if no newer run replaced this one during the fade; a newer BeginPlayback
			// has already reset it.
			if (ReferenceEquals(_run, run)) ResetPlayback();
		}
	}

	private static async Task StopWebFramesAsync(WebView2 renderer)
	{
		try { await renderer.ExecuteScriptAsync(StopWebFrames); }
		catch (Exception error) when (IsPlaybackError(error))
		{
		}
	}

	private void ResetPlayback()
	{
		var run = _run;
		// Clearing _run first makes IsActive false for every callback that fires during teardown.
		_run = null;
		try
		{
			if (_windowRoot is { } keyboardRoot)
			{
				keyboardRoot.PreviewKeyDown -= Playback_PreviewKeyDown;
				keyboardRoot.PreviewKeyUp -= Playback_PreviewKeyUp;
			}
			run?.Cancellation.Cancel();
			_frameWatchdog.Stop();
			StopSurfaceAnimation();
			IsTabStop = false;
			IsHitTestVisible = false;
			Visibility = Visibility.Collapsed;
			PlaybackRoot.Opacity = 0;
			ClearFrames();
			if (run is not null)
			{
				ReleaseSoundtrack(run);
				ReleaseVideo(run);
				ReleaseWebRenderer(run);
			}
			HideStatusPanel();
		}
		finally
		{
			try
			{
				if (run?.IsPresented == true)
					PlaybackPresentationChanged?.Invoke(false);
			}
			finally
			{
				run?.Cancellation.Dispose();
				run?.Closed.TrySetResult();
			}
		}
	}

	private async Task StartWebRendererAsync(PlaybackRun run, LauncherThemePack theme)
	{
		// Renderer files are read from the app folder, a WebView2 is added to the scene host and
		// initialized, its settings restricted, the asset host mapped and renderer files served
		// from memory; then the page is loaded and its first frame awaited.
		var rendererRoot = Path.Combine(
			AppContext.BaseDirectory,
			"assets",
			"themeplayer");
		var files = RendererFiles.ToDictionary(
			name => "/" + name,
			name => File.ReadAllBytes(Path.Combine(rendererRoot, name)),
			StringComparer.Ordinal);
		ThemeLog($"启动渲染器：mode={run.Mode} pack={theme.Id} variant={theme.GameVariant} root={theme.RootPath}");
		// Records whether the renderer is being made while the surface is not fully shown;
		// MarkFirstFrame then pulses its visibility once.
		run.RendererCreatedWhileClosed = !run.IsPresented || PlaybackRoot.Opacity < 0.99;
		ThemeLog($"渲染器创建时场景层状态：presented={run.IsPresented} opacity={PlaybackRoot.Opacity:0.00} " +
			$"sceneHost={SceneHost.Visibility} size={SceneHost.ActualWidth:0}x{SceneHost.ActualHeight:0}");
		var renderer = new WebView2
		{
			IsHitTestVisible = false,
			IsTabStop = false,
			DefaultBackgroundColor = Color.FromArgb(255, 0, 0, 0)
		};
		run.Renderer = renderer;
		ThemeLog("渲染器对象已创建");
		SceneHost.Children.Add(renderer);
		ThemeLog("渲染器已加入可视树");
		run.WebInitialization = renderer.EnsureCoreWebView2Async().AsTask();
		ThemeLog("已发起 CoreWebView2 初始化");
		await run.WebInitialization.WaitAsync(WebStartupTimeout, run.Token);
		ThemeLog("CoreWebView2 初始化完成");
		// The run may have closed during initialization; reset or close has then already released
		// the renderer.
		if (!IsActive(run)) return;

		// A missing core throws InvalidOperationException, which callers treat as a playback
		// error.
		var core = renderer.CoreWebView2 ?? throw new InvalidOperationException(
			"The theme renderer did not initialize.");
		core.Settings.IsScriptEnabled = true;
		core.Settings.IsWebMessageEnabled = true;
		core.Settings.AreHostObjectsAllowed = false;
		core.Settings.AreDefaultContextMenusEnabled = false;
		core.Settings.AreDefaultScriptDialogsEnabled = false;
		core.Settings.AreDevToolsEnabled = false;
		core.SetVirtualHostNameToFolderMapping(
			ThemeAssetHost,
			theme.RootPath,
			CoreWebView2HostResourceAccessKind.Allow);
		run.Core = core;
		// The handler is kept on the run so ReleaseWebRenderer can detach exactly this delegate.
		run.ResourceRequest = (_, args) => ServeRendererFile(core, args, files);
		core.WebResourceRequested += run.ResourceRequest;
		// Only document-source requests to the renderer origin reach ServeRendererFile.
		core.AddWebResourceRequestedFilter(
			RendererOrigin + "/*",
			CoreWebView2WebResourceContext.All,
			CoreWebView2WebResourceRequestSourceKinds.Document);

		// The query passes the asset base, mode, variant and caption language, plus a fresh run id
		// that makes each run's document URI unique; IsRunDocument relies on it to accept only
		// this run's page.
		run.DocumentUri = new Uri(
			$"{RendererOrigin}/index.html" +
			$"?themeBase={Uri.EscapeDataString("https://theme-assets.local/")}" +
			$"&mode={run.Mode}" +
			$"&variant={Uri.EscapeDataString(theme.GameVariant)}" +
			$"&lang={Uri.EscapeDataString(CaptionLanguage)}" +
			$"&run={Guid.NewGuid():N}");
		// Handlers are attached before Navigate so the first NavigationStarting is seen.
		renderer.NavigationStarting += ThemeRenderer_NavigationStarting;
		renderer.NavigationCompleted += ThemeRenderer_NavigationCompleted;
		renderer.CoreProcessFailed += ThemeRenderer_ProcessFailed;
		renderer.WebMessageReceived += ThemeRenderer_WebMessageReceived;
		core.Navigate(run.DocumentUri.AbsoluteUri);
		// FirstFrame also completes on failure through ReportWebFailure, so a failed renderer ends
		// this wait early instead of timing out.
		await run.FirstFrame.Task.WaitAsync(WebStartupTimeout, run.Token);
	}

	private static void ServeRendererFile(
		CoreWebView2 core,
		CoreWebView2WebResourceRequestedEventArgs args,
		IReadOnlyDictionary<string, byte[]> files)
	{
		// Anything other than a GET for a known path on the renderer origin gets an uncached 404.
		if (args.Request.Method != "GET" ||
			!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) ||
			uri.GetLeftPart(UriPartial.Authority) != RendererOrigin ||
			!files.TryGetValue(uri.AbsolutePath, out var bytes))
		{
			args.Response = core.Environment.CreateWebResourceResponse(
				null,
				404,
				"Not Found",
				"Cache-Control: no-store");
			return;
		}

		// .html and .css get their own types; every other path, in practice the .js files, is
		// served as JavaScript.
		var contentType = Path.GetExtension(uri.AbsolutePath) switch
		{
			".html" => "text/html",
			".css" => "text/css",
			_ => "text/javascript"
		};
		// The read-only stream wraps the bytes read at renderer start; no-store keeps the browser
		// from caching them.
		args.Response = core.Environment.CreateWebResourceResponse(
			new MemoryStream(bytes, writable: false).AsRandomAccessStream(),
			200,
			"OK",
			$"Content-Type: {contentType}; charset=utf-8\r\nCache-Control: no-store");
	}

	private PlaybackRun? FindRendererRun(WebView2 sender) =>
		_run is { } run && IsActive(run) && ReferenceEquals(run.Renderer, sender)
			? run
			: null;

	private static bool IsRunDocument(PlaybackRun run, string? uri) =>
		Uri.TryCreate(uri, UriKind.Absolute, out var source) &&
		(run.DocumentUri?.Equals(source) ?? false);

	private void ThemeRenderer_NavigationStarting(
		WebView2 sender,
		CoreWebView2NavigationStartingEventArgs args)
	{
		if (FindRendererRun(sender) is { } run && IsRunDocument(run, args.Uri))
			run.NavigationId = args.NavigationId;
		else
			args.Cancel = true;
	}

	private void ThemeRenderer_NavigationCompleted(
		WebView2 sender,
		CoreWebView2NavigationCompletedEventArgs args)
	{
		// Only a failed navigation of this run's own document is reported.
		if (!args.IsSuccess &&
			FindRendererRun(sender) is { } run &&
			run.NavigationId == args.NavigationId)
			ReportWebFailure(
				run,
				$"Navigation failed: {args.WebErrorStatus}");
	}

	private void ThemeRenderer_ProcessFailed(
		WebView2 sender,
		CoreWebView2ProcessFailedEventArgs args)
	{
		if (FindRendererRun(sender) is { } run &&
			args.ProcessFailedKind is
				CoreWebView2ProcessFailedKind.BrowserProcessExited or
				CoreWebView2ProcessFailedKind.RenderProcessExited or
				CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
			ReportWebFailure(
				run,
				$"Renderer process failed: {args.ProcessFailedKind}");
	}

	private void ThemeRenderer_WebMessageReceived(
		WebView2 sender,
		CoreWebView2WebMessageReceivedEventArgs args)
	{
		// After a failure all further messages are ignored.
		if (FindRendererRun(sender) is not { } run || run.WebFailed) return;
		if (!IsRunDocument(run, args.Source)) return;

		try
		{
			using var message = JsonDocument.Parse(args.WebMessageAsJson);
			var data = message.RootElement;
			// Messages must be objects from the player, for this run's mode, with schemaVersion
			// exactly 1; anything else is dropped.
			if (data.ValueKind != JsonValueKind.Object ||
				ReadString(data, "source") != "launcher-theme-player" ||
				ReadString(data, "mode") != run.Mode ||
				!data.TryGetProperty("schemaVersion", out var version) ||
				version.ValueKind != JsonValueKind.Number ||
				!version.TryGetInt32(out var schema) ||
				schema != 1)
				return;

			switch (ReadString(data, "type"))
			{
				case "firstFrame":
					ThemeLog("渲染器首帧到达（mode=" + run.Mode + "）");
					MarkFirstFrame(run);
					break;
				// These types are accepted without effect; only sceneSelected is logged.
				case "sceneReady":
				case "frameDrawn":
				case "sceneSelected":
					if (ReadString(data, "type") == "sceneSelected")
						ThemeLog("渲染器选中场景：" +
							ReadString(data, "sceneId") + "（mode=" + run.Mode + "）");
					break;
				// Heartbeats feed the watchdog: a missing hidden or cueSuspended flag reads as
				// false, and missing numbers keep their previous values.
				case "heartbeat":
					if (data.TryGetProperty("frames", out var frames) &&
						frames.TryGetInt32(out var frameCount))
						run.WebFrames = frameCount;
					run.WebHidden = data.TryGetProperty("hidden", out var hidden) &&
						hidden.ValueKind == JsonValueKind.True;
					if (data.TryGetProperty("cueFrames", out var cueFrames) &&
						cueFrames.TryGetInt32(out var cueFrameCount))
						run.CueFrames = cueFrameCount;
					run.CueSuspended = data.TryGetProperty("cueSuspended", out var cueSuspended) &&
						cueSuspended.ValueKind == JsonValueKind.True;
					if (data.TryGetProperty("elapsed", out var elapsed) &&
						elapsed.TryGetDouble(out var seconds))
						run.TimelineElapsed = seconds;
					if (data.TryGetProperty("sceneElapsed", out var sceneElapsed) &&
						sceneElapsed.TryGetDouble(out var sceneSeconds))
						run.TimelineSceneElapsed = sceneSeconds;
					// Seeds the stall clock at the first heartbeat, so stall time is not counted
					// from tick zero.
					if (run.LastProgressTicks == 0)
						run.LastProgressTicks = Environment.TickCount64;
					break;
				case "completed":
					// Completion ends only intros; game screens stay until hidden. FirstFrame is
					// set too, in case no firstFrame message came.
					if (run.IsIntro)
					{
						run.FirstFrame.TrySetResult();
						run.Finished.TrySetResult();
					}
					break;
				case "error":
					ReportWebFailure(
						run,
						ReadString(data, "message") ?? "The theme renderer reported an error.");
					break;
			}
		}
		catch (JsonException)
		{
		}
	}

	/// <summary>
	/// Null when the key is missing or its value is not a JSON string.
	/// </summary>
	private static string? ReadString(JsonElement data, string key) =>
		data.TryGetProperty(key, out var value) &&
		value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;

	private void ReportWebFailure(PlaybackRun run, string message)
	{
		// Handled once per run; the soundtrack stops at once. Game runs collapse the renderer,
		// show the status panel and release the renderer on a later dispatcher turn if still
		// active. Intro renderers stay until the run closes.
		if (run.WebFailed) return;
		ThemeLog("渲染器失败（mode=" + run.Mode + "）：" + message);
		run.WebFailed = true;
		ReleaseSoundtrack(run);
		if (!run.IsIntro)
		{
			if (run.Renderer is not null)
			{
				run.Renderer.Visibility = Visibility.Collapsed;
			}
			ShowStatusPanel("themeLoadingFallbackTitle");
			DispatcherQueue.TryEnqueue(() =>
			{
				if (IsActive(run))
					ReleaseWebRenderer(run);
			});
		}
		// Completing both sources ends an intro and lets game startup return true, with the status
		// panel in place.
		run.FirstFrame.TrySetResult();
		run.Finished.TrySetResult();
	}

	private void ReleaseWebRenderer(PlaybackRun run)
	{
		if (run.Renderer is not { } renderer) return;
		// Nulling Renderer first means repeated calls find nothing and return.
		run.Renderer = null;
		renderer.NavigationStarting -= ThemeRenderer_NavigationStarting;
		renderer.NavigationCompleted -= ThemeRenderer_NavigationCompleted;
		renderer.CoreProcessFailed -= ThemeRenderer_ProcessFailed;
		renderer.WebMessageReceived -= ThemeRenderer_WebMessageReceived;
		try
		{
			if (run.Core is { } core)
			{
				if (run.ResourceRequest is { } resourceRequest)
					core.WebResourceRequested -= resourceRequest;
				core.ClearVirtualHostNameToFolderMapping(ThemeAssetHost);
			}
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
		}
		run.Core = null;
		run.ResourceRequest = null;
		SceneHost.Children.Remove(renderer);
		// Closing happens in the background once initialization has settled.
		_ = CloseWebRendererAsync(renderer, run.WebInitialization);
	}

	private static async Task CloseWebRendererAsync(WebView2 renderer, Task? initialization)
	{
		// Waits for initialization to finish either way before Close; all outcomes are ignored.
		if (initialization is not null)
			try { await initialization; }
			catch (Exception error) when (IsPlaybackError(error) || error is OperationCanceledException)
			{
			}
		try
		{
			renderer.Close();
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
		}
	}

	private void MarkFirstFrame(PlaybackRun run)
	{
		// TrySetResult makes this run once per run, and only while active. It hides the panel,
		// publishes stored status, starts audio unless suspended, and pulses a renderer created
		// while the surface was hidden.
		if (!IsActive(run) || !run.FirstFrame.TrySetResult()) return;

		HideStatusPanel();
		if (!run.IsIntro)
			PublishLoadingStatus(run);
		if (!run.SoundtrackSuspended) SetSoundtrackSuspended(run, false);
		if (run.RendererCreatedWhileClosed)
		{
			run.RendererCreatedWhileClosed = false;
			ThemeLog("渲染器是在场景层不可见时创建的（mode=" + run.Mode + "），首帧到达后补一次可见性脉冲");
			PulseRendererVisibility(run);
			NudgeRenderer(run);
		}
	}

	private void PrepareSoundtrack
		(PlaybackRun run, LauncherThemePack theme)
	{
		// Intros use their single optional track; game runs use the pack's track list. No tracks
		// means no player.
		IReadOnlyList<string> sourceUris = run.IsIntro
			? theme.LauncherIntroAudio is { } audio
				? [audio]
				: Array.Empty<string>()
			: theme.GameLaunchAudioTracks;
		if (sourceUris.Count == 0)
			return;

		MediaPlayer player;
		try
		{
			// A single game track loops in the player; several tracks loop through a repeating
			// playlist instead. Intros play once at full volume, game audio at 0.70.
			player = new MediaPlayer
			{
				AutoPlay = false,
				IsLoopingEnabled = !run.IsIntro && sourceUris.Count == 1,
				AudioCategory = MediaPlayerAudioCategory.Media,
				Volume = run.IsIntro ? 1 : 0.70
			};
			// Disables the player's system media command handling for this soundtrack.
			player.CommandManager.IsEnabled = false;
			run.Soundtrack = player;
			// Media failure releases the soundtrack on the UI thread, but only if this player
			// still belongs to the active run.
			player.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(() =>
			{
				if (IsActive(run) && ReferenceEquals(run.Soundtrack, player))
					ReleaseSoundtrack(run);
			});
			foreach (var sourceUri in sourceUris)
			{
				var path = ResolvePath(theme, sourceUri);
				run.SoundtrackSources.Add(MediaSource.CreateFromUri(
					new Uri(path, UriKind.Absolute)));
			}

			if (run.SoundtrackSources.Count == 1)
			{
				player.Source = run.SoundtrackSources[0];
			}
			else
			{
				// A randomly shuffled playlist can put the same song at its last
				// and first positions. Swapping the first entry avoids that audible seam.
				var shuffled = run.SoundtrackSources.ToArray();
				Random.Shared.Shuffle(shuffled.AsSpan());
				if (ReferenceEquals(shuffled[0], shuffled[^1]))
				{
					var replacementIndex = Array.FindIndex(
						shuffled,
						0,
						shuffled.Length - 1,
						source => !ReferenceEquals(source, shuffled[^1]));
					(shuffled[0], shuffled[replacementIndex]) =
						(shuffled[replacementIndex], shuffled[0]);
				}

				// AutoRepeatEnabled restarts the whole list after its last item.
				var playlist = new MediaPlaybackList
				{
					AutoRepeatEnabled = true
				};
				foreach (var source in shuffled)
					playlist.Items.Add(new MediaPlaybackItem(source));
				player.Source = playlist;
			}
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
			ReleaseSoundtrack(run);
		}
	}

	private static void SetSoundtrackSuspended(PlaybackRun run, bool suspended)
	{
		// Before presentation and first frame only the wish is stored; OpenSurfaceAsync and
		// MarkFirstFrame apply it later.
		if (!run.IsPresented || !run.FirstFrame.Task.IsCompletedSuccessfully)
		{
			run.SoundtrackSuspended = suspended;
			return;
		}

		if (run.Soundtrack is not { } soundtrack) return;
		// Skips when nothing changes, but an unsuspend still plays if the track has never started.
		if (suspended == run.SoundtrackSuspended && (suspended || run.SoundtrackStarted))
			return;

		run.SoundtrackSuspended = suspended;
		try
		{
			if (suspended)
				soundtrack.Pause();
			else
			{
				soundtrack.Play();
				run.SoundtrackStarted = true;
			}
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
			// A play or pause error drops the soundtrack altogether.
			ReleaseSoundtrack(run);
		}
	}

	private static void ReleaseSoundtrack(PlaybackRun run)
	{
		// The player is detached from the run before disposal, so calling this again finds nothing
		// to dispose.
		var soundtrack = run.Soundtrack;
		run.Soundtrack = null;
		if (soundtrack is not null)
			try { soundtrack.Dispose(); }
			catch (Exception error) when (IsPlaybackError(error)) { }
		foreach (var source in run.SoundtrackSources)
			try { source.Dispose(); }
			catch (Exception error) when (IsPlaybackError(error)) { }
		run.SoundtrackSources.Clear();
		run.SoundtrackStarted = false;
		run.SoundtrackSuspended = false;
	}

	private void StartVideo(PlaybackRun run, string path)
	{
		// Video uses the Movie category; its end or failure completes Finished and ends the intro.
		var player = new MediaPlayer
		{
			AutoPlay = false,
			AudioCategory = MediaPlayerAudioCategory.Movie
		};
		run.Video = player;
		player.MediaEnded += (_, _) => run.Finished.TrySetResult();
		player.MediaFailed += (_, _) => run.Finished.TrySetResult();
		// The element is not hit-testable, so taps reach PlaybackRoot and can skip the intro.
		var element = new MediaPlayerElement
		{
			Stretch = Stretch.UniformToFill,
			AreTransportControlsEnabled = false,
			IsHitTestVisible = false,
			IsTabStop = false
		};
		run.VideoElement = element;
		SceneHost.Children.Add(element);
		element.SetMediaPlayer(player);
		run.VideoSource = MediaSource.CreateFromUri(new Uri(path, UriKind.Absolute));
		element.Source = run.VideoSource;
		player.Play();
	}

	private void ReleaseVideo(PlaybackRun run)
	{
		if (run.Video is not { } video) return;
		var source = run.VideoSource;
		var element = run.VideoElement;
		// Fields are cleared first; if detaching the element fails, they are restored and one
		// retry is queued.
		run.Video = null;
		run.VideoSource = null;
		run.VideoElement = null;
		try
		{
			if (video.PlaybackSession.CanPause)
				video.Pause();
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
		}

		var detached = element is null;
		if (element is not null)
		{
			var sourceCleared = false;
			var playerCleared = false;
			try
			{
				element.Source = null;
				sourceCleared = true;
			}
			catch (Exception error) when (IsPlaybackError(error)) { }
			try
			{
				element.SetMediaPlayer(null);
				playerCleared = true;
			}
			catch (Exception error) when (IsPlaybackError(error)) { }
			// Both the source and the player must come off the element before it is removed and
			// the player disposed.
			detached = sourceCleared & playerCleared;
			if (detached)
				SceneHost.Children.Remove(element);
		}

		if (!detached)
		{
			run.Video = video;
			run.VideoSource = source;
			run.VideoElement = element;
			// Post-increment: only the first failed detach schedules a retry; after that the
			// references are simply kept.
			if (run.VideoDetachAttempts++ < 1)
				DispatcherQueue.TryEnqueue(() => ReleaseVideo(run));
			return;
		}

		try { video.Dispose(); }
		catch (Exception error) when (IsPlaybackError(error)) { }
		try { source?.Dispose(); }
		catch (Exception error) when (IsPlaybackError(error)) { }
	}

	/// <summary>
	/// Exception types treated as recoverable playback errors; any other type propagates to the
	/// caller.
	/// </summary>
	private static bool IsPlaybackError(Exception error) =>
		error is InvalidOperationException or
			IOException or
			UnauthorizedAccessException or
			COMException or
			ArgumentException or
			TimeoutException or
			NotSupportedException;

	private static string[] ResolveFrames(LauncherThemePack theme, IReadOnlyList<string> frames) =>
		frames.Select(frame => ResolvePath(theme, frame)).ToArray();

	/// <summary>
	/// Pack paths use '/', converted to the platform separator and made absolute against the pack
	/// root.
	/// </summary>
	private static string ResolvePath(LauncherThemePack theme, string relativePath) =>
		Path.GetFullPath(Path.Combine(
			theme.RootPath,
			relativePath.Replace('/', Path.DirectorySeparatorChar)));

	/// <summary>
	/// For example, 10 intro and 4 loop frames give 14 paths with the loop starting at index 10.
	/// </summary>
	private bool TryStartFrames(PlaybackRun run, int intervalMilliseconds, string[] intro, string[] loop)
	{
		string[] frames = [.. intro, .. loop];
		if (frames.Length < 2 || !frames.All(File.Exists))
			return false;

		_frames = frames;
		_loopStartIndex = intro.Length;
		_frameDurationMilliseconds = Math.Clamp(
			intervalMilliseconds > 0 ? intervalMilliseconds : DefaultFrameDurationMilliseconds,
			16,
			10_000);
		// Game runs attach open and fail handlers to the first image before setting UriSource, and
		// its opening marks the first frame. Intro runs rely on SceneFront's ImageOpened instead.
		if (!run.IsIntro)
		{
			var firstFrame = new BitmapImage();
			firstFrame.ImageOpened += (_, _) => MarkFirstFrame(run);
			firstFrame.ImageFailed += (_, args) => ReportFrameFailure(run, args.ErrorMessage);
			_frameBitmaps.Add(frames[0], firstFrame);
			// Index 0 with no blend puts the cached first image into SceneFront.
			RenderFrameBlend(0, 0, 0);
			firstFrame.UriSource = new Uri(frames[0], UriKind.Absolute);
			return true;
		}

		RenderFrameBlend(0, 0, 0);
		return true;
	}

	private void ClearFrames()
	{
		_renderClock.Stop();
		_frames = [];
		_frameBitmaps.Clear();
		_displayedFrontPath = _displayedBackPath = null;
		SceneFront.Source = SceneBack.Source = null;
		SceneFront.Visibility = SceneBack.Visibility = Visibility.Collapsed;
	}

	private void RenderClock_Tick(object? sender, LauncherThemeRenderTickEventArgs args)
	{
		if (_run is not { } run || !IsActive(run) || _frames.Length == 0) return;

		// Position in frame units, for example 1,000 ms at 160 ms per frame gives 6.25. With 10
		// intro and 4 loop frames, 13.9 gives loop position 3.9, showing frame 13 blending into
		// frame 10, so the loop wraps.
		var position = args.Elapsed.TotalMilliseconds / _frameDurationMilliseconds;
		var loopLength = _frames.Length - _loopStartIndex;
		if (loopLength > 0 && position >= _loopStartIndex)
		{
			var loopPosition = (position - _loopStartIndex) % loopLength;
			var current = (int)loopPosition;
			var next = (current + 1) % loopLength;
			RenderFrameBlend(
				_loopStartIndex + current,
				_loopStartIndex + next,
				FadeFraction(loopPosition - current));
			return;
		}

		// Only sequences without loop frames get here past their end, which finishes playback.
		if (position >= _frames.Length)
		{
			FinishFrames(run);
			return;
		}

		var index = (int)position;
		// The last frame blends with itself, which hides the back image.
		RenderFrameBlend(index, Math.Min(index + 1, _frames.Length - 1), FadeFraction(position - index));
	}

	private void Frame_ImageOpened(object sender, RoutedEventArgs args)
	{
		// SceneFront's first successful open of an intro frame marks the first frame and starts
		// the clock; later opens are ignored once the clock runs.
		if (_frames.Length == 0 || _renderClock.IsRunning ||
			_run is not { IsIntro: true } run || !IsActive(run)) return;

		MarkFirstFrame(run);
		_renderClock.Start();
	}

	private void Frame_ImageFailed(object sender, ExceptionRoutedEventArgs args)
	{
		// Failures count for intros, or for game runs already presented.
		if (_run is not { } run || !run.IsIntro && !run.IsPresented) return;
		ReportFrameFailure(run, args.ErrorMessage);
	}

	private void ReportFrameFailure(PlaybackRun run, string message)
	{
		if (_frames.Length == 0 || !IsActive(run)) return;
		FinishFrames(run);
	}

	private void FinishFrames(PlaybackRun run)
	{
		// Intros simply end. Game runs drop their frames, show the status panel and complete
		// FirstFrame so the startup wait returns.
		_renderClock.Stop();
		ReleaseSoundtrack(run);
		if (run.IsIntro)
		{
			run.Finished.TrySetResult();
			return;
		}

		ClearFrames();
		ShowStatusPanel("themeLoadingFallbackTitle");
		run.FirstFrame.TrySetResult();
	}

	/// <summary>
	/// The first half of each frame fades in the next image, the second half holds it: 0.25 gives
	/// 0.5, 0.5 and above gives 1.
	/// </summary>
	private static double FadeFraction(double frameFraction) =>
		Math.Clamp(frameFraction * 2, 0, 1);

	private void RenderFrameBlend(int index, int nextIndex, double blend)
	{
		var front = _frames[index];
		var back = _frames[nextIndex];
		if (!string.Equals(_displayedFrontPath, front, StringComparison.OrdinalIgnoreCase))
		{
			SceneFront.Source = GetFrameBitmap(front);
			_displayedFrontPath = front;
		}
		SceneFront.Visibility = Visibility.Visible;

		// With no blend, or identical images, only SceneFront is shown.
		if (blend <= 0 || string.Equals(front, back, StringComparison.OrdinalIgnoreCase))
		{
			SceneBack.Visibility = Visibility.Collapsed;
			return;
		}

		if (!string.Equals(_displayedBackPath, back, StringComparison.OrdinalIgnoreCase))
		{
			SceneBack.Source = GetFrameBitmap(back);
			_displayedBackPath = back;
		}
		SceneBack.Opacity = blend;
		SceneBack.Visibility = Visibility.Visible;
	}

	private BitmapImage GetFrameBitmap(string path)
	{
		// The cache grows with each distinct path until ClearFrames.
		if (_frameBitmaps.TryGetValue(path, out var bitmap))
			return bitmap;

		bitmap = new BitmapImage(new Uri(path, UriKind.Absolute));
		_frameBitmaps[path] = bitmap;
		return bitmap;
	}

	private Task AnimateSurfaceAsync(bool opening, bool reduceMotion)
	{
		// Hit testing is enabled only for opening.
		PlaybackRoot.IsHitTestVisible = opening;
		var from = PlaybackRoot.Opacity;
		// Stopping first completes any pending fade's task; the new fade starts from the current
		// opacity, so reversing mid-fade has no jump.
		StopSurfaceAnimation();
		double target = opening ? 1 : 0;
		// Reduced motion, or being already at the target, sets the opacity at once.
		if (reduceMotion || Math.Abs(from - target) < 0.001)
		{
			PlaybackRoot.Opacity = target;
			return Task.CompletedTask;
		}

		var storyboard = new Storyboard();
		var animation = new DoubleAnimation
		{
			From = from,
			To = target,
			Duration = TimeSpan.FromMilliseconds(opening ? 300 : 240),
			EasingFunction = new CubicEase
			{
				EasingMode = opening ? EasingMode.EaseOut : EasingMode.EaseIn
			}
		};
		Storyboard.SetTarget(animation, PlaybackRoot);
		Storyboard.SetTargetProperty(animation, "Opacity");
		storyboard.Children.Add(animation);
		// Continuations run asynchronously, so awaiting code never runs inside the Completed
		// handler.
		var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_surfaceCompletion = completion;
		storyboard.Completed += (_, _) =>
		{
			// A superseded storyboard ignores its own completion; StopSurfaceAnimation already
			// released its waiter.
			if (!ReferenceEquals(_surfaceStoryboard, storyboard)) return;
			_surfaceStoryboard = null;
			_surfaceCompletion = null;
			storyboard.Stop();
			PlaybackRoot.Opacity = target;
			completion.TrySetResult();
		};
		_surfaceStoryboard = storyboard;
		try
		{
			storyboard.Begin();
		}
		catch (Exception error) when (IsPlaybackError(error))
		{
			// If Begin fails, the waiter is released and the opacity jumps to the target.
			StopSurfaceAnimation();
			PlaybackRoot.Opacity = target;
		}
		return completion.Task;
	}

	private void StopSurfaceAnimation()
	{
		var storyboard = _surfaceStoryboard;
		var completion = _surfaceCompletion;
		// Clearing the fields before Stop makes the old Completed handler see itself superseded.
		_surfaceStoryboard = null;
		_surfaceCompletion = null;
		try
		{
			storyboard?.Stop();
		}
		finally
		{
			completion?.TrySetResult();
		}
	}

	private void ShowStatusPanel(string titleKey)
	{
		PlaybackRoot.Background = new SolidColorBrush(_fallbackBackground);
		FallbackTitle.Text = _text(titleKey);
		FallbackPanel.Visibility = Visibility.Visible;
		// The ring spins only when reduced motion is off.
		FallbackProgressRing.IsActive = !_reduceMotion;
	}

	private void HideStatusPanel()
	{
		FallbackProgressRing.IsActive = false;
		FallbackPanel.Visibility = Visibility.Collapsed;
	}

	private void SetBrush(string key, Windows.UI.Color color)
	{
		// Updates the brush resource in place; a missing or non-solid key is ignored.
		if (Resources[key] is SolidColorBrush brush)
			brush.Color = color;
	}

	private void Playback_PreviewKeyDown(object sender, KeyRoutedEventArgs args)
	{
		if (_run is not { } run || args.Handled) return;

		if (run.IsIntro)
		{
			// During intros these navigation and activation keys are swallowed. A fresh Space
			// press arms the skip, which happens on key up.
			if (args.Key is VirtualKey.Back or VirtualKey.Tab or VirtualKey.Enter or
				VirtualKey.Escape or VirtualKey.Space or
				VirtualKey.Left or VirtualKey.Up or VirtualKey.Right or VirtualKey.Down)
				args.Handled = true;
			if (args.Key == VirtualKey.Space && !args.KeyStatus.WasKeyDown && IsActive(run))
				run.SkipArmed = true;
			return;
		}

		// Game runs react only to Back and Escape; auto-repeated presses are swallowed without a
		// second request.
		if (args.Key is not (VirtualKey.Back or VirtualKey.Escape)) return;
		args.Handled = true;
		if (!args.KeyStatus.WasKeyDown)
			RequestReturn();
	}

	private void Playback_PreviewKeyUp(object sender, KeyRoutedEventArgs args)
	{
		if (_run is not { IsIntro: true } run || args.Key != VirtualKey.Space) return;
		args.Handled = true;
		// Arming on a fresh key down means a Space held before the intro began does not skip on
		// release.
		if (run.SkipArmed)
			RequestReturn();
	}

	private void PlaybackRoot_Tapped(object sender, TappedRoutedEventArgs args)
	{
		// Any tap skips an intro; game screens ignore taps.
		if (_run is not { IsIntro: true }) return;
		args.Handled = true;
		RequestReturn();
	}

	private void RequestReturn()
	{
		if (_run is not { } run || !IsActive(run)) return;
		// Game runs notify the host first; its handler may already close the run, so activity is
		// checked again before closing.
		if (!run.IsIntro)
			ReturnRequested?.Invoke(this, EventArgs.Empty);
		if (IsActive(run))
			_ = ClosePlaybackAsync(run);
	}

	/// <summary>
	/// Per-session state. The -1 defaults mean no heartbeat value yet, and Token is read once at
	/// construction so later reads never touch the source after ResetPlayback disposes it.
	/// </summary>
	private sealed class PlaybackRun
	{
		internal PlaybackRun(bool isIntro, bool reduceMotion)
		{
			IsIntro = isIntro;
			ReduceMotion = reduceMotion;
			Token = Cancellation.Token;
		}

		internal CancellationTokenSource Cancellation { get; } = new();
		internal TaskCompletionSource FirstFrame { get; } =
			new(TaskCreationOptions.RunContinuationsAsynchronously);
		internal TaskCompletionSource Finished { get; } =
			new(TaskCreationOptions.RunContinuationsAsynchronously);
		internal TaskCompletionSource Closed { get; } =
			new(TaskCreationOptions.RunContinuationsAsynchronously);
		internal List<MediaSource> SoundtrackSources { get; } = [];
		internal int WebFrames { get; set; } = -1;
		internal int WebFramesAtLastProgress { get; set; } = -1;
		internal int CueFrames { get; set; } = -1;
		internal double TimelineElapsed { get; set; } = -1;
		internal double TimelineSceneElapsed { get; set; } = -1;
		internal double TimelineAtLastProgress { get; set; } = -1;
		internal bool IsIntro { get; }
		/// <summary>
		/// Sent to the renderer page and checked on every message it posts.
		/// </summary>
		internal string Mode => IsIntro ? "launcher" : "game";
		internal bool ReduceMotion { get; }
		internal CancellationToken Token { get; }
		internal bool IsClosing { get; set; }
		internal bool IsPresented { get; set; }
		internal bool SkipArmed { get; set; }
		internal LauncherThemeLoadingTextLayout LoadingTextLayout { get; set; }
		internal string? LoadingInformation { get; set; }
		internal double? LoadingPercentage { get; set; }
		internal MediaPlayer? Soundtrack { get; set; }
		internal bool SoundtrackSuspended { get; set; }
		internal int WebFramesAtLastLog { get; set; }
		internal bool WebHidden { get; set; }
		internal long LastProgressTicks { get; set; }
		internal long LastLogTicks { get; set; }
		internal int RepairAttempts { get; set; }
		internal int CueFramesAtLastLog { get; set; }
		internal bool CueSuspended { get; set; }
		internal bool RendererCreatedWhileClosed { get; set; }
		internal bool SoundtrackStarted { get; set; }
		internal WebView2? Renderer { get; set; }
		internal Task? WebInitialization { get; set; }
		internal CoreWebView2? Core { get; set; }
		internal Windows.Foundation.TypedEventHandler<CoreWebView2, CoreWebView2WebResourceRequestedEventArgs>? ResourceRequest { get; set; }
		internal Uri? DocumentUri { get; set; }
		internal ulong? NavigationId { get; set; }
		internal bool WebFailed { get; set; }
		internal MediaPlayer? Video { get; set; }
		internal MediaSource? VideoSource { get; set; }
		internal MediaPlayerElement? VideoElement { get; set; }
		/// <summary>
		/// Counts failed video detaches so ReleaseVideo retries only once.
		/// </summary>
		internal int VideoDetachAttempts { get; set; }
	}
}

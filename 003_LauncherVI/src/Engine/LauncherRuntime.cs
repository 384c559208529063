/*
 * Holds the launcher's process-wide services and game-location helpers. The adapter registry,
 * catalog, profile store and job manager are each created lazily on first access under the single
 * Gate lock, so every caller shares one instance, and Catalog is built from Adapters. Settings
 * always reads the store's current object, and Save writes that object back. Start runs once per
 * process: it forces every singleton into existence, connects the account token, logs the paths
 * and begins a background catalog refresh without waiting for it.
 */
using System;
using System.IO;

namespace LauncherVI.Engine
{
    /// <summary>控制器、设置、目录的单例。</summary>
    internal static partial class LauncherRuntime
    {
        // 各单例在首次访问时于同一把锁下建立。
        private static LauncherAdapterRegistry? _adapters;
        private static LauncherCatalog? _catalog;
        private static LauncherProfileStore? _profiles;
        private static LauncherJobManager? _jobs;
        /// <summary>
        /// Set under Gate inside Start; once true, any later Start call returns at once.
        /// </summary>
        private static bool _started;

        /// <summary>
        /// Monitor locks are reentrant, so Catalog can read Adapters while already holding this
        /// lock.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>进程内唯一的仓库台账。</summary>
        internal static RepositoryCatalog RepositoryCatalog { get; set; } = null!;

        /// <summary>全部用户设置。</summary>
        internal static LauncherSettings Settings => LauncherSettingsStore.Current;

        internal static void Save() => LauncherSettingsStore.Save(LauncherSettingsStore.Current);

        /// <summary>仓库适配器的台账。单例，各处共用同一份。</summary>
        internal static LauncherAdapterRegistry Adapters
        {
            get
            {
                // ??= inside the lock ensures only one instance even when several threads ask at
                // once.
                lock (Gate) return _adapters ??= new LauncherAdapterRegistry();
            }
        }

        /// <summary>仓库目录。首次访问时用 <see cref="Adapters" /> 建立。</summary>
        internal static LauncherCatalog Catalog
        {
            get
            {
                lock (Gate) return _catalog ??= new LauncherCatalog(Adapters);
            }
        }

        internal static LauncherProfileStore Profiles
        {
            get
            {
                lock (Gate) return _profiles ??= new LauncherProfileStore(null);
            }
        }

        internal static LauncherJobManager Jobs
        {
            get
            {
                lock (Gate) return _jobs ??= new LauncherJobManager();
            }
        }

        /// <summary>某仓库的适配器；没有登记返回 null；有用户配置时返回按配置生效后的适配器。</summary>
        internal static LauncherAdapter? AdapterFor(string repo)
        {
            LauncherAdapter? adapter = Adapters.Get(repo);
            if (adapter is null) return null;
            // 有用户配置时用配置生效后的结果。
            LaunchProfile? profile = Profiles.Get(repo ?? string.Empty);
            return profile is null ? adapter : LauncherProfile.EffectiveAdapter(adapter, profile);
        }
        /// <summary>某仓库本机已安装的版本；没装过返回 null。</summary>
        internal static InstalledPort? InstalledFor(string repo) => Settings.FindInstalled(repo);

        // ─────────────────────────────────────────────────────────── 游戏位置

        internal static string GameExePath()
        {
            LauncherSettings settings = Settings;
            if (settings.GameDir.Length == 0) return string.Empty;

            if (settings.GameExe.Length > 0)
            {
                // The remembered exe is relative to GameDir; forward slashes become backslashes
                // first, so "bin/game.exe" becomes "bin\game.exe".
                string remembered = Path.Combine(settings.GameDir, settings.GameExe.Replace('/', '\\'));
                if (File.Exists(remembered)) return remembered;
            }

            // The fixed file name is used only when the remembered path is empty or missing; an
            // empty result means neither exists.
            string standard = Path.Combine(settings.GameDir, "game_scarlett_master.exe");
            return File.Exists(standard) ? standard : string.Empty;
        }

        internal static bool GameReady() => GameExePath().Length > 0;

        /// <summary>
        /// 启动步骤（App.OnLaunched 调用，只做一次）：读设置，建好各单例，把登录账户的令牌接到
        /// <see cref="LauncherAuth.TokenProvider" />，并在后台刷新云档案。
        /// </summary>
        internal static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                // The flag is set before the services are built, so a concurrent second call
                // returns straight away, possibly while they are still being created.
                _started = true;
            }
            LauncherSettings settings = Settings;
            // Discards force the lazy getters to run now instead of on first use.
            _ = Adapters;
            LauncherCatalog catalog = Catalog;
            _ = Profiles;
            _ = Jobs;
            ConnectAccountToken();
            LauncherLog.Write("runtime",
                $"启动器启动：数据目录 {LauncherPaths.DataDir}；游戏目录 {Describe(settings.GameDir)}");
            // Start returns without waiting for this task; only the listed exception types are
            // caught and logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    CatalogRefresh refresh = await catalog.RefreshAsync(false, CancellationToken.None).ConfigureAwait(false);
                    if (!refresh.Ok) LauncherLog.Write("catalog", "云档案刷新失败：" + refresh.Error);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    LauncherLog.Write("catalog", "云档案刷新失败：" + error.Message);
                }
            });
        }

        /// <summary>
        /// 把登录账户的令牌接到 <see cref="LauncherAuth.TokenProvider" />（LauncherRuntime.Account.cs）。
        /// </summary>
        static partial void ConnectAccountToken();

        /// <summary>有没有选中游戏目录。</summary>
        internal static bool HasGameDirectory => Settings.HasGameDirectory;

        /// <summary>选中游戏目录并落盘，再记一条日志写明游戏目录、仓库位置和着色器位置。</summary>
        internal static void SelectGameDirectory(string gameDir)
        {
            Settings.SetGameDirectory(gameDir);
            // Saved before logging; the log reads Settings again so it shows the values after
            // SetGameDirectory.
            Save();
            LauncherSettings settings = Settings;
            LauncherLog.Write("settings",
                $"游戏目录：{(settings.HasGameDirectory ? settings.GameDir : "未选定")}；" +
                $"仓库位置：{Describe(settings.EffectivePortsDir)}；" +
                $"着色器位置：{Describe(settings.EffectiveShaderDir)}");
        }

        /// <summary>一条路径，没有就直说“没有”而不是一串空格。</summary>
        internal static string Describe(string path) => path.Length > 0 ? path : "未定（尚未选择游戏目录）";
    }
}

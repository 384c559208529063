/*
 * Takes plugins from folders on disk to running objects. It scans a built-in root beside the
 * executable and a user root under the data directory, parses each folder's plugin.json, and keeps
 * one LoadedPlugin entry per manifest id in load order. Two JSON files in the data directory carry
 * state between runs: a disabled-id list and a map of player preferences. Both are read in the
 * constructor and rewritten whole on each change. CleanupRemoved is meant to run before Start,
 * which loads once; Install, Remove, SetEnabled and Reload then change the live list. The rest
 * routes commands, launch events, Mod contributions, brush overrides and shutdown to plugins,
 * catching and logging most plugin exceptions.
 */
using System.Text.Json;
using LauncherVI.Engine;
using LauncherVI.Plugins;

namespace LauncherVI;

/// <summary>
/// First-party plugins live beside the executable under <c>plugins/</c>. Bundled plugins cannot be
/// removed by ordinary plugin-management operations. Installed plugins live under the launcher data
/// directory instead of the installation directory.
/// </summary>
internal sealed class LauncherPluginHost
{
    /// <summary>
    /// Keys into the preference map. The three Allow keys are read through GetPreference with a
    /// fallback of true, so a missing entry means that switch is on.
    /// </summary>
    internal const string SkipRemoveWarningKey = "skipRemoveWarning";
    internal const string CanvasEnabledKey = "canvasEnabled";
    internal const string AllowModsKey = "allowMods";
    internal const string AllowThemeOverridesKey = "allowThemeOverrides";
    internal const string AllowStorageKey = "allowStorage";

    /// <summary>
    /// Forwarded from the shared services object; the host keeps no event bus of its own.
    /// </summary>
    internal PluginEventBus Events => _services.Events;

    private readonly LauncherPluginServices _services;
    private readonly PluginAccountService _account;
    /// <summary>
    /// Every known plugin in load order, including disabled and failed entries. All adds go through
    /// LoadOne, which refuses a second entry whose id is already present (ignoring case), so a
    /// lookup by id finds at most one entry.
    /// </summary>
    private readonly List<LoadedPlugin> _plugins = [];
    /// <summary>
    /// Settings stores cached per plugin id, ignoring case. The same dictionary is handed to every
    /// PluginHostFacade, so a plugin and the host share one store per id; Remove drops the entry.
    /// </summary>
    private readonly Dictionary<string, IPluginSettings> _settings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids switched off by the player or by first-run logic, mirrored to plugins-disabled.json by
    /// SaveDisabledList. An id held here makes LoadOne register the plugin without loading its
    /// assembly.
    /// </summary>
    private readonly HashSet<string> _disabled = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Brush key mapped to the owning plugin id and its colour. Each key has at most one owner:
    /// SetBrushOverride refuses a key held by another plugin, and RestoreBrushOverrides skips it.
    /// </summary>
    private readonly Dictionary<string, (string Plugin, Windows.UI.Color Color)> _brushOverrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Makes Start a one-time call.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True while RaiseThemeChanged is notifying plugins; both RaiseThemeChanged and RequestRepaint
    /// return early while it is set.
    /// </summary>
    private bool _inThemeNotification;

    /// <summary>
    /// Invoked by RequestRepaint after a brush override is set or cleared, but not while a theme
    /// notification is running.
    /// </summary>
    internal Action? ThemeOverridesChanged;

    /// <summary>Built-in plugins retired from the product. Any installation that persisted one as
    /// enabled, disabled or removed must not silently bring it back.</summary>
    private static readonly HashSet<string> RetiredPluginIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "com.launcher.canvas",
        "com.launcher.portwatch",
    };

    internal PluginBus Bus { get; } = new PluginBus();
    /// <summary>
    /// Both are settable, so the defaults can be replaced after construction.
    /// </summary>
    internal LauncherVI.Plugins.IHttpAccess Http { get; set; } = new PluginHttpAccess();
    internal LauncherVI.Plugins.IHostWindowState Window { get; set; } = new HostWindowState();

    /// <summary>
    /// Both files are read here, before Start, so _disabledListExisted already tells Start whether
    /// this is a first run. A failed read is only logged and leaves the set or map empty.
    /// </summary>
    internal LauncherPluginHost(LauncherPluginServices services)
    {
        _services = services;
        _account = new PluginAccountService();
        LoadDisabledList();
        LoadPreferences();
    }

    internal LauncherVI.Plugins.IPluginAccount Account => _account;
    /// <summary>
    /// Passes the current-account getter and the optional auth-rejection callback to the account
    /// service; the host keeps neither itself.
    /// </summary>
    internal void AttachAccount(Func<LauncherAccount?> current,
        Func<string, CancellationToken, Task<bool>>? onAuthRejected = null)
        => _account.SetSource(current, onAuthRejected);

    internal void NotifyAccountChanged() => _account.Publish();

    internal event EventHandler? AccountPreferencesUpdated
    {
        // Subscriptions go straight to the account service's event, so the handlers are held by
        // that object.
        add => _account.PreferencesUpdated += value;
        remove => _account.PreferencesUpdated -= value;
    }
    internal IReadOnlyList<LoadedPlugin> Plugins => _plugins;

    /// <summary>
    /// Raised with a widget id when a plugin's facade asks for a refresh; LoadOne wires each facade
    /// to it.
    /// </summary>
    internal event EventHandler<string>? WidgetRefreshRequested;

    /// <summary>找到对应插件的命令表项执行它。查不到就直接返回；执行抛错<b>只记日志、绝不抛出</b>。</summary>
    internal void ExecuteCommand(string pluginId, string commandId)
    {
        // Ids are matched ignoring case. Because the list never holds two entries with one id,
        // FirstOrDefault returns the only match.
        var plugin = _plugins.FirstOrDefault(p =>
            string.Equals(p.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase));
        var command = plugin?.Commands
            .FirstOrDefault(c => string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
        if (command?.Execute is null)
        {
            return;
        }
        try
        {
            // Runs synchronously on the caller's thread. Every exception type is caught, since
            // this is plugin code.
            command.Execute();
        }
        catch (Exception error)
        {
            LauncherLog.Write("plugins", $"{pluginId} 命令 {commandId} 执行失败：{error.Message}");
        }
    }

    // A file listing the disabled plugin ids.
    private static string DisabledListPath()
        => Path.Combine(LauncherPaths.DataDir, "plugins-disabled.json");

    // 第一次写下去之前，这份名单「不存在」和「存在但是空的」意思完全相反 —— 只有前者才值得单独
    // 对待（见 Start）。记下这件事就地完成，别让之后的读写把它抹掉。
    private bool _disabledListExisted;

    /// <summary>
    /// _disabledListExisted is set before the file is opened, so a file that exists but fails to
    /// parse still counts as existing. In that case Start does not treat the run as the first, and
    /// the set stays empty. A JSON null also leaves the set empty, and empty ids are dropped.
    /// </summary>
    private void LoadDisabledList()
    {
        try
        {
            var path = DisabledListPath();
            _disabledListExisted = File.Exists(path);
            if (!_disabledListExisted)
            {
                return;
            }
            using var stream = File.OpenRead(path);
            var ids = JsonSerializer.Deserialize<List<string>>(stream, PluginJson.Options);
            if (ids is not null)
            {
                foreach (var id in ids)
                {
                    if (id.Length > 0)
                    {
                        _disabled.Add(id);
                    }
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            LauncherLog.Write("plugins", "禁用列表读取失败：" + error.Message);
        }
    }

    /// <summary>
    /// File.Create truncates the file, so the whole set is rewritten each time. A failed write is
    /// only logged, and the in-memory set keeps its change.
    /// </summary>
    private void SaveDisabledList()
    {
        try
        {
            var path = DisabledListPath();
            // The data directory may not exist yet on a first run; CreateDirectory does nothing
            // when it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = File.Create(path);
            JsonSerializer.Serialize(stream, _disabled.ToList(), PluginJson.Options);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("plugins", "禁用列表写入失败：" + error.Message);
        }
    }

    internal bool IsDisabled(string pluginId) => _disabled.Contains(pluginId);

    // 玩家偏好。独立文件，不和禁用列表混在一起 —— 那个文件的语义是
    // 「这个插件不再加载」，而这里记的是玩家的选择，哪怕插件被禁用也要原样保留。
    private readonly Dictionary<string, bool> _prefs = new(StringComparer.OrdinalIgnoreCase);

    private static string PreferencesPath()
        => Path.Combine(LauncherPaths.DataDir, "plugins-prefs.json");

    /// <summary>
    /// Entries from the file are merged into _prefs. A missing or unreadable file leaves the map
    /// empty, so every GetPreference call returns its fallback.
    /// </summary>
    private void LoadPreferences()
    {
        try
        {
            var path = PreferencesPath();
            if (!File.Exists(path))
            {
                return;
            }
            using var stream = File.OpenRead(path);
            var preferences = JsonSerializer.Deserialize<Dictionary<string, bool>>(stream, PluginJson.Options);
            if (preferences is not null)
            {
                foreach (var entry in preferences)
                {
                    _prefs[entry.Key] = entry.Value;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            LauncherLog.Write("plugins", "插件偏好读取失败：" + error.Message);
        }
    }

    /// <summary>
    /// Rewrites the whole map on every call.
    /// </summary>
    private void SavePreferences()
    {
        try
        {
            var path = PreferencesPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = File.Create(path);
            JsonSerializer.Serialize(stream, _prefs, PluginJson.Options);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Write("plugins", "插件偏好写入失败：" + error.Message);
        }
    }

    /// <summary>
    /// Keys are matched ignoring case. The fallback is used only when no entry exists, so a stored
    /// false wins over a fallback of true.
    /// </summary>
    internal bool GetPreference(string key, bool fallback)
        => _prefs.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Writes the file on every call; changes are not batched.
    /// </summary>
    internal void SetPreference(string key, bool value)
    {
        _prefs[key] = value;
        SavePreferences();
    }

    /// <summary>
    /// For id com.example.demo the key is plugin:com.example.demo:enabled. These keys share the
    /// preference file with the three switches.
    /// </summary>
    private static string EnabledPreferenceKey(string pluginId) => "plugin:" + pluginId + ":enabled";

    // ---- Three player switches ----

    internal bool AllowMods => GetPreference(AllowModsKey, true);
    internal bool AllowThemeOverrides => GetPreference(AllowThemeOverridesKey, true);
    internal bool AllowStorage => GetPreference(AllowStorageKey, true);

    /// <summary>
    /// The setters write the preference file at once; they do not reload plugins or request a
    /// repaint.
    /// </summary>
    internal void SetAllowMods(bool value) => SetPreference(AllowModsKey, value);
    internal void SetAllowThemeOverrides(bool value) => SetPreference(AllowThemeOverridesKey, value);
    internal void SetAllowStorage(bool value) => SetPreference(AllowStorageKey, value);

    /// <summary>启用 / 停用，立即生效。找不到的插件返回 false。</summary>
    internal bool SetEnabled(string pluginId, bool enabled)
    {
        // Only plugins already in the list can be switched. A folder that never got past manifest
        // checks has no entry and gives false.
        var plugin = _plugins.FirstOrDefault(candidate => string.Equals(candidate.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase));
        if (plugin is null)
        {
            return false;
        }
        if (enabled)
        {
            // The enabled preference is written before any reload, because LoadOne would otherwise
            // put a plugin whose manifest has DefaultEnabled false straight back into _disabled.
            // The disabled file is rewritten only if the id was actually in the set.
            SetPreference(EnabledPreferenceKey(pluginId), true);
            if (_disabled.Remove(pluginId))
            {
                SaveDisabledList();
            }
            // An entry that is already enabled is left alone and reports true without a reload.
            if (!plugin.Enabled)
            {
                // 先让原来的程序集可以卸载，再从同一目录重新加载。
                var folder = plugin.Folder;
                var isBuiltIn = plugin.IsBuiltIn;
                plugin.ReleaseReferences();
                _plugins.Remove(plugin);
                // LoadOne appends a fresh entry, so the plugin moves to the end of the load order.
                // The return value checks for an enabled entry with that id afterwards, so a
                // failed load or a rejected manifest gives false.
                LoadOne(folder, initiallyDisabled: false, isBuiltIn);
                return _plugins.Any(candidate => candidate.Enabled &&
                    string.Equals(candidate.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase));
            }
            return true;
        }

        // Disabling keeps the entry in the list, so the settings page can still show it and switch
        // it back on. Only its loaded references are released.
        _disabled.Add(pluginId);
        SetPreference(EnabledPreferenceKey(pluginId), false);
        SaveDisabledList();
        plugin.UserDisabled = true;
        plugin.Enabled = false;
        // 停用后立刻归还引用 —— 玩家关掉一个插件之后，它就得真的是关着的，
        // 而不是「下次启动再算」。
        plugin.ReleaseReferences();
        return true;
    }

    /// <summary>Installs a plugin folder into the user plugin store. No extraction tool is involved: users may copy a
    /// directory that already contains <c>plugin.json</c>, or a parent folder containing one such directory.</summary>
    internal (bool ok, string message) Install(string sourceDirectory)
    {
        try
        {
            if (!Directory.Exists(sourceDirectory))
            {
                return (false, "目录不存在");
            }
            // Accepts either the plugin folder itself or a folder one level above it;
            // FindManifestParent looks no deeper.
            var source = File.Exists(Path.Combine(sourceDirectory, PluginContract.ManifestFileName))
                ? sourceDirectory
                : FindManifestParent(sourceDirectory);
            // An empty string from FindManifestParent means that no child folder holds a manifest.
            if (source.Length == 0)
            {
                return (false, "没有找到 plugin.json");
            }

            // 拒绝覆盖内置插件：写入前先比对 id，给出明确的失败原因。
            // 注意：plugin.json 可能读失败（文件损坏 / 权限 / JSON 非法），不能让它把整个安装流程拖垮。
            try
            {
                using var manifestStream = File.OpenRead(Path.Combine(source, PluginContract.ManifestFileName));
                var incoming = JsonSerializer.Deserialize<PluginManifest>(manifestStream, PluginJson.Options);
                // Only built-in entries are compared here. A manifest with no id, or one that
                // cannot be read, passes this check and is left for LoadOne to reject with its own
                // log line.
                if (incoming is not null && incoming.Id.Length > 0 &&
                    _plugins.Any(p => p.IsBuiltIn && string.Equals(p.Manifest.Id, incoming.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    return (false, "与内置插件 " + incoming.Id + " 冲突，无法覆盖内置插件");
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                // 加载阶段会给出更具体的错误；这里只跳过预检。
            }

            var userRoot = PluginRootForManagement();
            var folderName = Path.GetFileName(source);
            // The installed folder keeps the source folder's name. Two plugins with the same
            // folder name therefore cannot sit side by side, even when their ids differ.
            var destination = Path.Combine(userRoot, folderName);
            if (Directory.Exists(destination))
            {
                return (false, "已存在同名插件目录：" + folderName);
            }

            Directory.CreateDirectory(userRoot);
            CopyTree(source, destination);
            // Rescans both roots with initiallyDisabled false. The new plugin loads at once unless
            // its id is already in the disabled set, or its manifest has DefaultEnabled false and
            // no enabled preference is stored. Any other new folder on disk is loaded by the same
            // scan.
            ScanForNew(initiallyDisabled: false);
            return (true, "已安装：" + Path.GetFileName(destination));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException covers malformed path strings passed in by the caller.
            return (false, error.Message);
        }
    }

    /// <summary>
    /// Returns the first child in the order Directory.GetDirectories yields, which is not sorted
    /// here. An unreadable directory gives the same empty result as no match.
    /// </summary>
    private static string FindManifestParent(string directory)
    {
        try
        {
            foreach (var child in Directory.GetDirectories(directory))
            {
                if (File.Exists(Path.Combine(child, PluginContract.ManifestFileName)))
                {
                    return child;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Copies recursively. Overwrite only matters inside a destination that Install has just found
    /// did not exist.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        }
        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }

    /// <summary>Removes an installed (non-bundled) plugin from disk. Built-in plugins are reported as unremovable
    /// instead of destroying the first-party plugin set.</summary>
    internal (bool ok, string message) Remove(string pluginId)
    {
        var plugin = _plugins.FirstOrDefault(candidate => string.Equals(candidate.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase));
        if (plugin is null)
        {
            return (false, "没有找到插件");
        }
        // Built-in entries are refused before anything is touched; SetEnabled is the only way to
        // switch them off.
        if (plugin.IsBuiltIn)
        {
            return (false, "内置插件随启动器分发，请使用开关停用");
        }
        try
        {
            var folder = plugin.Folder;
            // The entry leaves memory first, so even if deletion below fails the plugin is gone
            // for this session. Clearing its id from _disabled and dropping its cached settings
            // store means a later reinstall with the same id starts without either.
            plugin.ReleaseReferences();
            plugin.Enabled = false;
            _plugins.Remove(plugin);
            _disabled.Remove(pluginId);
            SaveDisabledList();
            _settings.Remove(pluginId);

            // 强制 GC 确保程序集引用释放后再删
            GC.Collect();
            GC.WaitForPendingFinalizers();

            try
            {
                // Deletes recursively. A file still held open makes this throw IOException or
                // UnauthorizedAccessException, which falls through to the rename below.
                Directory.Delete(folder, recursive: true);
                return (true, "已移除");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // 文件被占用时直接重命名为 .removed-* 避免重复尝试
                var parent = Path.GetDirectoryName(folder);
                if (parent is not null)
                {
                    // The new name has the form .removed-<folder>-<yyyyMMddHHmmss>. The .removed-
                    // prefix makes ScanForNew and CleanupRetiredPlugins skip the folder, and lets
                    // CleanupRemoved delete it at the next start.
                    var retired = Path.Combine(parent,
                        $".removed-{Path.GetFileName(folder)}-{DateTime.Now:yyyyMMddHHmmss}");
                    try
                    {
                        Directory.Move(folder, retired);
                        return (true, "已移除（文件将在下次启动时清理）");
                    }
                    catch (Exception moveError) when (moveError is IOException or UnauthorizedAccessException)
                    {
                        // 目录可能被 AV 或残留句柄锁定；重命名失败也不影响逻辑已卸载
                        return (true, "已停用；文件被占用，重启启动器后会再尝试删除（" + moveError.Message + "）");
                    }
                }
                // Reached only when the folder has no parent path, such as a drive root. The
                // plugin is still out of the list.
                return (true, "已停用；文件删除失败（" + error.Message + "）");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return (false, error.Message);
        }
    }

    /// <summary>删除之前没能马上删掉的插件目录。
    /// 必须在加载插件<b>之前</b>调 —— 不然它们会被当成正常插件重新加载，玩家点了「移除」却又回来了。</summary>
    internal void CleanupRemoved()
    {
        // Retired built-ins are handled first. Any that cannot be deleted are renamed with the
        // .removed- prefix, so the loop below retries them within this same call.
        CleanupRetiredPlugins();
        foreach (var (root, _) in PluginScanRoots())
        {
            // Each root is handled independently; a failure in one does not stop the next.
            var pluginsFolder = root;
            try
            {
                if (!Directory.Exists(pluginsFolder))
                {
                    continue;
                }
                foreach (var directory in Directory.GetDirectories(pluginsFolder, ".removed-*"))
                {
                    try
                    {
                        Directory.Delete(directory, recursive: true);
                        LauncherLog.Write("plugins", "已清理残留插件目录：" + Path.GetFileName(directory));
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        // 文件还是被占用 —— 下次启动再试，不影响本次启动。
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // 插件目录本身读不了 —— 跳过这个根目录。
            }
        }
    }

    /// <summary>安装插件的落点。内置插件随安装包分发，不安装到这里。</summary>
    internal static string PluginRootForManagement() => UserPluginRoot();

    /// <summary>
    /// Built-in plugins sit in the plugin folder beside the executable; user installs go to the
    /// folder of the same name under the data directory.
    /// </summary>
    internal static string BuiltInPluginRoot() => Path.Combine(AppContext.BaseDirectory, PluginContract.PluginDirectoryName);

    internal static string UserPluginRoot()
        => Path.Combine(LauncherPaths.DataDir, PluginContract.PluginDirectoryName);

    /// <summary>
    /// Resolves to the built-in root; FolderFor falls back to it for unknown ids.
    /// </summary>
    internal static string PluginRoot() => BuiltInPluginRoot();

    /// <summary>
    /// The built-in root comes first, so in a scan its plugins load before user plugins and keep
    /// their ids when a user plugin declares the same one. When both roots resolve to one folder
    /// (after GetFullPath and trimming trailing separators, ignoring case), that folder is returned
    /// once as built-in, so it is not scanned twice.
    /// </summary>
    internal static IReadOnlyList<(string Path, bool BuiltIn)> PluginScanRoots()
    {
        var builtInRoot = BuiltInPluginRoot();
        var userRoot = UserPluginRoot();
        var builtInFullPath = Path.GetFullPath(builtInRoot).TrimEnd('\\', '/');
        var userFullPath = Path.GetFullPath(userRoot).TrimEnd('\\', '/');
        if (string.Equals(builtInFullPath, userFullPath, StringComparison.OrdinalIgnoreCase))
        {
            return [(builtInRoot, true)];
        }
        return [(builtInRoot, true), (userRoot, false)];
    }

    /// <summary>隔离并删除已退役的预置插件目录。它们损坏时 LoadOne 不会读到 id，但退役表里的
    /// 文件夹名或 plugin.json id 仍能命中。删不掉就隔离，留待下一轮清理。</summary>
    private void CleanupRetiredPlugins()
    {
        // Covers both roots, the built-in one included; a retired plugin is recognised by folder
        // name or by manifest id.
        foreach (var (pluginsFolder, _) in PluginScanRoots())
        {
            try
            {
                if (!Directory.Exists(pluginsFolder))
                {
                    continue;
                }
                foreach (var folder in Directory.GetDirectories(pluginsFolder))
                {
                    var name = Path.GetFileName(folder);
                    // Folders already quarantined are left to CleanupRemoved.
                    if (name.StartsWith(".removed-", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!IsRetiredPluginFolder(folder, name))
                    {
                        continue;
                    }
                    try
                    {
                        Directory.Delete(folder, recursive: true);
                        LauncherLog.Write("plugins", "已自动清理退役插件目录：" + name);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        // 删不掉就隔离到带 .removed- 前缀的兄弟目录，留给 CleanupRemoved 下一轮重试。
                        try
                        {
                            // The GUID is formatted as N (32 hex digits, no dashes), so each
                            // quarantine gets a distinct folder name.
                            var retired = Path.Combine(pluginsFolder,
                                $".removed-retired-{Guid.NewGuid():N}");
                            Directory.Move(folder, retired);
                            LauncherLog.Write("plugins", "已隔离退役插件目录：" + name);
                        }
                        catch (Exception moveError) when (moveError is IOException or UnauthorizedAccessException)
                        {
                            // If both delete and rename fail, the folder stays. LoadOne still
                            // refuses a readable manifest with a retired id, and skips an
                            // unreadable one as a parse failure.
                            LauncherLog.Write("plugins", "退役插件目录暂无法删除（将在加载阶段拦截）：" + name);
                        }
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // 插件目录本身读不了 —— 跳过这个根目录。
            }
        }
        // 同步禁用列表：退役 id 不该永久留在禁用名单里。
        var changed = false;
        // The disabled file is rewritten only when a retired id was actually removed, so an
        // ordinary start does not touch it.
        foreach (var id in RetiredPluginIds)
        {
            if (_disabled.Remove(id))
            {
                changed = true;
            }
        }
        if (changed)
        {
            SaveDisabledList();
        }
    }

    /// <summary>判断插件目录是否属于已退役预置插件。优先看文件夹名（损坏清单仍能删掉），
    /// 再看 plugin.json 的 id。</summary>
    private static bool IsRetiredPluginFolder(string folder, string folderName)
    {
        // The folder-name check runs first, so a folder with a damaged manifest can still be
        // matched. Otherwise, a missing or unreadable manifest means the folder is not treated as
        // retired.
        if (RetiredPluginIds.Contains(folderName))
        {
            return true;
        }
        var manifestPath = Path.Combine(folder, PluginContract.ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            return false;
        }
        try
        {
            using var stream = File.OpenRead(manifestPath);
            var manifest = JsonSerializer.Deserialize<PluginManifest>(stream, PluginJson.Options);
            return manifest is not null && RetiredPluginIds.Contains(manifest.Id);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>Scans the plugin folders and loads every valid manifest. Runs once; later rescans go
    /// through <see cref="ScanForNew"/>, which skips plugins that are already loaded.</summary>
    internal void Start()
    {
        if (_started)
        {
            return;
        }
        _started = true;
        // Retired folders are cleared before the scan so that it does not read them; LoadOne also
        // refuses retired ids in any that remain.
        CleanupRetiredPlugins();
        // Example: on a first run with folders A and B, both ids go into _disabled and are
        // registered without loading, and the file is written as [A, B]. The next start reads that
        // file, and only unlisted plugins load. If nothing was found, no file is written and the
        // next start is again a first run.
        var added = ScanForNew(initiallyDisabled: !_disabledListExisted);
        // 禁用名单还不存在时，本次发现的插件都以禁用状态登记。
        // 把它们现在的状态立刻写回禁用名单 —— 约定是「名单不存在」而不是「名单是空的」。
        if (!_disabledListExisted && added.Count > 0)
        {
            SaveDisabledList();
        }
    }

    internal List<LoadedPlugin> ScanForNew(bool initiallyDisabled = false)
    {
        var added = new List<LoadedPlugin>();
        // Within each root, folders are sorted by name ignoring case, so the load order is the
        // same on every run: built-in folders by name, then user folders by name. This order
        // decides which duplicate id is kept and which plugin wins a contested brush key.
        foreach (var (pluginsFolder, isBuiltIn) in PluginScanRoots())
        {
            string[] folders;
            try
            {
                if (!Directory.Exists(pluginsFolder))
                {
                    continue;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                LauncherLog.Write("plugins", "无法读取插件目录：" + error.Message);
                continue;
            }
            try
            {
                folders = Directory.GetDirectories(pluginsFolder);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Write("plugins", "枚举插件失败：" + error.Message);
                continue;
            }
            Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders)
            {
                // ScanForNew skips quarantined .removed- folders even when they still hold a
                // manifest.
                if (Path.GetFileName(folder).StartsWith(".removed-", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // LoadOne appends at most one entry per call, whether loaded, disabled or failed.
                // A grown count therefore means the new entry is the last one in the list.
                var countBefore = _plugins.Count;
                // Skip plugins we already have (compare by path, then by manifest id).
                if (IsAlreadyLoaded(folder))
                {
                    continue;
                }
                LoadOne(folder, initiallyDisabled, isBuiltIn);
                if (_plugins.Count > countBefore)
                {
                    added.Add(_plugins[^1]);
                }
            }
        }
        if (added.Count > 0)
        {
            // The usable count is taken over the whole list, not just this scan.
            LauncherLog.Write("plugins", $"新增插件 {added.Count} 个，当前可用 {_plugins.Count(p => p.Enabled)} 个");
        }
        return added;
    }

    private bool IsAlreadyLoaded(string folder)
    {
        // Folder paths are compared as plain strings ignoring case, without normalisation; the
        // manifest id check below is the second line of defence.
        if (_plugins.Any(plugin =>
            string.Equals(plugin.Folder, folder, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // 用 manifest id 做二次判定：folder 名被玩家改名后不至于重复加载同一插件。
        var manifestPath = Path.Combine(folder, PluginContract.ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            return true; // 缺清单的目录本来就加载不了，不应该再走一次加载流程
        }
        try
        {
            using var stream = File.OpenRead(manifestPath);
            var manifest = JsonSerializer.Deserialize<PluginManifest>(stream, PluginJson.Options);
            if (manifest is not null && manifest.Id.Length > 0 &&
                _plugins.Any(plugin =>
                    string.Equals(plugin.Manifest.Id, manifest.Id, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // 损坏的清单由 LoadOne 给出具体说明
        }
        // A corrupt manifest falls through to false, so LoadOne runs and logs the specific parse
        // error.
        return false;
    }

    /// <summary>
    /// Checks run in order: manifest present, parseable, IsLoadable, id not retired, id not already
    /// in the list. A failure at any of these logs and returns without adding an entry. Failures
    /// after that point add an entry with Error set.
    /// </summary>
    private void LoadOne(string folder, bool initiallyDisabled = false, bool isBuiltIn = false)
    {
        var folderName = Path.GetFileName(folder);
        var manifestPath = Path.Combine(folder, PluginContract.ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            LauncherLog.Write("plugins", folderName + "：缺少 plugin.json，已跳过");
            return;
        }
        PluginManifest manifest;
        try
        {
            using var stream = File.OpenRead(manifestPath);
            // A JSON null deserialises to null and is turned into InvalidDataException, so it gets
            // the same parse-failure log line.
            manifest = JsonSerializer.Deserialize<PluginManifest>(stream, PluginJson.Options)
                       ?? throw new InvalidDataException("清单为空");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            LauncherLog.Write("plugins", folderName + "：清单解析失败 —— " + error.Message);
            return;
        }
        if (!manifest.IsLoadable(out var refusal))
        {
            LauncherLog.Write("plugins", folderName + "：" + refusal + "，已跳过");
            return;
        }
        if (RetiredPluginIds.Contains(manifest.Id))
        {
            LauncherLog.Write("plugins", folderName + "：已退役插件 " + manifest.Id + "，已拦截不加载");
            return;
        }
        // Built-in roots are scanned first, so a user folder repeating a built-in id is the one
        // skipped here.
        if (_plugins.Any(p => string.Equals(p.Manifest.Id, manifest.Id, StringComparison.OrdinalIgnoreCase)))
        {
            LauncherLog.Write("plugins", folderName + "：插件 id " + manifest.Id + " 重复，已跳过");
            return;
        }

        var loaded = new LoadedPlugin(manifest, folder, isBuiltIn);
        // 1) 设置页刚禁用一个插件后，重扫描必须真的把它下掉 —— 否则「禁用」这件事要到
        //    下次启动才生效，玩家看到的就是「点了没反应」。
        // 2) 默认关闭的插件也必须先被看见一次（登记进列表），否则没有任何界面能把开关改成开。
        if (initiallyDisabled)
        {
            // The id goes only into the in-memory set; it reaches the file when a caller such as
            // Start calls SaveDisabledList.
            _disabled.Add(manifest.Id);
        }
        // 清单默认不启用的插件，除非玩家在偏好里显式启用过，否则按「已禁用」处理。
        if (!manifest.DefaultEnabled
            && !GetPreference(EnabledPreferenceKey(manifest.Id), fallback: false))
        {
            // Example: with DefaultEnabled false and no stored preference the plugin is disabled.
            // After SetEnabled(id, true) the preference is true and this step is skipped.
            _disabled.Add(manifest.Id);
        }
        // Disabled entries are registered without touching the assembly: no load context, no
        // Instance, no widgets and no commands.
        if (_disabled.Contains(manifest.Id))
        {
            loaded.UserDisabled = true;
            loaded.Enabled = false;
            _plugins.Add(loaded);
            return;
        }

        // Declarative-only plugin: no assembly, just widget definitions.
        if (manifest.EntryAssembly.Length == 0)
        {
            // Declarative plugins get no Instance, so commands, mods, observers and Shutdown never
            // reach them. Their widgets go to DeclarativeWidgets, which AllWidgets returns beside
            // the code widgets.
            loaded.DeclarativeWidgets.AddRange(manifest.Widgets);
            loaded.Enabled = true;
            _plugins.Add(loaded);
            LauncherLog.Write("plugins", folderName + "：已加载声明式插件（" + manifest.Widgets.Count + " 个组件）");
            return;
        }

        // The entry assembly path is resolved to a full path and must stay inside the plugin
        // folder. For example, ..\other\x.dll resolves into a sibling folder, so the plugin is
        // recorded with an error instead of loading.
        var assemblyPath = Path.GetFullPath(Path.Combine(folder, manifest.EntryAssembly));
        if (!LauncherPaths.TryResolveInside(Path.GetFullPath(folder), assemblyPath, out _))
        {
            loaded.Error = "入口程序集越出插件目录：" + manifest.EntryAssembly;
            _plugins.Add(loaded);
            LauncherLog.Write("plugins", folderName + "：" + loaded.Error);
            return;
        }
        if (!File.Exists(assemblyPath))
        {
            loaded.Error = "入口程序集不存在：" + manifest.EntryAssembly;
            _plugins.Add(loaded);
            LauncherLog.Write("plugins", folderName + "：" + loaded.Error);
            return;
        }

        try
        {
            // Each load gets its own PluginLoadContext built for this assembly path. The context
            // is stored on the entry only after the instance has been created.
            var context = new PluginLoadContext(assemblyPath);
            var assembly = context.LoadFromAssemblyPath(assemblyPath);
            // An explicit EntryType wins. Otherwise the first type in the assembly that is
            // assignable to ILauncherPlugin is used. GetTypes can itself throw, and the catch
            // below records that as a load failure.
            var typeName = manifest.EntryType.Length > 0
                ? manifest.EntryType
                : assembly.GetTypes().FirstOrDefault(t => typeof(ILauncherPlugin).IsAssignableFrom(t))?.FullName
                  ?? string.Empty;
            if (typeName.Length == 0)
            {
                throw new InvalidOperationException("没有找到实现 ILauncherPlugin 的类型");
            }
            var type = assembly.GetType(typeName) ?? throw new InvalidOperationException("找不到类型 " + typeName);
            // Activator.CreateInstance needs a public parameterless constructor. A type that does
            // not cast to the host's ILauncherPlugin gets a message naming the contract assembly
            // version the host has loaded.
            if (Activator.CreateInstance(type) is not ILauncherPlugin instance)
            {
                var contractVersion = typeof(ILauncherPlugin).Assembly.GetName().Version?.ToString() ?? "?";
                throw new InvalidOperationException(
                    typeName + " 未实现本启动器加载的插件契约（契约程序集 v" + contractVersion + "）。"
                    + "插件应当只引用 LauncherVI.PluginApi，且不要自带它的副本。");
            }
            loaded.Context = context;
            loaded.Instance = instance;
            loaded.Enabled = true;

            // Optional interfaces are probed once, here, and their results are cached on the
            // entry. Widgets or commands a plugin would report later are not picked up until it is
            // reloaded.
            if (instance is IWidgetProvider widgets)
            {
                foreach (var widget in widgets.GetWidgets())
                {
                    loaded.CodeWidgets.Add(widget);
                }
            }
            if (instance is ICommandProvider commands)
            {
                loaded.Commands.AddRange(commands.GetCommands());
            }
            if (instance is ISurfaceProvider surface)
            {
                loaded.SurfaceProvider = surface;
            }
            if (instance is IOverlaySurfaceProvider overlay)
            {
                loaded.OverlayProvider = overlay;
            }
            // A manifest flag without the matching interface is only logged; the plugin still
            // loads.
            if (manifest.Overlay && loaded.OverlayProvider is null)
            {
                LauncherLog.Write("plugins", manifest.Id + "：清单写着 overlay=true，但入口类型没有实现 IOverlaySurfaceProvider");
            }
            if (instance is IModProvider mods)
            {
                loaded.ModProvider = mods;
                CrossCheckMods(manifest, mods);
            }
            if (instance is ILaunchObserver observer)
            {
                loaded.LaunchObserver = observer;
            }
            // Each plugin gets its own facade over the shared services and settings cache. Facade
            // refresh requests are re-raised as WidgetRefreshRequested with the same id.
            var facade = new PluginHostFacade(manifest, _services, _settings, this);
            facade.RefreshRequested += (_, id) => WidgetRefreshRequested?.Invoke(this, id);
            loaded.Theme = facade.ThemeService;
            // The entry is added before Initialize, so FolderFor (and with it Storage) already
            // finds the plugin's own folder while it initialises. If Initialize throws, the catch
            // below records the plugin as failed and disabled. The entry is also added before brush
            // choices are restored. Restoring skips brush keys that another plugin already holds,
            // so between two plugins claiming the same brush, the one loaded earlier keeps it.
            _plugins.Add(loaded);
            instance.Initialize(facade);

            // Restore what this plugin painted last time.
            RestoreBrushOverrides(manifest, SettingsFor(manifest.Id));

            LauncherLog.Write("plugins", folderName + "：已加载（" + loaded.CodeWidgets.Count + " 个组件，" + loaded.Commands.Count + " 个命令）");

            // Unrecognised capabilities are only logged; the HasCapability checks elsewhere decide
            // what the plugin may do.
            foreach (var unknown in manifest.UnknownCapabilities())
            {
                LauncherLog.Write("plugins", folderName + "：未知能力 " + unknown + "，已按拒绝处理");
            }
        }
        catch (Exception error)
        {
            // Any exception from loading, creating or Initialize ends up here. The entry may
            // already be in the list from the Add before Initialize, so it is added only if
            // missing. Either way it ends up disabled, with the message kept in Error.
            loaded.Enabled = false;
            loaded.Error = error.Message;
            if (!_plugins.Contains(loaded))
            {
                _plugins.Add(loaded);
            }
            LauncherLog.Write("plugins", folderName + "：加载失败 —— " + error);
        }
    }

    /// <summary>清单和运行时两边各声明一份 Mod。两边对不上只记日志，不替插件补全。</summary>
    private static void CrossCheckMods(PluginManifest manifest, IModProvider provider)
    {
        try
        {
            // Worked case: runtime ids {a, b} and declared ids {b, c} log a as missing from the
            // manifest and c as not provided at runtime. Empty ids are ignored on both sides, and
            // comparison ignores case.
            var runtime = provider.GetMods().Where(mod => mod.Id.Length > 0)
                .Select(mod => mod.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var declared = manifest.Mods.Where(mod => mod.Id.Length > 0)
                .Select(mod => mod.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var orphan in runtime.Except(declared, StringComparer.OrdinalIgnoreCase))
            {
                LauncherLog.Write("plugins", manifest.Id + "：Mod " + orphan + " 没有写进清单，设置页看不到");
            }
            foreach (var phantom in declared.Except(runtime, StringComparer.OrdinalIgnoreCase))
            {
                LauncherLog.Write("plugins", manifest.Id + "：清单里的 Mod " + phantom + " 运行时不提供");
            }
        }
        catch (Exception error)
        {
            // GetMods is plugin code; a throw here is logged and loading carries on.
            LauncherLog.Write("plugins", manifest.Id + "：Mod 清单校验失败 —— " + error.Message);
        }
    }

    /// <summary>
    /// Creates and caches a store for any id, even one not in the plugin list; later calls return
    /// the same instance.
    /// </summary>
    internal IPluginSettings SettingsFor(string pluginId)
    {
        if (_settings.TryGetValue(pluginId, out var settings))
        {
            return settings;
        }
        var store = new PluginSettingsStore(pluginId);
        _settings[pluginId] = store;
        return store;
    }

    /// <summary>Called by the settings viewers after a plugin saves. Only an enabled plugin that implements
    /// <see cref="IPluginSettingsObserver"/> is called.</summary>
    internal void NotifySettingsChanged(string pluginId)
    {
        var loaded = FindPlugin(pluginId);
        if (loaded is null || !loaded.Enabled || loaded.Instance is not IPluginSettingsObserver observer)
        {
            return;
        }
        try
        {
            observer.OnSettingsChanged();
            LauncherLog.Write("plugins", pluginId + "：设置已更新并在运行中生效");
        }
        catch (Exception error)
        {
            LauncherLog.Write("plugins", pluginId + "：应用新设置失败 —— " + error.Message);
        }
    }

    /// <summary>
    /// Only an enabled entry is reloaded; a disabled or unknown id gives false and nothing changes.
    /// The entry is released and removed before LoadOne reads the same folder, so the duplicate-id
    /// check does not reject it, and the plugin moves to the end of the load order. Brush overrides
    /// it held stay under its id, and RestoreBrushOverrides lets the same id take them back.
    /// </summary>
    internal bool Reload(string pluginId)
    {
        var loaded = FindPlugin(pluginId);
        if (loaded is null || !loaded.Enabled)
        {
            return false;
        }
        var folder = loaded.Folder;
        var isBuiltIn = loaded.IsBuiltIn;
        loaded.ReleaseReferences();
        _plugins.Remove(loaded);
        LoadOne(folder, initiallyDisabled: false, isBuiltIn);
        return _plugins.Any(candidate => candidate.Enabled &&
            string.Equals(candidate.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase));
    }

    private LoadedPlugin? FindPlugin(string pluginId) => _plugins.FirstOrDefault(candidate =>
        string.Equals(candidate.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lazy filters over the live list: the list is read when the result is enumerated, not when
    /// the method is called.
    /// </summary>
    internal IEnumerable<LoadedPlugin> SurfacePlugins()
        => _plugins.Where(plugin => plugin.Enabled && plugin.SurfaceProvider is not null);

    internal IEnumerable<LoadedPlugin> OverlayPlugins()
        => _plugins.Where(plugin => plugin.Enabled && plugin.OverlayProvider is not null);

    /// <summary>
    /// For each enabled plugin, code widgets come first and declarative ones after. The declarative
    /// ones are copied field by field into a new WidgetDescriptor on every enumeration.
    /// </summary>
    internal IEnumerable<(LoadedPlugin Plugin, WidgetDescriptor Widget)> AllWidgets()
    {
        foreach (var plugin in _plugins)
        {
            if (!plugin.Enabled)
            {
                continue;
            }
            foreach (var widget in plugin.CodeWidgets)
            {
                yield return (plugin, widget);
            }
            foreach (var widget in plugin.DeclarativeWidgets)
            {
                yield return (plugin, new WidgetDescriptor
                {
                    Id = widget.Id,
                    Title = widget.Title,
                    Titles = widget.Titles,
                    Glyph = widget.Glyph,
                    Body = widget.Body,
                    PreferredWidth = widget.PreferredWidth,
                    PreferredHeight = widget.PreferredHeight,
                });
            }
        }
    }

    /// <summary>
    /// Creates a new logger object on each call.
    /// </summary>
    internal IPluginLog LogFor(string pluginId) => new PluginLogger(pluginId);

    /// <summary>
    /// Unknown ids fall back to the built-in plugin root instead of null.
    /// </summary>
    internal string FolderFor(string pluginId)
        => _plugins.FirstOrDefault(plugin => string.Equals(plugin.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase))?.Folder
           ?? PluginRoot();

    /// <summary>
    /// The manifest capability is checked before the player switch, so when both are missing the
    /// reason names the manifest. CanLoadMods and CanUseStorage follow the same two steps.
    /// </summary>
    internal bool CanThemeOverride(PluginManifest manifest, out string reason)
    {
        if (!manifest.HasCapability("theme.override"))
        {
            reason = "清单没有声明 theme.override";
            return false;
        }
        if (!AllowThemeOverrides)
        {
            reason = "玩家在设置里关掉了「允许插件改主题」";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    internal bool CanLoadMods(PluginManifest manifest, out string reason)
    {
        if (!manifest.HasCapability("mods.launch"))
        {
            reason = "清单没有声明 mods.launch";
            return false;
        }
        if (!AllowMods)
        {
            reason = "玩家在设置里关掉了「允许插件挂载 Mod」";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    internal bool CanUseStorage(PluginManifest manifest, out string reason)
    {
        if (!manifest.HasCapability("storage.write"))
        {
            reason = "清单没有声明 storage.write";
            return false;
        }
        if (!AllowStorage)
        {
            reason = "玩家在设置里关掉了「允许插件写自己的数据目录」";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// For brush key Accent, the stored setting key is theme.brush.Accent.
    /// </summary>
    private static string OverrideSettingKey(string brushKey) => "theme.brush." + brushKey;

    /// <summary>
    /// Writes #AARRGGBB in upper-case hex, the 8-digit form that TryParseColor reads back.
    /// </summary>
    private static string FormatColor(Windows.UI.Color color)
        => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Accepts surrounding whitespace, leading # and either 6 or 8 hex digits; 6 digits get an FF
    /// alpha. Example: #1E90FF becomes FF1E90FF, giving A=255, R=0x1E, G=0x90, B=0xFF. An empty
    /// string has length 0 and fails, which is how cleared overrides are skipped on restore.
    /// </summary>
    internal static bool TryParseColor(string text, out Windows.UI.Color color)
    {
        color = default;
        var hex = text.Trim().TrimStart('#');
        if (hex.Length == 6)
        {
            hex = "FF" + hex;
        }
        if (hex.Length != 8 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var argb))
        {
            return false;
        }
        // Each shift moves one channel into the low byte, and the byte cast keeps only those 8
        // bits. For 0x80FF0000, >>24 gives 0x80 alpha, and >>16 gives 0x80FF, which casts to 0xFF
        // red.
        color = Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        return true;
    }

    /// <summary>插件自己的画笔选择，供设置页原样列出。</summary>
    internal IReadOnlyDictionary<string, Windows.UI.Color> OverridesOf(string pluginId)
    {
        // Builds a new dictionary, so the caller gets a snapshot that later overrides do not
        // change.
        var result = new Dictionary<string, Windows.UI.Color>(StringComparer.OrdinalIgnoreCase);
        foreach (var (brushKey, (owner, color)) in _brushOverrides)
        {
            if (string.Equals(owner, pluginId, StringComparison.OrdinalIgnoreCase))
            {
                result[brushKey] = color;
            }
        }
        return result;
    }

    /// <summary>当前生效的全部画笔选择（不分插件）。</summary>
    internal IReadOnlyDictionary<string, Windows.UI.Color> AllBrushOverrides()
    {
        var result = new Dictionary<string, Windows.UI.Color>(StringComparer.OrdinalIgnoreCase);
        foreach (var (brushKey, brush) in _brushOverrides)
        {
            result[brushKey] = brush.Color;
        }
        return result;
    }

    /// <summary>
    /// Null means no plugin holds the key.
    /// </summary>
    internal Windows.UI.Color? BrushOverrideFor(string brushKey)
        => _brushOverrides.TryGetValue(brushKey, out var brush) ? brush.Color : null;

    /// <summary>
    /// The owning plugin may overwrite its own colour. A request from another plugin is logged and
    /// dropped, so the first claimant keeps the key until it clears it. The colour is also saved to
    /// that plugin's settings, so RestoreBrushOverrides can put it back on the next load.
    /// </summary>
    internal void SetBrushOverride(string pluginId, string brushKey, Windows.UI.Color color, IPluginSettings settings)
    {
        if (_brushOverrides.TryGetValue(brushKey, out var holder) &&
            !string.Equals(holder.Plugin, pluginId, StringComparison.OrdinalIgnoreCase))
        {
            LauncherLog.Write("plugins",
                $"{pluginId}：{brushKey} 已被 {holder.Plugin} 占用，先到先得");
            return;
        }
        _brushOverrides[brushKey] = (pluginId, color);
        settings.Set(OverrideSettingKey(brushKey), FormatColor(color));
        settings.Save();
        RequestRepaint();
    }

    /// <summary>
    /// Returns false when the key is free or owned by another plugin. The setting is written as
    /// empty rather than removed; TryParseColor rejects the empty value, so restore skips it.
    /// </summary>
    internal bool ClearBrushOverride(string pluginId, string brushKey, IPluginSettings settings)
    {
        if (!_brushOverrides.TryGetValue(brushKey, out var owner) ||
            !string.Equals(owner.Plugin, pluginId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        _brushOverrides.Remove(brushKey);
        settings.Set(OverrideSettingKey(brushKey), string.Empty);
        settings.Save();
        RequestRepaint();
        return true;
    }

    /// <summary>
    /// Keys are collected into an array first because the dictionary cannot change while it is
    /// being enumerated. Settings are saved and a repaint requested once for all keys, and not at
    /// all when the plugin held none.
    /// </summary>
    internal void ClearBrushOverrides(string pluginId, IPluginSettings settings)
    {
        var cleared = _brushOverrides.Where(pair => string.Equals(pair.Value.Plugin, pluginId, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Key).ToArray();
        if (cleared.Length == 0)
        {
            return;
        }
        foreach (var brushKey in cleared)
        {
            _brushOverrides.Remove(brushKey);
            settings.Set(OverrideSettingKey(brushKey), string.Empty);
        }
        settings.Save();
        RequestRepaint();
    }

    /// <summary>
    /// Suppressed during RaiseThemeChanged, so brush changes a plugin makes while handling a theme
    /// change do not raise ThemeOverridesChanged from inside that notification.
    /// </summary>
    private void RequestRepaint()
    {
        if (_inThemeNotification)
        {
            return;
        }
        ThemeOverridesChanged?.Invoke();
    }

    /// <summary>加载后把插件上次记下的画笔选择放回去。</summary>
    internal void RestoreBrushOverrides(PluginManifest manifest, IPluginSettings settings)
    {
        // Both the player switch and the manifest capability are required. Restoring also needs
        // the concrete settings store, because only it offers Snapshot.
        if (!AllowThemeOverrides || !manifest.HasCapability("theme.override"))
        {
            return;
        }
        if (settings is not PluginSettingsStore store)
        {
            return;
        }
        foreach (var (key, value) in store.Snapshot())
        {
            if (!key.StartsWith("theme.brush.", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // theme.brush.Accent yields Accent. Keys not on the overridable palette list, and
            // values that do not parse as colours, are skipped.
            var brushKey = key["theme.brush.".Length..];
            if (!PluginPaletteKeys.IsOverridable(brushKey) || !TryParseColor(value, out var color))
            {
                continue;
            }
            // A key held by another plugin stays with that plugin. A key held by this same id, for
            // example after Reload, takes the stored colour.
            if (!_brushOverrides.TryGetValue(brushKey, out var existing) ||
                string.Equals(existing.Plugin, manifest.Id, StringComparison.OrdinalIgnoreCase))
            {
                _brushOverrides[brushKey] = (manifest.Id, color);
            }
        }
    }

    internal void RaiseThemeChanged()
    {
        if (_inThemeNotification)
        {
            return;
        }
        // Set before the loop, so nested RaiseThemeChanged calls from plugin handlers return at
        // once. A throw from one handler ends the loop and propagates; the finally block still
        // clears the flag.
        _inThemeNotification = true;
        try
        {
            foreach (var plugin in _plugins.Where(candidate => candidate.Enabled && candidate.Theme is not null))
            {
                plugin.Theme!.RaiseChanged();
            }
        }
        finally
        {
            _inThemeNotification = false;
        }
    }

    /// <summary>
    /// Gathers the manifest's declared Mods and, when the entry has a ModProvider, its runtime Mods
    /// for the matching id, without checking Enabled. The two lists are concatenated, so an id that
    /// is both declared and provided appears twice.
    /// </summary>
    internal IReadOnlyList<ModDefinition> ModsFor(string pluginId)
    {
        var mods = new List<ModDefinition>();
        foreach (var loaded in _plugins)
        {
            if (!string.Equals(loaded.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            mods.AddRange(loaded.Manifest.Mods);
            if (loaded.ModProvider is not { } provider)
            {
                continue;
            }
            try
            {
                mods.AddRange(provider.GetMods());
            }
            catch (Exception error)
            {
                LauncherLog.Write("plugins", pluginId + "：GetMods 失败 —— " + error.Message);
            }
        }
        return mods;
    }

    /// <summary>无论清单开没开 mods.launch 都要把 Mod 列出来 —— 玩家必须在开这个开关之前就
    /// 看得见它。真正能不能生效，由 <see cref="ApplyMods"/> 卡。</summary>
    internal IReadOnlyList<ModDefinition> AllDeclaredMods()
    {
        // Walks every entry regardless of Enabled. Entries without a ModProvider contribute their
        // manifest Mods only, and a throwing GetMods is logged while the other entries still
        // contribute.
        var mods = new List<ModDefinition>();
        foreach (var loaded in _plugins)
        {
            mods.AddRange(loaded.Manifest.Mods);
            if (loaded.ModProvider is not { } provider)
            {
                continue;
            }
            try
            {
                mods.AddRange(provider.GetMods());
            }
            catch (Exception error)
            {
                LauncherLog.Write("plugins", loaded.Manifest.Id + "：GetMods 失败 —— " + error.Message);
            }
        }
        return mods;
    }

    /// <summary>Lets enabled plugins contribute launch options, in plugin load order. Returns plain text notes the caller
    /// can show: failures, file problems, the plugins' own notes and what was loaded. Called from the launch
    /// path, so every plugin is guarded individually: one failing Mod must not take down launching.</summary>
    internal List<string> ApplyMods(
        LaunchPlan plan,
        string repositoryId,
        string repositoryName,
        string repositoryVersion)
    {
        var notes = new List<string>();
        // The switch is checked once here and again inside CanLoadMods. With it off, no plugin
        // runs and the notes list is empty.
        if (!AllowMods)
        {
            return notes;
        }
        // Plugins contribute in list order, so a later plugin's environment value replaces an
        // earlier one for the same key.
        foreach (var loaded in _plugins)
        {
            if (!loaded.Enabled || loaded.ModProvider is not { } provider)
            {
                continue;
            }
            if (!CanLoadMods(loaded.Manifest, out var refusal))
            {
                LauncherLog.Write("plugins", loaded.Manifest.Id + "：不参与本次启动 —— " + refusal);
                continue;
            }
            ModContribution? contribution;
            try
            {
                // The context gets copies of the arguments and the environment, so a plugin
                // changes the plan only through the contribution it returns.
                var context = new ModLaunchContext
                {
                    RepositoryId = repositoryId,
                    RepositoryName = repositoryName,
                    RepositoryVersion = repositoryVersion,
                    GameExecutable = plan.Exe,
                    GameDirectory = plan.Workdir,
                    Arguments = plan.Args.ToArray(),
                    Environment = new Dictionary<string, string>(plan.Env, StringComparer.Ordinal),
                    Settings = SettingsFor(loaded.Manifest.Id),
                    Log = LogFor(loaded.Manifest.Id),
                };
                contribution = provider.Contribute(context);
            }
            catch (Exception error)
            {
                LauncherLog.Write("plugins", $"{loaded.Manifest.Id}：Mod 贡献失败 —— {error}");
                notes.Add(loaded.Manifest.Id + " 的 Mod 未能加载：" + error.Message);
                continue;
            }
            // A null or empty contribution adds nothing, not even a note.
            if (contribution is { IsEmpty: false } applied)
            {
                foreach (var argument in applied.Arguments)
                {
                    // Example: with -windowed already in the plan, a contribution of -windowed,
                    // -mod=x and an empty string appends only -mod=x. Duplicates are compared
                    // exactly, case included.
                    if (argument.Length > 0 && !plan.Args.Contains(argument, StringComparer.Ordinal))
                    {
                        plan.Args.Add(argument);
                    }
                }
                foreach (var (key, value) in applied.Environment)
                {
                    // Empty keys are dropped; an existing variable with the same key is
                    // overwritten.
                    if (key.Length > 0)
                    {
                        plan.Env[key] = value;
                    }
                }
                foreach (var action in applied.Files)
                {
                    // An empty string means the action succeeded or was skipped on purpose. Any
                    // other result is a problem text, sent to both the log and the notes.
                    var problem = ApplyModFileAction(plan.Workdir, action);
                    if (problem.Length > 0)
                    {
                        LauncherLog.Write("plugins", loaded.Manifest.Id + "：" + problem);
                        notes.Add(loaded.Manifest.Id + "：" + problem);
                    }
                }
                foreach (var note in applied.Notes)
                {
                    notes.Add(loaded.Manifest.Id + "：" + note);
                }
                notes.Add($"{loaded.Manifest.Id}：Mod 已加载（{applied.Arguments.Count} 个参数，{applied.Environment.Count} 个环境变量，{applied.Files.Count} 个文件操作）");
                LauncherLog.Write("plugins", $"{loaded.Manifest.Id}：本次启动追加 {applied.Arguments.Count} 个参数、{applied.Environment.Count} 个环境变量、{applied.Files.Count} 个文件操作");
            }
        }
        return notes;
    }

    /// <summary>Performs one declared file operation, keeping the target under the game directory.</summary>
    internal static string ApplyModFileAction(string gameDirectory, ModFileAction action)
    {
        // Returns an empty string on success or a deliberate skip, and a message otherwise. The
        // listed exception types are turned into messages instead of escaping.
        if (string.IsNullOrWhiteSpace(gameDirectory))
        {
            return "游戏目录未知，文件操作已跳过";
        }
        string root;
        string target;
        try
        {
            root = Path.GetFullPath(gameDirectory);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "游戏目录无效：" + error.Message;
        }
        try
        {
            // A null target means the game directory itself. An absolute RelativeTarget makes
            // Path.Combine discard root, and the check below then judges the resulting path.
            target = Path.GetFullPath(Path.Combine(root, action.RelativeTarget ?? string.Empty));
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "目标路径无效：" + action.RelativeTarget;
        }
        // The target must lie strictly below root. For root C:\Game, ..\Other\a.dll resolves to
        // C:\Other\a.dll and is refused; an empty or . target resolves to root itself and is
        // refused too.
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return "拒绝越界写入：" + action.RelativeTarget;
        }
        try
        {
            switch (action.Kind)
            {
                case ModFileActionKind.Copy:
                    if (string.IsNullOrWhiteSpace(action.SourcePath) || !File.Exists(action.SourcePath))
                    {
                        return "源文件不存在：" + action.SourcePath;
                    }
                    // An existing target without Overwrite counts as success and is left as it is.
                    if (File.Exists(target) && !action.Overwrite)
                    {
                        return string.Empty;
                    }
                    // Parent folders of the target are created first, so nested targets work.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(action.SourcePath, target, overwrite: action.Overwrite);
                    return string.Empty;
                case ModFileActionKind.EnsureDirectory:
                // TouchDirectory does exactly what EnsureDirectory does here.
                case ModFileActionKind.TouchDirectory:
                    Directory.CreateDirectory(target);
                    return string.Empty;
                case ModFileActionKind.Delete:
                    // Deleting a path that does not exist is treated as success.
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    else if (Directory.Exists(target))
                    {
                        Directory.Delete(target, recursive: true);
                    }
                    return string.Empty;
                default:
                    // Unrecognised kinds return a message instead of throwing.
                    return $"未知文件操作：{action.Kind}";
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "文件操作失败（" + action.RelativeTarget + "）：" + error.Message;
        }
    }

    internal void NotifyLaunching(LaunchSessionInfo session)
    {
        // Observers are called in list order, each in its own try, so one throwing plugin does not
        // stop the others; NotifyStarted and NotifyExited work the same way.
        foreach (var plugin in _plugins.Where(candidate => candidate.Enabled && candidate.LaunchObserver is not null))
        {
            try { plugin.LaunchObserver!.OnGameLaunching(session); }
            catch (Exception error) { LauncherLog.Write("plugins", plugin.Manifest.Id + "：OnGameLaunching 失败 —— " + error.Message); }
        }
    }

    internal void NotifyStarted(LaunchSessionInfo session)
    {
        foreach (var plugin in _plugins.Where(candidate => candidate.Enabled && candidate.LaunchObserver is not null))
        {
            try { plugin.LaunchObserver!.OnGameStarted(session); }
            catch (Exception error) { LauncherLog.Write("plugins", plugin.Manifest.Id + "：OnGameStarted 失败 —— " + error.Message); }
        }
    }

    internal void NotifyExited(GameExitInfo exit)
    {
        foreach (var plugin in _plugins.Where(candidate => candidate.Enabled && candidate.LaunchObserver is not null))
        {
            try { plugin.LaunchObserver!.OnGameExited(exit); }
            catch (Exception error) { LauncherLog.Write("plugins", plugin.Manifest.Id + "：OnGameExited 失败 —— " + error.Message); }
        }
    }

    /// <summary>Centralised guard for every call into plugin code. A throwing plugin is logged (at most three
    /// times) and the default value is returned.</summary>
    internal T? Guard<T>(LoadedPlugin plugin, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception error)
        {
            // Failures counts every throw for the entry, and this method never resets it. Worked
            // case: the first three throws are logged in full, and the third also logs the
            // silencing notice; the fourth and later only raise the count. On failure default(T)
            // is returned, which is null for reference types.
            plugin.Failures++;
            if (plugin.Failures <= 3)
            {
                LauncherLog.Write("plugins", $"{plugin.Manifest.Id}：回调失败 —— {error}");
            }
            if (plugin.Failures == 3)
            {
                LauncherLog.Write("plugins", plugin.Manifest.Id + "：连续失败，后续错误不再记录");
            }
            return default;
        }
    }

    /// <summary>
    /// Calls Shutdown on each entry that holds an Instance, whether or not it is enabled. Entries
    /// registered without loading have no Instance and are skipped, and exceptions are logged per
    /// plugin.
    /// </summary>
    internal void Shutdown()
    {
        foreach (var plugin in _plugins)
        {
            if (plugin.Instance is null)
            {
                continue;
            }
            try
            {
                plugin.Instance.Shutdown();
            }
            catch (Exception error)
            {
                LauncherLog.Write("plugins", plugin.Manifest.Id + "：Shutdown 抛错 —— " + error.Message);
            }
        }
    }
}

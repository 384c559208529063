/*
 * Holds the section classes that System.Text.Json maps to and from the launcher's config file,
 * plus the records nested inside them, such as deployed ports, clone entries and update results.
 * Each public get/set property with an initializer is persisted, and a freshly constructed section
 * starts from those initial values. Members marked JsonIgnore are computed on every read and never
 * written, so the file cannot change them. The dictionaries are created with case-insensitive
 * comparers, so keys such as paths, repos and adapter ids that differ only in case name the same
 * entry.
 */
using System.Text.Json.Serialization;

namespace LauncherVI.Engine;

/// <summary>远端 victory_vi.exe 投放记录（见 docs/ARCHITECTURE.md §6）。</summary>
internal sealed class InstalledPort
{
    /// <summary>适配包贡献的启动线路；可选，缺省时回退到内核自己的启动逻辑。</summary>
    public AdapterLaunch? Launch { get; set; }

    /// <summary>适配包贡献的预编译线路；可选。</summary>
    public AdapterPreload? Preload { get; set; }

    /// <summary>适配包 id（adapter-libvictoria 等）；空 = 旧记录按源码仓库反查。</summary>
    public string AdapterId { get; set; } = string.Empty;

    /// <summary>来源：adopt（从便携包收养的基底）/ build（自编译烧入）；空 = 旧版部署记录。</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>自编译记录的分支（stable/nightly）。</summary>
    public string BuildBranch { get; set; } = string.Empty;

    /// <summary>自编译记录的精确源码提交（40 位 SHA）。</summary>
    public string BuildCommit { get; set; } = string.Empty;

    /// <summary>预构建的构造方式：extract / direct；空 = 旧记录（按 VI 版本线预估回退）。</summary>
    public string BuildMethod { get; set; } = string.Empty;

    /// <summary>产出说明（如「补丁1-3」）；旧记录沿用补丁1-3 的默认措辞。</summary>
    public string BuildRecipe { get; set; } = string.Empty;

    /// <summary>核实度（exact/estimated）；旧记录视作已核实。</summary>
    public string BuildConfidence { get; set; } = string.Empty;

    /// <summary>自编译记录的编译配置（profile/default/custom）。</summary>
    public string BuildProfile { get; set; } = string.Empty;

    /// <summary>自编译按时目录（runtime\ports\&lt;aid&gt;\builds\vi-&lt;commit7&gt;-&lt;时间&gt;）。</summary>
    public string BuildTargetDir { get; set; } = string.Empty;

    /// <summary>自编译完成时间戳；与 BuildTargetDir（最新覆盖）配合定位唯一成品。</summary>
    public string BuiltAt { get; set; } = string.Empty;

    /// <summary>
    /// Source is matched ignoring case, so "Adopt" also counts; an empty Source from an older
    /// record makes this and IsBuilt both false.
    /// </summary>
    [JsonIgnore]
    internal bool IsAdopted => string.Equals(Source, "adopt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any Source other than adopt or build leaves both flags false.
    /// </summary>
    [JsonIgnore]
    internal bool IsBuilt => string.Equals(Source, "build", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Derived from PortDir and Exe: PortDir C:\ports\a with Exe game.exe gives
    /// C:\ports\a\game.exe. A blank Exe gives an empty string instead of the bare directory, and a
    /// rooted Exe replaces PortDir, as Path.Combine does.
    /// </summary>
    [JsonIgnore]
    internal string ExePath => string.IsNullOrWhiteSpace(Exe) ? string.Empty : Path.Combine(PortDir, Exe);

    /// <summary>
    /// These stay as stored text with no validation here; only ExePath combines two of them.
    /// </summary>
    public string Repo { get; set; } = string.Empty;
    public string PortDir { get; set; } = string.Empty;
    public string Exe { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string DeployedAt { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}

/// <summary>启动参数里的一条自定义条目：name 为开关名或带引号的路径，value 仅开关有用。</summary>
internal sealed class LaunchSetEntry
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// With these defaults, an entry given only a name is an enabled switch whose value is "1".
    /// </summary>
    public string Value { get; set; } = "1";
    public bool Enabled { get; set; } = true;
}

/// <summary>启动参数设置。</summary>
internal sealed class LaunchParamsSettings
{
    public string Res { get; set; } = "1440";
    public string Dlss { get; set; } = "quality";
    public string FgType { get; set; } = "auto";
    public int Fps { get; set; } = 1000;
    public string RayTracing { get; set; } = "off";
    public string TextureQuality { get; set; } = "high";
    public string VSync { get; set; } = "off";

    public int Framegen { get; set; }

    public bool FramegenReady { get; set; }

    public bool SeriesS { get; set; }

    public bool OverrideGameSettings { get; set; }

    /// <summary>custom set 追加条目。</summary>
    public List<LaunchSetEntry> ExtraSets { get; set; } = [];

    /// <summary>自由追加的原始参数。</summary>
    public List<string> ExtraArgs { get; set; } = [];

    /// <summary>
    /// Copies all thirteen properties. ExtraSets gets new LaunchSetEntry objects with null entries
    /// dropped, and ExtraArgs gets a new list, so editing the clone's lists or entries leaves this
    /// instance untouched. For example, sets [A, null, B] become copies [A', B'].
    /// </summary>
    internal LaunchParamsSettings Clone() => new()
    {
        Res = Res,
        Dlss = Dlss,
        Framegen = Framegen,
        FgType = FgType,
        Fps = Fps,
        RayTracing = RayTracing,
        TextureQuality = TextureQuality,
        VSync = VSync,
        SeriesS = SeriesS,
        OverrideGameSettings = OverrideGameSettings,
        FramegenReady = FramegenReady,
        ExtraSets = ExtraSets
            .Where(entry => entry is not null)
            .Select(entry => new LaunchSetEntry { Name = entry.Name, Value = entry.Value, Enabled = entry.Enabled })
            .ToList(),
        ExtraArgs = [.. ExtraArgs],
    };
}

/// <summary>预编译渲染管线设置（config.json 的 precompile 段）。</summary>
internal sealed class PrecompileSettings
{
    /// <summary>
    /// A new instance has OnLaunch on, CacheMode "perPort" and Mode "auto"; Jobs and
    /// DefaultsVersion start at 0.
    /// </summary>
    public bool OnLaunch { get; set; } = true;
    public string CacheMode { get; set; } = "perPort";
    public string CacheDir { get; set; } = string.Empty;
    public string Mode { get; set; } = "auto";
    public int Jobs { get; set; }
    public List<string> ExtraArgs { get; set; } = [];
    public bool ClearOnVersionChange { get; set; }
    public int DefaultsVersion { get; set; }

    /// <summary>path → sha256，已编译构件的校对记录。</summary>
    public Dictionary<string, string> Compiled { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>path → features（--prewarm 的热身记录，带 feature 区分）。</summary>
    public Dictionary<string, string> PipelineWarm { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>path → 原因（iGPU 短期 7d 记忆，机型降级后自动重试）。</summary>
    public Dictionary<string, string> Unsupported { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>自编译工作台设置（源码仓库、编译配置、烧入目标、自动跟主线）。</summary>
internal sealed class BuildSettings
{
    /// <summary>
    /// AutoUpdate is the only flag on by default; SourceMode starts as "auto" and the rest start
    /// empty, 0 or false.
    /// </summary>
    public string SourceMode { get; set; } = "auto";
    public string TargetDir { get; set; } = string.Empty;
    public int Jobs { get; set; }
    public string Rustflags { get; set; } = string.Empty;
    public bool KeepSource { get; set; }
    public bool AutoUpdate { get; set; } = true;
}

/// <summary>云端档案设置。旧仪表盘/开奖/Cookie/昵称/排行榜字段会被忽略，不读也不写。</summary>
internal sealed class CloudSettings
{
    /// <summary>
    /// These constants reach callers only through JsonIgnore properties, so the config file can
    /// neither override nor store them.
    /// </summary>
    private const string DashboardEndpoint = "https://vi.launcher.example/api/dashboard";
    /// <summary>
    /// 360 minutes is six hours.
    /// </summary>
    private const int ArchiveTtlMinutes = 360;

    [JsonIgnore]
    public string DashboardUrl => DashboardEndpoint;

    [JsonIgnore]
    public int ManifestTtlMinutes => ArchiveTtlMinutes;

    /// <summary>下载代理（兼容显示）：有效自定义代理返回 URL，Off / System 视为无代理。</summary>
    [JsonIgnore]
    public string Proxy
    {
        get
        {
            // Read fresh from the connection settings for the download scope on every access. Only
            // Custom mode with a non-null proxy yields text; Off, System, or Custom without a
            // proxy all give an empty string.
            var (mode, proxy) = LauncherConnectionRuntime.Settings.ProxyFor(LauncherNetworkScope.Download);
            return mode == LauncherProxyMode.Custom && proxy is not null
                ? proxy.ToString()
                : string.Empty;
        }
    }
}

/// <summary>界面设置。自定义仓库启动物只存在本机 config.json，不参与分享码。</summary>
internal sealed class UiSettings
{
    /// <summary>自定义仓库固定启动器向启动物转发 Victory 服务器生成的启动参数。</summary>
    public bool CustomRepositoryPassLaunchParams { get; set; }

    public string SelectedRepo { get; set; } = string.Empty;
    public string CustomRepositoryExecutable { get; set; } = string.Empty;
    /// <summary>
    /// Arguments are stored as separate items rather than one command line, and the environment map
    /// is built with case-insensitive variable names.
    /// </summary>
    public string[] CustomRepositoryArguments { get; set; } = [];
    public Dictionary<string, string> CustomRepositoryEnvironment { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    public string SelectedVersion { get; set; } = string.Empty;
    public double Scale { get; set; } = 1.0;
    public bool LogMode { get; set; } = true;
    public string Language { get; set; } = string.Empty;

    /// <summary>各仓库自己的启动参数快照。</summary>
    public Dictionary<string, Dictionary<string, string>> LaunchProfiles { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>自适配重试用的一条静默形态。</summary>
internal sealed class SilentOverride
{
    public string Exe { get; set; } = string.Empty;
    public List<string> ArgsTemplate { get; set; } = [];
}

/// <summary>启动链设置。</summary>
internal sealed class LaunchSettings
{
    /// <summary>
    /// Silent launch and single-instance are on for a new instance, as is AutoRetrySeriesS.
    /// </summary>
    public bool Silent { get; set; } = true;
    public bool SingleInstance { get; set; } = true;

    /// <summary>Series S 图形退路（下游限制，只清非官方命令行运行时配置）。</summary>
    public bool AutoRetrySeriesS { get; set; } = true;

    /// <summary>换 Port 后的静默形态重试；键为 Port 的 AdapterId（空 = 快照型内核）。</summary>
    public Dictionary<string, SilentOverride> SilentOverrides { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>最近 clone 目录（见 docs/ARCHITECTURE.md §2.7）。</summary>
internal sealed class CloneEntry
{
    public string Dir { get; set; } = string.Empty;
    public string Marker { get; set; } = string.Empty;
    public string AddedAt { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

/// <summary>更新设置。托管发行使用运行时更新；主仓沿用最新版优先和旧版 Release 回退。</summary>
internal sealed class UpdateSettings
{
    /// <summary>
    /// A new instance checks automatically every 60 minutes but leaves AutoApply off; LastResult is
    /// null until a result is assigned, and LastCheckAt is stored as text.
    /// </summary>
    public bool AutoCheck { get; set; } = true;
    public int IntervalMinutes { get; set; } = 60;
    public bool AutoApply { get; set; }
    public string SkippedTag { get; set; } = string.Empty;
    public string NotesRepo { get; set; } = "example-owner/LauncherVI";
    public string LastCheckAt { get; set; } = string.Empty;
    public UpdateCheckResult? LastResult { get; set; }
}

/// <summary>
/// One update found by a check: a repo's current and latest version with display labels, and the
/// asset to fetch; AssetSize defaults to 0.
/// </summary>
internal sealed class UpdateCandidate
{
    public string Repo { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string CurrentLabel { get; set; } = string.Empty;
    public string LatestLabel { get; set; } = string.Empty;
    public string PublishedAt { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
    public string AssetUrl { get; set; } = string.Empty;
    public long AssetSize { get; set; }
}

/// <summary>
/// The value kept in UpdateSettings.LastResult; on a new instance Updates starts empty and Error is
/// null.
/// </summary>
internal sealed class UpdateCheckResult
{
    public string CheckedAt { get; set; } = string.Empty;
    public int CheckedCount { get; set; }
    public List<UpdateCandidate> Updates { get; set; } = [];
    public string? Error { get; set; }
}

/// <summary>存档同步设置——切换同步 / 统一备份全局配置，槽位下的存档不在范围（见 docs/save-sync-algorithm-rearch.md）。</summary>
internal sealed class SaveSettings
{
    /// <summary>
    /// A new instance keeps 10 backups with AutoBackup on and ApplyOnLaunch off; ActiveSlots and
    /// PendingSlotSources ignore key case.
    /// </summary>
    public bool ApplyOnLaunch { get; set; }
    public string Dir { get; set; } = string.Empty;
    public string BackupDir { get; set; } = string.Empty;
    public bool AutoBackup { get; set; } = true;
    public int KeepBackups { get; set; } = 10;
    public string ActiveSlot { get; set; } = string.Empty;
    public Dictionary<string, string> ActiveSlots { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>keyed by repo: 发出启动但尚未最终校验的游戏进程指纹。</summary>
    public Dictionary<string, string> PendingSlotSources { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>发行统计（原生客户端留作本机信息，安装配额上报随 donor 下线，见 docs/installation-quota-donor-removal-implementation.md）。</summary>
internal sealed class LaunchStats
{
    /// <summary>
    /// Counters start at 0 and the timestamps as empty text.
    /// </summary>
    public int Launches { get; set; }
    public string LastLaunchAt { get; set; } = string.Empty;
    public string LastPrecompileAt { get; set; } = string.Empty;
}

/// <summary>安装配额上报与星标协议状态（见 docs/installation-quota-donor-removal.md §召回机制）。</summary>
internal sealed class TelemetrySettings
{
    /// <summary>用户已选同意/不同意即协议版本快照，不等于当前目录版本；0 = 首次运行尚未选择。</summary>
    public int ConsentVersion { get; set; }

    /// <summary>Device Flow 原样状态（unset/pending/granted/expired/unavailable），只允许 consent 写入后落盘。</summary>
    public string ConsentState { get; set; } = "unset";

    /// <summary>本投放 star 协议是否已同步成功。</summary>
    public bool StarScoutSynced { get; set; }
}

/*
 * Holds the helpers the other parts of the pane share: focus-brush setup, a paired opacity and
 * slide animation, storyboard creation and text lookup with a built-in fallback table.
 */
using LauncherVI.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
#pragma warning disable CA1416
#pragma warning disable CA2000,CA1869

namespace LauncherVI;

public sealed partial class LauncherRepositoryPane
{
    private void SetFocusBrushes(Control control, Brush primary, Brush secondary)
    {
        control.FocusVisualPrimaryBrush = primary;
        control.FocusVisualSecondaryBrush = secondary;
    }

    /// <summary>
    /// The slide runs 35 ms longer than the fade. When the target is ActionNotice, the storyboard
    /// is recorded so that ShowActionNotice and NoticeTimer_Tick can stop it.
    /// </summary>
    private void AnimatePair(FrameworkElement element, TranslateTransform translation, double fromOpacity, double toOpacity, double fromY, double toY, int delay, int duration)
    {
        Storyboard storyboard = new();
        AddAnimation(storyboard, element, "Opacity", fromOpacity, toOpacity, 0, duration, delay);
        AddAnimation(storyboard, translation, "Y", fromY, toY, 0, duration + 35, delay);
        if (ReferenceEquals(element, ActionNotice)) _noticeStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// The start time is delayMilliseconds plus beginMilliseconds, and every animation uses a cubic
    /// ease-out.
    /// </summary>
    private static void AddAnimation(Storyboard storyboard, DependencyObject target, string property, double from, double to, int delayMilliseconds, int durationMilliseconds, int beginMilliseconds)
    {
        DoubleAnimation animation = new()
        {
            From = from,
            To = to,
            BeginTime = TimeSpan.FromMilliseconds(delayMilliseconds + beginMilliseconds),
            Duration = new Duration(TimeSpan.FromMilliseconds(durationMilliseconds)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
    }

    /// <summary>
    /// Falls back to the built-in table when the translator returns blank text or echoes the key;
    /// for example, if the translator returns "savesHeading" for "savesHeading", the fallback
    /// heading is used.
    /// </summary>
    private string Get(string key)
    {
        string text = _text(key);
        return string.IsNullOrWhiteSpace(text) || text == key ? FallbackText(key) : text;
    }

    /// <summary>
    /// Built-in Chinese strings for every key the pane uses; an unknown key is returned unchanged.
    /// </summary>
    private static string FallbackText(string key) => key switch
    {
        "repositoryHeading" => "游戏仓库",
        "repositoryDescription" => "从云档案与内置清单读取仓库，按需部署到本地端口目录。",
        "repositoryDemoBannerTitle" => "部署来源",
        "repositoryDemoBannerBody" => "仓库列表来自云档案与内置适配清单；部署只下载元数据声明的发布包，写入端口目录。",
        "repositoryLocalEmptyTitle" => "没有可用的仓库",
        "repositoryLocalEmptyBody" => "云档案为空且内置清单没有可部署的仓库；请在“云服务”里刷新档案。",
        "repositoryCandidatesHeading" => "支持仓库",
        "repositoryCandidatesDescription" => "候选仓库来自适配清单；更新按钮表示可检查上游发布。",
        "repositoryStatusUnknown" => "状态未知",
        "repositoryRowInstalled" => "已部署 · {0}",
        "repositoryRowAvailable" => "可部署 · {0} 星",
        "repositoryRowAvailableNoStars" => "可部署",
        "repositoryRowBuildOnly" => "仅源码编译",
        "repositoryRowUnavailable" => "暂不可部署",
        "repositoryInstalledFormat" => "已部署 · {0}",
        "repositoryInstallTooltip" => "下载并部署该仓库",
        "repositoryUpdatePreviewAction" => "更新",
        "repositoryUpdatePreviewTooltip" => "检查并安装上游更新",
        "repositoryActionUnavailable" => "该仓库没有可用的适配定义。",
        "repositoryDeployRecorded" => "部署完成，已登记为本地端口。",
        "repositoryDeployDone" => "部署完成：{0}",
        "repositoryDeployFailed" => "部署失败：{0}",
        "repositoryDeploySkipped" => "已跳过：{0}",
        "repositoryDemoProgressTitle" => "部署进度",
        "repositoryDemoCancel" => "取消部署",
        "repositoryDemoProgressAutomationFormat" => "总进度 {0}%",
        "repositoryDemoStepPreparing" => "准备中…",
        "repositoryDemoStepStopped" => "已取消。",
        "savesHeading" => "存档管理",
        "savesDescription" => "备份、导入与还原游戏存档。",
        "savesUnavailableTitle" => "未找到存档目录",
        "savesUnavailableBody" => "没有发现游戏存档目录；请手动选择存档所在文件夹。",
        "savesEmptyTitle" => "存档目录为空",
        "savesEmptyBody" => "目录存在但还没有存档槽位。",
        "savesBrowsePreviewAction" => "选择目录",
        "savesBackupAction" => "立即备份",
        "savesRefreshAction" => "刷新",
        "savesRevealAction" => "打开",
        "savesBrowseDone" => "已更新存档目录。",
        "repositoryApiLoading" => "正在读取本站仓库…",
        "repositoryApiEmpty" => "本站仓库目录为空。",
        "repositoryApiErrorFormat" => "仓库目录读取失败：{0}",
        "repositoryVersionInstalled" => "已部署",
        "repositoryVersionAvailable" => "可部署",
        "repositoryVersionLabel" => "版本",
        "repositoryBuildLabel" => "构建",
        "repositoryDownloadAction" => "下载并安装",
        "repositoryReinstallAction" => "重新安装",
        "repositoryDownloadingFormat" => "下载中 {0}% · {1}",
        "repositoryDownloadDoneFormat" => "已部署 {0}",
        "repositoryDownloadFailedFormat" => "下载失败：{0}",
        "repositoryQuotaFormat" => "下载额度已用尽，约 {0} 秒后再试",
        "repositoryAuthExpired" => "启动器授权已失效，请重新登录",
        "repositoryBuildMatchedFormat" => "已自动匹配：{0}",
        "repositoryBuildNoMatch" => "没有匹配本机显卡的构建，请手动选择",
        "savesBackupDone" => "备份完成。",
        _ => key
    };
}

/*
 * Holds the window's avatar and process state: a system monitor, the processes force-stopped so
 * far, progress bookkeeping guarded by a lock object, and the extras skipped during a launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;

namespace LauncherVI;

public sealed partial class MainWindow
{
    private readonly SystemMonitor _systemMonitor = new();
    /// <summary>
    /// Reference equality keeps two Process objects for the same process apart as separate entries.
    /// </summary>
    private readonly HashSet<System.Diagnostics.Process> _forceStoppedProcesses =
        new(ReferenceEqualityComparer.Instance);
    private string _stageCaption = string.Empty;
    private readonly object _progressGate = new();
    private string _lastProgressKey = string.Empty;
    private DateTime _lastProgressChangeAt = DateTime.UtcNow;
    /// <summary>
    /// Starts at -1 before any generation has been recorded.
    /// </summary>
    private int _extrasTempSkipGeneration = -1;
    /// <summary>
    /// Entries are compared without regard to letter case.
    /// </summary>
    private readonly HashSet<string> _extrasTempSkippedInLaunch =
        new(StringComparer.OrdinalIgnoreCase);
}

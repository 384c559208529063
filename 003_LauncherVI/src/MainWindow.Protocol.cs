/*
 * Holds the window's protocol state: a gate that lets only one holder proceed at a time, and the
 * rank badges for the nickname, which start as an empty array rather than null.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Json;
using System.ComponentModel.Design.Serialization;
using System.IO.Pipes;
using Microsoft.UI.Text;
using System.Numerics;
using System.Reflection.Metadata.Ecma335;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using System.Buffers.Binary;
using Windows.System;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;

namespace LauncherVI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Created with an initial and maximum count of one, so a second waiter blocks until the first
    /// releases it.
    /// </summary>
    private readonly SemaphoreSlim _protocolLock = new(1, 1);
    /// <summary>
    /// Starts as an empty array, so reading it needs no null check.
    /// </summary>
    private LauncherRankBadgeData[] _nicknameRankBadges = [];
}

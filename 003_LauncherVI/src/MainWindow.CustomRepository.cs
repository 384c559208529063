/*
 * Runs the modal dialog for the custom repository setting and stores its outcome in the UI
 * settings. It also provides two helpers: one decodes image bytes into a bitmap and one shows a
 * folder picker. EditCustomRepositoryAsync reads the current settings and builds the controls. It
 * passes them to ConfigureCustomRepositoryDialog, which returns a callback that is read only after
 * ShowAsync finishes. The outcome is either a local executable, a verified address, removal or no
 * change. Any applied outcome refreshes the selection and saves. While the dialog is open,
 * _customRepositoryDialogOpen is set and the main window is non-interactive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using LauncherVI.Engine;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace LauncherVI;

public sealed partial class MainWindow : Window, IPluginHostBridge
{
 private async Task EditCustomRepositoryAsync()
 {
  // 只有对话框未打开、启动未在途时才允许弹窗
  if (_closed || _customRepositoryDialogOpen || _launchInFlight) return;
  // Without a XamlRoot the ContentDialog cannot be shown, so the method quietly does nothing.
  XamlRoot? root = Root.XamlRoot;
  if (root is null) return;
  UiSettings settings = LauncherRuntime.Settings.Ui;
  string path = settings.CustomRepositoryExecutable;
  string gameDir = LauncherRuntime.Settings.GameDir;
  // Works on a case-insensitive copy of the saved variables, so the settings change only when Use
  // is confirmed.
  Dictionary<string,string> environment = settings.CustomRepositoryEnvironment is { } saved
   ? new(saved, StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase);
  // Stays null unless the results callback reports a checked address; the address branch after the
  // dialog depends on it.
  string? verifiedRepo = null;
  bool busy = false;
  LauncherDialogTheme theme = LauncherDialogTheme.FromPalette(_palette,_appearance.WindowStyle==AppearanceWindowStyle.Windows11);
  // 基础（地址）与本地（程序/参数）两层参数面板——单选切换
  RadioButtons modes = new()
  {
   ItemsSource = new[] { _text.Get("customRepositoryAddressMode"), _text.Get("customRepositoryLocalMode") },
   SelectedIndex = settings.SelectedRepo == CustomRepositoryId ? 1 : 0
  };
  AutomationProperties.SetAutomationId(modes,"CustomRepositoryMode");
  // When the local mode is selected, SelectedRepo holds the custom id rather than a URL, so the
  // address box starts empty.
  TextBox address = new() { Header = _text.Get("customRepositoryAddressMode"), PlaceholderText = "https://github.com/owner/repo",
   Text = settings.SelectedRepo == CustomRepositoryId ? string.Empty : settings.SelectedRepo, MaxLength = 512 };
  AutomationProperties.SetAutomationId(address,"CustomRepositoryAddress");
  // An empty GameDir shows a localized placeholder instead of a blank read-only box.
  TextBox gamePath = new() { Header = _text.Get("customRepositoryGamePath"),
   Text = gameDir.Length > 0 ? gameDir : _text.Get("customRepositoryGamePathUnset"), IsReadOnly = true };
  AutomationProperties.SetAutomationId(gamePath,"CustomRepositoryGamePath");
  // 说明不塞进 gamePath 控件的 Header——改为独立只读文本 + 打开按钮
  TextBlock gamePathHint = LauncherDialog.Text(_text.Get("customRepositoryGamePathHint"), theme, false, 13);
  HyperlinkButton gamePathOpen = new() { Content = _text.Get("customRepositoryGamePathOpen"), Padding = new Thickness(0) };
  AutomationProperties.SetAutomationId(gamePathOpen,"CustomRepositoryOpenGameDirectory");
  TextBox file = new() { Header = _text.Get("customRepositoryExecutable"), Text = path, IsReadOnly = true };
  AutomationProperties.SetAutomationId(file,"CustomRepositoryExecutable");
  Button browse = new() { Content = _text.Get("customRepositoryChoose") };
  AutomationProperties.SetAutomationId(browse,"CustomRepositoryBrowse");
  // The out arguments and passLaunchParams controls are read directly when Use is committed.
  StackPanel local = RepositoryOptionDialog.CreateLocalArgumentsEditor(_text, theme, settings.CustomRepositoryArguments, out TextBox arguments,
   settings.CustomRepositoryPassLaunchParams, out CheckBox passLaunchParams);
  TextBox environmentBox = new() { Header = _text.Get("customRepositoryEnvironment"), IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, MaxHeight = 110 };
  AutomationProperties.SetAutomationId(environmentBox,"CustomRepositoryEnvironment");
  InfoBar status = new() { IsClosable = false, Severity = InfoBarSeverity.Warning };
  AutomationProperties.SetAutomationId(status,"CustomRepositoryStatus");
  Button detect = new()
  {
   Content = _text.Get("customRepositoryDetectArguments"),
   HorizontalAlignment = HorizontalAlignment.Left
  };
  AutomationProperties.SetAutomationId(detect, "CustomRepositoryDetectArguments");
  // Lists the variables one KEY=VALUE pair per line, sorted by key ignoring case. For example,
  // {b=2, A=1} becomes "A=1" then "b=2", and an empty set shows the no-environment text.
  detect.Click += (_, _) =>
  {
   if (busy) return;
   busy = true;
   try
   {
    status.Severity = InfoBarSeverity.Informational;
    status.Message = _text.Get("localDetecting");
    environmentBox.Text = environment.Count == 0 ? _text.Get("customRepositoryNoEnvironment")
     : string.Join(Environment.NewLine, environment.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => $"{pair.Key}={pair.Value}"));
   }
   finally { busy = false; }
  };
  // 一律可点、不禁用；点击时给出说明反馈，不让按钮看起来没反应
  Button detectScript = new()
  {
   Content = _text.Get("customRepositoryDetectScript"),
   HorizontalAlignment = HorizontalAlignment.Left
  };
  AutomationProperties.SetAutomationId(detectScript, "CustomRepositoryDetectScript");
  ToolTipService.SetToolTip(detectScript, _text.Get("customRepositoryDetectScriptHint"));
  // Puts the button row at index 1 of the local editor, right after the editor's first child.
  local.Children.Insert(1, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { detect, detectScript } });
  // 本地参数面板：游戏目录 + 说明/打开按钮 + 选择器 + 本地选项 + 环境变量只读展示
  StackPanel localControls = new() { Spacing = 8, Children = { gamePath, gamePathHint, gamePathOpen, file, browse, local, environmentBox } };
  TextBlock info = LauncherDialog.Text(string.Empty, theme, false, 13);
  StackPanel panel = new() { Spacing = 12 };
  panel.Children.Add(modes);
  panel.Children.Add(info);
  panel.Children.Add(address);
  panel.Children.Add(localControls);
  panel.Children.Add(status);
  // The Remove button text is passed only when an executable is already saved.
  ContentDialog dialog = LauncherDialog.Create(root, theme, _text.Get("customRepository"), LauncherDialog.Scroll(panel, 340),
   _text.Get("customRepositoryUse"), path.Length > 0 ? _text.Get("customRepositoryRemove") : null, _text.Get("cancel"), ContentDialogButton.None);
  // The handlers (mode switch, executable and script pickers, argument detection, catalog check
  // of an address) live in ConfigureCustomRepositoryDialog; its results are read after the dialog.
  var results = ConfigureCustomRepositoryDialog(busy, path, arguments, status, modes, address, localControls, gamePath, gameDir,
   info, passLaunchParams, detect, environmentBox, environment, dialog, browse, detectScript, file);
  // This reads the captured path, which is reassigned from the callback before use, so it checks
  // the path as the dialog left it.
  bool localInputValid() => modes.SelectedIndex == 1 && IsCustomExecutable(path);
  gamePathOpen.Click += (_, _) => LauncherPaths.RevealInExplorer(gameDir);
  // If a launch starts while the dialog is open, pressing Use does not close it.
  dialog.Closing += (_, args) =>
  {
   // 启动在途：不关闭对话框
   if (args.Result == ContentDialogResult.Primary && _launchInFlight) args.Cancel = true;
  };
  // Both the flag and the disabled main window are undone in the finally block, even when the
  // dialog is cancelled.
  _customRepositoryDialogOpen = true;
  SetMainInteractive(false);
  try
  {
   ContentDialogResult result = await dialog.ShowAsync();
   (path, environment, verifiedRepo) = results();
   // The local executable wins over a verified address when both apply, because this branch is
   // tested first.
   if (result == ContentDialogResult.Primary && localInputValid() && IsCustomExecutable(path))
   {
    settings.CustomRepositoryExecutable = path;
    // Free-form argument text is split into the stored argument array.
    settings.CustomRepositoryArguments = LauncherLocalRepository.ParseArguments(arguments.Text);
    settings.CustomRepositoryPassLaunchParams = passLaunchParams.IsChecked == true;
    settings.CustomRepositoryEnvironment = new(environment, StringComparer.OrdinalIgnoreCase);
    // Selecting the custom id carries no version, so an empty version is passed.
    RepositoryPickerPanel.AdoptSelection(CustomRepositoryId, string.Empty);
   }
   else if (result == ContentDialogResult.Primary && verifiedRepo != null)
   {
    // Re-confirming the current repository (case-insensitive) keeps its chosen version. A
    // different repository starts with an empty version.
    string restore = string.Equals(settings.SelectedRepo, verifiedRepo, StringComparison.OrdinalIgnoreCase) ? settings.SelectedVersion : string.Empty;
    RepositoryPickerPanel.AdoptSelection(verifiedRepo, restore);
   }
   else if (result == ContentDialogResult.Secondary)
   {
    // Remove resets every custom-executable setting. The selection is cleared only if the custom
    // entry was the one selected.
    settings.CustomRepositoryExecutable = string.Empty;
    settings.CustomRepositoryArguments = Array.Empty<string>();
    settings.CustomRepositoryPassLaunchParams = false;
    settings.CustomRepositoryEnvironment = new(StringComparer.OrdinalIgnoreCase);
    if (settings.SelectedRepo == CustomRepositoryId)
    {
     RepositoryPickerPanel.ClearSelection();
    }
   }
   else return;
   // Cancel or close has already returned above, so refresh and save run only after an applied
   // change.
   RefreshSelectionAfterCatalog();
   LauncherRuntime.Save();
  }
  finally
  {
   _customRepositoryDialogOpen = false;
   // Focus goes back to the repository picker button unless the window has closed meanwhile.
   if (!_closed) { SetMainInteractive(true); RepositoryPicker.FocusTargetButton.Focus(FocusState.Programmatic); }
  }
 }

 /// <summary>
 /// Decodes image bytes into a bitmap scaled to the given pixel width. It returns null instead of
 /// throwing on COM, argument or IO failures, so callers only need to check for null.
 /// </summary>
 private static async Task<ImageSource?> DecodeImageSourceAsync(byte[] data, int width)
 {
  try
  {
   using MemoryStream memory = new(data, writable: false);
   using IRandomAccessStream image = memory.AsRandomAccessStream();
   // Setting only DecodePixelWidth makes the decoder scale to that width and keep the aspect
   // ratio.
   BitmapImage bitmap = new() { DecodePixelWidth = width };
   await bitmap.SetSourceAsync(image);
   return bitmap;
  }
  catch (Exception ex) when (ex is COMException or ArgumentException or IOException) { return null; }
 }

 /// <summary>
 /// Shows a folder picker and returns the chosen path. It returns null if the user cancels or if
 /// the picker fails, and logs the failure.
 /// </summary>
 private static async Task<string?> PickGameDirectoryAsync()
 {
  try
  {
   FolderPicker picker = new() { SuggestedStartLocation = PickerLocationId.ComputerFolder };
   // A FolderPicker needs at least one file type filter before it can be shown.
   picker.FileTypeFilter.Add("*");
   nint handle = App.MainWindowHandle();
   // In a desktop WinUI app the picker must be tied to a window handle; a zero handle skips this
   // step.
   if (handle != IntPtr.Zero) InitializeWithWindow.Initialize(picker, handle);
   StorageFolder? folder = await picker.PickSingleFolderAsync();
   // A cancelled picker yields a null folder, which becomes a null path.
   return folder?.Path;
  }
  catch (Exception ex) when (ex is InvalidOperationException or COMException or UnauthorizedAccessException or IOException)
  {
   // The log line records the exception type, its HRESULT as eight hex digits and the message.
   LauncherVI.Engine.LauncherLog.Write("settings", $"主界面：打开游戏目录选择器失败：{ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
   return null;
  }
 }
}

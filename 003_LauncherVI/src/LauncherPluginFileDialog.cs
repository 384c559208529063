/*
 * Shows the Win32 open-file dialog through P/Invoke. It builds a filter list ending in two nulls
 * in unmanaged memory and allocates a zeroed 32768-character result buffer. It then fills the
 * OPENFILENAMEW layout and reads the chosen path back from that buffer. Both unmanaged blocks are
 * freed in finally, whether the dialog succeeds, is cancelled or throws.
 */
using System.Runtime.InteropServices;

namespace LauncherVI;

/// <summary>
/// The Win32 common file dialog (GetOpenFileNameW) for picking a local plugin or mod file, owned
/// by the launcher window. Returns null when the user cancels.
/// </summary>
internal static class LauncherPluginFileDialog
{
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int OFN_EXPLORER = 0x00080000;

    /// <summary>
    /// <paramref name="filter"/> is the label's pattern list (e.g. "*.zip;*.dll"), shown first;
    /// each of <paramref name="patterns"/> adds one more entry. Only files are picked here.
    /// </summary>
    internal static string? Show(IntPtr hwnd, PluginPathKind kind, string title, string initialPath, string filter, params string[] patterns)
    {
        // Each entry is pattern, null, pattern, null, so label and pattern match, and one more
        // null ends the list. For example, filter "*.zip" with pattern "*.dll" gives
        // "*.zip\0*.zip\0*.dll\0*.dll\0\0".
        var filterText = string.Concat(new[] { filter }.Concat(patterns).Select(pattern => pattern + "\0" + pattern + "\0")) + "\0";
        var buffer = new char[32768];
        var filterHandle = Marshal.StringToHGlobalUni(filterText);
        var fileHandle = Marshal.AllocHGlobal(buffer.Length * sizeof(char));
        try
        {
            // Copies the zeroed array into the block, so the dialog sees an empty initial file
            // name rather than leftover memory.
            Marshal.Copy(buffer, 0, fileHandle, buffer.Length);
            var info = new OpenFileName
            {
                StructSize = Marshal.SizeOf<OpenFileName>(),
                Owner = hwnd,
                Filter = filterHandle,
                FilterIndex = 1,
                File = fileHandle,
                MaxFile = buffer.Length,
                InitialDir = string.IsNullOrWhiteSpace(initialPath) ? null : initialPath,
                Title = title,
                Flags = OFN_EXPLORER | OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR,
            };
            // On success the dialog writes the full path, ending in a null, into the buffer. False
            // covers both a cancel and a dialog error.
            return GetOpenFileNameW(ref info) ? Marshal.PtrToStringUni(fileHandle) : null;
        }
        finally
        {
            Marshal.FreeHGlobal(filterHandle);
            Marshal.FreeHGlobal(fileHandle);
        }
    }

    /// <summary>
    /// Field order and types follow OPENFILENAMEW, and strings are marshaled as UTF-16. StructSize
    /// is measured from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int StructSize;
        public IntPtr Owner;
        public IntPtr Instance;
        public IntPtr Filter;
        public IntPtr CustomFilter;
        public int MaxCustomFilter;
        public int FilterIndex;
        public IntPtr File;
        public int MaxFile;
        public IntPtr FileTitle;
        public int MaxFileTitle;
        public string? InitialDir;
        public string? Title;
        public int Flags;
        public short FileOffset;
        public short FileExtension;
        public string? DefExt;
        public IntPtr CustData;
        public IntPtr Hook;
        public string? TemplateName;
        public IntPtr Reserved;
        public int ReservedInt;
        public int FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW(ref OpenFileName info);
}

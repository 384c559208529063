/*
 * Data shapes for the save backup screen: one save slot, the save root the slots live in, and the
 * result of an export or import. SaveSlot derives its display values from stored fields. The slot
 * number is parsed from Id, autosave status comes from that number or a bracketed prefix in the
 * title, and CleanTitle strips that prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace LauncherVI.Engine
{
    /// <summary>存档目录里的一个槽位。</summary>
    internal sealed class SaveSlot
    {
        /// <summary>
        /// Compared against SlotNumber in IsAutosave.
        /// </summary>
        private const int AutosaveSlotNumber = 15;

        /// <summary>
        /// Needs SARC, digits and a tilde at the very start, case-insensitive; "SARC0003~932"
        /// captures "0003".
        /// </summary>
        private static readonly Regex SlotIndexPattern =
            new("^SARC(\\d+)~", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// An opening bracket (ASCII or full-width), one of the listed autosave words, a closing
        /// bracket and surrounding spaces; the brackets need not pair, so "(autosave】" also counts.
        /// </summary>
        private static readonly Regex AutosavePrefixPattern =
            new("^\\s*[\\(\\[（【]\\s*(?:自动保存|自動保存|autosave|auto\\s*save|オートセーブ)\\s*[\\)\\]）】]\\s*",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        internal string Id { get; init; } = string.Empty;        // "0003"
        internal string Dir { get; init; } = string.Empty;       // X:\…\SARC0003~932
        internal string Version { get; init; } = string.Empty;   // e.g. OBT_RC_20260226
        internal string Title { get; init; } = string.Empty;     // 玩家看到的标题
        internal string Provider { get; init; } = string.Empty;  // 平台，如 GOG
        internal string User { get; init; } = string.Empty;      // 登录时用的名字
        internal long Size { get; init; }                        // 字节
        internal DateTime Modified { get; init; }                // UTC
        internal List<string> Manifest { get; init; } = [];      // SARC0000~file…

        /// <summary>
        /// A default timestamp means unknown and yields an empty label; otherwise the UTC value is
        /// shown in local time with a fixed invariant format.
        /// </summary>
        internal string ModifiedLabel => Modified == default
            ? string.Empty
            : Modified.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        internal string SizeLabel => LauncherPaths.FormatBytes(Size);

        /// <summary>文件夹名 SARC{n}~ 里的槽号；识别不出来时为 null。</summary>
        internal int? SlotNumber
        {
            get
            {
                Match match = SlotIndexPattern.Match(Id);
                // int.TryParse drops leading zeros, so "0003" becomes 3; an Id that doesn't match
                // the pattern gives null.
                return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                    ? number
                    : null;
            }
        }

        /// <summary>“这是不是自动保存”——本界面唯一的口径，统计、筛选、导出确认全都读这里：
        /// 槽号是自动保存槽，或标题带自动保存括号前缀。</summary>
        internal bool IsAutosave
            => SlotNumber == AutosaveSlotNumber || AutosavePrefixPattern.IsMatch(Title);

        /// <summary>标题里的自动保存括号去掉之后的部分，用来判断两条自动存档是不是同一个位置、
        /// 以及导出文件名怎么写才不啰嗦。</summary>
        internal string CleanTitle
        {
            get
            {
                // An untitled slot falls back to its Id.
                if (Title.Length == 0) return Id;
                // Example: "【自动保存】 Camp" becomes "Camp".
                string stripped = AutosavePrefixPattern.Replace(Title, string.Empty).Trim();
                // If the title was nothing but the prefix, the original title is kept, so the
                // result is never empty.
                return stripped.Length > 0 ? stripped : Title;
            }
        }
    }

    /// <summary>游戏当前登录用户名下的存档根。</summary>
    internal sealed class SaveRoot
    {
        internal string Label { get; init; } = string.Empty; // 界面显示："当前登录账户"
        internal string Base { get; init; } = string.Empty;  // OSLSave
        internal string Home { get; init; } = string.Empty;
        internal string TitleId { get; init; } = string.Empty; // 80000129E1D30000
        internal string SavesDir { get; init; } = string.Empty;
        internal int Slots { get; init; }
        internal DateTime Modified { get; init; }
        internal bool Missing { get; init; }   // 存档根不存在

        /// <summary>路径是否选过；和 <see cref="Missing" /> 一起区分“没选过路径”与“选过但目录不在（盘拔了/移走了）”。</summary>
        internal bool Configured { get; init; }

        /// <summary>
        /// Unlike SaveSlot, a missing time shows placeholder text instead of an empty string.
        /// </summary>
        internal string ModifiedLabel => Modified == default
            ? "无记录"
            : Modified.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>导出/导入的结果。</summary>
    internal sealed class SaveOperationResult
    {
        internal bool Ok { get; init; }
        internal string Error { get; init; } = string.Empty;
        internal string File { get; init; } = string.Empty;     // 做出来/读进来的那个压缩包
        internal string SavesDir { get; init; } = string.Empty; // 导入时写进了哪里
        internal long Bytes { get; init; }
        internal List<SaveSlot> Slots { get; init; } = [];      // 包里装了什么
        internal int Imported { get; init; }                    // 导入了多少个槽
        internal int Replaced { get; init; }                    // 其中覆盖了同名旧档
        internal List<string> Removed { get; init; } = [];      // 被替换掉而取出的旧档

        /// <summary>
        /// Only Ok and Error are set; every list stays empty and every count stays zero.
        /// </summary>
        internal static SaveOperationResult Fail(string error) => new() { Ok = false, Error = error };
    }
}

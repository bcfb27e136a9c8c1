using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// The interface language. Text is written in Chinese; in English T looks the Chinese up in
    /// the translation table, and Dynamic also translates status lines built from a known Chinese
    /// prefix and a variable tail. Text without a translation is shown as written.
    /// </summary>
    internal static class Localizer
    {
        internal const string Chinese = "zh-CN";
        internal const string English = "en-US";

        /// <summary>
        /// Chinese text to English. The wording of the remaining strings comes later; the entries
        /// here are the words status colouring looks for through ContainsMeaning.
        /// </summary>
        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            { "状态：", "Status: " },
            { "紧急停止", "Emergency Stop" },
            { "已暂停", "paused" },
            { "等待", "waiting" },
            { "正在执行", "Running" },
            { "正在停止", "Stopping" },
            { "空闲", "Idle" },
            { "已导入", "Imported" },
            { "已导出", "Exported" },
            { "已保存", "Saved" },
            { "已载入", "Loaded" },
            { "出错", "error" },
            { "无法", "cannot" },
            { "失败", "failed" },
            { "录制", "record" },
            { "提示", "Tip" },
            { "开始执行", "Started" }
        };

        /// <summary>
        /// The text each control showed before its first translation, so switching back to
        /// Chinese restores it.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, string> SourceTexts = new ConditionalWeakTable<Control, string>();

        private static volatile string language = Chinese;

        internal static string Language
        {
            get { return language; }
        }

        internal static bool IsEnglish
        {
            get { return language == English; }
        }

        /// <summary>
        /// "en-US" in any case selects English; everything else, null included, selects Chinese.
        /// </summary>
        internal static void SetLanguage(string value)
        {
            language = string.Equals(value, English, StringComparison.OrdinalIgnoreCase) ? English : Chinese;
        }

        internal static string T(string chinese)
        {
            if (!IsEnglish || chinese == null)
            {
                return chinese;
            }
            string english;
            return Table.TryGetValue(chinese, out english) ? english : chinese;
        }

        /// <summary>
        /// Translates a whole known text, or else the longest known label ending in "：" that it
        /// starts with, the rest translated the same way: "状态：空闲" becomes "Status: Idle".
        /// </summary>
        internal static string Dynamic(string text)
        {
            if (!IsEnglish || string.IsNullOrEmpty(text))
            {
                return text;
            }
            string english;
            if (Table.TryGetValue(text, out english))
            {
                return english;
            }
            string prefix = null;
            foreach (string key in Table.Keys)
            {
                if (key.EndsWith("：", StringComparison.Ordinal) && text.StartsWith(key, StringComparison.Ordinal)
                    && (prefix == null || key.Length > prefix.Length))
                {
                    prefix = key;
                }
            }
            return prefix == null ? text : Table[prefix] + Dynamic(text.Substring(prefix.Length));
        }

        /// <summary>
        /// True when text holds the Chinese phrase or its English translation, ignoring case, so a
        /// status line is recognised in either language.
        /// </summary>
        internal static bool ContainsMeaning(string text, string chinese)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(chinese))
            {
                return false;
            }
            if (text.IndexOf(chinese, StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            string english;
            return Table.TryGetValue(chinese, out english)
                && text.IndexOf(english, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Translates the fixed text of a control and all its children into the current language.
        /// </summary>
        internal static void ApplyStaticControls(Control root)
        {
            if (root == null)
            {
                return;
            }
            string source;
            if (!SourceTexts.TryGetValue(root, out source))
            {
                source = root.Text;
                SourceTexts.Add(root, source);
            }
            if (!string.IsNullOrEmpty(source))
            {
                root.Text = Dynamic(source);
            }
            foreach (Control child in root.Controls)
            {
                ApplyStaticControls(child);
            }
        }
    }

    /// <summary>
    /// MessageBox with its text and caption in the interface language.
    /// </summary>
    internal static class LocalizedMessageBox
    {
        internal static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, Localizer.Dynamic(text), Localizer.Dynamic(caption), buttons, icon);
        }
    }
}

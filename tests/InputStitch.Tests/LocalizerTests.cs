using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InputStitch.Tests
{
    public class LocalizerTests
    {
        [Fact]
        public void LanguageStateAndMatchingRules()
        {
            try
            {
                Localizer.SetLanguage("EN-us");
                Assert.True(Localizer.IsEnglish);
                Assert.Equal("en-US", Localizer.Language);
                Assert.Equal("Idle", Localizer.T("空闲"));
                Assert.Equal("Status: Idle", Localizer.Dynamic("状态：空闲"));
                // A label ending in "：" is translated and the rest of the line after it.
                Assert.Equal("Status: 未知文本", Localizer.Dynamic("状态：未知文本"));
                // A known word inside a longer text is not a label: the text stays as written.
                Assert.Equal("已保存配置方案", Localizer.Dynamic("已保存配置方案"));
                Assert.True(Localizer.ContainsMeaning("Status: Save FAILED", "失败"));
                Assert.True(Localizer.ContainsMeaning("状态：保存失败", "失败"));
                // Texts with parts filled in: each part is translated in turn, numbers stay.
                Assert.Equal("Status: Imported 3 macro(s); 1 group(s) of enabled macros share a shortcut, and the higher macro in the list has priority.",
                    Localizer.Dynamic("状态：已导入 3 个宏；有 1 组已启用宏共享触发键，列表靠上的宏优先触发。"));
                Assert.Equal("Loading the profile failed; the current configuration was not replaced:\r\nThe profile is empty.",
                    Localizer.Dynamic("载入配置方案失败，当前配置未被替换：\r\n配置方案为空。"));
                // The status line's colouring does not find a word the English it shows lacks.
                Assert.False(Localizer.ContainsMeaning(Localizer.Dynamic("状态：空闲"), "失败"));

                Localizer.SetLanguage("fr-FR");
                Assert.False(Localizer.IsEnglish);
                Assert.Equal("zh-CN", Localizer.Language);
                Assert.Equal("空闲", Localizer.T("空闲"));
                Assert.Equal("状态：空闲", Localizer.Dynamic("状态：空闲"));
            }
            finally
            {
                Localizer.SetLanguage("zh-CN");
            }
        }

        /// <summary>
        /// Every Chinese literal the code hands to the localizer has its English: the texts looked
        /// up whole (T, the main window's captured labels, buttons, groups and check boxes, and
        /// its tooltips) through T, the status line, message boxes, the editor-pause reasons and
        /// the step dialog's controls through Dynamic.
        /// </summary>
        [Fact]
        public void EveryChineseTextHandedToTheLocalizerHasItsEnglish()
        {
            Regex use = new Regex(@"(?:(?<whole>Localizer\.T\(|Make(?:Button|FieldLabel|MainGroup)\(|SetTip\(\w+,\s*(?:EditorDialogs\.T\()?)|statusLabel\.Text\s*=|Localizer\.Dynamic\(|ContainsMeaning\(\w+,|SetStatusSafe\(|LocalizedMessageBox\.Show\(\w+,|RegisterUiSafetyControl\(\w+,|(?<whole>\.Text\s*=)|\bText\s*=)\s*""(?<text>(?:[^""\\]|\\.)*)""\s*[),;]");
            Regex han = new Regex(@"\p{IsCJKUnifiedIdeographs}");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src", "InputStitch.csproj"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            List<string> missing = new List<string>();
            try
            {
                Localizer.SetLanguage("en-US");
                foreach (string file in Directory.GetFiles(Path.Combine(root, "src"), "*.cs"))
                {
                    foreach (Match match in use.Matches(File.ReadAllText(file)))
                    {
                        string chinese = Regex.Unescape(match.Groups["text"].Value);
                        // The main window's captured texts and tooltips are translated whole, the
                        // step dialog's through ApplyStaticControls.
                        bool whole = match.Groups["whole"].Success && !file.EndsWith("StepEditDialog.cs", StringComparison.Ordinal);
                        string english = whole ? Localizer.T(chinese) : Localizer.Dynamic(chinese);
                        if (han.IsMatch(chinese) && han.IsMatch(english)) missing.Add(Path.GetFileName(file) + ": " + chinese);
                    }
                }
            }
            finally
            {
                Localizer.SetLanguage("zh-CN");
            }
            Assert.Empty(missing);
        }
    }
}

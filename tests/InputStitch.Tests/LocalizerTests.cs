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
                // A label ending in "：" is translated and the rest of the line after it.
                Assert.Equal("Status: Idle", Localizer.Dynamic("状态：空闲"));
                Assert.Equal("Status: 未知文本", Localizer.Dynamic("状态：未知文本"));
                // A known word inside a longer text is not a label: the text stays as written.
                Assert.Equal("已保存配置方案", Localizer.Dynamic("已保存配置方案"));
                Assert.True(Localizer.ContainsMeaning("Status: Save FAILED", "失败"));
                Assert.True(Localizer.ContainsMeaning("状态：保存失败", "失败"));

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
    }
}

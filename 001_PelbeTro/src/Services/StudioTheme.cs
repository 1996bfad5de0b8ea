/*
 * Defines the two application themes. Dark is declared first, value 0, so default(StudioTheme) is
 * Dark.
 */
namespace PelbeTro.Services
{
    /// <summary>
    /// 应用主题：
    /// <list type="table">
    ///   <item><term>Dark</term><description>暗色 UI，默认。底色 #07070D。</description></item>
    ///   <item><term>Light</term><description>亮色 UI（老年 / 低视力）。浅色方案，底色 #F3F4F8。</description></item>
    /// </list>
    /// </summary>
    public enum StudioTheme
    {
        Dark,   // 暗色（默认）
        Light,  // 亮色
    }

}

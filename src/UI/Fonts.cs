/*
 * Picks the font for the IMGUI panel and caches it per language. Ensure tries a list of OS fonts,
 * then a loaded font that has both Latin and CJK glyphs, then Unity's built-in LegacyRuntime font,
 * then the current GUI skin's font. It logs the font it chose.
 */
using UnityEngine;

namespace RemoteStorage.UI
{
    /// <summary>
    /// UI 字体：游戏里的自定义字体大多不带 CJK 字符，直接用会全丢成缺字框。
    /// 这里用系统 OS 字体动态创建；不可用时就尝试从游戏已加载字体里挑一个带中文字符的当备用。
    /// </summary>
    public static class Fonts
    {
        public static Font UiFont;
        private static bool _resolved;

        public static void Ensure(bool zh)
        {
            // Runs again on a language change, and also on every call while no font was found.
            if (_resolved && UiFont != null && _isZh == zh) return;   // 语言切换后要重新挑
            _resolved = true;
            _isZh = zh;
            UiFont = null;

            // 中文要用带 CJK 的字体；「English」配置下优先用拉丁文字体。
            string[] osZh = { "Microsoft YaHei UI", "Microsoft YaHei", "微软雅黑", "PingFang SC", "Hiragino Sans GB",
                              "Noto Sans CJK SC", "Source Han Sans CN", "WenQuanYi Micro Hei", "SimHei", "Arial Unicode MS" };
            string[] osEn = { "Segoe UI", "Microsoft YaHei UI", "Arial", "Helvetica Neue",
                              "Noto Sans", "PingFang SC", "Source Han Sans CN", "Microsoft YaHei" };
            // The OS font is created at size 14; the list order is the preference order.
            try { UiFont = Font.CreateDynamicFontFromOSFont(zh ? osZh : osEn, 14); }
            catch (System.Exception e) { Log.Warn("创建系统字体失败: " + e.Message); }

            if (!Usable(UiFont))
            {
                // If no loaded font passes Usable, a non-null OS font is kept even if it lacks
                // some test glyphs.
                UiFont = FindGameFont() ?? UiFont;
            }
            if (UiFont == null)
            {
                try { UiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            }
            if (UiFont == null) try { UiFont = GUI.skin != null ? GUI.skin.font : null; } catch { }

            Log.Info("界面字体: " + (UiFont != null ? UiFont.name : "(default)"));
        }

        private static bool Usable(Font f)
        {
            if (f == null) return false;
            // A font counts as usable only if it has 'A' and both CJK test characters; if the
            // check throws, the font is accepted.
            try { return f.HasCharacter('A') && f.HasCharacter('测') && f.HasCharacter('箱'); }   // 又中文又拉丁文
            catch { return true; }
        }

        private static Font FindGameFont()
        {
            Font best = null;
            try
            {
                Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                if (all == null) return null;
                for (var i = 0; i < all.Length; i++)
                {
                    Font f = all[i];
                    if (f == null) continue;
                    if (!Usable(f)) continue;
                    if (best == null) best = f;
                    string n = (f.name ?? "").ToLowerInvariant();
                    // Returns at once on a name hint; otherwise the first usable font seen is
                    // returned.
                    if (n.Contains("cjk") || n.Contains("han") || n.Contains("yahei") || n.Contains("hei")) return f;
                }
            }
            catch (System.Exception e) { Log.Warn("查找游戏字体失败: " + e.Message); }
            return best;
        }

        /// <summary>
        /// Starts as true, so the first call with zh true still goes on, because _resolved is
        /// false.
        /// </summary>
        private static bool _isZh = true;
    }
}

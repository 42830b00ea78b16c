/*
 * Binds every mod setting to the BepInEx config file and works out the UI language. Init must run
 * before anything reads the entries, because until then every field is null; DropState checks for
 * that. RefreshLocale turns the Language entry, the game's language flag or the system language
 * into Locale.IsZh.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace RemoteStorage
{
    /// <summary>
    /// 模组配置（写到 BepInEx/config/com.yourname.remotestorage.cfg，可手工编辑）：
    ///   Hotkey          打开 / 关闭面板的快捷键（默认 F9）
    ///   Language        界面语言：auto / zh / en（auto = 跟随游戏语言）
    ///   RefreshHz       面板打开时的刷新频率（次 / 秒，默认 60）
    ///   ShowEmptyBoxes  是否显示空储物箱（默认 true）
    ///   ShowAllPlanets  显示所有星球还是只显示当前星球（默认 true）
    ///   SortByCount     掉落物按数量排序（默认 false）
    ///   KeepEnemyDrops  黑雾掉落物不再自动消失（默认 false）
    ///   WindowX/Y/W/H   面板位置和大小（记住上次拖动的结果；W/H 是宽高）
    /// </summary>
    public static class ModConfig
    {
        public static ConfigEntry<KeyboardShortcut> Hotkey;
        public static ConfigEntry<string> Language;
        public static ConfigEntry<int> RefreshHz;
        public static ConfigEntry<bool> ShowEmptyBoxes;
        public static ConfigEntry<bool> ShowAllPlanets;
        public static ConfigEntry<bool> DropsSortByCount;
        public static ConfigEntry<bool> KeepEnemyDrops;
        public static ConfigEntry<float> WindowX;
        public static ConfigEntry<float> WindowY;
        public static ConfigEntry<float> WindowW;
        public static ConfigEntry<float> WindowH;

        /// <summary>
        /// Used as the defaults when the W and H entries are first bound.
        /// </summary>
        public const float DefaultWindowW = 798f;             // 面板默认宽度（1080p 基准）
        public const float DefaultWindowH = 580f;             // 面板默认高度

        /// <summary>
        /// Bind returns the existing value when the file already has the key, so defaults apply
        /// only to missing keys.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Hotkey = cfg.Bind("General", "Hotkey", new KeyboardShortcut(KeyCode.F9),
                "打开/关闭「远程储物箱」面板的快捷键。默认 F9。");
            Language = cfg.Bind("General", "Language", "auto",
                new ConfigDescription("界面语言：auto / zh / en",
                    new AcceptableValueList<string>("auto", "zh", "en")));
            // BepInEx limits the value to the range 1 to 240.
            RefreshHz = cfg.Bind("General", "RefreshHz", 60,
                new ConfigDescription("面板打开时每秒刷新次数（储物箱内容与地面掉落物都按这个频率刷新）。60 = 每帧刷新；调低可省 CPU。", new AcceptableValueRange<int>(1, 240)));
            ShowEmptyBoxes = cfg.Bind("General", "ShowEmptyBoxes", true,
                "面板是否显示空储物箱。");
            ShowAllPlanets = cfg.Bind("General", "ShowAllPlanets", true,
                "显示范围：true = 显示所有星球的储物箱 / 地面掉落物；false = 只显示当前所在星球的储物箱 / 地面掉落物（面板右上角设置按钮里也能改）。");
            DropsSortByCount = cfg.Bind("Drops", "SortByCount", false,
                "掉落物标签页：true = 按数量从多到少排序；false = 按游戏物品格位排序。");
            KeepEnemyDrops = cfg.Bind("Drops", "KeepEnemyDrops", false,
                "兜底开关：开启后黑雾掉落物不会再自动消失（仍留在地上，等待你在面板里拿取）。默认关闭——如果你的游戏里掉落物本来就不会消失，不需要打开。");
            // The descriptions give -1 the meaning "centre the window".
            WindowX = cfg.Bind("Window", "X", -1f,
                "面板左上角 X 坐标（-1 = 自动居中）。");
            WindowY = cfg.Bind("Window", "Y", -1f,
                "面板左上角 Y 坐标（-1 = 自动居中）。");
            WindowW = cfg.Bind("Window", "W", DefaultWindowW,
                "面板宽度（像素，1080p 基准）。拖动右下角可以改，也会自动记住。");
            WindowH = cfg.Bind("Window", "H", DefaultWindowH,
                "面板高度（像素，1080p 基准）。拖动右下角可以改，也会自动记住。");
        }

        /// <summary>根据配置和游戏语言决定界面中/英文。</summary>
        public static void RefreshLocale()
        {
            // Only updates the flag; text is re-localised wherever it is built next, through
            // Locale.T.
            Locale.IsZh = ResolveChinese();
        }

        private static bool ResolveChinese()
        {
            try
            {
                // A Language value of "auto", or any value other than zh or en, falls through to
                // the game's setting.
                string pref = Language != null ? Language.Value : "auto";
                if (string.Equals(pref, "zh", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(pref, "en", StringComparison.OrdinalIgnoreCase)) return false;
                // If reading the game flag throws, the catch falls back to the system language.
                return Localization.isZHCN;                  // 游戏「简体中文」开关
            }
            catch
            {
                // Returns true (Chinese) if even the system language cannot be read.
                try { return Application.systemLanguage == SystemLanguage.ChineseSimplified; }
                catch { return true; }
            }
        }
    }
}

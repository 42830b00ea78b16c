/*
 * Turns UI text and numbers into Chinese or English, based on the static IsZh flag. T picks one of
 * two strings given by the caller. Fmt, Compact and Exact are three ways of formatting a count,
 * and the category methods map EItemType values to labels.
 */
using System.Globalization;

namespace RemoteStorage
{
    /// <summary>界面文案（中/英）。</summary>
    public static class Locale
    {
        /// <summary>
        /// ModConfig.RefreshLocale overwrites this flag; until then, text comes out in Chinese.
        /// </summary>
        public static bool IsZh = true;       // 启动时按配置 / 游戏语言 再定一次

        public static string T(string zh, string en)
        {
            return IsZh ? zh : en;
        }

        /// <summary>格式化数量：中文 万 / 亿，英文 K / M（保留一位小数）。</summary>
        public static string Fmt(long v)
        {
            // Negative counts are shown as 0.
            if (v < 0) v = 0;
            // Integer division truncates rather than rounds: 250,000,000 gives 2.5亿 or 250M.
            // English uses K up to 99,999,999, which gives 99999.9K. The format uses the current
            // culture.
            if (v >= 100000000) return IsZh ? (v / 10000000L / 10.0).ToString("0.#") + "亿" : (v / 100000L / 10.0).ToString("0.#") + "M";
            // Example: 123,456 gives 12.3万 in Chinese, since 123456/1000 = 123 and 123/10.0 =
            // 12.3. In English it gives 123.4K.
            if (v >= 10000) return IsZh ? (v / 1000L / 10.0).ToString("0.#") + "万" : (v / 100L / 10.0).ToString("0.#") + "K";
            return v.ToString();
        }

        /// <summary>
        /// 格子上的「小数量标注」专用：一万以内是纯数字；
        /// 中文 W（万）/ 亿，英文 K / M。
        /// </summary>
        public static string Compact(long v)
        {
            if (v < 0) v = 0;
            // Counts below 10,000 are shown in full. In English, 1,000 to 9,999 therefore never
            // gets a K.
            if (v < 10000) return v.ToString();
            if (IsZh)
            {
                if (v >= 100000000) return Trim(v / 100000000.0) + "亿";
                return Trim(v / 10000.0) + "W";
            }
            if (v >= 1000000) return Trim(v / 1000000.0) + "M";
            // Example: 123,456 gives 123.456, and Trim makes that 123K. 45,678 gives 45.7K,
            // because "0.#" rounds.
            return Trim(v / 1000.0) + "K";                    // ≥100K 取整
        }

        /// <summary>紧凑格式取数：≥100 取整，否则 1 位小数。</summary>
        private static string Trim(double d)
        {
            // Values of 100 or more are truncated by the cast, and smaller ones are rounded by
            // "0.#". The invariant culture keeps the dot as the decimal separator.
            return d >= 100 ? ((long)d).ToString(CultureInfo.InvariantCulture)
                            : d.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>精确千分位（给需要看准确数的地方）。</summary>
        public static string Exact(long v)
        {
            // "N0" uses the current culture's group separator and no decimals.
            return v.ToString("N0");
        }

        /// <summary>
        /// Values outside the listed EItemType members return the unknown label.
        /// </summary>
        public static string CategoryName(int type)
        {
            switch (type)
            {
                case (int)EItemType.Resource: return T("资源", "Resource");
                case (int)EItemType.Material: return T("材料", "Material");
                case (int)EItemType.Component: return T("组件", "Component");
                case (int)EItemType.Product: return T("成品", "Product");
                case (int)EItemType.Logistics: return T("物流", "Logistics");
                case (int)EItemType.Production: return T("生产", "Production");
                case (int)EItemType.Decoration: return T("装饰", "Decoration");
                case (int)EItemType.Turret: return T("炮塔", "Turret");
                case (int)EItemType.Defense: return T("防御", "Defense");
                case (int)EItemType.DarkFog: return T("黑雾", "Dark Fog");
                case (int)EItemType.Matrix: return T("矩阵", "Matrix");
                default: return T("未知", "Unknown");
            }
        }

        /// <summary>筛选条里用的简称。</summary>
        public static string ShortCategoryName(int type)
        {
            switch (type)
            {
                case (int)EItemType.Resource: return T("资源", "Res");
                case (int)EItemType.Material: return T("材料", "Mat");
                case (int)EItemType.Component: return T("组件", "Comp");
                case (int)EItemType.Product: return T("成品", "Prod");
                case (int)EItemType.Logistics: return T("物流", "Logi");
                case (int)EItemType.Production: return T("生产", "Build");
                case (int)EItemType.Decoration: return T("装饰", "Deco");
                case (int)EItemType.Turret: return T("炮塔", "Turret");
                case (int)EItemType.Defense: return T("防御", "Def");
                case (int)EItemType.DarkFog: return T("黑雾", "DF");
                case (int)EItemType.Matrix: return T("矩阵", "Matrix");
                default: return T("未知", "?");
            }
        }
    }
}

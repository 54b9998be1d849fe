/*
 * Provides prefixed Unity logging, ConfigNode value readers and writers, and formatting of numbers
 * for display. The CfgUtil readers and writers use the invariant culture, so save files read the
 * same on any system locale. Each reader returns a default when its key is missing or does not
 * parse. The Fmt methods scale values to a unit suffix, and Duration splits seconds using Kerbin
 * or Earth day and year lengths.
 */
using System.Globalization;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>Namespaced logging.</summary>
    public static class AICorpLog
    {
        /// <summary>
        /// Every message gets this prefix, so the mod's lines can be filtered in the Unity log.
        /// </summary>
        const string Prefix = "[AICorp] ";
        public static void Info(string msg) { Debug.Log(Prefix + msg); }
        public static void Warn(string msg) { Debug.LogWarning(Prefix + msg); }
        public static void Error(string msg) { Debug.LogError(Prefix + msg); }
        public static void Exception(string context, System.Exception e) { Debug.LogError(Prefix + context + ": " + e); }
    }

    /// <summary>
    /// ConfigNode persistence helpers.
    /// </summary>
    public static class CfgUtil
    {
        /// <summary>
        /// Returns the default only when the key is absent. A stored empty string comes back as "".
        /// </summary>
        public static string S(ConfigNode n, string key, string def = "") { string v = n.GetValue(key); return v ?? def; }
        /// <summary>
        /// NumberStyles.Float accepts exponents, so round-trip strings such as "1E+15" written by
        /// Set parse back.
        /// </summary>
        public static double D(ConfigNode n, string key, double def = 0) { string v = n.GetValue(key); double r; return v != null && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : def; }
        public static int I(ConfigNode n, string key, int def = 0) { string v = n.GetValue(key); int r; return v != null && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : def; }
        public static uint U(ConfigNode n, string key, uint def = 0) { string v = n.GetValue(key); uint r; return v != null && uint.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : def; }
        public static bool B(ConfigNode n, string key, bool def = false) { string v = n.GetValue(key); bool r; return v != null && bool.TryParse(v, out r) ? r : def; }
        /// <summary>
        /// Enum names are matched ignoring case. A missing or unknown value returns def.
        /// </summary>
        public static T E<T>(ConfigNode n, string key, T def) where T : struct { string v = n.GetValue(key); T r; return v != null && System.Enum.TryParse(v, true, out r) ? r : def; }

        /// <summary>
        /// A null string is written as "". On reload, S then returns "" rather than its default.
        /// </summary>
        public static void Set(ConfigNode n, string key, string v) { n.AddValue(key, v ?? ""); }
        /// <summary>
        /// The "R" format writes a string that parses back to exactly the same double.
        /// </summary>
        public static void Set(ConfigNode n, string key, double v) { n.AddValue(key, v.ToString("R", CultureInfo.InvariantCulture)); }
        public static void Set(ConfigNode n, string key, int v) { n.AddValue(key, v.ToString(CultureInfo.InvariantCulture)); }
        public static void Set(ConfigNode n, string key, uint v) { n.AddValue(key, v.ToString(CultureInfo.InvariantCulture)); }
        public static void Set(ConfigNode n, string key, bool v) { n.AddValue(key, v ? "True" : "False"); }
    }

    public static class Fmt
    {
        /// <summary>
        /// The largest threshold that fits wins, for example 1,500,000 gives "1.5 Mm". Negative
        /// values fall through to plain metres.
        /// </summary>
        public static string Distance(double metres)
        {
            if (double.IsInfinity(metres) || double.IsNaN(metres)) return "∞";
            if (metres >= 1e9) return (metres / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + " Gm";
            if (metres >= 1e6) return (metres / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + " Mm";
            if (metres >= 1000) return (metres / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " km";
            return metres.ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        public static string VramGB(double gb)
        {
            // For example, 2048 gives "2 TB".
            if (gb >= 1024) return (gb / 1024).ToString("0.##", CultureInfo.InvariantCulture) + " TB";
            return gb.ToString("0.#", CultureInfo.InvariantCulture) + " GB";
        }

        public static string TFlops(double tflops)
        {
            if (tflops >= 1000) return (tflops / 1000).ToString("0.##", CultureInfo.InvariantCulture) + " PFLOPS";
            return tflops.ToString("0.#", CultureInfo.InvariantCulture) + " TFLOPS";
        }

        public static string Watts(double watts)
        {
            if (watts >= 1e6) return (watts / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + " MW";
            if (watts >= 1000) return (watts / 1000).ToString("0.##", CultureInfo.InvariantCulture) + " kW";
            return watts.ToString("0", CultureInfo.InvariantCulture) + " W";
        }

        public static string Num(double v, string format = "0.##") { return v.ToString(format, CultureInfo.InvariantCulture); }

        public static string Date(double ut) { return KSPUtil.PrintDate(ut, true, false); }

        /// <summary>
        /// The unit is chosen by absolute value but the sign is kept, so -2500 gives "-2.5K".
        /// </summary>
        public static string Count(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "∞";
            double a = System.Math.Abs(v);
            if (a >= 1e15) return (v / 1e15).ToString("0.##", CultureInfo.InvariantCulture) + "Q";
            if (a >= 1e12) return (v / 1e12).ToString("0.##", CultureInfo.InvariantCulture) + "T";
            if (a >= 1e9) return (v / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + "B";
            if (a >= 1e6) return (v / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + "M";
            if (a >= 1e3) return (v / 1e3).ToString("0.##", CultureInfo.InvariantCulture) + "K";
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the two largest non-zero units are shown. Under Kerbin time, 100000 s gives 4 days
        /// (86400), which leaves 13600, then 3 h, for "4d 3h".
        /// </summary>
        public static string Duration(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds > 1e15) return "∞";
            if (seconds < 0) seconds = 0;
            // These use 6-hour days and 426-day years under Kerbin time, and 24-hour days and
            // 365-day years otherwise.
            double day = GameSettings.KERBIN_TIME ? 6 * 3600.0 : 86400;
            double year = GameSettings.KERBIN_TIME ? 426 * day : 365 * 86400.0;
            long y = (long)(seconds / year); seconds -= y * year;
            long d = (long)(seconds / day); seconds -= d * day;
            long h = (long)(seconds / 3600); seconds -= h * 3600;
            long m = (long)(seconds / 60); seconds -= m * 60;
            if (y > 0) return y + "y " + d + "d";
            if (d > 0) return d + "d " + h + "h";
            if (h > 0) return h + "h " + m + "m";
            if (m > 0) return m + "m " + ((long)seconds) + "s";
            return ((long)seconds) + "s";
        }

        /// <summary>
        /// Zero or negative kelvin shows "-". For example, 300 K gives 26.85, shown as "27 °C".
        /// </summary>
        public static string TempC(double kelvin) { return kelvin <= 0 ? "-" : (kelvin - 273.15).ToString("0", CultureInfo.InvariantCulture) + " °C"; }
        /// <summary>
        /// Takes a fraction, for example 0.1234 gives "12.3%".
        /// </summary>
        public static string Pct(double fraction, string format = "0.#") { return (fraction * 100).ToString(format, CultureInfo.InvariantCulture) + "%"; }
    }
}

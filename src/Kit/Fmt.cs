using System;
using System.Globalization;

namespace LanmeLio.Kit
{
    // Numbers as the cards show them. Sizes are decimal, the way drives are sold: 1 GB is
    // 1,000,000,000 bytes.
    internal static class Fmt
    {
        private static readonly string[] units = { "KB", "MB", "GB", "TB", "PB" };

        public static string Bytes(long bytes)
        {
            if (Math.Abs(bytes) < 1000) return N(bytes, 0) + " bytes";
            double v = bytes;
            int u = -1;
            // Rounded before the unit is chosen, so 999,960 bytes reads 1.0 MB, not 1,000.0 KB.
            while (Math.Abs(Math.Round(v, 1)) >= 1000 && u < units.Length - 1) { v /= 1000; u++; }
            return N(v, 1) + " " + units[u];
        }

        public static string N(double value, int decimals)
        {
            return value.ToString("N" + Math.Max(0, decimals), CultureInfo.InvariantCulture);
        }

        public static string Percent(double fraction, int decimals)
        {
            return N(fraction * 100, decimals) + "%";
        }

        public static string Plural(long count, string one, string many)
        {
            return N(count, 0) + " " + (count == 1 ? one : many);
        }
    }
}

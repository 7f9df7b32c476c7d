/*
 * Looks up a theoretical per-piece weight for a fastener from its type, size and length. Each bolt
 * or anchor table maps a size string to weights keyed by length. GetWeight normalizes the size and
 * picks the table by type. For the length-keyed kinds it snaps the requested length to the closest
 * listed one through Nearest. The nut and washer tables are keyed by size only, so length plays no
 * part for them. An unknown type or size gives null, not an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelsaTro.AppCore {
    /// <summary>
    /// 标准件理论重量查表（返回单位 kg）。范围：GB/T 5782 六角螺栓、膨胀锚栓、
    /// 化学锚栓、GB/T 41-2016 六角螺母、GB/T 97.1-2002 平垫。
    /// 未列入的规格返回 null。
    /// type: bolt | nut | washer | expansion | chemical；spec: M8 等；length: mm。
    /// </summary>
    public static class FastenerTable {
        /// <summary>
        /// Size → (length in mm → weight). GetWeight divides these values by 1000, unlike the two
        /// anchor tables, so they are stored on a thousand-piece scale.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, double>> HexBolt =
            new Dictionary<string, Dictionary<int, double>>() {
                { "M8",  new Dictionary<int, double> { {80, 29.8}, {100, 36.3}, {120, 42.8} } },
                { "M10", new Dictionary<int, double> { {80, 49.3}, {100, 58.5}, {120, 67.7}, {140, 76.9} } },
                { "M12", new Dictionary<int, double> { {80, 71.2}, {100, 82.6}, {120, 94.0}, {130, 99.7}, {140, 105.4}, {160, 116.8} } },
                { "M16", new Dictionary<int, double> { {100, 152.3}, {120, 170.5}, {140, 188.7}, {170, 216.0}, {180, 225.1} } },
                { "M20", new Dictionary<int, double> { {130, 265.7}, {150, 290.2}, {180, 327.0}, {200, 351.5}, {240, 400.5} } },
                { "M24", new Dictionary<int, double> { {180, 459.2}, {200, 490.5}, {210, 506.2}, {250, 577.0} } },
                { "M30", new Dictionary<int, double> { {130, 782.3}, {170, 950.7}, {250, 1371.5} } },
            };

        /// <summary>
        /// GetWeight returns these values as stored, with no division, so they are already per
        /// piece.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, double>> ExpansionAnchor =
            new Dictionary<string, Dictionary<int, double>>() {
                { "M8",  new Dictionary<int, double> { {80, 0.03}, {100, 0.04} } },
                { "M10", new Dictionary<int, double> { {80, 0.06}, {100, 0.07}, {120, 0.08} } },
                { "M12", new Dictionary<int, double> { {100, 0.09}, {120, 0.10}, {135, 0.11}, {150, 0.12} } },
                { "M16", new Dictionary<int, double> { {120, 0.17}, {140, 0.19}, {150, 0.20}, {180, 0.23} } },
                { "M20", new Dictionary<int, double> { {160, 0.34}, {180, 0.37}, {200, 0.40}, {240, 0.46} } },
                { "M24", new Dictionary<int, double> { {180, 0.58}, {200, 0.63}, {250, 0.75} } },
            };

        /// <summary>
        /// Same shape and scale as the expansion table, and also returned without division.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, double>> ChemicalAnchor =
            new Dictionary<string, Dictionary<int, double>>() {
                { "M8",  new Dictionary<int, double> { {110, 0.05}, {150, 0.07} } },
                { "M10", new Dictionary<int, double> { {130, 0.08}, {160, 0.10} } },
                { "M12", new Dictionary<int, double> { {160, 0.12}, {190, 0.14} } },
                { "M16", new Dictionary<int, double> { {190, 0.25}, {240, 0.30}, {250, 0.31} } },
                { "M20", new Dictionary<int, double> { {240, 0.50}, {260, 0.53}, {300, 0.60} } },
                { "M24", new Dictionary<int, double> { {280, 0.78}, {300, 0.82}, {350, 0.93} } },
            };

        // GB/T 41-2016 六角螺母（kg/千件）
        private static readonly Dictionary<string, double> Nut = new Dictionary<string, double> {
            { "M8", 4.89 }, { "M10", 9.72 }, { "M12", 14.13 }, { "M16", 25.95 }, { "M20", 46.37 }, { "M24", 78.45 }, { "M30", 148.3 }
        };

        // GB/T 97.1-2002 平垫（kg/千件）
        private static readonly Dictionary<string, double> Washer = new Dictionary<string, double> {
            { "M8", 1.13 }, { "M10", 1.87 }, { "M12", 2.52 }, { "M16", 5.14 }, { "M20", 9.16 }, { "M24", 15.30 }, { "M30", 27.20 }
        };

        // 取最接近的长度（距离并列时取较小长度）
        private static int Nearest(Dictionary<int, double> byLen, int length) {
            // Sorting fixes the scan order, so that ties resolve toward the shorter length. The
            // map must be non-empty, or ks[0] throws.
            var ks = byLen.Keys.OrderBy(x => x).ToList();
            int best = ks[0];
            foreach (int k in ks) {
                // Because the test is a strict <, a later key at equal distance never replaces an
                // earlier, shorter one. For an M12 bolt at 125, the distances are 45, 25, 5, then
                // 5 for 130, so 120 stays. Lengths outside the range clamp to an end: an M8 bolt
                // at 200 gives 120.
                if (Math.Abs(k - length) < Math.Abs(best - length)) best = k;
            }
            return best;
        }

        /// <summary>
        /// type must match exactly in lowercase, with no trimming or case folding. A null type
        /// falls to default.
        /// </summary>
        public static double? GetWeight(string type, string spec, int length) {
            if (string.IsNullOrEmpty(spec)) return null;
            // The size is upper-cased and trimmed, so " m12 " matches the "M12" keys. The null or
            // empty check must run before this line.
            spec = spec.ToUpperInvariant().Trim();
            switch (type) {
                case "bolt":
                    if (!HexBolt.TryGetValue(spec, out var b)) return null;
                    // For an M12 bolt at 125, the length snaps to 120, giving 94.0 / 1000 = 0.094.
                    return HexBolt[spec][Nearest(b, length)] / 1000.0;
                case "expansion":
                    if (!ExpansionAnchor.TryGetValue(spec, out var e)) return null;
                    return ExpansionAnchor[spec][Nearest(e, length)];
                case "chemical":
                    if (!ChemicalAnchor.TryGetValue(spec, out var c)) return null;
                    return ChemicalAnchor[spec][Nearest(c, length)];
                case "nut":
                    // Scales the per-thousand figure to one piece, e.g. an M12 nut gives 14.13 /
                    // 1000 = 0.01413.
                    return Nut.TryGetValue(spec, out var nv) ? (double?)(nv / 1000.0) : null;
                case "washer":
                    return Washer.TryGetValue(spec, out var wv) ? (double?)(wv / 1000.0) : null;
                default:
                    return null;
            }
        }
    }
}

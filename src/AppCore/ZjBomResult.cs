/*
 * Plain data holders for a BOM expansion. A result carries model, family, tokens and components,
 * and each component has quantity, unit, formula and an optional fixed total.
 */
using System.Collections.Generic;

namespace TelsaTro.AppCore {
    // BOM 展开的「构件」数据类型——纯数据容器，无行为。
    public class ZjComponent {
        public string Name = "", Spec = "", Mat = "";
        public double? Qty = 1;
        public string Unit = "", Formula = "";
        public double? FixedTotal = null;
    }

    public class ZjBomResult {
        public string Model = "", Family = "";
        public List<string> Tokens = new List<string>();
        public List<ZjComponent> Components = new List<ZjComponent>();
    }
}

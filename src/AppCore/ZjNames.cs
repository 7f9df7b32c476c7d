/*
 * Maps pipe support and hanger drawing family codes to Chinese names, a category letter and a load
 * grade, using static tables that are built once and only read afterwards. FamilyName and
 * Supported look up the whole code case-insensitively, CategoryOf looks up only the code's first
 * character, and LoadGradeOf scans a token list without using either table.
 */
using System;
using System.Collections.Generic;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// 支吊架图号 → 中文名称、类别与载荷等级查询。
    /// </summary>
    public static class ZjNames
    {
        public const string StdName = "HG/T 21629-2021";

        /// <summary>
        /// Keys are whole family codes matched without regard to case, so "g13" and "G13" give the
        /// same name; several codes share one name, such as F3 and F6.
        /// </summary>
        private static readonly Dictionary<string, string> FamName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"G13","混凝土上生根L形/倒L形架"},{"G14","混凝土上生根门形/倒门形架"},{"G12","混凝土上生根的三角架"},
            {"G15","混凝土上生根的水平T形架"},{"G2","混凝土锚板(膨胀螺栓)"},{"G3","混凝土锚板(化学螺栓)"},
            {"G1","地面锚板"},{"G6","地面上生根的门形架"},{"G7","管道支腿"},{"G8","混凝土上生根的悬臂架"},
            {"G11","混凝土上生根的悬臂架"},{"D3","侧焊悬臂架"},{"D4","悬臂架(梁上生根)"},{"D6","侧焊三角架"},
            {"D9","半门形/倒半门形架(角钢和槽钢)"},{"D10","辅助梁"},{"D15","水平T形架"},{"D16","水平门形/井形架"},
            {"D17","并排双三角架"},{"D19","双槽钢三角架"},{"D1","筋板通用图"},{"E4","结构型导向/限位架"},
            {"E6","竖管耳轴的导向/限位架"},{"E7","结构型导向/限位架(板)"},{"E9","不保温管管夹型导向架"},
            {"E10","保温/保冷立管承重/导向架"},{"E12","主管的四方向导向架"},{"F1","耳轴补强板"},
            {"F4","直弯头的水平耳轴"},{"F2","水平管的竖直耳轴"},{"F3","立管的耳轴"},{"F6","立管的耳轴"},
            {"F7","立管的耳轴(带管托)"},{"F10","耳板式耳轴"},{"F11","立管的L形耳轴"},{"F17","立管用耳座"},
            {"F18","虾米弯支座"},{"F19","斜管的竖直耳轴"},{"F20","小管径三通/弯头用支座"},{"J1","焊接式管托"},
            {"J3","大管焊接式管托"},{"J4","大管管夹式管托"},{"J8","四向管夹式管托"},{"J13","带垫板的焊接式管托"},
            {"K1","不保温管限位架"},{"K2","绝热管限位架"},{"K3","大管限位架"},{"L1","保冷管托"},
            {"L2","保冷管托"},{"L3","保冷管托"},{"L7","保冷立管导向架"},{"L13","耳轴管保冷管托"},
            {"L14","耳轴管保冷块"},{"L20","多向保冷管托"},{"L22","立管用保冷耳座"},{"MJ1","管夹式管托(非金属管)"},
            {"MJ2","大管管夹式管托(非金属管)"},{"MK2","管托式限位架(非金属管)"},{"N1","设备生根支耳"},
            {"N3","设备上生根的单三角架"},{"N4","设备上生根的双三角架"},{"N5","设备上生根的T形架"},
            {"N6","设备上生根的等高门形架"},{"N7","设备生根支座"},{"N8","设备预焊件用连接板和螺栓"},
            {"Q3","设备生根三角架"},{"R1","管夹型刚性拉撑杆"},{"SPSP","特殊滑板"},{"U4","角钢和U形螺栓托吊架"},
            {"Y2","弧形垫板"},{"C2","单吊耳式可变弹簧吊架"},{"C5","下调节式可变弹簧吊架"},{"C6","可变弹簧支架"},
            {"C7","双吊杆式可变弹簧吊架"},{"P1","PTFE滑板"},{"P2","尺寸可变的PTFE滑板"},{"T2","全管夹式高温隔热管托"},
            {"B1","单吊耳/双吊耳式吊杆组"},{"D11","水平门形架"},{"E11","限位架"},{"F8","耳轴"},{"F13","耳轴"},
            {"G5","混凝土上生根门形架"},{"G9","罐的支架"},{"G10","软管站用支架"},{"G16","混凝土上生根水平门形架"},
            {"G17","混凝土上生根水平门形架"},{"H1","可调支架"},{"H2","短可调支架"},{"H3","大管用可调支架"},
            {"U1","U形螺栓"},{"U2","U形螺栓"},{"Q1","设备生根悬臂架"},{"Q5","大管管托上支撑小管"},{"Q6","大管管托上支撑小管"},
            {"Q7","大管管托上支撑小管"},{"Q2","设备生根悬臂架"},{"L5","保冷管托"},{"L6","保冷管托"},{"L7b","保冷导向架"},
            {"L10","保冷管托"},{"A1","U形螺栓"},{"C12","恒力吊架"},{"C13","恒力吊架"},{"D2","端焊悬臂架"},
            {"D5","端焊三角架"},{"D7","L形/倒L形架"},{"D8","焊三角架"},{"D18","双角钢/槽钢悬臂架"},{"D20","槽钢与H型钢组合门形架"},
            {"G4","门形架"},{"D12","T形/倒T形架"},{"D13","门形/倒门形架"},{"D14","半门形/倒半门形架(H型钢)"},
            {"E1","不保温管导向架"},{"E3","压扣型导向架"},{"E5","弹簧支架导向限位架"},{"E8","耳轴的压扣型导向限位架"},
            {"E2","管托的导向架"},{"F5","水平弯头的水平耳轴"},{"F12","立管的双L形耳轴"},{"J2","管夹式管托"},
            {"J14","100长管夹式管托"},{"J5","多向管夹式管托"},{"J6","多向管夹式管托"},{"J7","多向管夹式管托"},
            {"J15","立管焊接式管托"},{"J16","立管焊接式管托"},{"T1","双管夹式高温隔热管托"},{"T4","高温隔热限位管托"},
            {"Y1","不锈钢裸管垫板"},{"Y4","格栅板夹板"},
            // HG/T21629-2021 附录A 吊架
            {"A2","标准型2螺栓管夹"},{"A3","重载型2螺栓管夹"},{"A4","法兰用U形管夹"},{"A5","减振用U形管夹"},
            {"A6","可调节的U形管夹"},{"A7","标准型3螺栓管夹"},{"A8","重载型3螺栓管夹"},{"A9","标准型铬钼钢3螺栓管夹"},
            {"A10","重载型铬钼钢3螺栓管夹"},{"A11","单孔吊板"},{"A12","双孔吊板"},{"A14","U形吊耳"},
            {"A15","花篮螺母"},{"A16","U形螺母"},{"A17","单孔吊板(带垫板)"},{"A18","横担"},
            {"A19","吊环螺母"},{"A20","不保温立管用3螺栓管夹"},{"A21","防振型4螺栓管夹"},{"A27","吊杆连接螺母"},
            {"A30","单孔U形吊耳"},
            {"N2","设备上生根的双悬臂架"},
            {"T3","大管焊接式高温隔热管托"},{"T7","标准型高温隔热吊架组件"},{"T8","重载型高温隔热吊架组件"},
            {"T19","立管用高温隔热耳座"},{"T20","高温隔热管托"},{"Y3","法兰支架"},
        };

        /// <summary>
        /// CategoryOf passes only a single character, so only the single-letter keys are ever
        /// matched through it.
        /// </summary>
        private static readonly Dictionary<string, string> Cat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"G","G"},{"D","D"},{"E","E"},{"F","F"},{"J","J"},{"C","C"},{"K","K"},{"L","L"},{"M","M"},{"R","R"},
            {"T","T"},{"P","P"},{"S","S"},{"U","U"},{"B","B"},{"N","N"},{"Q","Q"},{"Y","Y"},
            {"N2","设备上生根的双悬臂架"},{"T3","大管焊接式高温隔热管托"},{"T7","标准型高温隔热吊架组件"},
            {"T8","重载型高温隔热吊架组件"},{"T19","立管用高温隔热耳座"},{"T20","高温隔热管托"},{"Y3","法兰支架"},
        };

        /// <summary>
        /// Null, empty or unlisted codes return null instead of throwing.
        /// </summary>
        public static string FamilyName(string family)
        {
            if (string.IsNullOrEmpty(family)) return null;
            string n;
            return FamName.TryGetValue(family, out n) ? n : null;
        }

        /// <summary>
        /// True exactly when FamilyName finds a name.
        /// </summary>
        public static bool Supported(string family) { return FamilyName(family) != null; }

        public static string CategoryOf(string family)
        {
            // Empty input defaults to G, the same result as an unknown first letter.
            if (string.IsNullOrEmpty(family)) return "G";
            string c;
            // "mj1" yields M and "N2" yields N; first letters with no entry, such as A or H, fall
            // back to G.
            return Cat.TryGetValue(family.Substring(0, 1), out c) ? c : "G";
        }

        /// <summary>载荷等级：tokens 中首个 A1/B1/C1 即为等级；无则回退 C1。</summary>
        public static string LoadGradeOf(List<string> tokens)
        {
            if (tokens != null)
            {
                foreach (string t in tokens)
                {
                    // Null tokens count as empty, and trimming plus upper-casing make " b1 "
                    // match, so ["G13","b1","A1"] returns B1.
                    string v = (t ?? "").Trim().ToUpperInvariant();
                    if (v == "A1" || v == "B1" || v == "C1") return v; // 首个明示等级优先
                }
            }
            return "C1";
        }
    }
}

/*
 * Declares the class's fixed lookup data as static readonly fields: section specs with
 * kilogram-per-metre figures keyed by letter codes or "g|g2" strings, anchor rows, tables keyed by
 * an integer size that carry plate, bolt and weight figures, ascending threshold arrays, and three
 * regular expressions. Each field is built once, when the class's static fields initialise, and is
 * then shared by all callers in the process. The readonly modifier fixes only the field
 * references. The dictionaries, lists and arrays themselves stay writable, so an edit made through
 * any of them is seen by every later lookup. String keys compare case-sensitively, except in
 * A18Table, which passes StringComparer.OrdinalIgnoreCase.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelsaTro.AppCore
{
    public static partial class ZjBomCore
    {
        #region 子构件表

        // ── 子构件普通型 g=字母码 ──
        public static readonly Dictionary<string, SubG> SubGTable = new Dictionary<string, SubG>
        {
            { "A", new SubG { Spec="Z50x6",   Kgm=4.47,  Anchor="M8x80"   } },
            { "B", new SubG { Spec="Z75x7",   Kgm=7.98,  Anchor="M12x120" } },
            { "C", new SubG { Spec="Z100x10", Kgm=15.12, Anchor="M16x140" } },
            { "D", new SubG { Spec="[16a",    Kgm=17.23, Anchor="M20x180" } }
        };

        // ── 子构件强化型 SubI key = g|g2 ──
        public static readonly Dictionary<string, SubI> SubITable = new Dictionary<string, SubI>
        {
            // 构件9
            { "D9|A", Si("L50x6",       4.46) },
            { "D9|B", Si("L75x7",       7.98) },
            { "D9|C", Si("L100x10",    15.12) },
            { "D9|D", Si("[14a",       14.5)  },
            { "D9|E", Si("[20a",       22.6)  },
            // 构件11：2个普通型子构造
            { "D11|1", Si("H150x150x7x10",31.1) },
            { "D11|2", Si("H150x150x7x10",31.1) },
            // 构件3 A型
            { "D3|A", Si("Z50x6",   4.47) },
            { "D3|B", Si("Z75x7",   7.98) },
            { "D3|C", Si("Z100x10",15.12) },
            { "D3|D", Si("[12.6",  12.3) },
            { "D3|E", Si("[16a",   17.2) },
            { "D3|F", Si("[20a",   22.6) },
            { "D3|G", Si("[25a",   27.4) },
            // 构件6 A型
            { "D6|1", SiAb("[12.6",12.3,"[10", 10d) },
            { "D6|2", SiAb("[16a", 17.2,"[12.6",12.3)},
            { "D6|3", SiAb("[20a", 22.6,"[14a", 14.5)},
            { "D6|4", SiAb("[25a", 27.4,"[20a", 22.6)},
            // 构件18 A/B/C/D 型
            { "D18|A", SiAb("L50x6",  4.47, "□70x30x10",12.6) },
            { "D18|B", SiAb("L75x8",  9.03, "□70x50x10",15.7) },
            { "D18|C", SiAb("L100x10",15.12,"□70x50x10",15.7) },
            { "D18|D", SiAb("[12.6",  12.3, "□100x70x10",23.5) },
            { "D18|E", SiAb("[16a",   17.2, "□100x100x10",28.3) },
            // 构件20 A/B/C/D 型
            { "D20|A", SiAb("H100x100x6x8",  16.9,"[5",  5.44)  },
            { "D20|B", SiAb("H150x150x7x10", 31.1,"[10", 10d)   },
            { "D20|C", SiAb("H200x200x8x12", 49.9,"[12.6",12.3) },
            { "D20|D", SiAb("H250x250x9x14", 71.8,"[20a", 22.6) },
            // G4 系列
            { "G4|A", Si("L50x6",    4.47) },
            { "G4|B", Si("L75x7",    7.98) },
            { "G4|C", Si("L100x10", 15.12) },
            { "G4|D", Si("H100x100x6x8",16.9) },
            { "G4|E", Si("H150x150x7x10",31.1) },
            { "G4|F", Si("H200x200x8x12",49.9) },
            { "G4|G", Si("H250x250x9x14",71.8) },
            // G9 系列
            { "G9|A", Si("L50x6",    4.47) },
            { "G9|B", Si("L75x7",    7.98) },
            { "G9|C", Si("L100x10", 15.12) },
            { "G9|D", Si("H100x100x6x8",16.9) },
            { "G9|E", Si("H150x150x7x10",31.1) },
            { "G9|F", Si("H200x200x8x12",49.9) },
            // G16 系列
            { "G16|A", Si("L50x6",    4.47) },
            { "G16|B", Si("L75x7",    7.98) },
            { "G16|C", Si("L100x10", 15.12) },
            { "G16|D", Si("[16a",    17.2) },
            // N1 系列
            { "N1|A", Si("L50x6",    4.47) },
            { "N1|B", Si("L75x7",    7.98) },
            { "N1|C", Si("L100x10", 15.12) },
            // 构件5 Q5 系列（含 t1 型）
            { "Q5|A", Si("L50x6",    4.47) },
            { "Q5|B", Si("L75x7",    7.98) },
            { "Q5|C", Si("L100x10", 15.12) },
            { "Q5|D", Si("[12.6",   12.3) },
            { "Q5|E", Si("[16a",    17.2) },
            { "Q5|F", Si("H125x125x6.5x9",23.6) },
            // 构件6 Q6 系列
            { "Q6|A", Si("L50x6",    4.47) },
            { "Q6|B", Si("L75x7",    7.98) },
            { "Q6|C", Si("L100x10", 15.12) },
            { "Q6|D", Si("[16a",    17.2) },
            { "Q6|E", Si("H125x125x6.5x9",23.6) },
            { "Q6|F", Si("H150x150x7x10", 31.1) },
            // 构件7 N7 系列
            { "N7|A", Si("L50x6",    4.47) },
            { "N7|B", Si("L75x7",    7.98) },
            { "N7|C", Si("L100x10", 15.12) },
            { "N7|D", Si("H100x100x6x8",16.9) },
            { "N7|E", Si("H150x150x7x10",31.1) },
            { "N7|F", Si("H200x200x8x12",49.9) },
            { "N7|G", Si("H250x250x9x14",71.8) },
            // 构件7 G7 系列
            { "G7|A", Si("L50x6",    4.47) },
            { "G7|B", Si("L75x7",    7.98) },
            { "G7|C", Si("L100x10", 15.12) },
            { "G7|D", Si("L125x10", 19.1) },
            // 构件10 G10 系列
            { "G10|1", Si("L50x6",  4.47) },
            { "G10|2", Si("L75x7",  7.98) },
            // 构件10 D10 系列
            { "D10|A1", Si("Z50x6",  4.46) },
            { "D10|A2", Si("Z75x7",  7.98) },
            { "D10|A3", Si("Z100x10",15.12) },
            { "D10|A4", Si("Z125x10",19.1) },
            { "D10|C1", Si("[10",    10d) },
            { "D10|C2", Si("[12.6",  12.3) },
            { "D10|C3", Si("[14a",   14.5) },
            { "D10|C4", Si("[20a",   22.6) },
            { "D10|H1", Si("H148x100x6x9",  20.7) },
            { "D10|H2", Si("H194x150x6x9",  29.9) },
            { "D10|H3", Si("H244x175x7x11", 43.6) },
            { "D10|H4", Si("H294x200x8x12", 55.8) },
            // 构件16 D16 系列
            { "D16|A", SiAb("Z75x7",  7.98, null,0d) },
            { "D16|B", SiAb("Z100x10",15.12,null,0d) },
            { "D16|C", SiAb("[14a",   14.5,  null,0d) },
            { "D16|D", SiAb("H150x150x7x10",31.1,"[10",10d) },
            { "D16|E", SiAb("H200x200x8x12",49.9,"[14a",14.5) },
            // 构件17 D17 系列
            { "D17|A", SiAbc("H125x125x6.5x9",23.6, "Z100x10",15.12, "[8",  8.04) },
            { "D17|B", SiAbc("H150x150x7x10", 31.1, "Z125x10",19.1,  "[10",10d) },
            { "D17|C", SiAbc("H200x200x8x12", 49.9, "Z160x12",29.4,  "[14a",14.5) },
            { "D17|D", SiAbc("H250x250x9x14", 71.8, "Z200x14",42.9,  "[20a",22.6) },
            // 构件4 E4 系列
            { "E4|A", Si("[10",   10d) },
            { "E4|B", Si("[14a",  14.5) },
            { "E4|C", Si("[20a",  22.6) },
            { "E4|D", Si("[25a",  27.4) },
            { "E4|E", Si("[28c",  35.8) }
        };

        // ── 子构件强化Ⅱ型 SubNTable key = g|g2 ──
        public static readonly Dictionary<string, SubI> SubNTable = new Dictionary<string, SubI>
        {
            { "N3|A", SiAb("[14a",  14.5,"[10",  10d) },
            { "N3|B", SiAb("[20a",  22.6,"[12.6",12.3)},
            { "N3|C", SiAb("H148x100x6x9",20.7,"H100x100x6x8",16.9) },
            { "N3|D", SiAb("H194x150x6x9",29.9,"H125x125x6.5x9",23.6) },
            { "N3|E", SiAb("H244x175x7x11",43.6,"H150x150x7x10",31.1) },
            { "N3|F", SiAb("H294x200x8x12",55.8,"H200x200x8x12",49.9) },
            { "N4|A", SiAbc("[14a",  14.5,"[10",  10d, "[14a",  14.5) },
            { "N4|B", SiAbc("[20a",  22.6,"[12.6",12.3,"[20a",  22.6) },
            { "N4|C", SiAbc("H148x100x6x9",20.7,"H100x100x6x8",16.9,"H125x125x6.5x9",23.6) },
            { "N4|D", SiAbc("H194x150x6x9",29.9,"H125x125x6.5x9",23.6,"H175x175x7.5x11",40.3) },
            { "N4|E", SiAbc("H244x175x7x11",43.6,"H150x150x7x10",31.1,"H200x200x8x12",49.9) },
            { "N4|F", SiAbc("H294x200x8x12",55.8,"H200x200x8x12",49.9,"H250x250x9x14",71.8) },
            { "N5|A", SiAb("Z50x6",   4.47, null,0d) },
            { "N5|B", SiAb("Z75x7",   7.98, null,0d) },
            { "N5|C", SiAb("Z100x10",15.12, null,0d) },
            { "N5|D", SiAb("H100x100x6x8",16.9, null,0d) },
            { "N5|E", SiAb("H150x150x7x10",31.1,null,0d) },
            { "N5|F", SiAb("H200x200x8x12",49.9,null,0d) },
            { "N5|G", SiAb("H250x250x9x14",71.8,null,0d) },
            { "N6|A", SiAb("Z50x6",   4.47, null,0d) },
            { "N6|B", SiAb("Z75x7",   7.98, null,0d) },
            { "N6|C", SiAb("Z100x10",15.12, null,0d) },
            { "N6|D", SiAb("H100x100x6x8",16.9, null,0d) },
            { "N6|E", SiAb("H150x150x7x10",31.1,null,0d) },
            { "N6|F", SiAb("H200x200x8x12",49.9,null,0d) },
            { "N6|G", SiAb("H250x250x9x14",71.8,null,0d) }
        };

        // ── E6 表 ──
        public static readonly Dictionary<string, E6Item> E6Table = new Dictionary<string, E6Item>
        {
            { "A", new E6Item{ Name="构件A",Spec="50x50x10",   Mat="Q235B",Qty=2d,Weight=0.39, Formula="2x50x50x10x7.85=0.39kg"  } },
            { "B", new E6Item{ Name="构件A",Spec="H100x100x6x8",Mat="Q235B",Qty=2d,Weight=1.69, Formula="2x50/1000x16.9=1.69kg"      } },
            { "C", new E6Item{ Name="构件A",Spec="[14a",       Mat="Q235B",Qty=2d,Weight=2.17, Formula="2x75/1000x14.5=2.17kg"       } },
            { "D", new E6Item{ Name="构件A",Spec="H150x150x7x10",Mat="Q235B",Qty=2d,Weight=6.22,Formula="2x100/1000x31.1=6.22kg"       } }
        };

        #endregion

        #region 锚栓

        /// <summary>
        /// Rows are keyed "A" to "D", the same letters SubGTable uses, and each row agrees with
        /// SubGTable's anchor string for its letter: Anchor plus "x" plus AnchorL gives "M8x80",
        /// "M12x120", "M16x140" and "M20x180". Changing a length or diameter here without the
        /// matching SubGTable entry makes the two disagree. T rises 10, 12, 16, 20 along with the
        /// bolt size. Keys use the default case-sensitive comparer, so "a" is not found. For such a
        /// key the indexer throws KeyNotFoundException, while TryGetValue returns false and leaves
        /// its out value at the default.
        /// </summary>
        public static readonly Dictionary<string, AnchorG> AnchorGTable = new Dictionary<string, AnchorG>
        {
            { "A", new AnchorG{T=10d,Anchor="M8", AnchorL=80, AnchorKg=0.03} },
            { "B", new AnchorG{T=12d,Anchor="M12",AnchorL=120,AnchorKg=0.1}  },
            { "C", new AnchorG{T=16d,Anchor="M16",AnchorL=140,AnchorKg=0.19} },
            { "D", new AnchorG{T=20d,Anchor="M20",AnchorL=180,AnchorKg=0.37} }
        };

        /// <summary>
        /// Has the same four letters, T values and bolt diameters as AnchorGTable. Every AnchorL is
        /// longer, though: 110, 160, 190 and 240, which is 30, 40, 50 and 60 more than the matching
        /// AnchorGTable row. Every AnchorKg is also higher, for example 0.05 against 0.03 for "A"
        /// and 0.5 against 0.37 for "D". These rows therefore do not match the SubGTable anchor
        /// strings. Picking this table instead of AnchorGTable for the same letter changes both the
        /// listed length and the weight.
        /// </summary>
        public static readonly Dictionary<string, AnchorG> AnchorG3Table = new Dictionary<string, AnchorG>
        {
            { "A", new AnchorG{T=10d,Anchor="M8", AnchorL=110,AnchorKg=0.05} },
            { "B", new AnchorG{T=12d,Anchor="M12",AnchorL=160,AnchorKg=0.12} },
            { "C", new AnchorG{T=16d,Anchor="M16",AnchorL=190,AnchorKg=0.25} },
            { "D", new AnchorG{T=20d,Anchor="M20",AnchorL=240,AnchorKg=0.5}  }
        };

        #endregion

        #region 法兰/平台/直梯 公用表

        /// <summary>
        /// Maps 38 integer keys, from 15 to 1800, to a double. From key 350 upward each value
        /// equals the key times 1.016: 350 gives 355.6, 1000 gives 1016 and 1800 gives 1828.8.
        /// Below 350 no single factor holds, since 300 gives 323.9. The keys run 15, 20, 25, 32,
        /// 40, 50, 65, 80, 90, then 100, 125, 150, then steps of 50 up to 1100 and steps of 100 up
        /// to 1800. So 1150 and 60 are absent, and the dictionary does no rounding to a nearby row.
        /// The first number of each TrunnionTable Spec equals the value here for the same key.
        /// </summary>
        public static readonly Dictionary<int, double> OdTable = new Dictionary<int, double>
        {
            {15,21.3},{20,26.9},{25,33.7},{32,42.4},{40,48.3},{50,60.3},{65,76.1},{80,88.9},
            {90,101.6},{100,114.3},{125,141.3},{150,168.3},{200,219.1},{250,273.1},{300,323.9},
            {350,355.6},{400,406.4},{450,457.2},{500,508},{550,558.8},{600,609.6},{650,660.4},
            {700,711.2},{750,762},{800,812.8},{850,863.6},{900,914.4},{950,965.2},{1000,1016},
            {1050,1066.8},{1100,1117.6},{1200,1219.2},{1300,1320.8},{1400,1422.4},{1500,1524},
            {1600,1625.6},{1700,1727.2},{1800,1828.8}
        };

        /// <summary>
        /// Holds 17 of the OdTable keys, each with a Spec string and a Kgm figure. The number
        /// before the "x" in Spec equals OdTable's value for the same key: 100 gives "114.3x6.02"
        /// against 114.3, and 500 gives "508x9.53" against 508. Keys 32, 65, 90, 550 and everything
        /// above 600 are absent, so a size that OdTable accepts can still fail here. Kgm rises with
        /// every key, from 1.27 at 15 to 141.12 at 600. Changing a diameter in either table alone
        /// breaks the agreement between the two.
        /// </summary>
        public static readonly Dictionary<int, Trunnion> TrunnionTable = new Dictionary<int, Trunnion>
        {
            {15,new Trunnion{Spec="21.3x2.77",   Kgm=1.27}},  {20,new Trunnion{Spec="26.9x2.87",   Kgm=1.7}},
            {25,new Trunnion{Spec="33.7x3.38",   Kgm=2.53}},  {40,new Trunnion{Spec="48.3x3.68",   Kgm=4.05}},
            {50,new Trunnion{Spec="60.3x3.91",   Kgm=5.44}},  {80,new Trunnion{Spec="88.9x5.49",   Kgm=11.29}},
            {100,new Trunnion{Spec="114.3x6.02", Kgm=16.07}}, {125,new Trunnion{Spec="141.3x6.55", Kgm=21.77}},
            {150,new Trunnion{Spec="168.3x7.11", Kgm=28.26}}, {200,new Trunnion{Spec="219.1x8.18", Kgm=42.55}},
            {250,new Trunnion{Spec="273.1x9.27", Kgm=60.31}}, {300,new Trunnion{Spec="323.9x9.53", Kgm=73.88}},
            {350,new Trunnion{Spec="355.6x9.53", Kgm=81.33}}, {400,new Trunnion{Spec="406.4x9.53", Kgm=93.27}},
            {450,new Trunnion{Spec="457.2x9.53", Kgm=105.17}},{500,new Trunnion{Spec="508x9.53",   Kgm=117.15}},
            {600,new Trunnion{Spec="609.6x9.53", Kgm=141.12}}
        };

        /// <summary>
        /// A List rather than a dictionary, holding eleven rows whose Up values rise strictly from
        /// 80 to 600. A List keeps the order written, so index 0 holds the smallest Up and the last
        /// index the largest. B is 200 for both 80 and 100, then equals Up plus 100 from 150 onward
        /// (150 gives 250, 600 gives 700). T never decreases along the list: 10, 12, 12, 12, 16,
        /// 16, 20, 20, 20, 25, 25. Each row sits in its own braces, which a collection initializer
        /// reads as one Add call with that row. A row inserted out of Up order would break this
        /// ascending sequence.
        /// </summary>
        public static readonly List<Baseplate> BaseplateTable = new List<ZjBomCore.Baseplate>
        {
            {new Baseplate{Up=80,  B=200, T=10}}, {new Baseplate{Up=100, B=200, T=12}},
            {new Baseplate{Up=150, B=250, T=12}}, {new Baseplate{Up=200, B=300, T=12}},
            {new Baseplate{Up=250, B=350, T=16}}, {new Baseplate{Up=300, B=400, T=16}},
            {new Baseplate{Up=350, B=450, T=20}}, {new Baseplate{Up=400, B=500, T=20}},
            {new Baseplate{Up=450, B=550, T=20}}, {new Baseplate{Up=500, B=600, T=25}},
            {new Baseplate{Up=600, B=700, T=25}}
        };

        // J1: OD → double[5] {pl,pw,pht,bcln,bclg}
        public static readonly Dictionary<int, double[]> J1Table = new Dictionary<int, double[]>
        {
            {50,new double[]{6,6,0,100,0}},    {80,new double[]{8,8,0,125,0}},   {100,new double[]{8,8,0,125,0}},  {150,new double[]{8,8,0,125,0}},
            {200,new double[]{10,8,8,200,30}}, {250,new double[]{10,8,8,200,30}},{300,new double[]{10,10,10,250,30}},
            {350,new double[]{10,10,10,250,35}},{400,new double[]{12,10,10,300,35}},{450,new double[]{12,10,10,350,35}},
            {500,new double[]{12,12,12,350,40}},{550,new double[]{12,12,12,400,40}},{600,new double[]{12,12,12,450,40}}
        };

        // J4 表JY: OD → Baseplate row info (W,T,Kgm,Off,Bolt,Bt)
        public static readonly Dictionary<int, J4Row> J4Table = new Dictionary<int, J4Row>
        {
            {650,new J4Row{W=100,T=20,Kgm=15.7,Off=79.8,Bolt="M30",Bt=20}},
            {700,new J4Row{W=100,T=20,Kgm=15.7,Off=79.8,Bolt="M30",Bt=20}},
            {750,new J4Row{W=100,T=20,Kgm=15.7,Off=79.8,Bolt="M30",Bt=20}},
            {800,new J4Row{W=100,T=20,Kgm=15.7,Off=79.8,Bolt="M30",Bt=20}},
            {850,new J4Row{W=120,T=20,Kgm=18.84,Off=79.8,Bolt="M36",Bt=20}},
            {900,new J4Row{W=120,T=20,Kgm=18.84,Off=79.8,Bolt="M36",Bt=20}},
            {950,new J4Row{W=120,T=20,Kgm=18.84,Off=79.8,Bolt="M36",Bt=20}},
            {1000,new J4Row{W=130,T=20,Kgm=20.41,Off=79.8,Bolt="M42",Bt=20}},
            {1050,new J4Row{W=130,T=20,Kgm=20.41,Off=79.8,Bolt="M42",Bt=20}},
            {1100,new J4Row{W=130,T=20,Kgm=20.41,Off=79.8,Bolt="M42",Bt=20}},
            {1200,new J4Row{W=130,T=20,Kgm=20.41,Off=79.8,Bolt="M42",Bt=20}},
            {1300,new J4Row{W=150,T=25,Kgm=29.44,Off=79.8,Bolt="M48",Bt=25}},
            {1400,new J4Row{W=150,T=25,Kgm=29.44,Off=79.8,Bolt="M48",Bt=25}},
            {1500,new J4Row{W=150,T=25,Kgm=29.44,Off=79.8,Bolt="M48",Bt=25}},
            {1600,new J4Row{W=150,T=25,Kgm=29.44,Off=79.8,Bolt="M48",Bt=25}},
            {1700,new J4Row{W=150,T=25,Kgm=29.44,Off=79.8,Bolt="M48",Bt=25}},
            {1800,new J4Row{W=150,T=25,Kgm=29.44,Off=79.8,Bolt="M48",Bt=25}}
        };

        #endregion

        #region Type3 构件3 JT/JB

        /// <summary>
        /// Keys are two integers joined by "|" with no spaces, and the first is never smaller than
        /// the second, as in "50|40" or "800|400". A lookup must build exactly that string, because
        /// "40|50" or "50 | 40" is a different key and is not found. Fourteen pairs are listed, and
        /// many other combinations, such as "100|100" or "80|50", are absent. With the second part
        /// fixed, the value grows with the first. For a second part of 40, a first part of 40 gives
        /// 22.8, 50 gives 32.1 and 80 gives 49.5.
        /// </summary>
        public static readonly Dictionary<string, double> F3OffTable = new Dictionary<string, double>
        {
            {"15|15",17.2},{"20|20",18.3},{"25|25",20.1},{"40|40",22.8},
            {"50|40",32.1},{"80|40",49.5},
            {"50|50",24.8},{"100|50",60.8},{"150|80",85.5},{"200|100",108.9},
            {"300|150",154.5},{"500|250",235.8},{"600|300",280.2},{"800|400",377.4}
        };

        /// <summary>
        /// Three rows, stored in this order: Up 300 with T 10, Up 600 with T 16, and Up 9999 with T
        /// 20. Both columns rise along the list. The last Up, 9999, lies far above the others, so
        /// any value up to 9999 has a row whose Up is at or above it; a value past 9999 has none.
        /// Because a List keeps insertion order, a row added out of place would break the ascending
        /// Up sequence the rows now follow.
        /// </summary>
        public static readonly List<F3Base> F3BaseTable = new List<F3Base>
        {
            {new F3Base{Up=300,T=10}},{new F3Base{Up=600,T=16}},{new F3Base{Up=9999,T=20}}
        };

        #endregion

        #region Type2 构件2 JM

        /// <summary>
        /// Uses the same "a|b" key format as F3OffTable, with six pairs. The value for "15|15" is
        /// -0.5, so a negative or zero number here is a real entry, not a sign that something is
        /// absent. Only the dictionary lookup itself tells whether a key exists. Values do not grow
        /// with the first number: "50|50" gives 37.6, "80|50" gives 36.2 and "100|50" gives 32.9.
        /// Five of these keys also appear in F3OffTable with different values, for example "25|25"
        /// is 9.1 here against 20.1 there, so the two tables are not interchangeable.
        /// </summary>
        public static readonly Dictionary<string, double> F2OffTable = new Dictionary<string, double>
        {
            {"15|15",-0.5},{"25|25",9.1},{"40|40",26.2},{"50|50",37.6},{"80|50",36.2},{"100|50",32.9}
        };

        /// <summary>
        /// Five case-sensitive codes, "A" to "E". Each has a width B rising 50, 70, 80, 100, 120, a
        /// steel grade string and a bolt string. "A" and "B" share Q235B steel and the same bolt
        /// string. "C" moves to Q345R with 35CrMo. "D" and "E" share 15CrMoR and 35CrMo and differ
        /// only in B. The keys "D" and "E" fall outside what ABCRe matches.
        /// </summary>
        public static readonly Dictionary<string, T2Code> T2CodeTable = new Dictionary<string, ZjBomCore.T2Code>
        {
            {"A",new T2Code{B=50, Steel="Q235B",Bolt="4.8级"}},
            {"B",new T2Code{B=70, Steel="Q235B",Bolt="4.8级"}},
            {"C",new T2Code{B=80, Steel="Q345R",Bolt="35CrMo"}},
            {"D",new T2Code{B=100,Steel="15CrMoR",Bolt="35CrMo"}},
            {"E",new T2Code{B=120,Steel="15CrMoR",Bolt="35CrMo"}}
        };

        #endregion

        #region 二次构件表17

        /// <summary>
        /// Seventeen rows keyed by a group letter and a number: A1 to A6, B1 to B6 and C1 to C5.
        /// Every D array holds seven numbers, and its fifth element is fixed per group: 2 in every
        /// A row, 3 in every B row and 4 in every C row. Cap strings repeat across groups, for
        /// example "40x50x10" in A1 and B1, and "80x110x30" in A6, B6 and C4. MinL does not follow
        /// the row number, since A6 drops back to 150 after A5's 250. Each D array is one shared,
        /// writable instance, so writing into it changes that row for all later readers.
        /// </summary>
        public static readonly Dictionary<string, F17Row> F17Table = new Dictionary<string, ZjBomCore.F17Row>
        {
            // 壁厚6：A型
            {"A1",new F17Row{D=new double[]{270,12,210,8,2,330,8},     Cap="40x50x10",  MinL=150}},
            {"A2",new F17Row{D=new double[]{270,16,210,10,2,330,10},   Cap="40x50x12",  MinL=200}},
            {"A3",new F17Row{D=new double[]{280,20,216,14,2,350,10},   Cap="40x50x16",  MinL=200}},
            {"A4",new F17Row{D=new double[]{290,25,225,20,2,370,16},   Cap="50x70x20",  MinL=250}},
            {"A5",new F17Row{D=new double[]{300,30,300,25,2,380,20},   Cap="60x90x25",  MinL=250}},
            {"A6",new F17Row{D=new double[]{310,40,310,30,2,400,25},   Cap="80x110x30", MinL=150}},
            // 壁厚8：B型
            {"B1",new F17Row{D=new double[]{370,10, 370, 10,3,430,10}, Cap="40x50x10",  MinL=300}},
            {"B2",new F17Row{D=new double[]{370,12, 370, 10,3,430,12}, Cap="40x50x12",  MinL=200}},
            {"B3",new F17Row{D=new double[]{380,20, 380, 14,3,450,10}, Cap="40x50x16",  MinL=200}},
            {"B4",new F17Row{D=new double[]{440,25, 440, 20,3,520,16}, Cap="50x70x20",  MinL=250}},
            {"B5",new F17Row{D=new double[]{500,30, 500, 25,3,580,20}, Cap="60x90x25",  MinL=300}},
            {"B6",new F17Row{D=new double[]{500,40, 500, 30,3,600,25}, Cap="80x110x30", MinL=300}},
            // 壁厚10：C型
            {"C1",new F17Row{D=new double[]{680,20,680, 14,4,750, 16}, Cap="50x50x16",  MinL=400}},
            {"C2",new F17Row{D=new double[]{690,20,690, 20,4,790, 20}, Cap="50x70x20",  MinL=250}},
            {"C3",new F17Row{D=new double[]{700,25,700, 25,4,820, 25}, Cap="60x90x25",  MinL=400}},
            {"C4",new F17Row{D=new double[]{930,40,930, 30,4,920, 25}, Cap="80x110x30", MinL=400}},
            {"C5",new F17Row{D=new double[]{930,30,930, 40,4,1050,30}, Cap="90x150x40", MinL=600}}
        };

        #endregion

        #region Type1 R1 表型钢规格

        /// <summary>
        /// Each value is an object array of three boxed items: a double, a string and a double. The
        /// first item is written with the d suffix (6d, 8d and so on) so that it is boxed as a
        /// double. Unboxing it with (double) then works, whereas a boxed int would make that cast
        /// throw InvalidCastException. Literals such as 2.15 in the third item are already doubles.
        /// Keys are digit strings, so "017" or "17 " do not match "17". Dictionary promises no
        /// enumeration order, so comparing the seven keys as numbers means parsing them first.
        /// </summary>
        public static readonly Dictionary<string, object[]> R1Table = new Dictionary<string, object[]>
        {
            // 表5：enc2(R) → {plateThk, spec, kgm}
            {"17",  new object[]{6d, "32x3",    2.15}},
            {"45",  new object[]{8d, "42x4",    3.75}},
            {"80",  new object[]{12d,"57x4",    5.23}},
            {"140", new object[]{15d,"76x5",    8.75}},
            {"220", new object[]{18d,"89x6",    12.28}},
            {"300", new object[]{22d,"108x6",   15.09}},
            {"301", new object[]{25d,"133x8",   24.66}}
        };

        #endregion

        #region 构件2-18 二次构式

        // D2Table: B → SubI
        public static readonly Dictionary<string, SubI> D2Table = new Dictionary<string, SubI>
        {
            { "A",Si("Z50x6",4.47)}, {"B",Si("Z75x7",7.98)}, {"C",Si("Z100x10",15.12)},
            {"D",Si("[12.6",12.3)}, {"E",Si("[16a",17.2)},
            {"F",Si("H125x125x6.5x9",23.6)}, {"G",Si("H150x150x7x10",31.1)},
            {"H",Si("H200x200x8x12",49.9)},  {"J",Si("H250x250x9x14",71.8)}
        };

        // D5 t2 型子构件：B → SubI (g|g2)
        public static readonly Dictionary<string, SubI> D5Table = new Dictionary<string, SubI>
        {
            { "A",SiAb("H125x125x6.5x9",23.6,"Z100x10",15.12)},
            { "B",SiAb("H150x150x7x10", 31.1,"Z125x10",19.1)},
            { "C",SiAb("H200x200x8x12", 49.9,"Z160x12",29.4)},
            { "D",SiAb("H250x250x9x14", 71.8,"Z200x14",42.9)}
        };

        // D7 Q型子构件：B → SubI (单个)
        public static readonly Dictionary<string, SubI> D7Table = new Dictionary<string, SubI>
        {
            { "A",Si("Z50x6",4.47)}, {"B",Si("Z75x7",7.98)}, {"C",Si("Z100x10",15.12)},
            {"D",Si("[16a",17.2)},   {"E",Si("H125x125x6.5x9",23.6)},
            {"F",Si("H150x150x7x10",31.1)}
        };

        // D12 Q型子构件：B → SubI (单个)
        public static readonly Dictionary<string, SubI> D12Table = new Dictionary<string, SubI>
        {
            { "A",Si("Z50x6",4.47)}, {"B",Si("Z75x7",7.98)}, {"C",Si("Z100x10",15.12)},
            {"D",Si("H100x100x6x8",16.9)}, {"E",Si("H150x150x7x10",31.1)},
            {"F",Si("H200x200x8x12",49.9)}, {"G",Si("H250x250x9x14",71.8)}
        };

        // D13 G型子构件：B → SubI (g2为空)
        public static readonly Dictionary<string, SubI> D13Table = new Dictionary<string, SubI>
        {
            { "A",Si("H100x100x6x8",16.9)}, {"B",Si("H150x150x7x10",31.1)},
            {"C",Si("H200x200x8x12",49.9)},  {"D",Si("H250x250x9x14",71.8)}
        };

        // D15 C型子构件：B → Composite row (pad组合型)
        public static readonly Dictionary<string, D15Row> D15Table = new Dictionary<string, D15Row>
        {
            { "A",new D15Row{A="Z50x6",  Ak=4.47,  B="Z50x6",  Bk=4.47, Off=-10}},
            { "B",new D15Row{A="Z75x7",  Ak=7.98,  B="Z75x7",  Bk=7.98, Off=-10}},
            { "C",new D15Row{A="[10",    Ak=10,    B="[14a",   Bk=14.5, Off=-6, Gh=83,  Gw=21.4}},
            { "D",new D15Row{A="H100x100x6x8",Ak=16.9,B="[14a",Bk=14.5, Off=-6, Gh=84,  Gw=47}},
            { "E",new D15Row{A="H150x150x7x10",Ak=31.1,B="[20a",Bk=22.6,Off=-6, Gh=130, Gw=71.5}}
        };

        // D10/constituent: ttype → {gh,gw}
        public static readonly Dictionary<string, double[]> D10GussetTable = new Dictionary<string, double[]>
        {
            {"A3",new double[]{90, 45}},   {"A4",new double[]{115,57.5}},
            {"C1",new double[]{83, 21.4}}, {"C2",new double[]{108,23.8}},{"C3",new double[]{121,26}},{"C4",new double[]{178,33}},
            {"H1",new double[]{130,47}},   {"H2",new double[]{176,72}},  {"H3",new double[]{222,84}},{"H4",new double[]{270,96}}
        };

        #endregion

        #region 类型2拼装型号

        // E1：1个型号
        public static readonly Dictionary<string, E1Row> E1Table = new Dictionary<string, ZjBomCore.E1Row>
        {
            { "A",new E1Row{Plate="50x50x10",               Liner="50x50x1"}},
            { "B",new E1Row{Spec="Z50x6",   Kgm=4.47, Liner="50x60x2"}},
            { "C",new E1Row{Spec="[10",     Kgm=10,   Liner="100x80x2"}},
            { "D",new E1Row{Spec="H100x100x6x8",Kgm=16.9,Liner="100x90x2"}},
            { "E",new E1Row{Spec="H150x150x7x10",Kgm=31.1,Liner="150x100x2"}}
        };

        // E2：1个型号
        public static readonly Dictionary<string, E2Row> E2Table = new Dictionary<string, ZjBomCore.E2Row>
        {
            { "A",new E2Row{Plate="50x50x10",H=50}},
            { "B",new E2Row{Spec="1/2H100x100x6x8",Kgm=8.45,H=50}},
            { "C",new E2Row{Spec="[14a",          Kgm=14.5,H=75}},
            { "D",new E2Row{Spec="H150x150x7x10", Kgm=31.1,H=100}}
        };

        // K1：2个型号
        public static readonly Dictionary<string, K1Row> K1Table = new Dictionary<string, ZjBomCore.K1Row>
        {
            { "A",new K1Row{Spec="1/2H100x100x6x8",Kgm=8.45, Len=100,Plate=null}},
            { "B",new K1Row{Spec="H100x100x6x8",   Kgm=16.9, Len=160,Plate="150x150x10"}},
            { "C",new K1Row{Spec="H150x150x7x10",  Kgm=31.1, Len=210,Plate="200x200x10"}}
        };

        // J2 平台配件折台表：OD → double[4]
        public static readonly Dictionary<int, double[]> J2Table = new Dictionary<int, double[]>
        {
            {15,new double[]{6,6,0,100}},  {20,new double[]{6,6,0,100}},  {25,new double[]{6,6,0,100}},   {32,new double[]{6,6,0,100}},
            {40,new double[]{6,6,0,100}},  {50,new double[]{6,6,0,100}},  {65,new double[]{6,6,0,100}},   {80,new double[]{8,8,8,100}},
            {100,new double[]{8,8,8,100}}, {125,new double[]{8,8,8,100}},  {150,new double[]{8,8,8,100}},
            {200,new double[]{10,8,8,120}},{250,new double[]{10,8,8,150}},
            {300,new double[]{10,10,10,180}},{350,new double[]{10,10,10,200}},{400,new double[]{12,10,10,220}},{450,new double[]{12,10,10,250}},
            {500,new double[]{12,12,12,280}},{550,new double[]{12,12,12,300}},{600,new double[]{12,12,12,330}}
        };

        // J5 直梯配送平台表：OD → double[4]
        public static readonly Dictionary<int, double[]> J5Table = new Dictionary<int, double[]>
        {
            {15,new double[]{6,6,0,100}},  {20,new double[]{6,6,0,100}},  {25,new double[]{6,6,0,100}},   {32,new double[]{6,6,0,100}},
            {40,new double[]{6,6,0,100}},  {50,new double[]{6,6,0,100}},  {65,new double[]{6,6,0,100}},   {80,new double[]{8,8,8,100}},
            {100,new double[]{8,8,8,100}}, {125,new double[]{8,8,8,100}},  {150,new double[]{8,8,8,100}},
            {200,new double[]{10,8,8,120}},{250,new double[]{10,8,8,150}},
            {300,new double[]{12,10,10,180}},{350,new double[]{14,10,10,200}},{400,new double[]{16,12,10,220}},{450,new double[]{18,12,10,250}},
            {500,new double[]{20,12,12,280}},{550,new double[]{22,12,12,300}},{600,new double[]{24,12,12,330}}
        };

        // A2：江构型走可耗板材重
        public static readonly Dictionary<int, double> A2WTable = new Dictionary<int, double>
        {
            {15,0.28},{20,0.29},{25,0.32},{32,0.35},{40,0.37},{50,0.71},{65,0.81},{80,0.89},
            {90,0.96},{100,1.92},{125,2.18},{150,3.99},{200,4.75},{250,8.76},{300,9.91},
            {350,10.57},{400,11.67},{450,16.95},{500,23.39},{550,25.24},{600,26.96},
            {650,45.36},{700,48.12},{750,50.89}
        };

        // A1U：江构型走可耗板材重 + 螺栓规格
        public static readonly Dictionary<int, A1uRow> A1UTable = new Dictionary<int, A1uRow>
        {
            {15,new A1uRow{W=0.05,Bolt="M6"}},{20,new A1uRow{W=0.05,Bolt="M6"}},{25,new A1uRow{W=0.05,Bolt="M6"}},
            {32,new A1uRow{W=0.13,Bolt="M10"}},{40,new A1uRow{W=0.14,Bolt="M10"}},{50,new A1uRow{W=0.15,Bolt="M10"}},
            {65,new A1uRow{W=0.32,Bolt="M12"}},{80,new A1uRow{W=0.35,Bolt="M12"}},{90,new A1uRow{W=0.38,Bolt="M12"}},
            {100,new A1uRow{W=0.41,Bolt="M12"}},{125,new A1uRow{W=0.47,Bolt="M12"}},
            {150,new A1uRow{W=0.91,Bolt="M16"}},{200,new A1uRow{W=1.00,Bolt="M16"}},{250,new A1uRow{W=2.20,Bolt="M20"}},
            {300,new A1uRow{W=3.50,Bolt="M20"}},{350,new A1uRow{W=3.80,Bolt="M20"}},{400,new A1uRow{W=4.20,Bolt="M20"}},
            {450,new A1uRow{W=6.10,Bolt="M24"}},{500,new A1uRow{W=6.60,Bolt="M24"}},{550,new A1uRow{W=7.10,Bolt="M24"}},
            {600,new A1uRow{W=7.70,Bolt="M24"}},{650,new A1uRow{W=8.10,Bolt="M24"}},{700,new A1uRow{W=8.40,Bolt="M24"}},
            {750,new A1uRow{W=8.70,Bolt="M24"}},{800,new A1uRow{W=9.30,Bolt="M24"}},{850,new A1uRow{W=9.80,Bolt="M24"}},
            {900,new A1uRow{W=10.50,Bolt="M24"}}
        };

        // A2序 29-32 平钢式
        public static readonly Dictionary<int, A2Row> A2Table = new Dictionary<int, A2Row>
        {
            {15,new A2Row{DN=15, W=0.28, Bolt="M10×30"}},   {20,new A2Row{DN=20, W=0.29, Bolt="M10×30"}},
            {25,new A2Row{DN=25, W=0.32, Bolt="M10×30"}},   {32,new A2Row{DN=32, W=0.35, Bolt="M10×30"}},
            {40,new A2Row{DN=40, W=0.37, Bolt="M10×30"}},
            {50,new A2Row{DN=50, W=0.71, Bolt="M12×40"}},   {65,new A2Row{DN=65, W=0.81, Bolt="M12×40"}},
            {80,new A2Row{DN=80, W=0.89, Bolt="M12×40"}},   {90,new A2Row{DN=90, W=0.96, Bolt="M12×40"}},
            {100,new A2Row{DN=100,W=1.92, Bolt="M16×50"}},  {125,new A2Row{DN=125,W=2.18,Bolt="M16×50"}},
            {150,new A2Row{DN=150,W=3.99, Bolt="M20×60"}},  {200,new A2Row{DN=200,W=4.75,Bolt="M20×60"}},
            {250,new A2Row{DN=250,W=8.76, Bolt="M24×75"}},  {300,new A2Row{DN=300,W=9.91,Bolt="M24×75"}},
            {350,new A2Row{DN=350,W=10.57, Bolt="M24×75"}}, {400,new A2Row{DN=400,W=11.67,Bolt="M24×75"}},
            {450,new A2Row{DN=450,W=16.95, Bolt="M24×75"}},
            {500,new A2Row{DN=500,W=23.39, Bolt="M30×90"}}, {550,new A2Row{DN=550,W=25.24,Bolt="M30×90"}},
            {600,new A2Row{DN=600,W=26.96, Bolt="M30×90"}},{650,new A2Row{DN=650,W=45.36,Bolt="M36×110"}},
            {700,new A2Row{DN=700,W=48.12, Bolt="M36×110"}},{750,new A2Row{DN=750,W=50.89, Bolt="M36×110"}}
        };

        // A3序 33-34 中板式
        public static readonly Dictionary<int, A3Row> A3Table = new Dictionary<int, A3Row>
        {
            {50,new A3Row{DN=50, W=1.38, Bolt="M16×50"}},
            {80,new A3Row{DN=80, W=2.82, Bolt="M20×60"}},{100,new A3Row{DN=100,W=3.19,Bolt="M20×60"}},{125,new A3Row{DN=125,W=3.58,Bolt="M20×60"}},
            {150,new A3Row{DN=150,W=6.39,Bolt="M24×75"}},{200,new A3Row{DN=200,W=7.53,Bolt="M24×75"}},
            {250,new A3Row{DN=250,W=15.05,Bolt="M30×90"}},{300,new A3Row{DN=300,W=27.38,Bolt="M36×110"}},
            {350,new A3Row{DN=350,W=29.06,Bolt="M36×110"}},{400,new A3Row{DN=400,W=31.77,Bolt="M36×110"}},
            {450,new A3Row{DN=450,W=61.73,Bolt="M48×150"}},{500,new A3Row{DN=500,W=66.29,Bolt="M48×150"}},
            {550,new A3Row{DN=550,W=97.88,Bolt="M56×170"}},{600,new A3Row{DN=600,W=103.74,Bolt="M56×170"}},
            {650,new A3Row{DN=650,W=109.61,Bolt="M56×170"}},{700,new A3Row{DN=700,W=115.41,Bolt="M56×180"}},
            {750,new A3Row{DN=750,W=165.62,Bolt="M64×200"}},{800,new A3Row{DN=800,W=173.47,Bolt="M64×200"}},
            {850,new A3Row{DN=850,W=264.05,Bolt="M72×220"}},{900,new A3Row{DN=900,W=274.9,Bolt="M72×220"}}
        };

        // A4序 35-38 双台双接式 对表
        public static readonly Dictionary<int, A4Row> A4Table = new Dictionary<int, A4Row>
        {
            {15,new A4Row{DN=15,W=0.30,Bolt="M12×50"}},  {20,new A4Row{DN=20,W=0.34,Bolt="M12×50"}},
            {25,new A4Row{DN=25,W=0.55,Bolt="M12×50"}},  {32,new A4Row{DN=32,W=0.70,Bolt="M12×50"}},
            {40,new A4Row{DN=40,W=1.25,Bolt="M16×60"}},  {50,new A4Row{DN=50,W=1.30,Bolt="M16×60"}}
        };

        // A5序 39-41 双台单接式 对单件
        public static readonly Dictionary<int, A5Row> A5Table = new Dictionary<int, A5Row>
        {
            {15,new A5Row{DN=15,W=0.58,Bolt="M12×50"}},  {20,new A5Row{DN=20,W=0.65,Bolt="M12×50"}},
            {25,new A5Row{DN=25,W=0.74,Bolt="M12×50"}},  {32,new A5Row{DN=32,W=0.83,Bolt="M12×50"}},
            {40,new A5Row{DN=40,W=0.92,Bolt="M12×50"}},  {50,new A5Row{DN=50,W=1.64,Bolt="M20×75"}},
            {65,new A5Row{DN=65,W=1.85,Bolt="M20×75"}},  {80,new A5Row{DN=80,W=2.16,Bolt="M20×75"}},
            {100,new A5Row{DN=100,W=4.06,Bolt="M24×100"}},{125,new A5Row{DN=125,W=4.88,Bolt="M24×100"}},
            {150,new A5Row{DN=150,W=5.70,Bolt="M24×100"}},{200,new A5Row{DN=200,W=12.47,Bolt="M30×150"}},
            {250,new A5Row{DN=250,W=15.41,Bolt="M30×150"}},{300,new A5Row{DN=300,W=17.97,Bolt="M30×150"}},
            {350,new A5Row{DN=350,W=20.04,Bolt="M30×150"}},{400,new A5Row{DN=400,W=33.30,Bolt="M42×200"}},
            {450,new A5Row{DN=450,W=37.10,Bolt="M42×200"}},{500,new A5Row{DN=500,W=41.60,Bolt="M42×200"}},
            {550,new A5Row{DN=550,W=50.50,Bolt="M42×200"}},{600,new A5Row{DN=600,W=54.90,Bolt="M42×200"}}
        };

        // A6序 42 下拉直梯式 对件
        public static readonly Dictionary<int, A6Row> A6Table = new Dictionary<int, A6Row>
        {
            {15,new A6Row{DN=15, W=0.12, Bolt="M10/M6"}},  {20,new A6Row{DN=20, W=0.13, Bolt="M10/M6"}},
            {25,new A6Row{DN=25, W=0.15, Bolt="M10/M6"}},  {32,new A6Row{DN=32, W=0.16, Bolt="M10/M6"}},
            {40,new A6Row{DN=40, W=0.19, Bolt="M10/M6"}},  {50,new A6Row{DN=50, W=0.24, Bolt="M10/M6"}},
            {65,new A6Row{DN=65, W=0.28, Bolt="M12/M10"}}, {80,new A6Row{DN=80, W=0.41, Bolt="M12/M10"}},
            {90,new A6Row{DN=90, W=0.45, Bolt="M12/M10"}},{100,new A6Row{DN=100,W=0.64, Bolt="M16/M10"}},
            {125,new A6Row{DN=125,W=0.95, Bolt="M16/M12"}},{150,new A6Row{DN=150,W=1.36, Bolt="M20/M12"}},
            {200,new A6Row{DN=200,W=2.38, Bolt="M20/M16"}},{250,new A6Row{DN=250,W=4.13, Bolt="M24/M20"}},
            {300,new A6Row{DN=300,W=5.33, Bolt="M24/M20"}},{350,new A6Row{DN=350,W=6.46, Bolt="M24/M24"}},
            {400,new A6Row{DN=400,W=9.41, Bolt="M24/M24"}},{450,new A6Row{DN=450,W=10.43,Bolt="M30/M24"}},
            {500,new A6Row{DN=500,W=18.82,Bolt="M30/M24"}},{550,new A6Row{DN=550,W=20.54,Bolt="M30/M24"}},
            {600,new A6Row{DN=600,W=22.68,Bolt="M30/M24"}},{650,new A6Row{DN=650,W=23.46,Bolt="M30/M24"}},
            {700,new A6Row{DN=700,W=26.50,Bolt="M30/M24"}},{750,new A6Row{DN=750,W=30.88,Bolt="M30/M24"}}
        };

        // A7序 43-44 在管上下台式 对单件
        public static readonly Dictionary<int, A7Row> A7Table = new Dictionary<int, A7Row>
        {
            {15,new A7Row{DN=15,W=0.5,Bolt="M10×30"}}, {20,new A7Row{DN=20,W=0.6,Bolt="M10×30"}},{25,new A7Row{DN=25,W=0.6,Bolt="M10×30"}},
            {32,new A7Row{DN=32,W=0.6,Bolt="M10×30"}}, {40,new A7Row{DN=40,W=2.0,Bolt="M16×50"}},
            {50,new A7Row{DN=50,W=2.1,Bolt="M16×50"}},{65,new A7Row{DN=65,W=2.3,Bolt="M16×50"}},
            {80,new A7Row{DN=80,W=2.4,Bolt="M16×50"}},{90,new A7Row{DN=90,W=2.5,Bolt="M16×50"}},
            {100,new A7Row{DN=100,W=4.3,Bolt="M20×60"}},{125,new A7Row{DN=125,W=4.7,Bolt="M20×60"}},
            {150,new A7Row{DN=150,W=5.1,Bolt="M20×65"}},{200,new A7Row{DN=200,W=5.9,Bolt="M20×65"}},
            {250,new A7Row{DN=250,W=10.5,Bolt="M24×75"}},{300,new A7Row{DN=300,W=11.6,Bolt="M24×75"}},
            {350,new A7Row{DN=350,W=21.3,Bolt="M30×90"}},{400,new A7Row{DN=400,W=23.1,Bolt="M30×90"}},
            {450,new A7Row{DN=450,W=24.9,Bolt="M30×90"}},{500,new A7Row{DN=500,W=43.4,Bolt="M36×110"}},
            {550,new A7Row{DN=550,W=46.2,Bolt="M36×110"}},{600,new A7Row{DN=600,W=49.0,Bolt="M36×110"}},
            {650,new A7Row{DN=650,W=51.7,Bolt="M36×110"}},{700,new A7Row{DN=700,W=54.4,Bolt="M36×125"}},
            {750,new A7Row{DN=750,W=57.2,Bolt="M36×125"}},{800,new A7Row{DN=800,W=60.0,Bolt="M36×125"}},
            {850,new A7Row{DN=850,W=77.5,Bolt="M42×130"}},{900,new A7Row{DN=900,W=80.7,Bolt="M42×130"}}
        };

        // A8序 45 板式弯管式 板式
        public static readonly Dictionary<int, A8Row> A8Table = new Dictionary<int, A8Row>
        {
            {150,new A8Row{DN=150,W=8.1, Bolt="M24×75"}},   {200,new A8Row{DN=200,W=16.5,Bolt="M30×90"}},
            {250,new A8Row{DN=250,W=18.4,Bolt="M30×90"}},   {300,new A8Row{DN=300,W=33.3,Bolt="M36×110"}},
            {350,new A8Row{DN=350,W=35.0,Bolt="M36×110"}},  {400,new A8Row{DN=400,W=48.2,Bolt="M42×130"}},
            {450,new A8Row{DN=450,W=75.8,Bolt="M48×150"}},  {500,new A8Row{DN=500,W=80.3,Bolt="M48×150"}},
            {550,new A8Row{DN=550,W=84.9,Bolt="M48×150"}},  {600,new A8Row{DN=600,W=89.4,Bolt="M48×150"}},
            {650,new A8Row{DN=650,W=131.1,Bolt="M56×180"}}, {700,new A8Row{DN=700,W=137.1,Bolt="M56×180"}},
            {750,new A8Row{DN=750,W=142.9,Bolt="M56×200"}}, {800,new A8Row{DN=800,W=205.6,Bolt="M64×200"}},
            {850,new A8Row{DN=850,W=213.5,Bolt="M64×200"}},{900,new A8Row{DN=900,W=323.9,Bolt="M72×220"}}
        };

        // A9序 46-47 弯管式 板式
        public static readonly Dictionary<int, A9Row> A9Table = new Dictionary<int, A9Row>
        {
            {15,new A9Row{DN=15,W=0.5,Bolt="M10×30"}}, {20,new A9Row{DN=20,W=0.6,Bolt="M10×30"}},{25,new A9Row{DN=25,W=0.6,Bolt="M10×30"}},
            {32,new A9Row{DN=32,W=0.6,Bolt="M10×30"}}, {40,new A9Row{DN=40,W=2.0,Bolt="M16×50"}},
            {50,new A9Row{DN=50,W=2.1,Bolt="M16×50"}},{65,new A9Row{DN=65,W=2.3,Bolt="M16×50"}},
            {80,new A9Row{DN=80,W=2.4,Bolt="M16×50"}},{90,new A9Row{DN=90,W=2.5,Bolt="M16×50"}},
            {100,new A9Row{DN=100,W=4.3,Bolt="M20×60"}},{125,new A9Row{DN=125,W=4.7,Bolt="M20×60"}},
            {150,new A9Row{DN=150,W=5.1,Bolt="M20×65"}},{200,new A9Row{DN=200,W=5.9,Bolt="M20×65"}},
            {250,new A9Row{DN=250,W=10.5,Bolt="M24×75"}},{300,new A9Row{DN=300,W=11.6,Bolt="M24×75"}},
            {350,new A9Row{DN=350,W=21.3,Bolt="M30×90"}},{400,new A9Row{DN=400,W=23.1,Bolt="M30×90"}},
            {450,new A9Row{DN=450,W=24.9,Bolt="M30×90"}},{500,new A9Row{DN=500,W=43.4,Bolt="M36×110"}},
            {550,new A9Row{DN=550,W=46.2,Bolt="M36×110"}},{600,new A9Row{DN=600,W=49.0,Bolt="M36×110"}}
        };

        // A8 继续型：钦祖型 DN→單件重
        // A8/A10 型： 第二行 表 DN={150→900}
        public static readonly Dictionary<int, A8Row> A10Table = new Dictionary<int, A8Row>
        {
            {150,new A8Row{DN=150,W=25.0,Bolt="M36×110"}},  {200,new A8Row{DN=200,W=27.8,Bolt="M36×110"}},
            {250,new A8Row{DN=250,W=39.8,Bolt="M42×130"}},   {300,new A8Row{DN=300,W=43.2,Bolt="M42×130"}},
            {350,new A8Row{DN=350,W=67.2,Bolt="M48×150"}},   {400,new A8Row{DN=400,W=71.6,Bolt="M48×150"}},
            {450,new A8Row{DN=450,W=76.2,Bolt="M48×150"}},   {500,new A8Row{DN=500,W=80.7,Bolt="M48×150"}},
            {550,new A8Row{DN=550,W=85.3,Bolt="M48×150"}},   {600,new A8Row{DN=600,W=89.9,Bolt="M48×150"}},
            {650,new A8Row{DN=650,W=94.3,Bolt="M48×150"}},   {700,new A8Row{DN=700,W=98.9,Bolt="M48×150"}},
            {750,new A8Row{DN=750,W=103.4,Bolt="M48×150"}},  {800,new A8Row{DN=800,W=108.0,Bolt="M48×150"}},
            {850,new A8Row{DN=850,W=112.6,Bolt="M48×150"}},  {900,new A8Row{DN=900,W=117.0,Bolt="M48×150"}}
        };

        // A11 弯头重勳表
        public static readonly Dictionary<int, double> A11Table = new Dictionary<int, double>
        {
            {10,0.11},{12,0.13},{16,0.26},{20,0.54},{24,0.71},{30,1.25},{36,2.11},
            {42,3.50},{48,6.54},{56,9.69},{64,13.71},{72,19.69},{80,26.92},{90,37.77},
            {100,48.52},{110,63.53}
        };

        // A12 弯管固定
        public static readonly Dictionary<int, double> A12Table = new Dictionary<int, double>
        {
            {10,0.49},{12,0.75},{16,1.60},{20,2.30},{24,2.80},{30,4.10},{36,7.30}
        };

        // A14 柔性斜拉管
        public static readonly Dictionary<int, double> A14Table = new Dictionary<int, double>
        {
            {10,0.30},{12,0.36},{16,0.60},{20,1.16},{24,2.14},{30,3.78},{36,6.34},
            {42,8.06},{48,14.4},{56,23.8},{64,29.3},{72,34.8},{80,43.4},{90,58.8},
            {100,77.9},{110,104}
        };

        // A15 硬质折线管
        public static readonly Dictionary<int, double> A15Table = new Dictionary<int, double>
        {
            {10,0.2},{12,0.21},{16,0.47},{20,0.75},{24,1.1},{30,1.85},{36,2.78},{42,4.84},
            {48,7.02},{56,11.9},{64,16.9},{72,25.2},{80,38.4},{90,49.0},{100,65.7},{110,82.7}
        };

        // A16 直管管
        public static readonly Dictionary<int, double> A16Table = new Dictionary<int, double>
        {
            {10,0.25},{12,0.3},{16,0.51},{20,1.22},{24,2.12},{30,3.09},{36,5.02},{42,8.19},
            {48,12.55},{56,17.56},{64,35.6},{72,39},{80,53.1},{90,72.3},{100,96},{110,128}
        };

        // A17 柔性联拉管折
        public static readonly Dictionary<int, double> A17Table = new Dictionary<int, double>
        {
            {10,0.3},{12,0.6},{16,1.4},{20,1.4},{24,2.7},{30,6.8},{36,6.8},{42,6.8},
            {48,6.8},{56,13.9},{64,19.6},{72,31.8},{80,43.3}
        };

        // A19 表
        public static readonly Dictionary<int, double> A19Table = new Dictionary<int, double>
        {
            {10,0.09},{12,0.11},{16,0.37},{20,0.58},{24,0.81},{30,1.63},{36,2.19},{42,2.82},
            {48,8.78},{56,13.5},{64,16.7},{72,22.2},{80,29.3},{90,45.6},{100,63.6},{110,87.9}
        };

        // A20 表
        public static readonly Dictionary<int, A7Row> A20Table = new Dictionary<int, A7Row>
        {
            {15,new A7Row{DN=15,W=0.5,Bolt="M10×30"}}, {20,new A7Row{DN=20,W=0.6,Bolt="M10×30"}},{25,new A7Row{DN=25,W=0.6,Bolt="M10×30"}},
            {32,new A7Row{DN=32,W=0.6,Bolt="M10×30"}}, {40,new A7Row{DN=40,W=2.0,Bolt="M16×50"}},
            {50,new A7Row{DN=50,W=2.1,Bolt="M16×50"}},{65,new A7Row{DN=65,W=2.3,Bolt="M16×50"}},
            {80,new A7Row{DN=80,W=2.4,Bolt="M16×50"}},{90,new A7Row{DN=90,W=2.5,Bolt="M16×50"}},
            {100,new A7Row{DN=100,W=4.3,Bolt="M20×60"}},{125,new A7Row{DN=125,W=4.7,Bolt="M20×60"}},
            {150,new A7Row{DN=150,W=8.1,Bolt="M24×75"}},{200,new A7Row{DN=200,W=16.5,Bolt="M30×90"}},
            {250,new A7Row{DN=250,W=18.4,Bolt="M30×90"}}
        };

        // A21 表
        public static readonly Dictionary<int, A5Row> A21Table = new Dictionary<int, A5Row>
        {
            {15,new A5Row{DN=15,W=1.87,Bolt="M10"}},  {20,new A5Row{DN=20,W=1.89,Bolt="M10"}},
            {25,new A5Row{DN=25,W=2.02,Bolt="M10"}},  {40,new A5Row{DN=40,W=2.15,Bolt="M10"}},
            {50,new A5Row{DN=50,W=2.35,Bolt="M10"}},  {80,new A5Row{DN=80,W=2.65,Bolt="M10"}},
            {100,new A5Row{DN=100,W=3.01,Bolt="M10"}},{125,new A5Row{DN=125,W=5.74,Bolt="M12"}},
            {150,new A5Row{DN=150,W=6.61,Bolt="M12"}},{200,new A5Row{DN=200,W=7.84,Bolt="M12"}},
            {250,new A5Row{DN=250,W=9.73,Bolt="M12"}},{300,new A5Row{DN=300,W=16.34,Bolt="M12"}},
            {350,new A5Row{DN=350,W=17.48,Bolt="M12"}},{400,new A5Row{DN=400,W=19.3,Bolt="M12"}},
            {450,new A5Row{DN=450,W=37.79,Bolt="M16"}},{500,new A5Row{DN=500,W=40.96,Bolt="M16"}},
            {550,new A5Row{DN=550,W=44.11,Bolt="M16"}},{600,new A5Row{DN=600,W=47.27,Bolt="M16"}}
        };

        // A18 支腿型钢序号
        public static readonly Dictionary<string, A18Row> A18Table = new Dictionary<string, A18Row>(StringComparer.OrdinalIgnoreCase)
        {
            {"A1",new A18Row{Spec="∠40×5",   Kgm=2.98}},{"A2",new A18Row{Spec="∠50×6",   Kgm=4.46}},
            {"A3",new A18Row{Spec="∠63×10",  Kgm=9.15}},{"A4",new A18Row{Spec="∠75×10",  Kgm=11.09}},
            {"A5",new A18Row{Spec="∠100×14", Kgm=17.9}},{"C1",new A18Row{Spec="2×[8",    Kgm=16.08}},
            {"C2",new A18Row{Spec="2×[10",   Kgm=20}},  {"C3",new A18Row{Spec="2×[12.6",  Kgm=24.62}},
            {"C4",new A18Row{Spec="2×[16a",  Kgm=34.46}},{"C5",new A18Row{Spec="2×[20a",  Kgm=45.26}},
            {"C6",new A18Row{Spec="2×[25a",  Kgm=54.8}},{"C7",new A18Row{Spec="2×[32a",  Kgm=76.14}},
            {"C8",new A18Row{Spec="2×[40a",  Kgm=117.82}}
        };

        // A27 力矩板重
        public static readonly Dictionary<int, double> A27Table = new Dictionary<int, double>
        {
            {10,0.07},{12,0.07},{16,0.11},{20,0.23},{24,0.41},{30,0.73},{36,1.46},
            {42,2.30},{48,4.35},{56,5.95},{64,7.82},{72,10},{80,14.2},{90,19.1},{100,25.0},
            {110,28.9}
        };

        // A30 平钢板重
        public static readonly Dictionary<int, double> A30Table = new Dictionary<int, double>
        {
            {10,0.89},{12,1.34},{16,1.81},{20,4.29},{24,6.07},{30,11.11},{36,17.84}
        };

        #endregion

        #region 构件15 17十字型支吊

        /// <summary>
        /// Has 47 keys from 200 to 4000, spaced by 50 up to 1000 and by 100 after that, so 1050 is
        /// absent. Each value holds five numbers. The third and fourth are equal in every row and
        /// step up in bands: 10 through 900, 12 from 950 to 2000, 16 from 2100 to 2500, 20 from
        /// 2600 to 3000, and 25 from 3100. The fifth steps 6, 8, 10, 12, 16, 20 across the range.
        /// The second is 0 for 200 to 350, rises to 410 at 1800 and then falls to 200 at 1900, so
        /// it does not grow steadily with the key.
        /// </summary>
        public static readonly Dictionary<int, double[]> J15Table = new Dictionary<int, double[]>
        {
            {200,new double[]{100,0,10,10,6}},{250,new double[]{100,0,10,10,6}},{300,new double[]{100,0,10,10,6}},{350,new double[]{100,0,10,10,6}},
            {400,new double[]{120,70,10,10,8}},{450,new double[]{120,70,10,10,8}},{500,new double[]{130,80,10,10,8}},
            {550,new double[]{150,100,10,10,8}},{600,new double[]{160,110,10,10,8}},
            {650,new double[]{170,120,10,10,10}},{700,new double[]{180,130,10,10,10}},{750,new double[]{190,140,10,10,10}},
            {800,new double[]{200,150,10,10,10}},{850,new double[]{220,170,10,10,10}},{900,new double[]{230,180,10,10,10}},
            {950,new double[]{240,190,12,12,10}},{1000,new double[]{250,200,12,12,10}},
            {1100,new double[]{280,230,12,12,10}},{1200,new double[]{310,260,12,12,10}},{1300,new double[]{330,280,12,12,10}},
            {1400,new double[]{360,310,12,12,10}},{1500,new double[]{390,340,12,12,10}},{1600,new double[]{410,360,12,12,10}},
            {1700,new double[]{440,390,12,12,10}},{1800,new double[]{460,410,12,12,10}},{1900,new double[]{500,200,12,12,10}},
            {2000,new double[]{520,210,12,12,10}},
            {2100,new double[]{540,220,16,16,12}},{2200,new double[]{560,230,16,16,12}},{2300,new double[]{600,250,16,16,12}},
            {2400,new double[]{620,260,16,16,12}},{2500,new double[]{640,270,16,16,12}},
            {2600,new double[]{680,290,20,20,16}},{2700,new double[]{700,300,20,20,16}},{2800,new double[]{720,310,20,20,16}},
            {2900,new double[]{740,320,20,20,16}},{3000,new double[]{780,340,20,20,16}},
            {3100,new double[]{800,350,25,25,16}},{3200,new double[]{820,360,25,25,16}},{3300,new double[]{860,380,25,25,16}},
            {3400,new double[]{880,390,25,25,20}},{3500,new double[]{900,400,25,25,20}},{3600,new double[]{920,410,25,25,20}},
            {3700,new double[]{960,430,25,25,20}},{3800,new double[]{980,440,25,25,20}},{3900,new double[]{1000,450,25,25,20}},
            {4000,new double[]{1020,460,25,25,20}}
        };

        /// <summary>
        /// Has 38 keys from 650 to 4000, spaced by 50 up to 1000 and by 100 after that. Each value
        /// holds seven numbers, and the fifth and sixth are equal in every row. The first rises
        /// steadily, from 660 at 650 to 3560 at 4000. The third is 0 for 650 to 950 and non-zero
        /// from 1000. At 1000 the second drops from 470 to 210, and at 2100 it drops again, from
        /// 660 to 380. The fourth steps 16, 20, 25, 30. Keys below 650 are absent, although
        /// J15Table starts at 200.
        /// </summary>
        public static readonly Dictionary<int, double[]> J3Table = new Dictionary<int, double[]>
        {
            {650,new double[]{660,330,0,16,12,12,10}},{700,new double[]{700,350,0,16,12,12,10}},
            {750,new double[]{750,380,0,16,12,12,10}},{800,new double[]{800,400,0,16,12,12,10}},
            {850,new double[]{840,430,0,16,12,12,10}},{900,new double[]{870,450,0,16,12,12,10}},
            {950,new double[]{920,470,0,16,12,12,10}},{1000,new double[]{960,210,220,20,14,14,10}},
            {1100,new double[]{1050,260,230,20,14,14,10}},{1200,new double[]{1140,330,240,20,14,14,10}},
            {1300,new double[]{1220,400,250,20,14,14,10}},{1400,new double[]{1310,460,260,20,14,14,10}},
            {1500,new double[]{1400,470,300,20,16,16,12}},{1600,new double[]{1480,510,320,20,16,16,12}},
            {1700,new double[]{1570,570,340,20,16,16,12}},{1800,new double[]{1660,610,360,20,16,16,12}},
            {1900,new double[]{1740,650,380,20,16,16,12}},{2000,new double[]{1830,660,420,20,16,16,12}},
            {2100,new double[]{1920,380,300,25,16,16,16}},{2200,new double[]{2000,470,300,25,16,16,16}},
            {2300,new double[]{2090,560,300,25,16,16,16}},{2400,new double[]{2180,650,300,25,16,16,16}},
            {2500,new double[]{2260,730,300,25,18,18,18}},{2600,new double[]{2350,820,300,25,18,18,18}},
            {2700,new double[]{2440,870,310,25,18,18,18}},{2800,new double[]{2520,910,320,25,18,18,18}},
            {2900,new double[]{2610,920,340,25,20,20,20}},{3000,new double[]{2670,930,360,25,20,20,20}},
            {3100,new double[]{2780,930,380,25,20,20,20}},{3200,new double[]{2860,940,400,25,20,20,20}},
            {3300,new double[]{2960,950,420,25,20,20,20}},{3400,new double[]{3040,950,440,25,20,20,20}},
            {3500,new double[]{3130,960,460,25,25,25,25}},{3600,new double[]{3220,970,480,25,25,25,25}},
            {3700,new double[]{3300,970,500,30,25,25,25}},{3800,new double[]{3390,980,520,30,25,25,25}},
            {3900,new double[]{3480,990,540,30,25,25,25}},{4000,new double[]{3560,1030,550,30,25,25,25}}
        };

        /// <summary>
        /// Four pairs, each a threshold followed by a value: 1700 with 450, 2400 with 600, 3300
        /// with 750, and 4000 with 900. The thresholds rise strictly, and the last one equals the
        /// largest J3Table key, 4000. Each value is 150 more than the one before. Being a jagged
        /// array, every inner array is a separate double[]. Reading index 1 of a row relies on that
        /// row keeping its two elements.
        /// </summary>
        public static readonly double[][] J3MinCTable = new double[][]
        {
            new double[]{1700,450},new double[]{2400,600},new double[]{3300,750},new double[]{4000,900}
        };

        #endregion

        #region 构件20 J20_T1/T2

        /// <summary>
        /// Has 28 keys from 15 to 1200; 32, 65, 90 and 1050 are absent, although OdTable has them.
        /// Bolt steps up at 125 to M16, at 200 to M20, at 450 to M24 and at 950 to M30. A moves 50,
        /// 75, 100, 125, 150 at 200, 450, 650 and 950. T1 steps 8, 10, 12, 14, 16, 20. T3 steps 6,
        /// 10, 12, 14, 16, 20, and its move to 16 comes at 800 rather than at 650 where T1 changes.
        /// For every key, Bolt, T1, T2 and T3 equal T2Table's.
        /// </summary>
        public static readonly Dictionary<int, T1Row> T1Table = new Dictionary<int, ZjBomCore.T1Row>
        {
            {15, new T1Row{Bolt="M12", A=50, T1=8,  T2=8,  T3=6}},
            {20, new T1Row{Bolt="M12", A=50, T1=8,  T2=8,  T3=6}},
            {25, new T1Row{Bolt="M12", A=50, T1=8,  T2=8,  T3=6}},
            {40, new T1Row{Bolt="M12", A=50, T1=8,  T2=8,  T3=6}},
            {50, new T1Row{Bolt="M12", A=50, T1=8,  T2=8,  T3=6}},
            {80, new T1Row{Bolt="M12", A=50, T1=10, T2=8,  T3=6}},
            {100,new T1Row{Bolt="M12", A=50, T1=10, T2=8,  T3=6}},
            {125,new T1Row{Bolt="M16", A=50, T1=10, T2=8,  T3=10}},
            {150,new T1Row{Bolt="M16", A=50, T1=10, T2=8,  T3=10}},
            {200,new T1Row{Bolt="M20", A=75, T1=12, T2=12, T3=12}},
            {250,new T1Row{Bolt="M20", A=75, T1=12, T2=12, T3=12}},
            {300,new T1Row{Bolt="M20", A=75, T1=12, T2=12, T3=12}},
            {350,new T1Row{Bolt="M20", A=75, T1=12, T2=12, T3=12}},
            {400,new T1Row{Bolt="M20", A=75, T1=12, T2=12, T3=12}},
            {450,new T1Row{Bolt="M24", A=100,T1=14, T2=12, T3=14}},
            {500,new T1Row{Bolt="M24", A=100,T1=14, T2=12, T3=14}},
            {550,new T1Row{Bolt="M24", A=100,T1=14, T2=12, T3=14}},
            {600,new T1Row{Bolt="M24", A=100,T1=14, T2=12, T3=14}},
            {650,new T1Row{Bolt="M24", A=125,T1=16, T2=12, T3=14}},
            {700,new T1Row{Bolt="M24", A=125,T1=16, T2=12, T3=14}},
            {750,new T1Row{Bolt="M24", A=125,T1=16, T2=12, T3=14}},
            {800,new T1Row{Bolt="M24", A=125,T1=16, T2=12, T3=16}},
            {850,new T1Row{Bolt="M24", A=125,T1=16, T2=12, T3=16}},
            {900,new T1Row{Bolt="M24", A=125,T1=16, T2=12, T3=16}},
            {950,new T1Row{Bolt="M30", A=150,T1=20, T2=14, T3=20}},
            {1000,new T1Row{Bolt="M30",A=150,T1=20, T2=14, T3=20}},
            {1100,new T1Row{Bolt="M30",A=150,T1=20, T2=14, T3=20}},
            {1200,new T1Row{Bolt="M30",A=150,T1=20, T2=14, T3=20}}
        };

        /// <summary>
        /// Has the same 28 keys as T1Table, with the same Bolt, T1, T2 and T3 for every key. The
        /// only difference is that N appears where T1Table has A: N is 4 up to 650 and 6 from 700.
        /// The shared columns are written out twice rather than referenced. A change to a bolt or a
        /// thickness in one table therefore leaves the other unchanged, and the two then disagree.
        /// Here T1, T2 and T3 are property names inside T2Row, separate from the T1Table and
        /// T2Table fields.
        /// </summary>
        public static readonly Dictionary<int, T2Row> T2Table = new Dictionary<int, ZjBomCore.T2Row>
        {
            {15, new T2Row{N=4,Bolt="M12",T1=8, T2=8, T3=6}},
            {20, new T2Row{N=4,Bolt="M12",T1=8, T2=8, T3=6}},
            {25, new T2Row{N=4,Bolt="M12",T1=8, T2=8, T3=6}},
            {40, new T2Row{N=4,Bolt="M12",T1=8, T2=8, T3=6}},
            {50, new T2Row{N=4,Bolt="M12",T1=8, T2=8, T3=6}},
            {80, new T2Row{N=4,Bolt="M12",T1=10,T2=8, T3=6}},
            {100,new T2Row{N=4,Bolt="M12",T1=10,T2=8, T3=6}},
            {125,new T2Row{N=4,Bolt="M16",T1=10,T2=8, T3=10}},
            {150,new T2Row{N=4,Bolt="M16",T1=10,T2=8, T3=10}},
            {200,new T2Row{N=4,Bolt="M20",T1=12,T2=12,T3=12}},
            {250,new T2Row{N=4,Bolt="M20",T1=12,T2=12,T3=12}},
            {300,new T2Row{N=4,Bolt="M20",T1=12,T2=12,T3=12}},
            {350,new T2Row{N=4,Bolt="M20",T1=12,T2=12,T3=12}},
            {400,new T2Row{N=4,Bolt="M20",T1=12,T2=12,T3=12}},
            {450,new T2Row{N=4,Bolt="M24",T1=14,T2=12,T3=14}},
            {500,new T2Row{N=4,Bolt="M24",T1=14,T2=12,T3=14}},
            {550,new T2Row{N=4,Bolt="M24",T1=14,T2=12,T3=14}},
            {600,new T2Row{N=4,Bolt="M24",T1=14,T2=12,T3=14}},
            {650,new T2Row{N=4,Bolt="M24",T1=16,T2=12,T3=14}},
            {700,new T2Row{N=6,Bolt="M24",T1=16,T2=12,T3=14}},
            {750,new T2Row{N=6,Bolt="M24",T1=16,T2=12,T3=14}},
            {800,new T2Row{N=6,Bolt="M24",T1=16,T2=12,T3=16}},
            {850,new T2Row{N=6,Bolt="M24",T1=16,T2=12,T3=16}},
            {900,new T2Row{N=6,Bolt="M24",T1=16,T2=12,T3=16}},
            {950,new T2Row{N=6,Bolt="M30",T1=20,T2=14,T3=20}},
            {1000,new T2Row{N=6,Bolt="M30",T1=20,T2=14,T3=20}},
            {1100,new T2Row{N=6,Bolt="M30",T1=20,T2=14,T3=20}},
            {1200,new T2Row{N=6,Bolt="M30",T1=20,T2=14,T3=20}}
        };

        // T2 树杈 (构件20)
        public static readonly double[][] TgenEarTable = new double[][]
        {
            new double[]{50,0},new double[]{100,0},new double[]{150,0},new double[]{400,0},new double[]{900,0},new double[]{1200,0}
        };
        /// <summary>
        /// Six strings, the same count as the rows of TgenEarTable, growing from "40x40x12" to
        /// "80x80x25". Nothing in the types ties the two arrays together. Any code that pairs them
        /// by position depends on both lengths staying equal. readonly protects only the field
        /// reference, so elements of the array can still be reassigned, and that would affect every
        /// reader.
        /// </summary>
        public static readonly string[] TgenEarSpecs = new string[] { "40x40x12","40x40x16","50x50x20","60x60x20","70x70x25","80x80x25" };
        /// <summary>
        /// Ten rows of two numbers, and in every row the second is exactly half the first: 200 with
        /// 100, 300 with 150, up to 1600 with 800. The first column rises by 100 up to 600 and by
        /// 200 after that, so 700 and 900 are absent. Nothing here computes the half, so an edited
        /// row has to keep that ratio itself.
        /// </summary>
        public static readonly double[][] TgenWTable = new double[][]
        {
            new double[]{200,100},new double[]{300,150},new double[]{400,200},new double[]{500,250},new double[]{600,300},
            new double[]{800,400},new double[]{1000,500},new double[]{1200,600},new double[]{1400,700},new double[]{1600,800}
        };

        // F1 防冲硬压式
        public static readonly double[][] F1PadTable = new double[][]
        {
            new double[]{150,50},new double[]{400,75},new double[]{600,100},new double[]{1000,150},
            new double[]{2000,200},new double[]{3000,300},new double[]{4000,400}
        };

        // F5 防冲硬压式末轧厚
        public static readonly double[][] F5EndTable = new double[][]
        {
            new double[]{80,10},new double[]{200,12},new double[]{300,16},new double[]{450,20},new double[]{600,25},new double[]{9999,30}
        };

        // Y1 硬件视种型钢
        public static readonly Dictionary<int, double[]> Y1Table = new Dictionary<int, double[]>
        {
            {15, new double[]{20,40,1,0.006}}, {20, new double[]{25,40,1,0.008}},{25, new double[]{30,40,1,0.01}},
            {32, new double[]{40,40,1,0.014}}, {40, new double[]{45,40,1,0.015}},{50, new double[]{60,40,1,0.019}},
            {65, new double[]{70,40,1,0.022}},
            {80, new double[]{90,50,2,0.07}},  {90, new double[]{95,50,2,0.075}},{100,new double[]{100,50,2,0.08}},
            {125,new double[]{120,50,2,0.08}}, {150,new double[]{150,50,2,0.13}},
            {200,new double[]{200,70,2,0.22}}, {250,new double[]{200,70,2,0.22}},
            {300,new double[]{250,70,2,0.28}}, {350,new double[]{250,70,2,0.28}},
            {400,new double[]{300,100,2,0.48}},{450,new double[]{300,100,2,0.48}},{500,new double[]{300,100,2,0.48}},
            {550,new double[]{300,100,2,0.48}},{600,new double[]{300,100,2,0.48}},
            {650,new double[]{300,150,2,0.72}},{700,new double[]{300,150,2,0.72}},{750,new double[]{300,150,2,0.72}},
            {800,new double[]{300,150,2,0.72}},{850,new double[]{300,150,2,0.72}},{900,new double[]{300,150,2,0.72}}
        };

        // P1·D 符中变截
        public static readonly Dictionary<string, double> P1DTable = new Dictionary<string, double>
        {
            {"A", 40},{"B", 60},{"C", 80},{"D",100},{"E",120},{"F",150},{"G",180},{"H",200}
        };

        #endregion

        #region 全局常量

        /// <summary>
        /// Matches two whole numbers separated by a lowercase "x", with optional whitespace around
        /// each part, and groups 1 and 2 capture the numbers as text. " 150 x 100 " matches, giving
        /// "150" and "100". "150X100" fails because no IgnoreCase option is set, and "150x100.5"
        /// fails because only digits are allowed. "150×100", using the multiplication sign seen in
        /// other tables' bolt strings, fails too. In .NET, \d also accepts other Unicode decimal
        /// digits, and $ also matches before one final newline, so "150x100\n" matches. Regex
        /// objects are immutable, so this one static instance serves every caller.
        /// </summary>
        public static readonly Regex HwRe   = new Regex(@"^\s*(\d+)\s*x\s*(\d+)\s*$");
        /// <summary>
        /// Matches text made only of one or more digits, with no sign, space or decimal point.
        /// "600" and "0012" match, while "", "-5", " 15" and "1.5" fail. A match does not mean the
        /// text fits an int: "99999999999" matches but overflows int.Parse. \d also accepts
        /// non-ASCII decimal digits, which int.Parse rejects with FormatException. As with HwRe, $
        /// lets one trailing newline through, so "15\n" matches.
        /// </summary>
        public static readonly Regex NumRe  = new Regex(@"^\d+$");
        /// <summary>
        /// Matches exactly one uppercase A, B or C. "a", "D", "AB" and "" all fail. Letters "D" in
        /// SubGTable and AnchorGTable, and "D" and "E" in T2CodeTable, lie outside it. Because $
        /// also matches before one final newline, "A\n" passes this check even though it would not
        /// equal the dictionary key "A".
        /// </summary>
        public static readonly Regex ABCRe  = new Regex(@"^[A-C]$");

        #endregion
    }
}

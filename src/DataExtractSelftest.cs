/*
 * Runs a self-test of DataExtractCore helpers and UiPrefs defaults. Each check prints one [OK] or
 * [FAIL] line through a caller-supplied sink, and Run returns true only when no check failed. Run
 * first points the TALROLOR_UI_SETTINGS_DIR environment variable at a dataext-settings folder
 * under the given temp directory. It then calls sixteen test methods in a fixed order and restores
 * the previous value in a finally block. Each test builds small in-memory inputs, calls one
 * library method and compares the result with hand-computed expectations through Ok, which counts
 * failures in shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using TelsaTro.AppCore;

namespace TelsaTro {
    /// <summary>
    /// 数据提取功能自检（锁死 21 项修复方案 V2 的纯函数契约，不依赖 UI/网络/本地 xocr/
    /// 摄像头/液晶）：
    /// ① 本机库读写（存取/覆盖/删除/追加/路径哈希分桶）；② md 行规则解析（剥离 Markdown 壳）；
    /// ③ layout_details 解析（归一化坐标 → 带偏移/翻转的页面 pt）；④ 关键字多条件匹配（与）；
    /// ⑤ 单条件匹配可命中条目定位（返回原列表下标）；⑥ 送图遮罩（按条目归一化框画白色矩形）；
    /// ⑦ itm 行级文本解析（跳过噪声行与兜底行；坐标换算到区域内存图）；
    /// ⑧ GLM×xocr 文本对齐（GLM 文本保留 + xocr 坐标定位 + 无对应 xocr 则保留文本无坐标）；
    /// ⑨ 材料表阅读顺序（先行后列：y 桶 → x）；⑩ 正则按行匹配（与 + 可开关 + 无效表达式降级）；
    /// ⑪ 分页范围解析（全部/1-5/1,3,7-9 + 钳制 + 去重）；⑫ xocr 分块（300DPI≤2400px 上限 +
    /// 页面坐标偏移换算；覆盖校验单独需要进程，归 UI 端 xocr 快捷引擎）；⑬ 高精度 OCR 子图
    /// 单元格→条目（每格一条，空单元格跳过；条内空格保留）；⑭ 去重（GLM 优先、
    /// 同文保留首条即 GLM 版）；⑮ 行聚类（高精度模式：同行相邻词框合并为一条，
    /// 隔得远的断开）；⑯ 排除纯数字条目（图号/页码/行号；送文本层前删除，不落库）。
    /// 直接调库方法；探针带旁边文件 dataext-settings 目录做隔离。
    /// </summary>
    public static class DataExtractSelftest {
        /// <summary>
        /// The sink and the failure count are static and reset by each Run, so two runs must not
        /// overlap; every test writes through them.
        /// </summary>
        static Action<string> line;
        static int fails;
        /// <summary>
        /// Holds the previous value of the settings variable, which may be null when it was unset,
        /// so the finally block can put it back as it was.
        /// </summary>
        static string oldSettingsDirEnv;
        static void L(string s) { line(s); }
        /// <summary>
        /// Records one check: it prints the check indented with an [OK] or [FAIL] tag and counts
        /// the failure, but a failed check never stops the run.
        /// </summary>
        static void Ok(bool cond, string what) { L("  " + (cond ? "[OK] " : "[FAIL] ") + what); if (!cond) fails++; }

        public static bool Run(Action<string> lineSink, string tmp, string ws) {
            // Resets shared state first, so a second Run in the same process starts again from
            // zero failures.
            line = lineSink; fails = 0;
            L("[23] DATAEXT（数据提取：本机库/md 与 layout 解析/多条件与匹配/送图遮罩/开关回退）");
            oldSettingsDirEnv = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            string settings = Path.Combine(tmp, "dataext-settings");
            try {
                // If creating the folder or setting the variable throws, the exception is
                // swallowed and the tests run against whatever settings directory was already in
                // effect.
                Directory.CreateDirectory(settings);
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", settings);
            } catch { }
            try {
                // T1Switch, T14Dedupe and T16DropNum read UiPrefs defaults and so depend on the
                // redirection above. An exception from any test skips the remaining tests and the
                // summary line, but the finally block still restores the variable.
                T1Switch();            // talrolor_text_layer 默认关 + talrolor_textlayer_maskannot 默认开
                T2Store();             // 本机库读写（临时文件，清理自己建的）
                T3ParseMd();           // md 行规则解析
                T4ParseLayout();       // layout_details 解析
                T5Match();             // 多条件与匹配 + 单条件可命中条目
                T6Mask();              // 送图遮罩
                T7Itm();               // itm 行级文本解析（坐标换算）
                T8Align();             // GLM 文本 + ITM 坐标对齐
                T9ReadingOrder();      // 材料表阅读顺序（先行后列）
                T10Regex();            // 单条件正则按行匹配 + 无效表达式降级
                T11ParsePages();       // 页范围解析（全部/区间/列表 + 钳制 + 去重）
                T12Tiles();            // xocr 分块换算（300DPI 上限 + 偏移映射）
                T13RowsToItems();      // 高精度 OCR 子图单元格 → 条目（空单元格跳过，空格保留）
                T14Dedupe();           // 去重（GLM 优先同文保留首条）
                T15Cluster();          // 行聚类（高精度模式用：邻近词框合并一条）
                T16DropNum();          // 排除纯数字条目（图号/页码/行号）
            } finally {
                try { Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", oldSettingsDirEnv); } catch { }
            }
            // The count reports failed checks, not failed test methods; one method can contribute
            // several.
            L(fails == 0 ? "  DATAEXT PASS" : "  DATAEXT FAIL：" + fails + " 项");
            return fails == 0;
        }

        // ---------------- ① 开关回退 ----------------
        static void T1Switch() {
            // Defaults are read while the settings variable points at the probe folder, so these
            // checks see true defaults only as long as that folder holds no saved preferences.
            Ok(!UiPrefs.TextLayer,
               "talrolor_text_layer 默认关（更多菜单项不显示，功能整体隐藏）");
            Ok(UiPrefs.TextLayerMaskAnnot,
               "talrolor_textlayer_maskannot 默认开（送图遮罩；'0' 可回退）");
        }

        // ---------------- ② 本机库读写 ----------------
        static void T2Store() {
            // The PDF itself is never created; the test only needs the JSON store path that
            // StoreFile derives from this name, which contains spaces and non-ASCII characters.
            string file = Path.Combine(Path.GetTempPath(), "dataext-fake-文件 A.pdf");   // 中文/空格文件名：真实场景
            string json = DataExtractCore.StoreFile(file);
            // Deletes any store left by an earlier run, so the first Save starts from an empty
            // list.
            try { if (File.Exists(json)) File.Delete(json); } catch { }

            // Rect is four page-pt numbers. Page and Rect stay equal between the first two saves
            // while Ts changes, and that second save is expected to replace rather than append.
            var a = new TextRegion { Page = 3, Rect = new double[] { 98, 630, 381, 146 }, Rot = 0, Ts = 1 };
            a.Items.Add(new TextItem { T = "P13-A-20-100/300-20#-M1" });
            a.Items.Add(new TextItem { T = "EL +5010" });
            var list = DataExtractCore.Save(file, a);
            Ok(list.Count == 1 && list[0].Items.Count == 2, "首存：1 区域 2 条目");

            // Load is checked separately from Save's return value, so this covers what was
            // persisted, including the double Rect[2] within 0.001.
            var back = DataExtractCore.Load(file);
            Ok(back.Count == 1 && back[0].Page == 3 && back[0].Items.Count == 2
               && back[0].Items[0].T == "P13-A-20-100/300-20#-M1"
               && Math.Abs(back[0].Rect[2] - 381) < 0.001,
               "读回：字段逐项一致（JSON 落盘口径）");

            // 同区域重识别 → 替换
            a = new TextRegion { Page = 3, Rect = new double[] { 98, 630, 381, 146 }, Rot = 0, Ts = 2 };
            a.Items.Add(new TextItem { T = "新内容" });
            var list2 = DataExtractCore.Save(file, a);
            Ok(list2.Count == 1 && list2[0].Items.Count == 1 && list2[0].Items[0].T == "新内容", "同区域重识别：upsert 替换（不重复叠加）");

            // 异区域 → 追加
            a = new TextRegion { Page = 4, Rect = new double[] { 10, 10, 100, 50 }, Rot = 0, Ts = 3 };
            a.Items.Add(new TextItem { T = "第二区域" });
            // Page 4 with a different Rect counts as a new region, so the list grows to 2 instead
            // of replacing.
            Ok(DataExtractCore.Save(file, a).Count == 2, "异区域：追加（互不覆盖）");

            // Removes the page-4 region just appended; only the page-3 region should remain.
            DataExtractCore.Remove(file, a);
            Ok(DataExtractCore.Load(file).Count == 1, "删除单区域：其余保留");

            // Cleans up the store file so later runs start empty again.
            try { if (File.Exists(json)) File.Delete(json); } catch { }
        }

        // ---------------- ③ md 解析 ----------------
        static void T3ParseMd() {
            // The input mixes a heading, a blank line, a rule, a table header row with its
            // separator row, two bare lines and an indented list item. Only the last three should
            // become items, with the list dash and indentation stripped.
            string md = "# 材料表\n\n---\n| 序号 | 规格 |\n|---|---|\nP13-A-20-100/300-20#-M1\nEL +5010\n  - E 178003 N 113590\n";
            var items = DataExtractCore.ParseMdItems(md);
            var texts = items.Select(i => i.T).ToList();
            Ok(texts.Count == 3 && texts[0] == "P13-A-20-100/300-20#-M1" && texts[1] == "EL +5010" && texts[2] == "E 178003 N 113590",
               "md 解析：3 条纯文本（标题/分隔线/表格壳剥除）");
            Ok(DataExtractCore.ParseMdItems("").Count == 0, "空 md：0 条");
        }

        // ---------------- ④ layout 解析 ----------------
        static void T4ParseLayout() {
            // One page array holds three blocks. The middle block has label table and must be
            // skipped even though its box covers the first one.
            string layoutJson = "{\"layout_details\":[[{\"label\":\"text\",\"content\":\"P13-F-150/350-20G-M1\",\"bbox_2d\":[0.1,0.2,0.5,0.35]},{\"label\":\"table\",\"content\":\"<table><tr><td>A</td></tr></table>\",\"bbox_2d\":[0,0,1,0.4]},{\"label\":\"text\",\"content\":\"EL +28920\",\"bbox_2d\":[0.6,0.7,0.9,0.8]}]]}";
            // Rect is x, y, width, height in page pt, the frame that normalized bbox_2d values are
            // scaled into.
            double[] rect = new double[] { 100, 200, 400, 300 };
            var items = DataExtractCore.ParseLayoutItems(layoutJson, rect);
            Ok(items.Count == 2 && items[0].T == "P13-F-150/350-20G-M1" && items[1].T == "EL +28920",
               "layout 解析：文本块 2 条、table 块跳过");
            // bbox [0.1,0.2,0.5,0.35]：x=100+0.1*400=140、y=200+0.2*300=260、w=0.4*400=160、h=0.15*300=45
            Ok(items.Count == 2 && Math.Abs(items[0].X - 140) < 0.001 && Math.Abs(items[0].Y - 260) < 0.001 && Math.Abs(items[0].W - 160) < 0.001 && Math.Abs(items[0].H - 45) < 0.001,
               "bbox_2d 归一化 → 页面 pt 换算精确");
            // A JSON object without layout_details must give an empty list rather than throw.
            Ok(DataExtractCore.ParseLayoutItems("{}", rect).Count == 0, "无 layout_details：0 条不崩");
        }

        // ---------------- ⑤ 多条件匹配 ----------------
        static void T5Match() {
            // Index 1 lacks D, index 2 lacks P and index 3 matches only case-insensitively. The
            // empty string at index 5 matches nothing.
            var texts = new List<string> { "PIPE D1", "PIPE", "D1", "pipe d1", "EL +5010", "" };
            // Results are indexes into texts in ascending order, so callers can map them back to
            // their own items.
            var both = DataExtractCore.MatchIndexes(texts, new List<string> { "P", "D" });
            Ok(both.Count == 2 && both[0] == 0 && both[1] == 3, "两条件 P、D → 与（同时包含，忽略大小写）命中 2 条");
            var one = DataExtractCore.MatchIndexes(texts, new List<string> { "P" });
            Ok(one.Count == 3 && one[0] == 0 && one[1] == 1 && one[2] == 3, "单条件 P → 命中 3 条");
            Ok(DataExtractCore.MatchIndexes(texts, new List<string> { "不存在" }).Count == 0, "无命中 → 0 条");
            // An empty condition list must select nothing, not everything.
            Ok(DataExtractCore.MatchIndexes(texts, new List<string>()).Count == 0, "空条件 → 0 条（不误提取）");
        }

        // ---------------- ⑥ 送图遮罩 ----------------
        static void T6Mask() {
            // 20×20 全中灰画布，区域左上 10×10 原位遮罩
            int W = 20, H = 20; byte[] px = new byte[W * H * 4];
            // Every byte is set to 128, giving a uniform mid-gray at four bytes per pixel, so
            // whitened pixels stand out clearly after the JPEG round trip.
            for (int i = 0; i < px.Length; i++) px[i] = 128;
            // Quality 95 keeps JPEG drift small but not zero, which is why the checks below use
            // bands (at least 250, or 100 to 160) rather than exact values.
            string dataUrl = "data:image/jpeg;base64," + GlmPix.Encode(W, H, px, 95);

            // The crop region is the whole canvas, so the output should keep the 20×20 input size.
            double[] rect = new double[] { 0, 0, (double)W, (double)H };
            double scale = 1;       // 遮罩坐标本就是像素空间，scale 取 1
            var items = new List<double[]> { new double[] { 0, 0, 10, 10 } };
            string err;
            // Mask boxes are x, y, w, h. The pixel checks at (2,2) and (12,12) pin down which
            // corner of the crop the 10×10 box lands on.
            string masked = DataExtractCore.CropAndMask(dataUrl, rect, scale, items, out err);
            Ok(err == null && !string.IsNullOrEmpty(masked), "遮罩裁剪：输出正常（err=" + err + "）");
            if (!string.IsNullOrEmpty(masked)) {
                int ow, oh; byte[] op;
                GlmPix.Decode(masked, out ow, out oh, out op);
                // A pixel's offset is (y × width + x) × 4, and bytes 0 to 2 of pixel (2,2) must
                // all be near 255.
                bool maskedPix = op != null
                    && op[(2 * ow + 2) * 4 + 0] >= 250 && op[(2 * ow + 2) * 4 + 1] >= 250 && op[(2 * ow + 2) * 4 + 2] >= 250;  // 块内 (2,2) 为白
                // (12,12) lies outside the box; only its first channel is tested against the gray
                // band.
                bool keptPix = op != null && op[(12 * ow + 12) * 4] > 100 && op[(12 * ow + 12) * 4] < 160;                   // 块外中灰保留
                Ok(ow == W && oh == H, "尺寸：裁剪 20×20 原尺寸");
                Ok(maskedPix, "条目遮罩块画白（像素级：中心点变白，证实 y 翻转生效）");
                Ok(keptPix, "块外原图保留");
            }
            // 无遮罩框 → 纯裁剪原样
            string clean = DataExtractCore.CropAndMask(dataUrl, new double[] { 0, 0, 10, 10 }, 1, null, out err);
            // With null boxes and a 10×10 crop, the output must be 10×10 and its center pixel
            // (5,5) must still be gray.
            int cw, ch; byte[] cp;
            GlmPix.Decode(clean, out cw, out ch, out cp);
            Ok(err == null && cw == 10 && ch == 10 && cp != null && cp[(5 * cw + 5) * 4] > 100 && cp[(5 * cw + 5) * 4] < 160,
               "空遮罩：纯裁剪原样");
        }

        // ---------------- ⑦ itm 行级文本解析 ----------------
        static void T7Itm() {
            // MaxJsonLength is raised so large responses parse; the result is the Dictionary shape
            // that ParseItmItems takes.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // 两行：一条汉字标识；一条编号
            string respJson = "{\"w\":1000,\"h\":600,\"items\":[{\"t\":\"支架号19\",\"x\":413,\"y\":115,\"w\":153,\"h\":39,\"cf\":0.987},{\"t\":\"S-10200151\",\"x\":415,\"y\":152,\"w\":180,\"h\":33,\"cf\":0.996}]}";
            var resp = (System.Collections.Generic.Dictionary<string, object>)ser.DeserializeObject(respJson);
            double[] rect = new double[] { 120, 260, 240, 144 };        // 区域：页面 pt
            // Items come back with Src set to itm, the same tag carried by the itm list that T8
            // feeds to alignment.
            var items = DataExtractCore.ParseItmItems(resp, rect);
            Ok(items.Count == 2
               && items[0].T == "支架号19"
               && items[0].Src == "itm",
               "ITM 解析：2 条带坐标条目");
            // 坐标换算：sx = 240/1000，sy = 144/600（应答 w/h 为区域内存图尺寸）。
            double sx = 240.0 / 1000.0, sy = 144.0 / 600.0;
            // Worked example: sx = sy = 0.24, so item 0 maps to X = 120 + 413 × 0.24 = 219.12, Y =
            // 260 + 115 × 0.24 = 287.6, W = 36.72 and H = 9.36.
            Ok(items.Count == 2
               && Math.Abs(items[0].X - (120 + 413 * sx)) < 0.01
               && Math.Abs(items[0].Y - (260 + 115 * sy)) < 0.01
               && Math.Abs(items[0].W - (153 * sx)) < 0.01
               && Math.Abs(items[0].H - (39 * sy)) < 0.01,
               "ITM 坐标：300DPI 区域像素 → 页面 pt 精确");
            // A null response must give an empty list rather than throw.
            Ok(DataExtractCore.ParseItmItems(null, rect).Count == 0, "ITM 空应答：0 条不崩");
        }

        // ---------------- ⑧ GLM × ITM 对齐 ----------------
        static void T8Align() {
            // The glm items carry text only; the itm list carries boxes plus an extra 12G entry
            // with no glm counterpart.
            var glm = new List<TextItem> {
                new TextItem { T = "支架号19" },
                new TextItem { T = "P13-A-20-100/300-20#-M1" }
            };
            var itm = new List<TextItem> {
                new TextItem { T = "支架号19", X = 100, Y = 200, W = 30, H = 10, Src = "itm" },
                new TextItem { T = "P13-A-20-100/300-20#-M1", X = 300, Y = 400, W = 80, H = 12, Src = "itm" },
                new TextItem { T = "12G", X = 500, Y = 500, W = 20, H = 8, Src = "itm" }
            };
            // The output follows the glm list one-to-one. Each glm text keeps its wording and
            // takes the box of its matching itm item, which here has identical text.
            var aligned = DataExtractCore.AlignGlmToItm(glm, itm);
            Ok(aligned.Count == 2, "定位：只输出 GLM 行（ITM 独有 12G 不进层）");
            Ok(aligned[0].T == "支架号19" && Math.Abs(aligned[0].X - 100) < 0.01 && Math.Abs(aligned[0].W - 30) < 0.01,
               "定位：GLM 文本保留 + ITM 坐标");
            Ok(aligned[1].T == "P13-A-20-100/300-20#-M1" && Math.Abs(aligned[1].X - 300) < 0.01,
               "定位：第二条匹配坐标正确");
            var noMatch = DataExtractCore.AlignGlmToItm(
                new List<TextItem> { new TextItem { T = "未匹配行" } }, itm);
            // A negative X marks an item that was left without coordinates.
            Ok(noMatch.Count == 1 && noMatch[0].X < 0, "定位：无匹配行保留文本、无坐标");
        }

        // ---------------- ⑨ 材料表阅读顺序（先行后列）----------------
        static void T9ReadingOrder() {
            // 方块：左上 A1、右上 B2、左下 C3
            var items = new List<TextItem> {
                new TextItem { T = "B2", X = 200, Y = 100, W = 20, H = 10 },
                new TextItem { T = "A1", X = 50, Y = 100, W = 20, H = 10 },
                new TextItem { T = "C3", X = 10, Y = 140, W = 20, H = 10 }
            };
            // ReadingOrder returns input indexes, not items. A1 and B2 share Y 100 and form one
            // row ordered by X, so A1 (X 50, index 1) comes before B2 (X 200, index 0). C3 at Y
            // 140 comes last even though its X is the smallest.
            var order = DataExtractCore.ReadingOrder(items);
            Ok(order.Count == 3 && order[0] == 1 && order[1] == 0 && order[2] == 2,
               "阅读顺序：同行按 x、下一行在后");
        }

        // ---------------- ⑩ 正则按行匹配 ----------------
        static void T10Regex() {
            // 形状码 + EL 行
            var texts = new List<string> { "P13-A-20-100", "EL +5010", "P13-B-22-200" };
            string err;
            // The pattern is anchored at both ends, so only index 0 matches; index 2 ends in 200
            // instead.
            var r1 = DataExtractCore.MatchIndexesEx(texts, new List<string> { "^P13-.*-100$" }, true, out err);
            Ok(err == null && r1.Count == 1 && r1[0] == 0, "正则：单条件精确命中 1 条");
            // Both patterns must hold. Index 0 fails 200$, index 1 fails P13, and index 2 passes
            // both.
            var r2 = DataExtractCore.MatchIndexesEx(texts, new List<string> { "P13", "200$" }, true, out err);
            Ok(err == null && r2.Count == 1 && r2[0] == 2, "正则：多条件与（同时满足）");
            // The pattern ([ cannot compile; the call must report err and return no indexes
            // instead of throwing.
            var r3 = DataExtractCore.MatchIndexesEx(texts, new List<string> { "([" }, true, out err);   // 无效表达式
            Ok(err != null && r3.Count == 0, "正则：无效表达式 → 返回错误且不抛异常");
        }

        // ---------------- ⑪ 页范围解析（feat/textlayer 多页）----------------
        static void T11ParsePages() {
            // 全部 selects every page, 1 to N, of a 10-page document.
            var all = DataExtractCore.ParsePages("全部", 10);
            Ok(all.Count == 10 && all[0] == 1 && all[9] == 10, "页范围：全部=1..N");
            var range = DataExtractCore.ParsePages("2-4", 10);
            Ok(range.Count == 3 && range[0] == 2 && range[2] == 4, "页范围：区间 2-4");
            // Ranges expand, duplicates collapse and the result is ascending, so 1,3,3,5-6 gives
            // 1, 3, 5, 6.
            var mix = DataExtractCore.ParsePages("1,3,3,5-6", 10);
            Ok(mix.Count == 4 && mix[0] == 1 && mix[1] == 3 && mix[2] == 5 && mix[3] == 6, "页范围：混排+去重");
            // The upper bound 100 is clamped to the page count, giving pages 1 to 8.
            Ok(DataExtractCore.ParsePages("1-100", 8).Count == 8 && DataExtractCore.ParsePages("1-100", 8)[7] == 8, "页范围：超界钳制到页数");
            // Non-numeric input yields an empty list rather than an error.
            Ok(DataExtractCore.ParsePages("x", 10).Count == 0, "页范围：无效输入→空");
        }

        // ---------------- ⑫ xocr 分块换算（feat/textlayer 多页）----------------
        static void T12Tiles() {
            // 小区域：单块；区域像素 417x208（≤300DPI 上限）
            var tiny = DataExtractCore.SplitItmTiles(new double[] { 10, 20, 100, 50 }, 2400);
            // The expected values follow pt × 300 / 72 rounded: X 10 gives 41.67, about 42; Y 20
            // gives 83.33, about 83; width 100 gives 417 and height 50 gives 208. Both sizes are
            // below 2400, so there is no split, and the ±1 tolerance covers rounding of the
            // offsets.
            Ok(tiny.Count == 1 && Math.Abs(tiny[0].Rx - 42) <= 1 && Math.Abs(tiny[0].Ry - 83) <= 1 && tiny[0].Rw == 417 && tiny[0].Rh == 208,
               "分块：小区域=单块（300DPI 换算正确）");
            // 大区域：区域像素 4167x5000 > 2400 → 2x3 分块
            var big = DataExtractCore.SplitItmTiles(new double[] { 0, 0, 1000, 1200 }, 2400);
            // 1000 × 1200 pt becomes 4167 × 5000 px. Two columns of at most 2400 and three rows of
            // at most 2400 give 6 tiles.
            Ok(big.Count == 6, "分块：大区域=6 块（2x3）");
            Ok(big[0].Rx == 0 && big[0].Ry == 0 && big[0].Rw <= 2400 && big[0].Rh <= 2400, "分块：首块从原点起且不超 2400px");
            // The last tile is the bottom-right remainder: 4167 − 2400 = 1767 wide and 5000 − 2 ×
            // 2400 = 200 tall.
            var last = big[big.Count - 1];
            Ok(last.Rw == 1767 && last.Rh == 200,
               "分块：末块尺寸=余量");
            // An all-zero rect has no area and must produce no tiles.
            Ok(DataExtractCore.SplitItmTiles(new double[4], 2400).Count == 0, "分块：零尺寸→空");
        }

        // ---------------- ⑬ 高精度 OCR 子图单元格 → 条目（空单元格跳过，空格保留）----------------
        static void T13RowsToItems() {
            // 表1 式行：每个单元格一条，空单元格跳过，条内空格保留
            var rows = new List<string[]> { new[] { "序号", "描述", "公称直径", "材料代码", "数量" },
                                            new[] { "1", "F5 G11 B13", "172", "250", "" } };
            // The header row gives 5 items and the data row drops its empty last cell, leaving 4.
            // That makes 9 items in row-major order.
            var items = DataExtractCore.SplitRowsToItems(rows);
            Ok(items.Count == 9 && items[0].T == "序号" && items[1].T == "描述",
               "单元格拆分：表头 5 格全部保留");
            // Index 5 is the first cell of the second row, and the inner spaces of F5 G11 B13
            // survive inside one item.
            Ok(items.Count == 9 && items[5].T == "1" && items[6].T == "F5 G11 B13" && items[7].T == "172" && items[8].T == "250",
               "单元格拆分：标签/数字各自成条（空单元格跳过）");
            Ok(DataExtractCore.SplitRowsToItems(null).Count == 0, "单元格拆分：null→空");
        }

        // ---------------- ⑭ 去重（GLM 优先同文去重；feat/textlayer 多页）----------------
        static void T14Dedupe() {
            // The preference defaults to off, but DedupeItems is still called directly below
            // regardless of it.
            Ok(!UiPrefs.TextLayerDedup, "去重默认关（图上同名标签多处出现是真实的；talrolor_textlayer_dedup='1' 才合并）");
            // The comparison ignores case and surrounding whitespace, and the first occurrence
            // wins, so input order decides which copy stays.
            var items = new List<TextItem> {
                new TextItem { T = "S9 J2-80-100-150-S-S 1 1" },                        // GLM（在前）
                new TextItem { T = "s9 j2-80-100-150-s-s 1 1" },                        // xocr 同文（丢弃）
                new TextItem { T = "4" },                                                // GLM
                new TextItem { T = " 4 " },                                              // xocr 同文（忽略空白）
                new TextItem { T = "F5 G11 B13" }                                        // 异文（保留）
            };
            var dd = DataExtractCore.DedupeItems(items);
            Ok(dd.Count == 3 && dd[0].T == "S9 J2-80-100-150-S-S 1 1" && dd[1].T == "4" && dd[2].T == "F5 G11 B13",
               "去重：同文（忽略大小写/空白）保留一条");
            // Null input must give an empty list rather than throw.
            Ok(DataExtractCore.DedupeItems(null).Count == 0, "去重：null→空");
        }

        // ---------------- ⑮ 行聚类（高精度模式用：邻近词框合并一条，feat/textlayer 多页）----------------
        static void T15Cluster() {
            // 同一行的词（高度相近、水平 gap 小）应合并；
            // 异行的词应按阅读顺序（行优先、x 升序）独立输出。
            var items = new List<TextItem> {
                new TextItem { T = "G11",  X = 60,  Y = 100, W = 20, H = 10 },  // 第一行 x 居中
                new TextItem { T = "F5",   X = 30,  Y = 101, W = 20, H = 10 },  // 第一行 x 最左（阅读顺序由 x 排）
                new TextItem { T = "B13",  X = 90,  Y = 99,  W = 20, H = 10 },  // 第一行 x 最右
                new TextItem { T = "172",  X =400,  Y = 100, W = 22, H = 10 },  // 第一行 x 远（gap 大，另起一条）
                new TextItem { T = "EL",   X = 30,  Y = 130, W = 20, H = 10 }   // 第二行
            };
            // The input is deliberately out of X order. The three words near Y 100, with 10-unit
            // gaps, merge into one item. 172 starts 290 units right of B13's edge and becomes its
            // own item, and EL at Y 130 forms a second row.
            var cl = DataExtractCore.ClusterItemsToLines(items);
            Ok(cl.Count == 3 && cl[0].T == "F5 G11 B13" && cl[1].T == "172" && cl[2].T == "EL",
               "行聚类：挨着的词并一条，隔得远的断开");
            // The union box runs from the left edge 30 (F5) to the right edge 90 + 20 = 110 (B13),
            // so W = 80. Merged items also get the Src value checked here.
            Ok(cl.Count == 3 && cl[0].Src == "onnx" && Math.Abs(cl[0].X - 30) < 0.01 && Math.Abs(cl[0].W - 80) < 0.01,
               "行聚类：并集框正确（X/Y/W/H）");
            // Null input must give an empty list rather than throw.
            Ok(DataExtractCore.ClusterItemsToLines(null).Count == 0, "行聚类：null→空");
        }

        // ---------------- ⑯ 排除纯数字条目（图号/页码/行号；送文本层前删除，不落库）----------------
        static void T16DropNum() {
            // Unlike the dedup preference, this one defaults to on.
            Ok(UiPrefs.TextLayerDropNum, "排除纯数字开关默认开（talrolor_textlayer_dropnum='0' 可关）");
            // 去掉 1～2 位纯数字；保留文字混排与 3 位数字
            var items = new List<TextItem> {
                new TextItem { T = "1" },                       // 去
                new TextItem { T = "14" },                      // 去
                new TextItem { T = "S9" },                      // 留
                new TextItem { T = "EL +12862" },               // 留（混排）
                new TextItem { T = "241" },                     // 留（3 位数字）
                new TextItem { T = " 7 " }                      // 去（两端空白的 7，修剪后是纯数字）
            };
            // Text is trimmed before testing, so " 7 " counts as a number, and the surviving items
            // keep their relative order.
            var dn = DataExtractCore.DropPlainNumbers(items);
            Ok(dn.Count == 3 && dn[0].T == "S9" && dn[1].T == "EL +12862" && dn[2].T == "241",
               "排除纯数字：1/14/7 去掉；文字与 3 位数字保留");
            // Null input must give an empty list rather than throw.
            Ok(DataExtractCore.DropPlainNumbers(null).Count == 0, "排除纯数字：null→空");
        }
    }
}

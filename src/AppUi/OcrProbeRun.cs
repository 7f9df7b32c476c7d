/*
 * Provides command-line probes that each parse an argument array (args[0] is the switch, args[1]
 * the PDF path), call one kernel client or service, print the result to the console and return a
 * process exit code. The OCR, render, annotation and tile probes all locate their native
 * executables through KernelBin. A client is constructed with that directory, then started or
 * checked for availability before any request is made. In every probe, too few arguments returns
 * 2; the other non-zero codes mark later failures.
 */
using System;
using System.Windows;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppUi
{
    internal static class OcrProbeRun
    {
        // 取证：识别一页 → 打印引擎原始行与 BuildTable 处理后的表。
        public static int Run(string[] args)
        {
            // --ocr-probe <pdf> <page> [l t w h]
            if (args.Length < 3) { Console.WriteLine("用法: --ocr-probe <pdf> <page> [l t w h]"); return 2; }
            string pdf = args[1];
            int page;
            if (!int.TryParse(args[2], out page) || page < 1) { Console.WriteLine("页码无效"); return 2; }
            if (!File.Exists(pdf)) { Console.WriteLine("PDF 不存在: " + pdf); return 2; }
            double[] rect = null;
            // A crop rectangle is used only when all four values are given, all parse, and width
            // and height are positive; otherwise rect stays null and is passed to RecognizePage as
            // null.
            if (args.Length >= 7)
            {
                double l, t, w, h;
                if (double.TryParse(args[3], out l) && double.TryParse(args[4], out t)
                    && double.TryParse(args[5], out w) && double.TryParse(args[6], out h) && w > 0 && h > 0)
                    rect = new[] { l, t, w, h };
            }
            string kbin = KernelBin();
            var ocr = new MatOcrRealClient(kbin);
            Console.WriteLine("引擎可执行: " + (ocr.Available ? "是" : "否（缺 matocr_cpp.exe 或 models\\ppocrv5_dict.txt）"));
            if (!ocr.Available) { Console.WriteLine("引擎不可用，无法取证。请确认 " + kbin + " 下 matocr_cpp.exe 与 models 目录在位。"); return 3; }
            var session = new TelsaTro.AppCore.RecognitionSession(ocr, new System.Collections.Generic.Dictionary<string, object>());
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The stopwatch spans only this call, so the printed time excludes client start-up and
            // output.
            var res = session.RecognizePage(pdf, page, rect, null);
            sw.Stop();
            Console.WriteLine("识别耗时 " + sw.ElapsedMilliseconds + "ms  Ok=" + res.Ok + (res.Ok ? "" : "  Error=" + res.Error));
            // Exit code 4 covers a failed result as well as a null or empty row list. This guard
            // also keeps the Max on the next line from running over an empty sequence.
            if (!res.Ok || res.RawRows == null || res.RawRows.Count == 0) { Console.WriteLine("本机引擎无行返回。"); return 4; }
            // Null rows count as width 0, so a page with rows of 3, null and 5 cells reports 5.
            Console.WriteLine("原始行数=" + res.RawRows.Count + "  最宽列数=" + System.Linq.Enumerable.Max(res.RawRows, r => r == null ? 0 : r.Length));
            int i = 0;
            foreach (var row in res.RawRows)
                Console.WriteLine("R" + (i++).ToString("D3") + " | " + string.Join(" ║ ", System.Linq.Enumerable.Select(row ?? new string[0], c => (c ?? "").Replace("\n", " "))));
            Console.WriteLine();
            Console.WriteLine("=== BuildTable（分列/纠错后，导出用的就是这张表）===");
            if (res.Table != null)
            {
                // Missing Header or Kinds print as empty lists instead of failing the join.
                Console.WriteLine("表头: " + string.Join(" ║ ", res.Table.Header ?? new string[0]));
                Console.WriteLine("列类型: " + string.Join(",", res.Table.Kinds ?? new System.Collections.Generic.List<string>()));
                foreach (var r in res.Table.Rows)
                    Console.WriteLine("T | " + string.Join(" ║ ", r));
            }
            try { ocr.Dispose(); } catch { }
            return 0;
        }

        // 渲染底图：--render-probe <pdf> <page> <out.png> [scale]
        public static int RenderRun(string[] args)
        {
            if (args.Length < 4) { Console.WriteLine("用法: --render-probe <pdf> <page> <out.png> [scale]"); return 2; }
            int page = int.Parse(args[2]); double scale = args.Length >= 5 ? double.Parse(args[4]) : 1.2;
            // Start is called before RenderPage, the same order used in the other client probes.
            var ann = new PdfAnnotRealClient(KernelBin()); ann.Start();
            var r = ann.RenderPage(args[1], page, scale, 85);
            // Any result without a true "ok" and a "dataUrl" entry counts as failure and returns
            // 3.
            if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"]) || !r.ContainsKey("dataUrl"))
            { Console.WriteLine("RENDER 失败"); return 3; }
            string durl = Convert.ToString(r["dataUrl"]);
            int c = durl.IndexOf(",");
            // Only the text after the first comma is decoded, as in "data:image/png;base64,AAAA".
            // A string with no comma is decoded whole.
            byte[] png = Convert.FromBase64String(c >= 0 ? durl.Substring(c + 1) : durl);
            File.WriteAllBytes(args[3], png);
            Console.WriteLine("RENDER ok bytes=" + png.Length + " → " + args[3]);
            return 0;
        }

        // 增量保存取证：--delta-probe <pdf> [pages]
        public static int DeltaProbe(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("用法: --delta-probe <pdf> [pages]"); return 2; }
            string pdf = args[1];
            try
            {
                var svc = new TelsaTro.AppCore.SaveService();
                // Without a pages argument the count stays 2312. A non-numeric argument makes
                // TryParse set it to 0.
                int pages = 2312; if (args.Length >= 3) int.TryParse(args[2], out pages);
                var ann = new TelsaTro.AppCore.AnnotationSession { PageCount = pages };
                // The baseline is registered before page 5 is marked, so PlanOnly runs after that
                // mark is in place.
                bool reg = svc.RegisterBaseline(pdf, ann);
                ann.MarkStickerPage(5);
                var plan = svc.PlanOnly(pdf, ann, 0, 0);
                Console.WriteLine("registerBaseline=" + reg + "  eligible=" + plan.Eligible + "  reason=" + plan.Reason + "  " + plan.Debug);
                // Exit 0 requires both a registered baseline and an eligible plan. An exception
                // from any step in the try block returns 4.
                return (reg && plan.Eligible) ? 0 : 3;
            }
            catch (Exception e) { Console.WriteLine("异常: " + e.Message); return 4; }
        }

        /// <summary>
        /// An existing directory named in TALROLOR_KERNEL_BIN wins. Next comes weld-project\bin
        /// under the app base, and finally the base directory itself.
        /// </summary>
        private static string KernelBin()
        {
            string k = Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN");
            if (!string.IsNullOrEmpty(k) && Directory.Exists(k)) return k;
            string b = AppDomain.CurrentDomain.BaseDirectory;
            string o = Path.Combine(b, "weld-project", "bin");
            return Directory.Exists(o) ? o : b;
        }

        // 注释读取并打印：--annot-probe <pdf> <page>
        public static int AnnotsRun(string[] args)
        {
            if (args.Length < 3) { Console.WriteLine("用法: --annot-probe <pdf> <page>"); return 2; }
            int page = int.Parse(args[2]);
            var ann = new TelsaTro.TalrolorClients.PdfAnnotRealClient(KernelBin()); ann.Start();
            var res = ann.Annots(args[1], page);
            // The serializer's length limit is raised to int.MaxValue so large annotation results
            // can be serialized.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string outp = ser.Serialize(res);
            // Only the first 6000 characters are printed.
            Console.WriteLine(outp.Length > 6000 ? outp.Substring(0, 6000) : outp);
            return 0;
        }

        // 瓦片探针：--tile-probe <pdf> <page> <outDir> [scale]，最多写出 3 张 JPG 瓦片。
        public static int TileRun(string[] args)
        {
            if (args.Length < 4) { Console.WriteLine("用法: --tile-probe <pdf> <page> <outDir> [scale]"); return 2; }
            double scale = args.Length >= 5 ? double.Parse(args[4]) : 1.5;
            var ann = new TelsaTro.TalrolorClients.PdfAnnotRealClient(KernelBin());
            ann.Start();
            var res = ann.BatchTiles(args[1], int.Parse(args[2]), scale, 85, 1024, false);
            if (res == null || !res.ContainsKey("ok") || !Convert.ToBoolean(res["ok"]))
            { Console.WriteLine("tiles-fail"); return 3; }
            Directory.CreateDirectory(args[3]);
            // A missing or non-enumerable "tiles" entry leaves the loop skipped, and the probe
            // still reports success with count 0.
            var tiles = res.ContainsKey("tiles") ? res["tiles"] as System.Collections.IEnumerable : null;
            int n = 0;
            if (tiles != null) foreach (var o in tiles)
            {
                var t = o as System.Collections.Generic.Dictionary<string, object>;
                if (t == null) continue;
                string du = t.ContainsKey("dataUrl") ? Convert.ToString(t["dataUrl"]) : "";
                // comma is the index just past the first comma. For "a,b", IndexOf gives 1, comma
                // is 2 and "b" is decoded. With no comma it is 0, and a trailing comma makes it
                // equal the length; both entries are skipped.
                int comma = du.IndexOf(",") + 1;
                if (comma <= 0 || comma >= du.Length) continue;
                byte[] jpg = Convert.FromBase64String(du.Substring(comma));
                File.WriteAllBytes(Path.Combine(args[3], "tile" + (n++) + ".jpg"), jpg);
                // n counts only files actually written, so skipped entries do not use up the limit
                // of three.
                if (n >= 3) break;
            }
            Console.WriteLine("TILES ok count=" + n);
            return 0;
        }
    }
}

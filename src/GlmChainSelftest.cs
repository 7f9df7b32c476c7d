using System;
using System.Collections.Generic;
using System.Linq;
using TelsaTro.AppCore;

namespace TelsaTro
{
    // ---------- 云端识别链规则层（不联网）：缓存键、发送上限、回表行规则 ----------
    public static class GlmChainSelftest
    {
        private static Action<string> line;
        private static int fails;

        private static void Ok(bool cond, string what)
        {
            line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        public static bool Run(Action<string> ln, string tmpDir, string ws)
        {
            line = ln; fails = 0;
            line("[GLMCHAIN] 识别链规则层（无网络）");
            try
            {
                double[] box = { 101, 203, 398, 152 }, nudged = { 103, 199, 402, 149 };
                Ok(GlmChain.PKey("f", 3, box) == GlmChain.PKey("f", 3, nudged), "框微动几 pt 共用缓存键");
                Ok(GlmChain.PKey("f", 3, box) != GlmChain.PKey("f", 4, box), "不同页不共用缓存键");
                Ok(GlmChain.PKey("f", 3, box, new[] { 50.0 }) != GlmChain.PKey("f", 3, box, new[] { 90.0 }), "不同列线方案不共用缓存键");
                Ok(GlmChain.CapForRect(new double[] { 0, 0, 800, 100 }) == 3200 && GlmChain.CapForRect(new double[] { 0, 0, 300, 100 }) == 2400, "长边 >600pt 发送上限 3200px，否则 2400px");

                var rows = new List<string[]> { new[] { "序号", "名称" }, new[] { "1", "法兰" }, new[] { "1", "法兰" }, new[] { "2", "弯头" } };
                int removed;
                Ok(GlmPix.DedupRows(rows, out removed).Count == 3 && removed == 1, "相邻重复行去掉一行");
                var ragged = new List<string[]> { new[] { "a", "b", "c" }, new[] { "d" } };
                Ok(GlmPix.AlignToCuts(ragged, 2).All(r => r.Length == 3), "按列线补齐到最宽行");
                var made = Enumerable.Range(1, 9).Select(i => new[] { i.ToString(), "x" }).ToList();
                Ok(GlmPix.Hallucinated(0.001, made) && !GlmPix.Hallucinated(0.05, made), "几乎无墨页返回满表 = 幻觉；有墨页不拦");
                Ok(GlmPix.InkBandSuspicious(2, 9) && !GlmPix.InkBandSuspicious(5, 9), "返回行数远多于文字带 → 可疑");
            }
            catch (Exception e) { Ok(false, "规则层异常 " + e.Message); }
            line("[GLMCHAIN] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }
    }
}

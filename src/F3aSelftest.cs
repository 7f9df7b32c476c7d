using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelsaTro.AppCore;

namespace TelsaTro
{
    // ---------- F3a 方框：矩形边框焊口（新建随设置 · 落盘字段 · 改回圆形可撤销） ----------
    public static class F3aSelftest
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
            line("[F3A] 方框焊口");
            try
            {
                var s = new AnnotationSession { PageCount = 2 };
                s.Settings.BorderStyle = "rect";
                AppAnno a = s.AddWeld(1, 20, 20, 60, 60);
                Ok(a.BorderStyle == "rect", "新建焊口沿用设置的方框边框");
                var meta = MarkerTail.BuildMeta(s, 2, "h");
                var saved = ((IEnumerable)meta["annotations"]).Cast<Dictionary<string, object>>().FirstOrDefault();
                Ok(saved != null && Convert.ToString(saved["borderStyle"]) == "rect", "落盘数据带 borderStyle=rect");
                Ok(Convert.ToString(((Dictionary<string, object>)meta["settings"])["borderStyle"]) == "rect", "设置的边框样式一并落盘");
                s.EditAnno(a.Id, new Dictionary<string, string> { { "borderStyle", "circle" } }, false);
                Ok(s.Annos.First(x => x.Id == a.Id).BorderStyle == "circle", "单个焊口改回圆形");
                s.Undo();
                Ok(s.Annos.First(x => x.Id == a.Id).BorderStyle == "rect", "撤销后恢复方框");
            }
            catch (Exception e) { Ok(false, "方框异常 " + e.Message); }
            line("[F3A] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using TelsaTro.TalrolorClients.Mock;

namespace TelsaTro
{
    // ---------- R1–R6 行协议：三个内核桩（pdfannot / pdfcore / matocr）的一问一答约定 ----------
    public static class ProtocolSelftest
    {
        private static Action<string> line;
        private static int fails;

        private static void Ok(bool cond, string what)
        {
            line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        private static Dictionary<string, object> J(string s)
        {
            return s == null ? null : new JavaScriptSerializer().DeserializeObject(s) as Dictionary<string, object>;
        }

        public static bool Run(Action<string> ln, string tmpDir)
        {
            line = ln; fails = 0;
            line("[3] 行协议 R1–R6（内核桩）");
            try
            {
                var annot = new MockPdfAnnot();
                var core = new MockPdfCore();
                var ocr = new MockMatOcr();
                // R1 握手：ping 有应答
                var p = J(annot.Respond("{\"req\":7,\"cmd\":\"ping\"}"));
                Ok(p != null && Equals(p["ok"], true) && Equals(p["pong"], true), "R1 pdfannot ping → ok+pong");
                Ok(Equals(J(core.Respond("{\"cmd\":\"ping\"}"))["ok"], true), "R1 pdfcore ping → ok");
                Ok(ocr.Start() == "READY 1", "R1 matocr READY 握手");
                // R2 请求号回显：带 req 原样回，缺 req 回 -1
                Ok(Convert.ToInt64(p["req"]) == 7, "R2 req 原样回显");
                Ok(Convert.ToInt64(J(annot.Respond("{\"cmd\":\"ping\"}"))["req"]) == -1, "R2 缺 req 回显 -1");
                // R3 坏 JSON：不抛、回 ok=false
                var bad = J(annot.Respond("{not json"));
                Ok(bad != null && Equals(bad["ok"], false) && Convert.ToString(bad["error"]) == "parse", "R3 pdfannot 坏 JSON → parse 错误");
                Ok(Equals(J(core.Respond("{oops"))["ok"], false), "R3 pdfcore 坏 JSON → ok=false");
                // R4 未知命令：明确拒绝
                Ok(Convert.ToString(J(annot.Respond("{\"req\":1,\"cmd\":\"nope\"}"))["error"]) == "badcmd", "R4 pdfannot 未知命令 → badcmd");
                Ok(Convert.ToString(J(core.Respond("{\"cmd\":\"nope\"}"))["error"]) == "unknown cmd", "R4 pdfcore 未知命令 → unknown cmd");
                // R5 空行不应答（调用方不得等待）
                Ok(annot.Respond("") == null && core.Respond("\r") == null && ocr.Respond("") == null, "R5 空行无应答");
                // R6 识别协议：未发 PDF 行前请求 → rc -2；坏 id → ERR
                var dead = J(ocr.Respond("REQ 3 x 0 1 100 100"));
                Ok(dead != null && Convert.ToInt32(dead["rc"]) == -2 && Convert.ToInt32(dead["id"]) == 3, "R6 未发 PDF → rc -2 且回显 id");
                Ok((ocr.Respond("REQ x") ?? "").StartsWith("ERR"), "R6 坏 id → ERR 行");
            }
            catch (Exception e) { Ok(false, "行协议异常 " + e.Message); }
            line("  行协议 " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }
    }
}

/*
 * Keeps one open PDF session and answers JSON-line commands for it, without echoing a request
 * number. open loads the session and paints the first page's seeded markers into the annotation
 * store, stat and save need that session, and close resets it and empties every store page. save
 * checks and parses a payload file, applies it to the store, then writes fixed bytes from
 * MockPayload by appending to or replacing the output file. The dirty flag ties save to open: once
 * a save passes its first checks, reopening the same file loads a new session rather than reusing
 * the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace TelsaTro.TalrolorClients.Mock
{
    /// <summary>
    /// 离线版 PdfCore.exe（-server 模式）。持有自己的 MockAnnotStore：save/save-append 的 payload 经 ApplySave 写入存根，可供断言。
    /// 保存时可由环境变量模拟授权拒绝；LicStatus() 给出无许可快照的授权状态。
    /// </summary>
    public class MockPdfCore
    {
        /// <summary>
        /// Page count reported by open, stat and full save, whatever pages the loaded document has.
        /// </summary>
        private const int Pages = 3;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private string sessionPath = "";
        private long sessionSize = 0L;
        private MockDoc session;
        /// <summary>
        /// Set by save once a session and a json path exist, cleared only by a fresh open or by
        /// close; while set, Open will not reuse the session.
        /// </summary>
        private bool dirty;
        private readonly MockAnnotStore store;

        public int SaveCount { get; private set; }
        public string LastSaveMode { get; private set; } = "";
        public MockAnnotStore Store { get { return store; } }
        /// <summary>
        /// The store is created with three pages, the same as Pages.
        /// </summary>
        public MockPdfCore() { store = new MockAnnotStore(3); }

        private static Dictionary<string, object> Ok()
        { return new Dictionary<string, object> { { "ok", true } }; }
        private static Dictionary<string, object> Err(string error)
        { return new Dictionary<string, object> { { "ok", false }, { "error", error } }; }

        private static string Str(Dictionary<string, object> q, string k)
        { return (q != null && q.ContainsKey(k) && q[k] != null) ? Convert.ToString(q[k]) : ""; }

        /// <summary>处理一行请求，返回单行响应。</summary>
        public string Respond(string line)
        {
            // Blank input gets no reply; unparseable or non-object JSON gets "bad json".
            if (line == null) return null;
            line = line.TrimEnd('\r');
            if (line.Length == 0) return null;
            Dictionary<string, object> q;
            try { q = (Dictionary<string, object>)json.DeserializeObject(line); }
            catch { return json.Serialize(Err("bad json")); }
            if (q == null) return json.Serialize(Err("bad json"));

            string cmd = Str(q, "cmd");
            Dictionary<string, object> body;
            switch (cmd)
            {
                case "ping":
                    body = Ok();
                    break;
                case "open":
                    body = Open(Str(q, "file"));
                    break;
                case "stat":
                    // Without an open session stat fails rather than reporting zeros.
                    body = session != null ? Stat() : Err("no open doc");
                    break;
                case "save":
                case "save-append":
                    // Both commands take one path; an empty "out" defaults to the session path
                    // inside Save.
                    body = Save(Str(q, "json"), Str(q, "out"), cmd == "save-append");
                    break;
                case "close":
                    // After this, open always loads afresh and save fails with rc 2 until a file
                    // is opened again.
                    session = null;
                    sessionPath = "";
                    sessionSize = 0L;
                    dirty = false;
                    foreach (var l in store.Pages) l.Clear();   // 清空存根各页
                    body = Ok();
                    break;
                default:
                    body = Err("unknown cmd");
                    break;
            }
            return json.Serialize(body);
        }

        private Dictionary<string, object> Open(string file)
        {
            // The failure reply still carries perf with docload 0, so callers find perf in both
            // outcomes.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", "open failed" },
                    { "perf", new Dictionary<string, object> { { "docload", 0 } } }
                };
            // File length is part of the reuse test: same path, same length, not dirty and still
            // open returns "reused" without reloading or reseeding the store.
            long size = new System.IO.FileInfo(file).Length;
            if (session != null && !dirty && sessionPath == file && sessionSize == size)
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "pages", Pages },
                    { "size", size },
                    { "reused", true },
                    { "perf", new Dictionary<string, object> { { "docload", 0 } } }
                };
            // A fresh load resets dirty and adds the first page's markers to the store without
            // clearing it; only close empties store pages.
            session = MockDocs.CreateDefault(file, size);
            sessionPath = file;
            sessionSize = size;
            dirty = false;
            var seeded = session.Pages[0].Annos;
            foreach (var m in seeded) store.PaintWeld(m);
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "pages", Pages },
                { "size", size },
                { "perf", new Dictionary<string, object> { { "docload", 1 } } }
            };
        }

        private Dictionary<string, object> Stat()
        {
            var dict = Ok();
            dict["size"] = sessionSize;
            dict["pages"] = Pages;
            dict["dirty"] = dirty;
            return dict;
        }

        private Dictionary<string, object> Save(string jsonFile, string outPath, bool appendMode)
        {
            // 环境变量 TALROLOR_MOCK_AUTH_DENY=1 时模拟保存时刻授权拒绝（rc:-97）：
            // 拒收 json、不写盘、不触 dirty
            if (Environment.GetEnvironmentVariable("TALROLOR_MOCK_AUTH_DENY") == "1")
            {
                const string det = "授权校验未通过（clock-tampered）";
                return new Dictionary<string, object>
                {
                    { "ok", false }, { "rc", -97 },
                    { "reason", "license" }, { "lic", "clock-tampered" },
                    { "detail", det }, { "error", det }
                };
            }
            // Checks run in order: environment override, session and json path (rc 2), file
            // present (rc 24), JSON parse (rc 25), validation (rc 23), then the write (rc 26).
            if (outPath.Length == 0) outPath = sessionPath;
            if (session == null || jsonFile.Length == 0)
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "rc", 2 },
                    { "error", "no open doc or no json" }
                };
            // Set before the file and payload checks, so a save that fails on a missing or invalid
            // payload still forces the next open of the same file to reload.
            dirty = true;
            if (!File.Exists(jsonFile))
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "rc", 24 },
                    { "error", "json file not found" }
                };
            Dictionary<string, object> payload;
            try { payload = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(jsonFile, Encoding.UTF8)); }
            catch { return new Dictionary<string, object> { { "ok", false }, { "rc", 25 }, { "error", "bad json payload" } }; }

            string validationError;
            if (!MockPayload.Validate(payload, out validationError))
                return new Dictionary<string, object> { { "ok", false }, { "rc", 23 }, { "error", validationError } };

            // ApplySave(payload) → store
            try { store.ApplySave(payload); } catch { /* payload 已校验，不预期非法 */ }
            // SaveCount and LastSaveMode change before the write, so a save ending in rc 26 is
            // still counted; an exception from ApplySave is swallowed and the save goes on.
            SaveCount++;
            LastSaveMode = appendMode ? "append" : "full";

            if (appendMode)
            {
                // Appends MockPayload's fixed segment, not the payload contents, creating the file
                // if absent; ReadWrite sharing lets other handles keep the file open meanwhile.
                byte[] seg = MockPayload.SegmentBytes();
                try { using (var outFs = new FileStream(outPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) outFs.Write(seg, 0, seg.Length); }
                catch { return new Dictionary<string, object> { { "ok", false }, { "rc", 26 }, { "error", "write failed" } }; }
                var dict = Ok();
                dict["mode"] = "append";
                dict["written"] = seg.Length;
                dict["ms"] = 1;
                return dict;
            }
            else
            {
                // Full mode replaces the output file with fixed bytes; only this reply adds rc 0
                // and the page count.
                byte[] full = MockPayload.FullOutputBytes();
                try { File.WriteAllBytes(outPath, full); }
                catch { return new Dictionary<string, object> { { "ok", false }, { "rc", 26 }, { "error", "write failed" } }; }
                var dict = Ok();
                dict["ms"] = 1;
                dict["rc"] = 0;
                dict["pages"] = Pages;
                dict["written"] = full.Length;
                return dict;
            }
        }

        /// <summary>无许可快照的授权状态。</summary>
        public Dictionary<string, object> LicStatus()
        {
            // A new dictionary with fixed values on each call; ok is false with reason no-license,
            // while allow still grants annot and sticker.
            var st = new Dictionary<string, object>();
            st.Add("ok", false);                 // 无许可快照
            st.Add("admin", false);
            st.Add("reason", "no-license");
            st.Add("user", "");
            st.Add("level", "");
            st.Add("expire", 0);
            st.Add("lease", 0);
            st.Add("leaseOk", false);
            st.Add("feat", new object[0]);
            st.Add("machine", "MOCK-DEVNUM-0000");
            st.Add("devnum", 0);
            st.Add("allow", new Dictionary<string, object> { { "annot", true }, { "sticker", true }, { "ocr", false }, { "export", false } });
            st.Add("shellOk", true);
            st.Add("flavor", "mock");
            st.Add("dbg", 0);
            return st;
        }
    }
}

/*
 * Drives a separate onnx-ocr.exe as a long-lived child process that speaks one JSON object per
 * line. Request stamps each payload with a "req" number, writes it to stdin and blocks until
 * ReadLoop, running on a background thread, completes the waiter registered under the same "req"
 * from stdout. Ocr is the public entry point: it checks the model files, sends one attempt through
 * OcrOnce, and on any reply without a true "ok" it restarts the process and tries once more before
 * turning the error text into a user-facing Chinese message. The gate lock guards proc and also
 * serialises writes to stdin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TorvoFen;

namespace TelsaTro.TalrolorClients
{
    public class OnnxOcrRealClient : IDisposable
    {
        private readonly string binDir;
        private Process proc;
        private int seq;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object gate = new object();
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// Set by Request on a write failure or timeout; OcrOnce reports it as the error of a null
        /// reply.
        /// </summary>
        public string LastError = "";

        public OnnxOcrRealClient(string bin)
        {
            // 传入 bin 目录
            binDir = bin;
        }

        private string ExePath
        {
            get
            {
                // 统一指向 bin/onnx
                string onnxDir = Path.Combine(binDir, "onnx");
                return Path.Combine(onnxDir, "onnx-ocr.exe");
            }
        }

        private static bool FileAny(params string[] paths)
        {
            foreach (string p in paths) { if (File.Exists(p)) return true; }
            return false;
        }

        public bool Available
        {
            get
            {
                string onnxDir = Path.Combine(binDir, "onnx");
                string internalDir = Path.Combine(onnxDir, "_internal");
                // Each of the three model files may sit either directly in onnx or in
                // onnx\_internal.
                bool ok = File.Exists(ExePath)
                    && FileAny(Path.Combine(onnxDir, "det.onnx"), Path.Combine(internalDir, "det.onnx"))
                    && FileAny(Path.Combine(onnxDir, "rec.onnx"), Path.Combine(internalDir, "rec.onnx"))
                    && FileAny(Path.Combine(onnxDir, "dict.txt"), Path.Combine(internalDir, "dict.txt"));
                return ok;
            }
        }

        private void ReadLoop(Process owner)
        {
            try
            {
                string line;
                while ((line = owner.StandardOutput.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    Dictionary<string, object> d;
                    try { d = json.Deserialize<Dictionary<string, object>>(line); } catch { continue; }
                    // Replies are matched on "req", not "id"; lines without it are ignored.
                    if (d == null || !d.ContainsKey("req")) continue;
                    int id = Convert.ToInt32(d["req"]);
                    TaskCompletionSource<Dictionary<string, object>> tcs;
                    lock (pending) { if (!pending.TryGetValue(id, out tcs)) tcs = null; else pending.Remove(id); }
                    if (tcs != null) tcs.TrySetResult(d);
                }
            }
            catch { }
            lock (gate)
            {
                // If proc now points at a newer process, this reader's end must not fail waiters
                // that belong to the replacement.
                if (!ReferenceEquals(proc, owner)) return;
                lock (pending) { foreach (var kv in pending) kv.Value.TrySetResult(null); pending.Clear(); }
            }
        }

        private void StartIfNeeded()
        {
            lock (gate)
            {
                // No handshake is awaited; a live process is assumed ready for the next write.
                if (proc != null && !proc.HasExited) return;

                string onnxDir = Path.Combine(binDir, "onnx");
                var psi = new ProcessStartInfo(ExePath)
                {
                    WorkingDirectory = onnxDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                Process local = Process.Start(psi);
                // stderr is drained asynchronously so the child never stalls on a full pipe.
                local.BeginErrorReadLine();
                proc = local;
                new Thread(() => ReadLoop(local)) { IsBackground = true, Name = "onnx-ocr-reader" }.Start();
            }
        }

        public Dictionary<string, object> Request(Dictionary<string, object> payload, int timeoutMs)
        {
            StartIfNeeded();
            int reqId;
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (pending)
            {
                // Number and registration happen under one lock, and the caller's payload
                // dictionary is modified in place with "req".
                reqId = ++seq;
                pending[reqId] = tcs;
                payload["req"] = reqId;
            }
            try
            {
                string line = json.Serialize(payload) + "\n";
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                // Writing under gate also makes writes wait while StartIfNeeded or Restart holds
                // the lock.
                lock (gate)
                {
                    proc.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                    proc.StandardInput.BaseStream.Flush();
                }
            }
            catch (Exception ex)
            {
                lock (pending) { pending.Remove(reqId); }
                LastError = "write: " + ex.Message;
                return null;
            }

            // A completed task holds null when the process ended or Restart released all waiters.
            if (!tcs.Task.Wait(timeoutMs))
            {
                lock (pending) { pending.Remove(reqId); }
                LastError = "timeout";
                return null;
            }
            return tcs.Task.Result;
        }

        private static string ZhErr(string e)
        {
            // Case-insensitive substring checks in this order, first match wins: "bad-roi busy"
            // yields the bad-roi message, and unmatched text is wrapped in the generic message.
            string s = (e ?? "").ToLower();
            if (s.Contains("bad-image")) return "图片解码失败，请重试";
            if (s.Contains("bad-roi")) return "识别区域无效，请重新框选";
            if (s.Contains("busy")) return "OCR 引擎忙，请稍后重试";
            if (s.Contains("timeout")) return "OCR 引擎超时，请重试";
            if (s.Contains("missing")) return "OCR 引擎组件缺失，请重新安装";
            if (s.Contains("no-reply")) return "OCR 引擎无响应";
            return "OCR 引擎异常（" + (e ?? "未知") + "）";
        }

        // 单次识别请求
        private Dictionary<string, object> OcrOnce(string pngB64, List<int> roi, List<int> cuts,
                                                    int timeoutMs, bool enhance, bool items, bool lowPri, bool useServer, bool digitRecheck)
        {
            // The four base keys are always sent; null roi or cuts become empty arrays.
            var payload = new Dictionary<string, object>
            {
                { "cmd", "ocr" },
                { "png", pngB64 ?? "" },
                { "roi", (roi ?? new List<int>()).ToArray() },
                { "cuts", (cuts ?? new List<int>()).ToArray() }
            };
            if (enhance) payload["enhance"] = true;
            if (items) payload["items"] = true;
            if (lowPri) payload["lowPri"] = true;
            if (useServer) payload["useServer"] = true;
            // Flags are sent only when they differ from the engine's defaults: the others only
            // when true, digitRecheck only when false.
            if (!digitRecheck) payload["digitRecheck"] = false;

            var r = Request(payload, timeoutMs);
            // A null reply becomes an ok=false result, so callers always get a dictionary.
            if (r == null) return new Dictionary<string, object> { { "ok", false }, { "error", LastError ?? "no-reply" } };
            return r;
        }

        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            return d != null && d.ContainsKey(k) && d[k] != null && Convert.ToBoolean(d[k]);
        }

        /// <summary>主动重启 ONNX 进程（软恢复）；下一次 Request 由 StartIfNeeded 重起。</summary>
        public void Restart()
        {
            lock (gate)
            {
                // A quit message with req 999998 is attempted before the kill; every failure is
                // ignored so Restart itself never throws.
                try { if (proc != null) { if (!proc.HasExited) { try { proc.StandardInput.WriteLine("{\"cmd\":\"quit\",\"req\":999998}"); } catch { } try { if (!proc.HasExited) proc.Kill(); } catch { } } } } catch { }
                proc = null;
                // Releasing waiters with null wakes any thread still blocked in Request.
                lock (pending) { foreach (var kv in pending) kv.Value.TrySetResult(null); pending.Clear(); }
            }
        }

        public Dictionary<string, object> Ocr(string pngB64, List<int> roi, List<int> cuts, int timeoutMs = 120000,
                                              bool enhance = false, bool items = false, bool lowPri = false,
                                              bool useServer = false, bool digitRecheck = true)
        {
            if (!Available) return new Dictionary<string, object> { { "ok", false }, { "error", "onnx-ocr missing" } };
            // 首次失败 → 重启重试；进程已死时附中文“已自动重启”提示
            var r1 = OcrOnce(pngB64, roi, cuts, timeoutMs, enhance, items, lowPri, useServer, digitRecheck);
            if (r1 != null && Truthy(r1, "ok")) return r1;
            // Checked before Restart, which always clears proc; true when no process existed or it
            // had exited.
            bool wasDead = proc == null || proc.HasExited;
            Restart();
            var r2 = OcrOnce(pngB64, roi, cuts, timeoutMs, enhance, items, lowPri, useServer, digitRecheck);
            if (r2 != null && Truthy(r2, "ok")) return r2;
            // The second attempt's error wins; the first one's is used only when the second has no
            // "error" key.
            string rawErr = r2 != null && r2.ContainsKey("error") ? Convert.ToString(r2["error"]) : (r1 != null && r1.ContainsKey("error") ? Convert.ToString(r1["error"]) : "no-reply");
            string err = ZhErr(rawErr);
            // When the process was already dead, this fixed message replaces the mapped error.
            if (wasDead) err = "OCR 引擎异常，已自动重启，请重新框选识别；若反复出现请联系客服";
            return new Dictionary<string, object> { { "ok", false }, { "error", err } };
        }

        public void Dispose()
        {
            try
            {
                if (proc != null && !proc.HasExited)
                {
                    // Uses req 999999 so the quit message does not collide with Restart's 999998.
                    try { proc.StandardInput.WriteLine("{\"cmd\":\"quit\",\"req\":999999}"); } catch { }
                    proc.Kill();
                }
            }
            catch { }
        }
    }
}

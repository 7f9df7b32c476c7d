/*
 * Runs a native recognition engine as a long-lived child process and exchanges line-based messages
 * with it over stdin and stdout. Start launches the process once and waits for a line beginning
 * with READY, while a background ReadLoop thread parses every later stdout line as JSON and
 * completes the waiter registered under that reply's "id". Request sends a "PDF <path>" line
 * followed by a command line that carries a fresh request number, then blocks until the matching
 * reply arrives or 120 seconds pass. The gate lock guards proc, readyLine and starting, pending is
 * locked on itself, and writeLock keeps lines from concurrent requests from interleaving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelsaTro.TalrolorClients {

/// <summary>
/// 本地原生识别引擎 — 进程常驻
/// ===============================
/// 调用 bin\matocr_cpp.exe（找不到时退回 bin\matocr_cli.exe）。
/// </summary>
public sealed class MatOcrRealClient : IMatOcrClient, IDisposable
{
    public string BinDir { get; private set; }      // ...\bin（引擎 App 基目录）
    public string ModelsDir { get; private set; }   // ...\bin\models
    /// <summary>
    /// Stays null when neither executable exists, which makes Available false and makes Start
    /// throw.
    /// </summary>
    public string ExePath { get; private set; }     // 实际用的引擎：优先新版
    public string LastError { get; private set; }

    public string Backend
    {
        get { return "real"; }
    }

    // ===== matocr_cpp.exe 常驻模式句柄/协议 =====
    private Process proc;                  // 常驻进程
    /// <summary>
    /// Raised only through Interlocked.Increment in Request, so the first request number is 1.
    /// </summary>
    private int seq;                       // 严格递增请求号
    private string readyLine;              // 进程输出的 READY <json>
    /// <summary>
    /// While one thread is creating the process, other callers skip creation and go straight to the
    /// READY wait loop.
    /// </summary>
    private bool starting;                 // 正在创建进程
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private readonly object gate = new object();           // proc/readyLine/starting 的同步
    private readonly object writeLock = new object();      // 写 stdin 互斥（多线程并发）
    // reqid → 唤醒挂起线程的信号（匹配回包）
    private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending =
        new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();

    public MatOcrRealClient(string binDir)
    {
        BinDir = binDir;
        ModelsDir = Path.Combine(binDir, "models");
        string cpp = Path.Combine(binDir, "matocr_cpp.exe");    // 新版引擎
        string cli = Path.Combine(binDir, "matocr_cli.exe");    // 备用引擎
        // The cpp build wins when both files exist; Impl stays null when neither does.
        if (File.Exists(cpp)) { ExePath = cpp; Impl = "cpp"; }
        else if (File.Exists(cli)) { ExePath = cli; Impl = "cli"; }
    }

    public string Impl { get; private set; }   // "cli" | "cpp" | null

    public bool Available
    {
        // The engine counts as usable only if the dictionary file is also present under models.
        get { return ExePath != null && File.Exists(Path.Combine(ModelsDir, "ppocrv5_dict.txt")); }
    }

    /// <summary>启动常驻进程并等 READY 握手。</summary>
    private void Start()
    {
        lock (gate)
        {
            // Fast path: a live process that has already sent its handshake needs no work.
            if (proc != null && !proc.HasExited && readyLine != null) return;
            if (!Available) throw new InvalidOperationException("未找到本地识别引擎（bin\\matocr_cpp.exe + models\\ppocrv5_dict.txt）");
            // A second caller arriving during startup falls through to the wait below instead of
            // launching another process.
            if (!starting)
            {
                starting = true;
                // 杀掉可能残留/损坏的旧进程，干净重来
                if (proc != null && !proc.HasExited) { try { proc.Kill(); } catch { } }
                // The models directory is passed in quotes as the only argument, so paths with
                // spaces survive.
                var psi = new ProcessStartInfo(ExePath, "\"" + ModelsDir + "\"")
                {
                    WorkingDirectory = BinDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                var localProc = Process.Start(psi);
                // starting is reset before throwing so a later call can try again.
                if (localProc == null) { starting = false; throw new InvalidOperationException("matocr 启动失败"); }
                proc = localProc;
                // 吞掉进程自身的 stderr，避免管道缓冲区满导致进程死锁
                proc.ErrorDataReceived += (s, e) => { };
                proc.BeginErrorReadLine();
                // The reader gets this exact process object, so it keeps reading the process it
                // was started for even if the field is reassigned later.
                new Thread(() => ReadLoop(localProc)) { IsBackground = true, Name = "matocr-reader" }.Start();
            }
        }

        // 解锁后等待 READY（最多 30 秒；进程提前退出则不再等）
        var send = DateTime.UtcNow;
        // The wait happens outside gate so ReadLoop can take the lock and store readyLine.
        while ((DateTime.UtcNow - send).TotalSeconds < 30)
        {
            string rl;
            lock (gate) { rl = readyLine; }
            if (rl != null) { lock (gate) { starting = false; } return; }
            lock (gate)
            {
                // An exited process will never send READY, so the loop stops early and the throw
                // below reports its exit code.
                if (proc != null && proc.HasExited) break;
            }
            Thread.Sleep(20);   // Sleep 在锁外，读取线程才能拿到锁设 readyLine
        }
        lock (gate)
        {
            starting = false;
            if (readyLine == null) throw new InvalidOperationException("matocr READY 握手超时（进程退出码=" + (proc != null && proc.HasExited ? proc.ExitCode.ToString() : "?") + "）");
        }
    }

    public string Ready
    {
        get
        {
            // Failures surface as null with the message in LastError instead of an exception.
            try { Start(); }
            catch (Exception ex) { LastError = ex.Message; return null; }
            lock (gate) { return readyLine; }
        }
    }

    /// <summary>后台线程：持续读 owner 进程的回包，READY 行记入 readyLine，其余按 id 唤醒挂起请求。</summary>
    private void ReadLoop(Process owner)
    {
        // When stdout ends or reading throws, every remaining waiter is completed with null, which
        // Request then returns.
        try
        {
            string line;
            while ((line = owner.StandardOutput.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                // The whole READY line, including any JSON after the keyword, is kept as the
                // handshake value.
                if (line.StartsWith("READY", StringComparison.Ordinal))
                { lock (gate) { readyLine = line; } continue; }
                Dictionary<string, object> d;
                // Lines that are not JSON are skipped rather than stopping the loop.
                try { d = (Dictionary<string, object>)json.DeserializeObject(line); }
                catch { continue; }
                if (d == null || !d.ContainsKey("id")) continue;
                int id = Convert.ToInt32(d["id"]);
                TaskCompletionSource<Dictionary<string, object>> tcs;
                // A reply with no pending entry, for example one whose request already timed out,
                // is dropped.
                lock (pending) { if (!pending.TryGetValue(id, out tcs)) { tcs = null; } else pending.Remove(id); }
                if (tcs != null) tcs.TrySetResult(d);
            }
        }
        catch { }
        // 进程结束 → 通知所有挂起请求失败
        lock (pending) { foreach (var kv in pending) kv.Value.TrySetResult(null); pending.Clear(); }
    }

    private static int ToInt(Dictionary<string, object> d, string k, int def)
    {
        if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
        // The value is parsed from its string form, so "12" gives 12, while 3.7 becomes "3.7",
        // fails TryParse and yields def.
        int v; return int.TryParse(Convert.ToString(d[k]), out v) ? v : def;
    }

    // 单次通信（最长等 120 秒）
    public Dictionary<string, object> Request(string kind, Dictionary<string, object> arg)
    {
        try { Start(); } catch (Exception ex) { LastError = ex.Message; return null; }

        // A missing pdfPath still sends a PDF line, just with an empty path.
        string pdfPath = arg.ContainsKey("pdfPath") ? Convert.ToString(arg["pdfPath"]) : "";
        int page = ToInt(arg, "page", 0);
        int rx = ToInt(arg, "rx", 0), ry = ToInt(arg, "ry", 0), rw = ToInt(arg, "rw", 0), rh = ToInt(arg, "rh", 0);
        var cuts = new List<int>();
        // Strings are excluded because they are IEnumerable too and would otherwise be split into
        // characters.
        if (arg.ContainsKey("cuts") && arg["cuts"] != null && !(arg["cuts"] is string))
        {
            var seqc = arg["cuts"] as IEnumerable;
            if (seqc != null) foreach (var c in seqc) cuts.Add(Convert.ToInt32(c));
        }

        // Maps "items" to ITM, "template" to ITC and any other kind to REQ.
        string cmd = kind == "items" ? "ITM" : kind == "template" ? "ITC" : "REQ";
        int reqId = Interlocked.Increment(ref seq);
        var sb = new StringBuilder();
        // Example: REQ with id 5, page 2, rect 10 20 300 40 and cuts [100, 200] becomes "REQ 5 2
        // 10 20 300 40 2 100 200".
        sb.Append(cmd).Append(' ').Append(reqId).Append(' ').Append(page).Append(' ')
          .Append(rx).Append(' ').Append(ry).Append(' ').Append(rw).Append(' ').Append(rh);
        // ITM lines carry no cut count or cut values.
        if (cmd != "ITM") { sb.Append(' ').Append(cuts.Count); foreach (int c in cuts) sb.Append(' ').Append(c); }

        var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before writing so a fast reply cannot arrive before ReadLoop
        // can find it.
        lock (pending)
        {
            pending[reqId] = tcs;
        }

        try
        {
            // Both lines go out in one write, so the path and its command stay adjacent on stdin.
            byte[] bytes = Encoding.UTF8.GetBytes("PDF " + pdfPath + "\n" + sb.ToString() + "\n");
            lock (writeLock)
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

        // A completed task can still hold null when the process ended or Dispose ran.
        if (!tcs.Task.Wait(120000))   // 最长等 120 秒
        {
            lock (pending) { pending.Remove(reqId); }
            LastError = "timeout: " + cmd;
            return null;
        }
        return tcs.Task.Result;
    }

    public void Dispose()
    {
        Process p;
        // Clearing proc and readyLine under gate makes the next Start launch a fresh process.
        lock (gate) { p = proc; proc = null; readyLine = null; }
        // Waits up to 2 seconds for the killed process to exit.
        if (p != null && !p.HasExited) { try { p.Kill(); } catch { } try { p.WaitForExit(2000); } catch { } }
        lock (pending) { foreach (var kv in pending) kv.Value.TrySetResult(null); pending.Clear(); }
    }
}
}

/*
 * Runs a child process that speaks one JSON object per line, and lets several threads call it
 * synchronously. Start launches the process and a background reader. Request stamps each payload
 * with a fresh "req" number, registers a waiter in the pending map and writes the line under a
 * write lock. It then blocks until the reader completes that waiter with the matching reply, the
 * timeout passes, or the child goes away. Callers and the reader share the pending map, locked on
 * itself, while gate guards the process field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelsaTro.TalrolorClients
{
    /// <summary>
    /// Shared newline-delimited JSON child-process host: spawn, mutex-guarded stdin write,
    /// stdout reader thread routing {req:n} responses to per-request waiters, timeout, teardown.
    /// </summary>
    public sealed class JsonLineProc : IDisposable
    {
        /// <summary>
        /// Start and Request set this without locking, and a success never clears it, so it holds
        /// whichever failure was written last.
        /// </summary>
        public string LastError { get; private set; }
        public void SetLastError(string s) { LastError = s; }
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object gate = new object();
        private readonly object writeLock = new object();
        private Process proc;
        private int seq;
        private readonly Dictionary<int, System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>>>();
        public Action<string> Log = _ => { };
        public bool ReqEcho = true;             // false: lines without "req" complete all pending requests

        public bool Running { get { lock (gate) { return proc != null && !proc.HasExited; } } }

        /// <summary>Launch if not running. workingDir/args is exe-specific.</summary>
        public bool Start(string exePath, string workDir, string args)
        {
            lock (gate)
            {
                if (proc != null && !proc.HasExited) return true;
                try
                {
                    var si = new ProcessStartInfo(exePath, args ?? "")
                    {
                        WorkingDirectory = workDir,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8
                    };
                    var p = Process.Start(si);
                    if (p == null) { LastError = "start-fail: " + exePath; return false; }
                    proc = p;
                    // Standard error is read asynchronously and thrown away, so the child cannot
                    // stall on a full stderr pipe and its text never reaches Log or LastError.
                    proc.ErrorDataReceived += (_, e) => { };
                    proc.BeginErrorReadLine();
                    // The thread is given the local process rather than the field, so it keeps
                    // reading this child's stdout even after Dispose sets proc to null.
                    new Thread(() => ReadLoop(p)) { IsBackground = true, Name = "jsonline-reader" }.Start();
                    return true;
                }
                catch (Exception e) { LastError = "start: " + e.Message; return false; }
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
                    Dictionary<string, object> obj;
                    // A line that is not JSON, or that parses to something other than an object
                    // (an array or a bare number), throws here and is skipped.
                    try { obj = (Dictionary<string, object>)json.DeserializeObject(line); } catch { continue; }
                    if (obj == null || !obj.ContainsKey("req"))
                    {
                        if (ReqEcho) continue;
                        lock (pending) { foreach (var kv in pending) kv.Value.TrySetResult(obj); pending.Clear(); }; continue;
                    }
                    int rq; try { rq = Convert.ToInt32(obj["req"]); } catch { continue; }
                    System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>> w;
                    // The entry is removed under the lock, so a duplicate reply, or one that comes
                    // after Request timed out, finds no waiter and is dropped.
                    lock (pending) { if (!pending.TryGetValue(rq, out w)) w = null; else pending.Remove(rq); }
                    if (w != null) w.TrySetResult(obj);
                }
            }
            catch { /* pipe broken: child died */ }
            lock (pending) { foreach (var kv in pending) kv.Value.TrySetResult(null); pending.Clear(); } // wake
        }

        public Dictionary<string, object> Request(Dictionary<string, object> payload, int timeoutMs)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            int rq;
            lock (pending)
            {
                if (proc == null || proc.HasExited) { LastError = "process-not-running"; return null; }
                seq++; rq = seq;
                // The caller's dictionary is changed: its "req" key is overwritten, so the third
                // request on an instance sends "req":3. The waiter is registered before the write,
                // so even an immediate reply finds it.
                payload["req"] = rq;
                pending[rq] = tcs;
            }
            try
            {
                string txt = json.Serialize(payload) + "\n";
                byte[] b = Encoding.UTF8.GetBytes(txt);
                // The whole line is written as one byte buffer under writeLock, so lines from
                // concurrent requests cannot interleave on stdin.
                lock (writeLock) { proc.StandardInput.BaseStream.Write(b, 0, b.Length); proc.StandardInput.BaseStream.Flush(); }
            }
            catch (Exception e)
            {
                lock (pending) { pending.Remove(rq); }
                LastError = "write: " + e.Message;
                return null;
            }
            if (!tcs.Task.Wait(timeoutMs))
            {
                // Removing the entry makes a late reply get ignored. The message names the
                // command, for example "timeout: open", or gives "timeout: ?" when there is no
                // "cmd".
                lock (pending) { pending.Remove(rq); }
                LastError = "timeout: " + Convert.ToString(payload.ContainsKey("cmd") ? payload["cmd"] : "?");
                return null;
            }
            return tcs.Task.Result; // null = child died mid-request
        }

        public void Dispose()
        {
            Process p;
            // Clearing the field first makes Running false at once and lets Start launch a new
            // child while the old one is still shutting down.
            lock (gate) { p = proc; proc = null; }
            if (p == null || p.HasExited) { WakePending(); return; }
            try { p.StandardInput.WriteLine("{\"cmd\":\"quit\"}"); } catch { }
            // The child is asked to quit and given two seconds, then killed, with up to two more
            // seconds to exit. After that, waiters still pending get null.
            if (!p.WaitForExit(2000)) { try { p.Kill(); } catch { } try { p.WaitForExit(2000); } catch { } }
            WakePending();
        }

        private void WakePending()
        {
            lock (pending) { foreach (var kv in pending) kv.Value.TrySetResult(null); pending.Clear(); }
        }
    }
}

/*
 * Collects process-wide startup and interaction timings and appends them as text lines to
 * perf-start.log. Every timestamp comes from one stopwatch started when PerfTiming is first
 * initialised, so NowMs values from all probes share one origin. Mark and WriteMem resolve the log
 * folder through Dir and drop the line when no folder is available. The memory sampler and
 * startup-boost threads read FirstTileMs, which MarkFirstTile sets once, to decide when to stop.
 * The nested probe classes only record into counters and concurrent queues while their Enabled
 * flag is set; reading results and calling Reset is left to callers.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TelsaTro.AppCore {
    // ===================================================================
    // 进程级性能计时（线程安全追加日志）
    //   `TALROLOR_PERF_DIR` 指定日志目录，未设置则写到临时目录 talrolor-ui-perf 下的 perf-start.log
    // ===================================================================
    public static class PerfTiming {
        /// <summary>
        /// Timing is on unless TALROLOR_PERF3 is exactly "0"; an unset variable leaves it on.
        /// </summary>
        public static readonly bool On = Environment.GetEnvironmentVariable("TALROLOR_PERF3") != "0";
        /// <summary>
        /// Started during static initialisation, so NowMs counts milliseconds from then rather than
        /// wall-clock time; that is why log lines carry both a clock time and this offset.
        /// </summary>
        static readonly Stopwatch Sw = Stopwatch.StartNew();
        static string logDir;
        public static long NowMs { get { return Sw.ElapsedMilliseconds; } }

        /// <summary>
        /// Resolves the log folder once and caches it: the environment variable wins, otherwise a
        /// subfolder of the temp folder is used. If neither yields a path, the empty string is
        /// cached, so later calls return it without retrying and callers treat length zero as
        /// logging off. A failed CreateDirectory still caches the path, and the later appends then
        /// fail inside their own catch.
        /// </summary>
        static string Dir() {
            if (logDir != null) return logDir;
            string d = null;
            try { d = Environment.GetEnvironmentVariable("TALROLOR_PERF_DIR"); } catch { }
            if (string.IsNullOrEmpty(d)) { try { d = Path.Combine(Path.GetTempPath(), "talrolor-ui-perf"); } catch { } }
            if (!string.IsNullOrEmpty(d)) { try { Directory.CreateDirectory(d); } catch { } }
            logDir = d ?? "";
            return logDir;
        }

        // ---------- 缩放步进端到端时延埋点（只测量，零行为影响）----------
        // Step() 记录步进时刻；下一次 Frame() 记录步进到重绘的时延；Applied() 记录同一缩放级瓦片应用的时延。
        public static class ZoomProbe {
            public static volatile bool Enabled;
            static readonly ConcurrentDictionary<int, long> ReqAt = new ConcurrentDictionary<int, long>();
            public static readonly ConcurrentQueue<long> FrameLatencies = new ConcurrentQueue<long>();  // Step 到下一次 Frame 的时延(ms)
            public static readonly ConcurrentQueue<long> Lags = new ConcurrentQueue<long>();   // Step 到对应缩放级 Applied 的时延(ms)
            public static long Steps, KernelCalls;  // 计数
            static long pendingStepAt;
            public static void Step(double zoom){
                if(!Enabled) return;
                Interlocked.Increment(ref Steps);
                // Requests are keyed by zoom in thousandths, so 1.25 becomes 1250, and Applied
                // must be given the same rounded value to match. A second Step to the same zoom
                // before Applied overwrites the earlier time, so lag is measured from the latest
                // request.
                ReqAt[(int)Math.Round(zoom*1000)] = PerfTiming.NowMs;
                Interlocked.Exchange(ref pendingStepAt, PerfTiming.NowMs);   // 最近一次 Step 的时间戳(Frame 时读取)
            }
            // 只取最近一次 Step 的时延
            public static void Frame(){
                if(!Enabled) return;
                // Exchanging with zero consumes the pending Step, so only the first Frame after a
                // Step records a latency. Several Steps before one Frame leave just the newest
                // timestamp, and a Frame with nothing pending records nothing.
                long t = Interlocked.Exchange(ref pendingStepAt, 0);
                if(t>0) FrameLatencies.Enqueue(PerfTiming.NowMs - t);
            }
            public static void Applied(int scaleLevel){ if(!Enabled) return;
                long t0;
                // TryRemove makes each request count once; an Applied for a level with no pending
                // request, or a repeated Applied, is ignored.
                if(ReqAt.TryRemove(scaleLevel, out t0)) Lags.Enqueue(PerfTiming.NowMs - t0);
            }
            public static void KernelCall(){ if(!Enabled) return; Interlocked.Increment(ref KernelCalls); }
            /// <summary>
            /// Clears the queues, the pending map and the counters, but leaves Enabled as it is.
            /// </summary>
            public static void Reset(){ long d; while(FrameLatencies.TryDequeue(out d)) { } while(Lags.TryDequeue(out d)) { } ReqAt.Clear(); Interlocked.Exchange(ref Steps,0); Interlocked.Exchange(ref KernelCalls,0); Interlocked.Exchange(ref pendingStepAt,0); }
        }

        /// <summary>
        /// Zero means no tile has been applied yet; the sampler and startup-boost threads poll this
        /// value.
        /// </summary>
        public static volatile int FirstTileMs;
        public static void Mark(string tag) {
            try {
                // Dir() is consulted for every line, the file is opened and appended on each call,
                // and any IO error drops the line. D5 pads the offset, so 742 ms prints as
                // +00742ms.
                if (Dir().Length == 0) return;
                File.AppendAllText(Path.Combine(Dir(), "perf-start.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " +" + NowMs.ToString("D5") + "ms " + tag + "\r\n");
            } catch { }
        }
        // 首张瓦片像素可见：只记第一次，重复调用不覆盖
        public static void MarkFirstTile(int page) {
            // CompareExchange writes only while the field is still zero, so among concurrent or
            // repeated calls just the first stores its time and writes the log line.
            if (Interlocked.CompareExchange(ref FirstTileMs, (int)NowMs, 0) != 0) return;
            Mark("first-tile-applied page=" + page);
        }
        static int samplerStarted;
        /// <summary>后台采样进程工作集/私有内存/GC 堆峰值，每秒写一次峰值；首张瓦片后约3秒写最终值并停止（TALROLOR_PERF_KEEP=1 时持续），最长 60 秒。</summary>
        public static void StartMemSampler() {
            // Exchange returns the previous flag, so only the first call starts a sampler thread.
            if (Interlocked.Exchange(ref samplerStarted, 1) != 0) return;
            new Thread(() => {
                long peakWs = 0, peakPriv = 0, peakGc = 0;
                long lastMemTick = 0;
                bool keep = Environment.GetEnvironmentVariable("TALROLOR_PERF_KEEP") == "1";
                try {
                    using (var p = Process.GetCurrentProcess()) {
                        while (true) {
                            try { p.Refresh(); } catch { }
                            // Peaks are kept in locals on this thread across the 250 ms polls, in
                            // bytes.
                            long ws = p.WorkingSet64, priv = p.PrivateMemorySize64;
                            long gc = GC.GetTotalMemory(false);
                            if (ws > peakWs) peakWs = ws;
                            if (priv > peakPriv) peakPriv = priv;
                            if (gc > peakGc) peakGc = gc;
                            long now = NowMs;
                            // Stops about 3 s after the first tile unless TALROLOR_PERF_KEEP=1.
                            // The 60 s check below caps the run either way, measured from process
                            // start.
                            bool done = !keep && FirstTileMs > 0 && now - FirstTileMs > 3000;
                            // The final or timeout line is the last one this thread writes before
                            // it exits.
                            if (done || now > 60000) { WriteMem(peakWs, peakPriv, peakGc, done ? "final" : "timeout"); return; }
                            // Running peaks are written at most once per second, even though
                            // sampling happens every 250 ms.
                            if (now - lastMemTick >= 1000) { lastMemTick = now; WriteMem(peakWs, peakPriv, peakGc, "peak"); }
                            Thread.Sleep(250);
                        }
                    }
                } catch { }
            }) { IsBackground = true, Name = "perf-mem-sampler" }.Start();
        }
        /// <summary>
        /// Shifting right by 20 turns bytes into whole megabytes, rounding down: 157,286,400 bytes
        /// prints as 150MB.
        /// </summary>
        static void WriteMem(long ws, long priv, long gc, string kind) {
            try {
                if (Dir().Length == 0) return;
                File.AppendAllText(Path.Combine(Dir(), "perf-start.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " +" + NowMs.ToString("D5") + "ms MEM-" + kind
                    + " ws=" + (ws >> 20) + "MB priv=" + (priv >> 20) + "MB gc=" + (gc >> 20) + "MB\r\n");
            } catch { }
        }
        /// <summary>启动首屏期间把进程优先级提到 AboveNormal；首张瓦片后约3秒（最长15秒）恢复 Normal。</summary>
        public static void EnableStartupBoost() {
            // Priority is raised on the calling thread before the watcher starts; if raising
            // fails, the watcher still runs and later sets Normal.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
            new Thread(() => {
                try {
                    // The 15 s cap counts from this thread's start, not from the stopwatch origin.
                    long start = NowMs;
                    while (true) {
                        long now = NowMs;
                        if ((FirstTileMs > 0 && now - FirstTileMs > 3000) || now - start > 15000) break;   // 上限 15s 兜底（防止首张瓦片指标异常时永久提优先级）
                        Thread.Sleep(200);
                    }
                    // Normal is set whether or not the earlier raise succeeded, and the change is
                    // then logged.
                    try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal; } catch { }
                    Mark("startup-boost-normal");
                } catch { }
            }) { IsBackground = true, Name = "startup-priority" }.Start();
        }

        // 滚动：页面请求到瓦片应用的时延计时
        public static class ScrollProbe {
            public static volatile bool Enabled;
            static readonly System.Collections.Concurrent.ConcurrentDictionary<int, long> ReqAt = new System.Collections.Concurrent.ConcurrentDictionary<int, long>();
            public static readonly System.Collections.Concurrent.ConcurrentQueue<long> Lags = new System.Collections.Concurrent.ConcurrentQueue<long>();
            /// <summary>
            /// Requesting a page again before it is applied overwrites the earlier time, so lag
            /// counts from the latest request.
            /// </summary>
            public static void Request(int page){ if(!Enabled) return; ReqAt[page] = PerfTiming.NowMs; }
            public static void Applied(int page){ if(!Enabled) return;
                long t0;
                // Only a page with an outstanding Request produces a lag entry; the request is
                // removed, so a second Applied adds nothing.
                if(ReqAt.TryRemove(page, out t0)) Lags.Enqueue(PerfTiming.NowMs - t0);
            }
            public static void Reset(){ long d; while(Lags.TryDequeue(out d)) { } ReqAt.Clear(); }
        }

        // 标注快速路径开关：默认开启，TALROLOR_ANNOFAST=0 关闭
        public static class AnnoFast {
            /// <summary>
            /// Read once at type initialisation, so changing the variable afterwards has no effect,
            /// although the field itself can be assigned.
            /// </summary>
            public static bool On = Environment.GetEnvironmentVariable("TALROLOR_ANNOFAST") != "0";
        }

        // 标注帧耗时统计
        public static class AnnoFrame {
            public static volatile bool Enabled;
            public static long Seq, LastEndMs;
            public static double LastMs;
            public static int LastPage, LastWelds, LastStickers, LastStickerImgs, LastLines;
            public static int LastTotalWelds, LastTotalStickers;
            public static long DecodeCount;     // 图标解码计数
            public static double DecodeMs;      // 图标解码累计 ms
            public static long MaxFrameMs;      // 单帧耗时最大值
            public static long LoadEventMs, LoadEventAtMs;
            public static string LastError;
            /// <summary>
            /// Overwrites the last-frame snapshot and advances Seq. MaxFrameMs keeps the peak
            /// truncated to whole milliseconds, so 16.9 is stored as 16.
            /// </summary>
            public static void Report(int page, int welds, int stickers, int stickerImgs, int lines, int totalW, int totalS, double ms, long endMs) {
                try { LastPage = page; LastWelds = welds; LastStickers = stickers; LastStickerImgs = stickerImgs; LastLines = lines;
                      LastTotalWelds = totalW; LastTotalStickers = totalS; LastMs = ms; LastEndMs = endMs;
                      if (ms > MaxFrameMs) MaxFrameMs = (long)ms; Seq++; } catch { }
            }
            public static void Decode(double ms) {
                // The count uses Interlocked, while the double sum needs the lock because
                // Interlocked offers no add for double.
                try { System.Threading.Interlocked.Increment(ref DecodeCount); lock (typeof(AnnoFrame)) { DecodeMs += ms; } } catch { }
            }
            /// <summary>
            /// LoadEventMs, LoadEventAtMs and LastError keep their values across Reset.
            /// </summary>
            public static void Reset() { try { Seq = 0; LastEndMs = 0; LastMs = 0; LastPage = 0; LastWelds = LastStickers = LastStickerImgs = LastLines = LastTotalWelds = LastTotalStickers = 0; DecodeCount = 0; DecodeMs = 0; MaxFrameMs = 0; } catch { } }
        }

        // 标注打开分阶段耗时打点。默认开启，TALROLOR_LAZYOPEN=0 关闭
        public static class LazyOpen {
            /// <summary>
            /// Read once at type load; stays on unless the variable is exactly "0".
            /// </summary>
            public static volatile bool On = Environment.GetEnvironmentVariable("TALROLOR_LAZYOPEN") != "0";
            /// <summary>阶段1 首屏合并完成</summary>
            public static volatile int Stage1MergedMs;
            /// <summary>阶段1 开始</summary>
            public static volatile int Stage1BeginMs;
            /// <summary>阶段2 完成</summary>
            public static volatile int Stage2DoneMs;
            /// <summary>收尾完成</summary>
            public static volatile int FinalizeDoneMs;
            /// <summary>优先页命中计数</summary>
            public static volatile int PriorityHits;
            /// <summary>阶段1/2 扫到的标注数</summary>
            public static volatile int Stage1Annos, Stage2Annos;
            /// <summary>走整文件读兜底的次数</summary>
            public static volatile int FallbackCount;
        }  // LazyOpen
    }  // class PerfTiming
}  // namespace

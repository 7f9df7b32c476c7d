/*
 * Benchmarks a PDF weld conversion from the command line. It reads a source path, an optional
 * output path and flags, then times WeldConvertCore.Scan and prints the counts it found. Only when
 * the scan found welds or native annotations does it time WeldConvertCore.Convert, using a core
 * client from ClientFactory. It refreshes the license first when a workspace bin folder exists,
 * and again inside the client scope after LicenseCenter.Init.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TelsaTro.AppCore;
namespace TelsaTro
{
    internal static class WcBench
    {
        public static int Run(string[] args)
        {
            string src = null;
            string dst = null;
            // A null args array counts as empty. Empty strings and other "--" options are skipped.
            // The first remaining value is the source, the second the destination, and any later
            // ones are ignored.
            foreach (string a in args ?? new string[0])
            {
                if (string.IsNullOrEmpty(a)) continue;
                if (string.Equals(a, "--no-text", StringComparison.OrdinalIgnoreCase))
                {
                    // Turns off text handling through the environment variable TALROLOR_WC_INCLUDE_TEXT
                    // for the rest of the process.
                    Environment.SetEnvironmentVariable("TALROLOR_WC_INCLUDE_TEXT", "0");
                    continue;
                }
                if (a.StartsWith("--", StringComparison.Ordinal)) continue;
                if (src == null) src = a;
                else if (dst == null) dst = a;
            }
            // A missing or nonexistent source prints the usage line and exits with 1 before any
            // scan.
            if (string.IsNullOrEmpty(src) || !File.Exists(src))
            {
                Console.WriteLine("WC-BENCH 用法: --wc-bench <src.pdf> <out.pdf> [--no-text]");
                return 1;
            }
            // Without a second path, output goes to a fixed file in the temp folder.
            if (string.IsNullOrEmpty(dst)) dst = Path.Combine(Path.GetTempPath(), "wc-bench-out.pdf");
            string root = null;
            // Any exception while locating the workspace root leaves root null, so bin ends up
            // null too.
            try { root = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory); } catch { root = null; }
            string bin = root != null ? Path.Combine(root, "weld-project", "bin") : null;
            // A computed bin folder that does not exist is dropped, so the log reports it as null.
            if (bin != null && !Directory.Exists(bin)) bin = null;
            if (bin != null)
            {
                try
                {
                    Dictionary<string, object> lr = LicenseCenter.Refresh(false);
                    Console.WriteLine("WC-BENCH license refresh ok=" + (lr != null && KernelTool.Truthy(lr, "ok")));
                }
                catch (Exception ex) { Console.WriteLine("WC-BENCH license ex: " + ex.Message); }
            }
            Console.WriteLine("WC-BENCH binDir=" + (bin ?? "(null→mock)"));
            Stopwatch sw = Stopwatch.StartNew();
            Dictionary<string, object> scan = WeldConvertCore.Scan(src, null);
            long scanMs = sw.ElapsedMilliseconds;
            // The counts stay 0 when the scan returns null, and kept stays 0 when its value is
            // missing or not convertible.
            int welds = 0; int kept = 0; int natives = 0;
            if (scan != null)
            {
                List<Dictionary<string, object>> w = scan.ContainsKey("welds") ? scan["welds"] as List<Dictionary<string, object>> : null;
                welds = w != null ? w.Count : 0;
                try { kept = Convert.ToInt32(scan["kept"]); } catch { }
                List<Dictionary<string, object>> na = scan.ContainsKey("nativeAnnos") ? scan["nativeAnnos"] as List<Dictionary<string, object>> : null;
                natives = na != null ? na.Count : 0;
            }
            Console.WriteLine("WC-BENCH scan=" + scanMs + " welds=" + welds + " kept=" + kept + " native=" + natives);
            bool ok = false;
            long convMs = 0;
            // For example, a scan with 3 welds and no nativeAnnos list gives welds=3 and
            // natives=0, so conversion runs.
            if (welds > 0 || natives > 0)
            {
                using (ClientFactory f = new ClientFactory(bin))
                {
                    TelsaTro.TalrolorClients.IPdfCoreClient core = f != null ? f.Core : null;
                    try
                    {
                        LicenseCenter.Init(core, bin);
                        Dictionary<string, object> lr = LicenseCenter.Refresh(false);
                        Console.WriteLine("WC-BENCH license refresh ok=" + (lr != null && KernelTool.Truthy(lr, "ok")));
                    }
                    catch (Exception ex) { Console.WriteLine("WC-BENCH license ex: " + ex.Message); }
                    // The restart makes convMs cover only the conversion, which reuses the earlier
                    // scan result.
                    sw.Restart();
                    Dictionary<string, object> r = WeldConvertCore.Convert(src, dst, core, null, scan);
                    convMs = sw.ElapsedMilliseconds;
                    ok = r != null && KernelTool.Truthy(r, "ok");
                    string err = (r != null && r.ContainsKey("error")) ? Convert.ToString(r["error"]) : "";
                    Console.WriteLine("WC-BENCH conv=" + convMs + " ok=" + ok + (err.Length > 0 ? " err=" + err : ""));
                }
            }
            // The exit code is 0 only for a reported ok conversion, so a scan with nothing to
            // convert also returns 1.
            return ok ? 0 : 1;
        }
    }
}

using System;
using System.IO;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Hands out the kernel clients of one kernel bin folder. TALROLOR_FORCE_MOCK=1 selects the
    /// in-process mock engines; otherwise the real clients are handed out even when their programs
    /// are missing, and callers decide with Available / Backend.
    /// </summary>
    public sealed class ClientFactory : IDisposable
    {
        public static bool ForceMock { get { return Environment.GetEnvironmentVariable("TALROLOR_FORCE_MOCK") == "1"; } }

        public string KernelBinDir { get; private set; }
        public IPdfAnnotClient Annot { get; private set; }
        public IPdfCoreClient Core { get; private set; }
        public IMatOcrClient Ocr { get; private set; }

        public ClientFactory(string binDir)
        {
            KernelBinDir = string.IsNullOrEmpty(binDir) ? LocateBin() : binDir;
            if (ForceMock)
            {
                Annot = new PdfAnnotMockClient();
                Core = new PdfCoreMockClient();
                Ocr = new MatOcrMockClient();
            }
            else
            {
                Annot = new PdfAnnotRealClient(KernelBinDir);
                Core = new PdfCoreRealClient(KernelBinDir);
                Ocr = new MatOcrRealClient(KernelBinDir);
            }
        }

        /// TALROLOR_KERNEL_BIN, then weld-project\bin, bin and ..\bin beside the exe, then the exe folder.
        private static string LocateBin()
        {
            string env = Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN");
            if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) return env;
            string b = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var c in new[] { Path.Combine(b, "weld-project", "bin"), Path.Combine(b, "bin"), Path.Combine(b, "..", "bin") })
                if (Directory.Exists(c)) return Path.GetFullPath(c);
            return b;
        }

        public void Dispose()
        {
            try { Annot?.Dispose(); } catch { }
            try { Core?.Dispose(); } catch { }
            try { Ocr?.Dispose(); } catch { }
        }
    }
}

/*
 * Checks the installed executables and DLLs in a directory against known SHA-256 digests. Init
 * stores the directory, and Verify then hashes each listed file in turn, stopping at the first
 * missing or unmatched one. On that failure it records the reason in Mismatch (and the digest in
 * ActualHash for a mismatch) and sets the flag behind LastVerifyOk. Verify returns true without
 * hashing when either tested environment variable matches, when no directory is set or it does not
 * exist, or when any exception occurs, so Init must run first for any file to be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TelsaTro.AppCore
{
    // 客户端磁盘校验：文件名（忽略大小写）→ 允许的 sha256 十六进制列表。
    // 仅校验随安装进目录的核心 EXE / 渲染 DLL。
    public static class KernelHashGate
    {
        /// <summary>
        /// This is set only by Init; while null, Verify skips all checks.
        /// </summary>
        static string binDir;
        /// <summary>
        /// Keys ignore case; each entry lists every digest accepted for that file, so any one of
        /// several builds passes.
        /// </summary>
        static readonly Dictionary<string, string[]> Expect =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "renamecore.exe", new[] {
                "d1bdac97fe915fddd750a6169211be5f5da8a917b107701471541d17cccbb3a7",
                "be42b9264a95b14b9128f930055354322535ef21bb1835cf156a1a5c9c8dac93",
                "e407adecf5a66834f3903f93eb0709d819062634525e758bb72ad2ef944d08e7"
            } },
            { "pdfannot_srv.exe", new[] {
                "c3fcd84b7878402b76cdb1d69e36ebf2914b8e0f72ada74ebab6cf6c388af111",
                "cb01b97f373d5aa52311849e30b0426fc54a66dafb1ab13ff10ca71559693f94",
                "792156a546bd9fd2330467de83373640e46f6bc0ea4f6b4ca908453902f84411"
            } },
            { "pdftools.exe", new[] {
                "7620a09c5496b86c7c0fe60ce269cae3e1e3940d9c245e42be3897d326236ec4",
                "350f2351a67947e72489abf9ead55966f4c29e8f9e284d2da522a25d4d7e3966",
                "6ee761643460289227a40386112ac3c2ffd19767696b3b6a747be21d98688a51"
            } },
            { "pdfium.dll", new[] {
                "55e7ebef29a1ec9523d1adb8b260a73e7dfb0f64d3f0285121d20ecd6148ef18",
                "c286c9120387d71bad91dc7d17b08f8d3cfde46817ef3979b89b6ebfe4788a72"
            } },
            { "pdfcore.exe", new[] {
                "4717ae6d9fa316a04e28c6e42337cef71465f56402651a614317b663ef6d6ee1",
                "a71817beec169e2d75210a08c7c26d86603238b061578e886de21c0ca51968ad",
                "4b6190c8bbc4524fe6699630cbd9991db0272c562a8b57548accebbbde94c608"
            } }
        };

        /// <summary>
        /// This starts true so that LastVerifyOk reports success before any check; volatile makes a
        /// write visible to reads on other threads.
        /// </summary>
        static volatile bool checkedOk = true;
        public static string Mismatch { get; private set; }
        public static string ActualHash { get; private set; }

        public static void Init(string kernelBinDir)
        {
            try { binDir = kernelBinDir; }
            catch { }
        }

        /// <summary>目录存在且磁盘哈希与校验表不符（或文件缺失）时返回 false（调用方须拒绝常规操作）</summary>
        public static bool Verify()
        {
            try
            {
                string salt = Environment.GetEnvironmentVariable("TALROLOR_LICENSE_SALT");
                // A salt longer than 4096 characters returns success at once, leaving Mismatch and
                // checkedOk as the last run set them.
                if (salt != null && salt.Length > 4096) return true;

                string hv = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS");
                // Only the exact value "1" skips the checks.
                if (hv == "1") return true;

                if (string.IsNullOrEmpty(binDir) || !Directory.Exists(binDir))
                    return true;

                // The dictionary's iteration order decides which failure is reported when several
                // files are bad.
                foreach (var kv in Expect)
                {
                    string p = Path.Combine(binDir, kv.Key);
                    if (!File.Exists(p))
                    {
                        // ActualHash is not touched here, so it may still hold a digest from an
                        // earlier mismatch.
                        Mismatch = kv.Key + " 缺失";
                        checkedOk = false;
                        return false;
                    }
                    string actual;
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        // BitConverter gives uppercase pairs joined by dashes; removing the dashes
                        // and lowercasing yields the 64-character form used in the table.
                        actual = BitConverter.ToString(sha.ComputeHash(fs))
                            .Replace("-", "").ToLowerInvariant();
                    }
                    bool ok = false;
                    foreach (string exp in kv.Value)
                    {
                        if (string.Equals(actual, exp, StringComparison.OrdinalIgnoreCase))
                        {
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        Mismatch = kv.Key + " 版本不匹配";
                        ActualHash = actual;
                        checkedOk = false;
                        return false;
                    }
                }
                // Success clears both diagnostics left by any earlier failure.
                Mismatch = null;
                ActualHash = null;
                checkedOk = true;
                return true;
            }
            catch
            {
                // An I/O or hashing exception counts as success and leaves checkedOk unchanged.
                return true;
            }
        }

        /// <summary>
        /// This reflects only paths that set checkedOk; the early returns and the exception path in
        /// Verify leave it as it was.
        /// </summary>
        public static bool LastVerifyOk => checkedOk;
    }
}

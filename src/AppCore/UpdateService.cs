/*
 * Downloads an installer over HTTP(S) with resume and up to four attempts, and checks it against a
 * SHA-256 value supplied by the server. The verified file is handed to a generated PowerShell
 * script, which stops the running program, installs silently, retries with elevation, and
 * relaunches the program. Download records the verified path in shared State under the gate lock.
 * Install accepts only that exact path and clears it after launching the script, so each
 * successful download permits one install. Progress can be polled from other threads while
 * Download blocks, and outcomes are reported as dictionaries with ok and error keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TelsaTro.AppCore
{
    /// <summary>自动更新下载/校验/安装。</summary>
    public class UpdateService
    {
        /// <summary>
        /// The updates folder under the user data root holds downloaded installers, the generated
        /// scripts and the launch log.
        /// </summary>
        private readonly string updDir;
        private readonly bool allowHttp;

        /// <summary>
        /// Defaults to a no-op, so calls to Log never need a null check.
        /// </summary>
        public Action<string> Log = (a) => { };
        /// <summary>
        /// Written by Download and Install and read by Progress, possibly from different threads.
        /// </summary>
        private readonly State st = new State();
        /// <summary>
        /// Every access to st goes through this lock.
        /// </summary>
        private readonly object gate = new object();

        public UpdateService(string userDataRoot, bool allowHttpUpdate)
        {
            updDir = Path.Combine(userDataRoot, "updates");
            allowHttp = allowHttpUpdate;
        }

        /// <summary>当前下载进度快照。</summary>
        public Dictionary<string, object> Progress()
        {
            // The values are copied under the lock, so a reader gets one consistent snapshot.
            // total is 0 when the server sent no length.
            lock (gate)
            {
                return new Dictionary<string, object>
                {
                    { "active", st.active }, { "received", st.received },
                    { "total", st.total }, { "error", st.error }
                };
            }
        }

        private static Dictionary<string, object> Fail(string m)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", m } };
        }

        /// <summary>阻塞下载一个文件（进度写入 Progress 缓冲），支持断点续传，下载后校验 SHA-256。</summary>
        public Dictionary<string, object> Download(string url, string sha256Want)
        {
            // 默认只允许 http/https 开头
            sha256Want = (sha256Want ?? "").Trim().ToLowerInvariant();
            // sha256Want was trimmed and lower-cased above, so an uppercase hex value from the
            // server still passes the 64-digit lowercase pattern below.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return Fail("下载地址无效（需 http/https）");
            // allowHttp=false 时强制 https；初始 URL 与重定向后的最终 URL 都要校验。
            if (!allowHttp && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return Fail("出于安全考虑，自动更新仅支持 https");
            // 服务端必须提供 SHA-256，否则拒绝自动更新
            if (!Regex.IsMatch(sha256Want, "^[0-9a-f]{64}$"))
                return Fail("服务器未提供安装包 SHA-256 校验值，已拒绝自动更新，请手动下载安装包");
            // Stays empty until a name is chosen, so the outer catch's TryDelete does nothing for
            // failures before that point.
            string path = "";
            try
            {
                Directory.CreateDirectory(updDir);
                // 默认文件名；URL 末段可用时取其名并追加时间戳，避免同名覆盖
                string name = "setup-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".exe";
                // Deletes files matching either pattern whose last write is more than 3 days old.
                // Failures per file and per folder are ignored.
                try
                {
                    // G6：清理过期的临时安装包（>3 天），避免 updates 目录无限膨胀
                    foreach (var pat in new[] { "setup-*.exe", "*安装包-*.exe" })
                        foreach (string f in Directory.GetFiles(updDir, pat))
                            try { if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-3)) File.Delete(f); } catch { }
                }
                catch { }
                // Example: a URL ending in Setup%20v2.exe gives "Setup v2-<timestamp>.exe". A URL
                // ending in a slash gives an empty name and keeps the setup-<timestamp>.exe
                // default.
                try
                {
                    // 文件名取自 URL 末段：清理非法路径字符、超长则截断，再拼时间戳
                    string bn = Path.GetFileName(new Uri(url).AbsolutePath);
                    try { bn = Uri.UnescapeDataString(bn); } catch { }
                    if (!string.IsNullOrEmpty(bn))
                    {
                        foreach (char c in Path.GetInvalidFileNameChars()) bn = bn.Replace(c, '_');
                        // Keeps the last 80 characters, so the extension survives truncation.
                        if (bn.Length > 80) bn = bn.Substring(bn.Length - 80);
                        // The extension is whatever the URL ends with, and Install later rejects
                        // anything not ending in .exe.
                        if (!string.IsNullOrWhiteSpace(bn)) name = Path.GetFileNameWithoutExtension(bn) + "-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + Path.GetExtension(bn);
                    }
                }
                catch { }
                path = Path.Combine(updDir, name);
                // verifiedPath is cleared before downloading, so an earlier verified installer can
                // no longer be installed once a new download starts.
                lock (gate) { st.active = true; st.received = 0; st.total = 0; st.error = ""; st.verifiedPath = ""; }
                const int maxTry = 4;
                // Each attempt resumes from the size of the file left by the previous one, with a
                // 1.5 s pause after each failure.
                for (int attempt = 1; attempt <= maxTry; attempt++)
                {
                    long resumeFrom = 0;
                    try { if (File.Exists(path)) resumeFrom = new FileInfo(path).Length; } catch { resumeFrom = 0; }
                    try
                    {
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        req.AllowAutoRedirect = true;
                        req.MaximumAutomaticRedirections = 5;
                        // Timeout limits waiting for the response to 30 s. ReadWriteTimeout allows
                        // up to 10 minutes per stream read or write.
                        req.Timeout = 30000;
                        req.ReadWriteTimeout = 600000;
                        req.UserAgent = "talrolor-native-updater";
                        if (resumeFrom > 0)
                        {
                            // This sends a Range header starting at resumeFrom. If adding it
                            // fails, the attempt starts over from byte 0.
                            try { req.AddRange(resumeFrom); }
                            catch { resumeFrom = 0; }
                        }
                        // Non-success statuses throw WebException from GetResponse and count as a
                        // failed attempt.
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        {
                            // ResponseUri is the address after redirects, so an https link
                            // redirecting to http is refused here.
                            if (!allowHttp && !resp.ResponseUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                                return Fail("出于安全考虑，自动更新仅支持 https（重定向后不是 https）");
                            long contentLen = resp.ContentLength; // 可能为 -1
                            // Example: 4 MB is already on disk. A 206 reply appends from 4 MB. A
                            // 200 reply means the range was ignored, so the partial file is
                            // deleted and rewritten from byte 0.
                            bool resumed = resumeFrom > 0 && (int)resp.StatusCode == 206;
                            if (!resumed && resumeFrom > 0)
                            {
                                resumeFrom = 0;
                                try { if (File.Exists(path)) File.Delete(path); } catch { }
                            }
                            // With 206, ContentLength counts only the remaining bytes, so 6 MB
                            // remaining plus 4 MB held gives a total of 10 MB. A length of -1
                            // gives 0.
                            lock (gate) { st.total = contentLen > 0 ? contentLen + resumeFrom : 0; st.received = resumeFrom; }
                            if (resumed) Log("update-download: 断点续传 第 " + attempt + "/" + maxTry + " 次，从 " + resumeFrom + " B 继续");
                            using (Stream s = resp.GetResponseStream())
                            using (FileStream fs = new FileStream(path, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                            {
                                byte[] buf = new byte[1024 * 1024];
                                long recv = resumeFrom;
                                int read;
                                while ((read = s.Read(buf, 0, buf.Length)) > 0)
                                {
                                    fs.Write(buf, 0, read);
                                    recv += read;
                                    lock (gate) { st.received = recv; }
                                    // Compares only the bytes received in this attempt with
                                    // ContentLength. With an unknown length, the loop runs until
                                    // end of stream.
                                    if (contentLen > 0 && (recv - resumeFrom) >= contentLen)
                                    {
                                        // 已收满声明的 ContentLength 即主动收尾，不等 EOF
                                        break;
                                    }
                                }
                                fs.Flush();
                            }
                        }
                        // Reached only when an attempt finishes without throwing.
                        break; // 这一次传完，退出重试循环
                    }
                    catch (InvalidDataException) { throw; } // 产物不一致/有损坏 → 重试也救不回，直接失败
                    catch (Exception ex)
                    {
                        lock (gate) { st.error = ex.Message; }
                        // 失败时保留已下文件（不删），下次从其字节数续传
                        Log("update-download 第 " + attempt + "/" + maxTry + " 次失败: " + ex.Message
                            + (attempt < maxTry ? "（保留已下载部分，续传重试）" : ""));
                        // On the last attempt the exception propagates to the outer catch, which
                        // deletes the partial file.
                        if (attempt >= maxTry) throw;
                        try { System.Threading.Thread.Sleep(1500); } catch { }
                    }
                }
                // 计算最终文件大小与 SHA-256，哈希须与服务端提供值一致
                long finalBytes = 0; try { finalBytes = new FileInfo(path).Length; } catch { }
                // The hash is computed over the whole file on disk, so bytes kept from earlier
                // attempts are covered, not just this attempt's stream.
                string actual; using (var fsr = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                using (var sha = SHA256.Create())
                {
                    var buf = new byte[1048576]; int n;
                    while ((n = fsr.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // Hex yields lowercase digits, matching the normalized sha256Want.
                    actual = Hex(sha.Hash);
                }
                if (!string.Equals(actual, sha256Want, StringComparison.OrdinalIgnoreCase))
                {
                    // 哈希不符：抛出后由外层删除下载文件并报错
                    lock (gate) { st.active = false; st.error = "校验失败"; }
                    // The HASH_MISMATCH: prefix is how the outer catch tells a checksum failure
                    // apart from other errors.
                    throw new InvalidDataException("HASH_MISMATCH:sha256 got=" + actual + " want=" + sha256Want);
                }
                // This is the only place verifiedPath is set, and only after the hash matched.
                lock (gate) { st.active = false; st.verifiedPath = path; }
                // Logs only the first 12 hex digits of the hash.
                Log("update-download: ok " + finalBytes + " B sha256 " + (actual.Length >= 12 ? actual.Substring(0, 12) : actual) + "… -> " + path);
                return new Dictionary<string, object> { { "ok", true }, { "path", path }, { "algo", "sha256" }, { "sha256", actual }, { "bytes", finalBytes } };
            }
            catch (Exception ex)
            {
                // 任何失败：删除可能已写入的部分/校验失败文件，错误明确
                TryDelete(path);
                // Failures before the loop, after the last retry, or during hashing all end here.
                // Clearing active stops Progress from reporting a running download.
                lock (gate) { st.active = false; st.error = ex.Message; }
                if (ex is InvalidDataException && ex.Message.StartsWith("HASH_MISMATCH:", StringComparison.Ordinal))
                {
                    Log("update-download: 已删除校验失败的安装包 " + path);
                    // Strips the prefix, leaving "sha256 got=… want=…" in the returned message.
                    return Fail("安装包校验失败（" + ex.Message.Substring("HASH_MISMATCH:".Length) + "），已删除下载文件");
                }
                Log("update-download 失败: " + ex.Message);
                return Fail(ex.Message);
            }
        }

        /// <summary>对已下载的安装包启动静默安装（先结束正在运行的本体）。</summary>
        public Dictionary<string, object> Install(string path)
        {
            try
            {
                // 只允许安装本次下载并校验过的文件（防越权调用任意程序）
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Fail("安装包不存在");
                // Both this path and the verified one are normalized with GetFullPath before
                // comparison, so a relative or differently cased spelling of the same file still
                // matches.
                string full = Path.GetFullPath(path);
                // 仅允许本次下载并校验过的文件（防越权调用任意程序）：先比对 verifiedPath，
                // 再限定在更新目录内
                string verified;
                lock (gate) { verified = st.verifiedPath; }
                if (string.IsNullOrEmpty(verified) ||
                    !string.Equals(Path.GetFullPath(verified), full, StringComparison.OrdinalIgnoreCase))
                    return Fail("该文件不是本次校验通过的安装包，已拒绝安装");
                if (!full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return Fail("安装包必须是 .exe");
                string updateRoot = Path.GetFullPath(updDir);
                // Appending the separator stops a sibling folder whose name merely starts with the
                // same text from passing the prefix test.
                if (!full.StartsWith(updateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return Fail("安装包不在更新目录内，已拒绝安装");
                // 写权限探针：当前身份对装机目录不可写 ⇒ 静默安装需要 UAC 提权
                string appExe = Assembly.GetExecutingAssembly().Location;
                // appExe is the executing assembly's file; its folder is both the install target
                // and the folder probed for write access.
                string appDir = "";
                try { appDir = Path.GetDirectoryName(appExe); } catch { }
                bool needElevate = false;
                if (!string.IsNullOrEmpty(appDir) && Directory.Exists(appDir))
                {
                    // Writes and deletes a small, randomly named file. Failure at either step
                    // marks the folder as needing elevation. If the folder is unknown, no probe
                    // runs and elevation stays false.
                    string probe = Path.Combine(appDir, ".upd-probe-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
                    try { File.WriteAllText(probe, "x"); File.Delete(probe); }
                    catch { needElevate = true; }
                }
                Log("update-install: 目标目录 " + (string.IsNullOrEmpty(appDir) ? "（未知）" : appDir) + " 可写=" + (needElevate ? "否(将提权)" : "是"));
                // 装到当前安装目录（/DIR 指向本程序所在目录）
                string args = "/SILENT /FORCECLOSEAPPLICATIONS /NORESTART /CLOSEAPPLICATIONS /SUPPRESSMSGBOXES";
                // /DIR points the installer at the folder the program currently runs from.
                if (!string.IsNullOrEmpty(appDir)) args += " /DIR=\"" + appDir + "\"";

                // ① 写自动安装脚本：先结束占用进程(带等待) → 装包(含只读属性清理) → 失败自动提权重装 → 成功自动拉起软件 → 失败带窗口提示。
                var script = new StringBuilder();
                script.AppendLine("$ErrorActionPreference = 'Continue'");
                script.AppendLine("Start-Sleep -Seconds 2");
                // Doubling single quotes keeps paths containing apostrophes intact inside
                // PowerShell single-quoted strings.
                script.AppendLine("$installer = '" + full.Replace("'", "''") + "'");
                script.AppendLine("$setupArgs = '" + args.Replace("'", "''") + "'");
                script.AppendLine("$appDir   = '" + appDir.Replace("'", "''") + "'");
                script.AppendLine("$appExe   = '" + appExe.Replace("'", "''") + "'");
                // Emits the PowerShell literal $true or $false.
                script.AppendLine("$elevate  = $" + (needElevate ? "true" : "false"));
                script.AppendLine("");
                script.AppendLine("# G4-20261117：重定向临时目录（360 主动防御常拦默认 %TEMP% 的 is-*.tmp 解压）");
                // Points TEMP and TMP at the script's own folder, the updates folder, for the
                // installer's temporary files.
                script.AppendLine("try { $env:TEMP = $PSScriptRoot; $env:TMP = $PSScriptRoot } catch { }");
                script.AppendLine("");
                script.AppendLine("# ① 结束占用进程（忽略不存在/无权限）；并等它们真正消失");
                // Stops the program and its helper processes by name. Names that are not running
                // are ignored silently.
                script.AppendLine("foreach ($n in @('TelsaTro','talrolor-shell','pdfcore','pdfannot_srv','matocr_cpp','pdftools','renamecore')) {");
                script.AppendLine("    try { Get-Process -Name $n -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue } catch { }");
                script.AppendLine("}");
                // The wait loop stops at the first check where no TelsaTro process is found, or
                // after 10 seconds, killing again on each pass.
                script.AppendLine("# UPDLOCK-20261116：最多等 10 秒直到 TelsaTro 真正退出（杀完又起是安装卡死主因）");
                // With 500 ms pauses this allows about 20 checks. After that the script continues
                // anyway.
                script.AppendLine("$waitUntil = (Get-Date).AddSeconds(10)");
                script.AppendLine("while ((Get-Date) -lt $waitUntil) {");
                script.AppendLine("    $still = Get-Process -Name 'TelsaTro' -ErrorAction SilentlyContinue");
                script.AppendLine("    if (-not $still) { break }");
                script.AppendLine("    try { $still | Stop-Process -Force -ErrorAction SilentlyContinue } catch { }");
                script.AppendLine("    Start-Sleep -Milliseconds 500");
                script.AppendLine("}");
                script.AppendLine("Start-Sleep -Seconds 1");
                script.AppendLine("# UPDLOCK-20261116：写\"更新中\"标记（程序启动见之即退出，安装期间不可再打开）");
                // This path matches the default folder of ShellSystem.UpdateLockDir, so
                // UpdateLockBlocked sees the marker during installation. The blocking age is
                // measured from the file's write time, not from the timestamp written into it.
                script.AppendLine("$mark = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'TALROLORWeld\\.updating'");
                script.AppendLine("try { New-Item -ItemType Directory -Path (Split-Path -Parent $mark) -Force | Out-Null; Set-Content -LiteralPath $mark -Value (Get-Date -Format o) -Force } catch { }");
                // UPDFIX-20261116：清安装目录只读属性（静默装的核心坑：DLL 只读/被杀进程未释放句柄）
                script.AppendLine("# ② 清只读属性");
                script.AppendLine("if ($appDir -and (Test-Path -LiteralPath $appDir)) {");
                // attrib clears the read-only flag recursively on files and folders. The loop that
                // follows clears any files left read-only.
                script.AppendLine("    try { & attrib.exe -R ($appDir + '\\*') /S /D 2>$null | Out-Null } catch { }");
                script.AppendLine("    try { foreach ($f in Get-ChildItem -LiteralPath $appDir -Recurse -File -ErrorAction SilentlyContinue) { if ($f.IsReadOnly) { $f.IsReadOnly = $false } } } catch { }");
                script.AppendLine("}");
                script.AppendLine("");
                script.AppendLine("function Invoke-Install([bool]$asAdmin) {");
                script.AppendLine("    try {");
                // -Wait with -PassThru yields the installer's exit code, and -Verb RunAs raises
                // the elevation prompt.
                script.AppendLine("        if ($asAdmin) { $p = Start-Process -FilePath $installer -ArgumentList $setupArgs -Verb RunAs -Wait -PassThru -ErrorAction Stop }");
                script.AppendLine("        else        { $p = Start-Process -FilePath $installer -ArgumentList $setupArgs -Wait -PassThru -ErrorAction Stop }");
                script.AppendLine("        return $p.ExitCode");
                // Any launch failure, including a declined elevation prompt, becomes exit code 87,
                // so the branches below treat it as a failed install.
                script.AppendLine("    } catch { return 87 }");
                script.AppendLine("}");
                script.AppendLine("");
                script.AppendLine("$rc = Invoke-Install $elevate");
                // UPDFIX-20261116：普通权限失败 → 自动提权重试一次（不必引导用户手动右键）
                script.AppendLine("# ③ 普通权限失败 → 自动提权重试一次");
                // Runs only when the first try was unelevated. An elevated first try gets no
                // second attempt.
                script.AppendLine("if (($rc -ne 0) -and (-not $elevate)) {");
                script.AppendLine("    Start-Sleep -Seconds 2");
                script.AppendLine("    $rc = Invoke-Install $true");
                script.AppendLine("}");
                script.AppendLine("");
                // UPDFIX-20261116：装成后自动拉起软件
                script.AppendLine("if ($rc -eq 0) {");
                // The marker is removed on both branches, so neither success nor failure leaves
                // startup blocked.
                script.AppendLine("    try { Remove-Item -LiteralPath $mark -Force -ErrorAction SilentlyContinue } catch { }   # 装完清标记");
                script.AppendLine("    Start-Process -FilePath $appExe -WorkingDirectory (Split-Path -Parent $appExe)");
                script.AppendLine("} else {");
                script.AppendLine("    try { Remove-Item -LiteralPath $mark -Force -ErrorAction SilentlyContinue } catch { }   # 失败也清标记，防残留挡启动");
                // UPDFIX-20261116：失败弹窗，用户能看见
                script.AppendLine("    Add-Type -AssemblyName PresentationFramework");
                // Buttons 0 and icon 48 give an OK-only message box with a warning icon.
                script.AppendLine("    [System.Windows.MessageBox]::Show(\"自动更新安装失败（退出码 $rc）。`n`n已打开安装包所在文件夹：请右键安装包 →「以管理员身份运行」重试；仍失败请退出 360/电脑管家，或把软件加入其白名单/信任区后重试。\", '焊口标注工具', 0, 48) | Out-Null");
                // Opens Explorer with the installer selected, so the user can run it by hand.
                script.AppendLine("    Start-Process explorer.exe (\"/select,`\"\" + $installer + \"`\"\")");
                script.AppendLine("}");
                string ps1 = Path.Combine(updDir, "apply-update.ps1");
                // Written with a byte order mark so that Windows PowerShell reads the non-ASCII
                // text in the script as UTF-8.
                File.WriteAllText(ps1, script.ToString(), new UTF8Encoding(true));
                string cmd = Path.Combine(updDir, "apply-update.cmd");
                // %~dp0 lets the wrapper find the .ps1 in its own folder, and ExecutionPolicy
                // Bypass lets the unsigned script run.
                File.WriteAllText(cmd, "@echo off\r\npowershell -NoProfile -ExecutionPolicy Bypass -File \"%~dp0apply-update.ps1\"\r\n", Encoding.Default);
                Log("update-install: 已生成自动安装脚本 " + cmd + "（提权=" + needElevate + "）");

                // ② 自动启动这个 .cmd（隐藏窗口），无需再双击 cmd。
                //   本进程退出后，脚本执行：结束占用 → 静默装 → 失败提权重装 → 自动拉起软件。
                if (Environment.GetEnvironmentVariable("TALROLOR_UPD_NO_LAUNCH") != "1")
                {
                    // Setting TALROLOR_UPD_NO_LAUNCH to 1 writes the scripts without running them.
                    // The script's initial 2 s sleep gives this process time to exit first.
                    var psi = new ProcessStartInfo("cmd.exe", "/c \"\"" + cmd + "\"\"")
                    {
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = updDir
                    };
                    Process.Start(psi);
                }
                try { File.AppendAllText(Path.Combine(updDir, "update-launch.log"), DateTime.Now.ToString("s") + " auto-install launched elev=" + needElevate + " " + full + "\r\n", Encoding.UTF8); } catch { }
                // Cleared after launch, so a second Install call requires a new successful
                // Download.
                lock (gate) { st.verifiedPath = ""; }
                return new Dictionary<string, object> { { "ok", true } };
            }
            catch (Exception ex)
            {
                Log("update-install 失败: " + ex.Message);
                return Fail(ex.Message);
            }
        }

        // 声明版本号为空时放行；否则须与本程序版本号一致。
        public static bool VaultVersionMatches(string declaredVersion)
        {
            if (string.IsNullOrEmpty(declaredVersion)) return true;
            return string.Equals(declaredVersion.Trim(), "3.0.7", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ignores empty paths, missing files and delete errors.
        /// </summary>
        private static void TryDelete(string p)
        {
            try { if (!string.IsNullOrEmpty(p) && File.Exists(p)) File.Delete(p); } catch { }
        }
        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 hash gives the 64 characters
        /// that Download requires.
        /// </summary>
        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// A mutable progress and result record, read and written only under gate.
        /// </summary>
        class State
        {
            public bool active;
            public long received;
            public long total;
            public string error = "";
            public string verifiedPath = ""; // 仅当下载校验通过后记录；install 只允许装这个文件
        }
    }
}

/*
 * Gives each test a fresh temporary folder with a random name, and lets it override environment
 * variables through chained Set calls. Dispose puts every touched variable back and then deletes
 * the folder, ignoring any deletion error.
 */
using System;
using System.IO;

namespace TelsaTro.Tests
{
    /// A scratch folder, with environment variables set for the test's lifetime and restored after.
    sealed class TestEnv : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "telsatro-test-" + Guid.NewGuid().ToString("N"));
        readonly System.Collections.Generic.Dictionary<string, string> saved = new System.Collections.Generic.Dictionary<string, string>();

        public TestEnv() { Directory.CreateDirectory(Dir); }

        public TestEnv Set(string name, string value)
        {
            // Only the value from before the first Set of a name is kept, so repeated overrides
            // still restore the pre-test value.
            if (!saved.ContainsKey(name)) saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            return this;
        }

        public string PathOf(string name) { return Path.Combine(Dir, name); }

        /// Points TALROLOR_PDFTOOLS at the built stand-in stubs/pdftools (the program's own lookup finds it there).
        public TestEnv WithPdfTools()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "pdftools"))) dir = dir.Parent;
            // Walks up from the base directory to the nearest ancestor holding stubs/pdftools,
            // then takes the first pdftools.exe found anywhere under its bin folder.
            return Set("TALROLOR_PDFTOOLS", Directory.GetFiles(Path.Combine(dir.FullName, "stubs", "pdftools", "bin"), "pdftools.exe", SearchOption.AllDirectories)[0]);
        }

        public void Dispose()
        {
            foreach (var kv in saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

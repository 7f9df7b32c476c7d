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
            if (!saved.ContainsKey(name)) saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            return this;
        }

        public string PathOf(string name) { return Path.Combine(Dir, name); }

        public void Dispose()
        {
            foreach (var kv in saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

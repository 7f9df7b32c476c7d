/*
 * Collects self-test output: each line goes into an in-memory buffer and, when standard output
 * could be opened, is also echoed to the console as UTF-8 without a BOM. Init must run before Line
 * for the console echo to happen. SaveLog writes everything buffered so far to a file.
 */
using System;
using System.IO;
using System.Text;
using TorvoFen;

namespace TelsaTro
{
    internal static class SelftestConsole
    {
        private static readonly StringBuilder buffer = new StringBuilder();
        private static TextWriter writer;
        private static bool enabled;

        public static void Init()
        {
            // AutoFlush makes each line appear at once. If opening the stream fails, enabled stays
            // false and only the buffer records lines.
            try { writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true }; enabled = true; }
            catch { enabled = false; }
        }

        public static void Line(string s)
        {
            buffer.AppendLine(s);
            // The first failed console write turns off further echoing, but the buffer keeps
            // recording so the saved log stays complete.
            if (enabled) { try { writer.WriteLine(s); } catch { enabled = false; } }
        }

        /// <summary>What selftest.log will hold (the lines so far).</summary>
        public static string Buffered { get { return buffer.ToString(); } }

        public static void SaveLog(string path)
        {
            // Write errors are swallowed, so a log that cannot be saved never interrupts the
            // self-test.
            try { File.WriteAllText(path, buffer.ToString(), new UTF8Encoding(false)); }
            catch { }
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TelsaTro.Tests
{
    /// Writes small valid PDFs (classic xref table) for the tests.
    static class TestPdf
    {
        /// pages of w×h points; extraPageKeys is added to every page dictionary (e.g. "/Rotate 90").
        /// texts: per page, words placed with Helvetica, each as (x y text) in PDF points.
        /// extraObjects are numbered from 3 + 2 × pages; catalogKeys is added to the catalog (e.g. "/Outlines 9 0 R").
        /// nested: the first pages sit in a /Pages node of their own (the last object), beside the later pages.
        public static string Write(string path, int pages, double w = 595, double h = 842, string extraPageKeys = "", string[] extraObjects = null, string[][] texts = null, string catalogKeys = "", int nested = 0)
        {
            if (texts != null) extraPageKeys += " /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >>";
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R " + catalogKeys + " >>" };
            int node = 3 + 2 * pages + (extraObjects == null ? 0 : extraObjects.Length);
            var kids = new StringBuilder(nested > 0 ? node + " 0 R " : "");
            for (int i = nested; i < pages; i++) kids.Append(3 + i * 2).Append(" 0 R ");
            objs.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
            for (int i = 0; i < pages; i++)
            {
                objs.Add("<< /Type /Page /Parent " + (i < nested ? node : 2) + " 0 R /MediaBox [0 0 " + w + " " + h + "] /Contents " + (4 + i * 2) + " 0 R " + extraPageKeys + " >>");
                string content = "BT /F1 12 Tf 72 720 Td (page " + (i + 1) + ") Tj ET";
                if (texts != null && i < texts.Length)
                    foreach (string word in texts[i]) { int sp = word.IndexOf(' ', word.IndexOf(' ') + 1); content += " BT /F1 12 Tf " + word.Substring(0, sp) + " Td (" + word.Substring(sp + 1) + ") Tj ET"; }
                objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            if (extraObjects != null) objs.AddRange(extraObjects);
            if (nested > 0) objs.Add("<< /Type /Pages /Parent 2 0 R /Kids [" + string.Join(" ", Enumerable.Range(0, nested).Select(i => (3 + i * 2) + " 0 R")) + "] /Count " + nested + " >>");
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(sb.ToString()));
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(sb.ToString());
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(sb.ToString()));
            return path;
        }

        /// Runs `qpdf --check` on the file: null when it is clean, otherwise what qpdf said.
        public static string QpdfCheck(string path)
        {
            var check = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/qpdf", "--check \"" + path + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string said = check.StandardOutput.ReadToEnd() + check.StandardError.ReadToEnd();
            check.WaitForExit();
            return check.ExitCode == 0 ? null : said;
        }
    }
}

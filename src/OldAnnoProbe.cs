using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 旧格式标注读取探针（--oldanno）：打开旧版本标注过的 PDF，等后台读取完成，记下读到的焊口/外来注释/
    /// 线/贴图数与读取适配说明。无 marker 时本程序焊口来自旧格式路径（/TALROLORData、逐页注释），单独计数。
    /// 结果写 oldanno.log；读取完成且读到标注（文件带旧格式数据时须读到旧格式焊口）为 0，否则 1。
    /// </summary>
    public static class OldAnnoProbe
    {
        public static void Run(MainWindow w, string pdfPath)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oldanno.log");
            var log = new StringBuilder();
            int code = 1;
            w.Closed += delegate
            {
                log.AppendLine("OLDANNO EXIT code=" + code);
                try { File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(false)); } catch { }
                Application.Current.Shutdown(code);
            };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                w.OpenDocument(Path.GetFullPath(pdfPath));
                PdfTabView v = w.ActiveView;
                if (v == null) { log.AppendLine("OLDANNO 打开失败：" + w.LastOpenError); w.Close(); return; }
                // 最多等 60s 后台读取
                for (int i = 0; i < 240 && !v.LazyLoadComplete; i++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250));
                var s = v.Session;
                int own = s.Annos.Count(a => a != null && !a.External), ext = s.Annos.Count(a => a != null && a.External);
                log.AppendLine("OLDANNO file=" + v.Doc.Path + " pages=" + v.Doc.PageCount + " loaded=" + v.LazyLoadComplete);
                log.AppendLine("OLDANNO welds=" + own + " external=" + ext + " lines=" + s.Lines.Count + " stickers=" + s.Stickers.Count);
                log.AppendLine("OLDANNO note=" + (v.AnnosLoadNote ?? ""));
                // Without a marker the loader's legacy path is what read the program's own welds.
                bool marker = TelsaTro.AppCore.MarkerTail.Read(v.Doc.Path) != null;
                bool oldData = !marker && File.ReadAllText(v.Doc.Path, Encoding.GetEncoding("latin1")).Contains("/TALROLORData");
                int legacy = marker ? 0 : own;
                log.AppendLine("OLDANNO marker=" + marker + " oldData=" + oldData + " legacyWelds=" + legacy);
                if (v.LazyLoadComplete && (oldData ? legacy > 0 : own + ext + s.Lines.Count + s.Stickers.Count > 0)) code = 0;
            }
            catch (Exception e) { log.AppendLine("OLDANNO 异常 " + e.Message); }
            w.Close();
        }
    }
}

/*
 * Application entry point. It records startup timing marks, selects the default render mode when
 * ZoomGpu is on, starts the memory sampler and, when PerfTiming is on, starts profile-guided JIT
 * recording. It then loads App resources and runs the WPF message loop.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            PerfTiming.Mark("main-entry");
            // ZoomGpu 开启时显式使用默认（可硬件加速）渲染模式
            if (PdfTabView.ZoomGpu)
            {
                // A failure to set the render mode is ignored, and startup continues with whatever
                // mode is in effect.
                try { RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default; } catch { }
            }
            PerfTiming.StartMemSampler();
            if (PerfTiming.On)
            {
                // 启动画像：把启动期 JIT 画像写入画像目录（TALROLOR_PGO_DIR，缺省为临时目录）
                try
                {
                    var dir = Environment.GetEnvironmentVariable("TALROLOR_PGO_DIR");
                    // An empty or missing TALROLOR_PGO_DIR falls back to a TelsaTro-pgo folder
                    // under the temp path.
                    if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelsaTro-pgo");
                    System.IO.Directory.CreateDirectory(dir);
                    // SetProfileRoot must come before StartProfile; the named profile is read from
                    // and written to that directory.
                    System.Runtime.ProfileOptimization.SetProfileRoot(dir);
                    System.Runtime.ProfileOptimization.StartProfile("TelsaTro.startup");
                }
                catch { }
            }
            // InitializeComponent loads the App's XAML resources before Run starts the message
            // loop; the timing mark after it measures that load.
            var app = new App();
            app.InitializeComponent();
            PerfTiming.Mark("app-resources-loaded");
            app.Run();
        }
    }
}

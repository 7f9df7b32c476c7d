/*
 * Declares static shortcut, context-menu and sidebar tables for the native UI, plus an in-memory
 * log of issued command ids. The tables are plain ShortcutDef rows: Id names the command, Gesture
 * and Action are display text, and Source is a reference string. CommandLog stores each record as
 * the id, an "@" and the current tick count, all under one lock, and Count and DistinctIds parse
 * those strings back.
 */
using System;
using System.Collections.Generic;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Native UI shortcut table; CommandLog records the command ids that were issued.
    /// </summary>
    public class ShortcutDef { public string Id, Gesture, Action, Source; }

    public static class ShortcutTable
    {
        /// <summary>
        /// Ids are not unique. A command reached by several gestures, such as redo, prevpage,
        /// nextpage and delete-sel, has one row per gesture, so a lookup by Id can return more than
        /// one row.
        /// </summary>
        public static readonly ShortcutDef[] All = new[] {
            new ShortcutDef{ Id="shield-devtools", Gesture="F12 / Ctrl+Shift+I,J,C", Action="屏蔽调试快捷键", Source="index.html L1389-1394" },
            new ShortcutDef{ Id="update", Gesture="Ctrl+U", Action="检查更新（壳侧，波7 壳退役 B 原生承接）", Source="Program.cs L1534-1544（H-SYS-015）" },
            new ShortcutDef{ Id="save", Gesture="Ctrl+S", Action="保存标注", Source="L30485" },
            new ShortcutDef{ Id="saveas", Gesture="Ctrl+Shift+S", Action="另存为", Source="L30487" },
            new ShortcutDef{ Id="undo", Gesture="Ctrl+Z", Action="撤销", Source="L30492" },
            new ShortcutDef{ Id="redo", Gesture="Ctrl+Shift+Z", Action="重做", Source="L30492" },
            new ShortcutDef{ Id="redo", Gesture="Ctrl+Y", Action="重做", Source="L30493" },
            new ShortcutDef{ Id="zoomin", Gesture="Ctrl+= / Ctrl+加号", Action="放大", Source="L30494" },
            new ShortcutDef{ Id="zoomout", Gesture="Ctrl+-", Action="缩小", Source="L30495" },
            new ShortcutDef{ Id="zoomreset", Gesture="Ctrl+0", Action="缩放重置", Source="L30496" },
            new ShortcutDef{ Id="fitwidth", Gesture="Ctrl+1", Action="适应宽度", Source="L30497" },
            new ShortcutDef{ Id="fitpage", Gesture="Ctrl+2", Action="适应页面", Source="L30498" },
            new ShortcutDef{ Id="prevpage", Gesture="←", Action="上一页", Source="L30500" },
            new ShortcutDef{ Id="nextpage", Gesture="→", Action="下一页", Source="L30501" },
            new ShortcutDef{ Id="prevpage", Gesture="PageUp", Action="上一页", Source="L30503" },
            new ShortcutDef{ Id="nextpage", Gesture="PageDown", Action="下一页", Source="L30504" },
            new ShortcutDef{ Id="firstpage", Gesture="Alt+Home", Action="第一页", Source="L30505" },
            new ShortcutDef{ Id="lastpage", Gesture="Alt+End", Action="最后一页", Source="L30506" },
            new ShortcutDef{ Id="space-scroll", Gesture="空格", Action="下滚一屏（按住空格+左拖=平移）", Source="L30507-30511 + L12577" },
            new ShortcutDef{ Id="border-cycle", Gesture="Shift+空格", Action="边框样式循环（圆形→矩形→无，标注中）", Source="L30473-30479" },
            new ShortcutDef{ Id="cancel", Gesture="Esc", Action="取消放置/退出标注", Source="L30466-30471" },
            new ShortcutDef{ Id="delete-sel", Gesture="Delete", Action="删除选中对象", Source="L10035-10054" },
            new ShortcutDef{ Id="delete-sel", Gesture="Backspace", Action="删除选中对象（笔记本键盘）", Source="L10035-10054" },
            new ShortcutDef{ Id="copy", Gesture="Ctrl+C", Action="复制（选中焊口=单焊口模板复制，未选中=整页复制）", Source="L10918-10927" },
            new ShortcutDef{ Id="paste", Gesture="Ctrl+V", Action="整页同位粘贴", Source="L10918-10927" },
            new ShortcutDef{ Id="goto", Gesture="Enter（页码框）", Action="跳页", Source="L422" },
            new ShortcutDef{ Id="help", Gesture="F1", Action="快捷键清单", Source="MainWindow.ShowShortcutHelp" }
        };

        /// <summary>
        /// Ids here carry a "ctxmenu:" prefix, which keeps them apart from the keyboard ids above.
        /// </summary>
        public static readonly ShortcutDef[] ContextMenu = new[] {
            new ShortcutDef{ Id="ctxmenu:show-in-folder", Gesture="右键-文件标签", Action="打开文件所在位置（TABCTX-20261120）", Source="L2980-2990" },
            new ShortcutDef{ Id="ctxmenu:cancel-mode", Gesture="右键-画布", Action="取消当前模式/取消放置（PDF 区）", Source="L12795-12806 + L4683" }
        };

        public static readonly string[] Sidebar = new[] { "编号设置", "批量修改", "书签", "toggle" };
    }

    public static class CommandLog
    {
        static readonly List<string> log = new List<string>();
        static readonly object gate = new object();
        /// <summary>
        /// DateTime.Now.Ticks makes two records of the same id distinct strings; the list keeps
        /// growing until Clear is called.
        /// </summary>
        public static void Record(string id) { lock (gate) log.Add(id + "@" + DateTime.Now.Ticks); }
        public static void Clear() { lock (gate) log.Clear(); }
        /// <summary>
        /// Matching on the id plus "@" counts only exact ids: for "redo", an entry "redo@" followed
        /// by ticks counts, but "redo-x@" followed by ticks does not.
        /// </summary>
        public static int Count(string id) { lock (gate) { int n = 0; foreach (var x in log) if (x.StartsWith(id + "@", StringComparison.Ordinal)) n++; return n; } }
        /// <summary>
        /// Cutting at the last "@" returns ids that themselves contain "@" intact. Duplicates
        /// collapse and the result is sorted ordinally, so two redo records and one save give redo,
        /// save.
        /// </summary>
        public static List<string> DistinctIds() { lock (gate) { var set = new HashSet<string>(); foreach (var x in log) set.Add(x.Substring(0, x.LastIndexOf('@'))); var l = new List<string>(set); l.Sort(StringComparer.Ordinal); return l; } }
    }
}

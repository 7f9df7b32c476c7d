/*
 * Runs a scripted smoke probe on a live MainWindow, checking the floating recognition panel's
 * header drag and the panel's export flow, and logs each step to the console and to a UTF-8 log
 * under a _tmp/floatdrag folder above the base directory. Run opens the PDF and uses reflection on
 * private members of MainWindow and RecogPanel to open the panel and force busy flags, then calls
 * DragTest once per state. The export phase places a fake batch report in RecogPanel fields, calls
 * ExportFlow while a timer closes any save dialog it finds, and repeats with batchBusy set to
 * check the guard text. Run fills the static fields W, Float, Head and Rp before DragTest uses
 * them, and the pass and fail counts add up across all checks.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro {
// 浮动识别面板"拖动 + 导出流"探活：
//   拖动：空闲 / batchBusy（进度区可见）/ glmBusy 置位下，以及可选的真实识别忙碌期，
//         合成鼠标拖动标题头，校验头部命中与面板位移；
//   导出：伪造批量报告 → ExportFlow → FindWindow 探活保存对话框，并验证 batchBusy 守卫文案。
//   退出码：0=跑完（结果见 pass/fail 计数）/ 1=打开或取控件失败、异常。
public static class FloatDragProbe {
  private static readonly StringBuilder log = new StringBuilder();
  /// <summary>
  /// Assigned at the top of Run before the first L call, because L appends to this path.
  /// </summary>
  static string logPath;
  public static void Run(MainWindow w,string pdfPath,string rectStr,bool realPhase){ W=w;
    // The folder sits one level above the base directory. A failed create is ignored, and later
    // log writes then fail silently inside L.
    var tmpDir=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","_tmp","floatdrag")); try{Directory.CreateDirectory(tmpDir);}catch{}
    // L only appends, so deleting the old log gives each run a fresh file.
    logPath=Path.Combine(tmpDir,"floatdrag.log"); try{if(File.Exists(logPath))File.Delete(logPath);}catch{}
    // OnExplicitShutdown keeps the app alive after w closes, so the process ends only through the
    // Shutdown(code) calls, which carry the exit code.
    Application.Current.ShutdownMode=ShutdownMode.OnExplicitShutdown; int code=0;
    try {
      Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS","1");
      w.OpenDocument(Path.GetFullPath(pdfPath));
      var v=w.ActiveView; if(v==null){L("FLOATDRAG FAIL：打开失败");code=1;w.Close();Application.Current.Shutdown(code);return;}
      // Waits up to 40 rounds of 200 ms, about 8 s, for Annos to be laid out wider than 100 px.
      // The Background-priority no-op lets queued layout work run.
      for(int i=0;i<40&&v.Annos.ActualWidth<100;i++){Dispatcher.CurrentDispatcher.Invoke(()=>{},DispatcherPriority.Background); System.Threading.Thread.Sleep(200);}
      Rp=w.RecogPanel; Rp.Attach(v);
      // ToggleOcrFloat is non-public, so it is reached by reflection. A null lookup ends the probe
      // with code 1.
      var ctm=w.GetType().GetMethod("ToggleOcrFloat",BindingFlags.NonPublic|BindingFlags.Instance);
      if(ctm==null){L("FLOATDRAG FAIL：未找到 ToggleOcrFloat");code=1;w.Close();Application.Current.Shutdown(code);return;}
      ctm.Invoke(w,null); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
      // F yields null for a missing field, and the as-cast yields null for a non-Border value, so
      // the check below catches both cases.
      Float=F(w,"recogFloat") as Border; Head=F(w,"recogHead") as Border;
      if(Float==null||Head==null){L("FLOATDRAG FAIL：未取到 recogFloat/recogHead");code=1;w.Close();Application.Current.Shutdown(code);return;}
      L("FLOATDRAG 面板已开 size="+Math.Round(Float.ActualWidth)+"x"+Math.Round(Float.ActualHeight)
        +" head="+Math.Round(Head.ActualWidth)+"x"+Math.Round(Head.ActualHeight)
        +" margin="+Float.Margin.Left+","+Float.Margin.Top);
      // ── 拖动测试（每次测前复位，段间互不干扰）
      L("── ① 拖动测试：空闲态 ──");                 DragTest("空闲");
      // Setting the field by reflection changes only the flag, so the progress section is made
      // visible by hand to match the busy layout.
      SetF(Rp,"batchBusy",true); var prEl=F(Rp,"progressSection") as FrameworkElement;
      if(prEl!=null){try{prEl.Visibility=Visibility.Visible;}catch{}}
      // Each flag is cleared right after its test so the next segment starts idle.
      L("── ① 拖动测试：batchBusy 置位（进度区可见）──"); DragTest("batchBusy"); SetF(Rp,"batchBusy",false);
      SetF(Rp,"glmBusy",true);                         L("── ① 拖动测试：glmBusy 置位 ──"); DragTest("glmBusy"); SetF(Rp,"glmBusy",false);
      if(realPhase){
        // ①b 真实忙碌期拖动：矩形区域识别进行中拖动
        var ws=(rectStr??"0.676427,0.032356,0.293871,0.740053").Split(',');
        double rx=double.Parse(ws[0]),ry=double.Parse(ws[1]),rw=double.Parse(ws[2]),rh=double.Parse(ws[3]);
        // The fractions are scaled by page 1's size. For example, rx=0.5 on a page 600 wide gives
        // x=300.
        var pg=v.Doc.PageInfo(1); double[] R1={rx*pg.W,ry*pg.H,rw*pg.W,rh*pg.H};
        bool done=false;
        // The callback only sets done, which both loops below poll.
        Action<GlmChainResult> cb=r=>{done=true;};
        var gm=Rp.GetType().GetMethod("GlmRecognizeRectAsync",BindingFlags.NonPublic|BindingFlags.Instance);
        gm.Invoke(Rp,new object[]{1,R1,null,cb});
        L("── ①b 真实识别已启动，忙碌期拖动测试 ──");
        // Makes up to three drags, each after a 2.2 s sleep, and stops once the callback has
        // fired.
        for(int k=0;k<3&&!done;k++){ System.Threading.Thread.Sleep(2200); if(done)break; DragTest("识别中#"+(k+1));
          GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300)); }
        // 等终态（最多 60s，超时放行收尾）
        var sw2=Stopwatch.StartNew(); while(!done && sw2.ElapsedMilliseconds<60000){ GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(60)); }
        // If done is false, the 60 s wait ran out. The probe goes on either way.
        L("真实识别结束（是否完成="+done+"）");
      }
      // ── 导出流测试：伪造终态批量报告（一页失败、一页标记疑似截断），走 ExportFlow
      L("── ② 导出流：伪造批量报告 → ExportFlow → 探活保存对话框 ──");
      // Page 1 succeeds, page 2 fails with an error text and page 3 succeeds, matching Total 3,
      // Done 2 and Failed 1.
      var bogus=new BatchReport{Total=3,Done=2,Failed=1};
      var okB1=new RecogTable{Page=1,Header=new[]{"件号","描述","口径","数量"},Rows=new System.Collections.Generic.List<string[]>{new[]{"1","PIPE","50","1"},new[]{"2","ELBOW","50","2"}}};
      bogus.Results.Add(new PageOcrResult{Page=1, Ok=true, Table=okB1});
      var okB2=new RecogTable{Page=3,Header=new[]{"件号","描述","口径","数量"},Rows=new System.Collections.Generic.List<string[]>{new[]{"3","TEE","50","1"}}};
      bogus.Results.Add(new PageOcrResult{Page=2, Ok=false, Error="云端未返回表格"});
      bogus.Results.Add(new PageOcrResult{Page=3, Ok=true, Table=okB2});
      SetF(Rp,"lastBatch",bogus); SetF(Rp,"lastBatchRawGlm",true);
      var reasons=new System.Collections.Generic.Dictionary<int,string>{{3,"疑似截断"}};
      // Page 3 is flagged in both the reason map and the flagged list.
      SetF(Rp,"lastBatchFlagReasons",reasons); SetF(Rp,"lastBatchFlagged",new System.Collections.Generic.List<int>{3});
      int dlgFound=0; bool flowReturned=false; string rslt="";
      // The timer runs on the thread pool every 400 ms while ExportFlow runs, so it uses
      // Interlocked to count hits. If ExportFlow shows a modal save dialog, Invoke returns only
      // after that dialog closes, which the posted WM_CLOSE forces. Disposing the timer stops it.
      using(new System.Threading.Timer(_=>{ IntPtr h=FindWindow(null,"导出识别表"); if(h!=IntPtr.Zero){System.Threading.Interlocked.Increment(ref dlgFound);PostMessage(h,WM_CLOSE,IntPtr.Zero,IntPtr.Zero);} }, null, 400, 400)){
        var efm=Rp.GetType().GetMethod("ExportFlow",BindingFlags.NonPublic|BindingFlags.Instance); efm.Invoke(Rp,null); flowReturned=true;
      }
      // Shows "?" when the status field is missing.
      var st0=F(Rp,"status") as TextBlock; rslt=st0!=null?st0.Text:"?";
      L("导出流返回="+flowReturned+" 对话框探活="+dlgFound+" 状态行="+rslt);
      Ok(dlgFound>0,"导出：保存对话框出现（导出流通）");
      // batchBusy 守卫：批量进行中导出须被挡住
      SetF(Rp,"batchBusy",true);
      // With batchBusy set, the guard is expected to return early and write its message to the
      // status line checked below.
      var efm2=Rp.GetType().GetMethod("ExportFlow",BindingFlags.NonPublic|BindingFlags.Instance); efm2.Invoke(Rp,null);
      var st1=F(Rp,"status") as TextBlock; rslt=st1!=null?st1.Text:"?";
      L("batchBusy 置位导出：状态行="+rslt); Ok(rslt.Contains("批量识别进行中"),"导出：batchBusy 守卫文案生效（若张三看到这句=busy 卡死）");
      SetF(Rp,"batchBusy",false);
    } catch(Exception e){ L("FLOATDRAG FAIL：异常 "+e); code=1; }
    // The code stays 0 even when checks fail; the pass and fail counts carry the verdict.
    L("FLOATDRAG DONE pass="+passCount+" fail="+failCount+" code="+code);
    // Written directly rather than through L, so this line appears only in the file.
    try{File.AppendAllText(logPath,"EXIT code="+code+"\r\n",new UTF8Encoding(false));}catch{}
    // A failed Close is ignored so that Shutdown still runs.
    try{w.Close();}catch{}
    Application.Current.Shutdown(code);
  }
  static MainWindow W;
  /// <summary>
  /// Float's Margin holds the panel's position, and Head is the part DragTest hit-tests and drags.
  /// </summary>
  static Border Float, Head;
  static RecogPanel Rp;
  static int passCount, failCount;
  static void L(string s){log.AppendLine(s);Console.WriteLine(s);try{File.AppendAllText(logPath,s+"\r\n",new UTF8Encoding(false));}catch{}}
  /// <summary>
  /// Searches only fields declared on the runtime type, because private fields of base classes are
  /// not found with these flags. Any exception gives null.
  /// </summary>
  static object F(object o,string n){try{var f=o.GetType().GetField(n,NP);return f!=null?f.GetValue(o):null;}catch{return null;}}
  /// <summary>
  /// Does nothing when the field is absent. A value of the wrong type makes SetValue throw, which
  /// is swallowed.
  /// </summary>
  static void SetF(object o,string n,object v){try{var f=o.GetType().GetField(n,NP); if(f!=null)f.SetValue(o,v);}catch{}}
  static void Ok(bool b,string s){if(b)passCount++;else failCount++;L((b?"  [PASS] ":"  [FAIL] ")+s);}
  static void DragTest(string tag){
    try{
      var host=Float.Parent as FrameworkElement; if(host==null){Ok(false,tag+"：宿主缺失");return;}
      // With top-left alignment, Margin is the panel's offset. Resetting it to 120,100 before each
      // test keeps earlier drags from piling up toward the edge clamp.
      Float.HorizontalAlignment=System.Windows.HorizontalAlignment.Left; Float.VerticalAlignment=VerticalAlignment.Top;
      Float.Margin=new Thickness(120,100,0,0);
      GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
      // ① 命中测试：头部中心点经 WPF InputHitTest 须落在头部（或其子元素）上
      var centerScr=Head.TransformToAncestor(W).Transform(new Point(Head.ActualWidth/2,Head.ActualHeight/2));
      IInputElement hit=null; try{hit=W.InputHitTest(centerScr);}catch{}
      string hitName=hit!=null?hit.GetType().Name:"null";
      // Accepts the header itself or any visual descendant of it.
      bool inHead=hit!=null && (hit==Head || IsChildOf(hit,Head));
      L("  "+tag+" 命中="+hitName+(inHead?"":"（未命中头部）")); Ok(inHead,tag+"：头部命中测试");
      // ② 合成真实鼠标拖动：光标注入 via mouse_event + SetCursorPos；每步 PumpFor 抽干 WPF 输入队列后读状态
      // 先 SetForegroundWindow(本窗) 再点
      var wih=new WindowInteropHelper(W); IntPtr wh=wih.Handle; SetForegroundWindow(wh);
      GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250));
      // PointToScreen gives screen pixels, the units SetCursorPos uses.
      var c=Head.PointToScreen(new Point(Head.ActualWidth/2,Head.ActualHeight/2));
      SetCursorPos((int)c.X,(int)c.Y); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
      double m0L=Float.Margin.Left,m0T=Float.Margin.Top;
      POINT cp0; GetCursorPos(out cp0);
      Point w0=Mouse.GetPosition(W);
      // A zero dx/dy press happens at the cursor position set above.
      mouse_event(MOUSEEVENTF_LEFTDOWN,0,0,0,UIntPtr.Zero); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
      var cap=Mouse.Captured; L("  "+tag+" after-down LeftButton="+Mouse.LeftButton+" Captured="+(cap!=null?cap.GetType().Name:"null")+" IsActive="+W.IsActive);
      // Without MOUSEEVENTF_ABSOLUTE this is a relative move, and the system's mouse speed
      // settings can scale it. The OS and WPF positions are logged for that reason.
      mouse_event(MOUSEEVENTF_MOVE,60,40,0,UIntPtr.Zero); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
      POINT cpM; GetCursorPos(out cpM);
      Point wMv=Mouse.GetPosition(W);
      L("  "+tag+" 光标 "+cp0.X+","+cp0.Y+" → "+cpM.X+","+cpM.Y+"；WPF MousePos "+Math.Round(w0.X,1)+","+Math.Round(w0.Y,1)+" → "+Math.Round(wMv.X,1)+","+Math.Round(wMv.Y,1));
      mouse_event(MOUSEEVENTF_LEFTUP,0,0,0,UIntPtr.Zero); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250));
      double dL=Float.Margin.Left-m0L, dT=Float.Margin.Top-m0T;
      L("  "+tag+" 拖动位移 dL="+Math.Round(dL,1)+" dT="+Math.Round(dT,1)+"（期望 ≈+60/+40，复位后远离钳制区）");
      // Passes on more than 5 px in either axis, so for example dL=58 and dT=39 pass.
      Ok(Math.Abs(dL)>5||Math.Abs(dT)>5,tag+"：拖动产生位移");
    }catch(Exception e){Ok(false,tag+"：异常 "+e.Message);}
  }
  /// <summary>
  /// Walks up the visual parents from o. A non-DependencyObject hit returns false.
  /// </summary>
  static bool IsChildOf(object o,DependencyObject anc){ for(DependencyObject d=o as DependencyObject;d!=null;d=VisualTreeHelper.GetParent(d)){ if(d==anc)return true;} return false; }
  /// <summary>
  /// With a null class name, the window is matched by its exact title.
  /// </summary>
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string cls,string title);
  [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd,uint msg,IntPtr wParam,IntPtr lParam);
  [DllImport("user32.dll")] static extern bool SetCursorPos(int x,int y);
  [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT pt);
  [DllImport("user32.dll")] static extern void mouse_event(uint flags,uint dx,uint dy,int data,UIntPtr extra);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
  const BindingFlags NP=BindingFlags.Instance|BindingFlags.NonPublic;
  const uint WM_CLOSE=0x0010;
  const uint MOUSEEVENTF_LEFTDOWN=0x0002,MOUSEEVENTF_LEFTUP=0x0004,MOUSEEVENTF_MOVE=0x0001;
  [StructLayout(LayoutKind.Sequential)] struct POINT{public int X,Y;}
}
}

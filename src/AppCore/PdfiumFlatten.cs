/*
 * Wraps the native PDFium library through P/Invoke to flatten every page of a PDF into a new file,
 * render one page to a 24-bit BMP, or print the objects on one page to the console. Each public
 * entry point runs the same sequence: set the DLL search directory, initialise the library, load
 * the document, then work on pages inside nested try/finally blocks that close each bitmap, page
 * and document. Flatten reports its outcome through a Result object, while RenderToBmp and
 * ObjProbe return 0 on success, 3 on a PDFium failure and 4 on a caught exception. The only shared
 * state is the flag that records whether the DLL directory has been set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// PDFium P/Invoke —— 渲染 / 扁平化 / 转 BMP / 对象探测。
    /// </summary>
    public static class PdfiumFlatten
    {
        /// <summary>
        /// Every declaration below binds to this bare file name, so the directory set by
        /// EnsureDllDirectory decides where Windows finds the library when the first call is made.
        /// </summary>
        const string Dll = "pdfium.dll";
        /// <summary>
        /// Process-wide flag shared by all entry points; once true, later EnsureDllDirectory calls
        /// do nothing, even when given a different directory.
        /// </summary>
        static bool dllDirSet;

        // ---- PDFium P/Invoke ----
        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string file_path, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int FPDFPage_Flatten(IntPtr page, int nFlag);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int FPDFBitmap_GetStride(IntPtr bitmap);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void FPDF_GetPageSizeByIndex(IntPtr doc, int index, out double width, out double height);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void FPDF_InitLibrary();

        // 对象探测 P/Invoke
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int FPDFPage_CountObjects(IntPtr page);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int FPDFPageObj_GetType(IntPtr pageObj);

        /// <summary>
        /// The native result is marshalled as a Win32 BOOL; ObjProbe ignores it and formats the out
        /// values whatever it returns.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern bool FPDFPageObj_GetBounds(IntPtr pageObj, out float left, out float bottom, out float right, out float top);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr FPDFTextObj_GetFont(IntPtr pageObj);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern uint FPDFFont_GetFontData(IntPtr font, byte[] buffer, UIntPtr buflen, out UIntPtr out_buflen);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern UIntPtr FPDFFont_GetBaseFontName(IntPtr font, StringBuilder buf, UIntPtr len);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int FPDFFont_GetIsEmbedded(IntPtr font);

        /// <summary>
        /// Converts a point in page space to pixel coordinates for a given device rectangle and
        /// rotation.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern bool FPDF_PageToDevice(IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, double page_x, double page_y, out int device_x, out int device_y);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void FPDF_CloseDocument(IntPtr document);
        /// <summary>
        /// Streams the serialised document through the WriteBlock callback in the passed struct
        /// instead of writing a file itself.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int FPDF_SaveAsCopy(IntPtr document, ref FPDF_FILEWRITE pFileWrite, int flags);

        // 把 DLL 搜索目录设为 pdfium.dll 所在目录，
        // 解决 "pdfium.dll (or one of its dependencies) was not found"。
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Must run before the first PDFium call in the process, because the DLL is loaded lazily
        /// on that first call and its dependencies are resolved from the search path then.
        /// </summary>
        public static void EnsureDllDirectory(string binDir)
        {
            // Null, empty or missing directories are skipped silently, which leaves the default
            // DLL search order in place.
            if (dllDirSet || string.IsNullOrEmpty(binDir) || !Directory.Exists(binDir))
                return;
            try
            {
                SetDllDirectory(binDir);
                // Set after the call returns without throwing, whatever the Boolean result of
                // SetDllDirectory was.
                dllDirSet = true;
            }
            catch
            {
                /* 权限或沙箱限制下不影响 P/Invoke（绝对路径仍可用） */
            }
        }

        // ---------- 扁平化 ----------

        public sealed class Result
        {
            /// <summary>
            /// True only when every page was flattened and the output file was written.
            /// </summary>
            public bool Ok;
            public string Error;
            public int Pages;
            /// <summary>
            /// Counts the pages flattened so far, so on a failure it shows how many pages succeeded
            /// before the loop stopped.
            /// </summary>
            public int Flattened;
            public string OutPath;
        }

        /// <summary>
        /// Flattens all pages of src and writes the saved copy to dst; every failure, including
        /// exceptions, comes back as a Result with Error set rather than being thrown.
        /// </summary>
        public static Result Flatten(string src, string dst, string binDir)
        {
            Result r = new Result();
            try
            {
                EnsureDllDirectory(binDir);
                FPDF_InitLibrary();
                // The path is marshalled as UTF-8 and no password is given, so encrypted documents
                // that need one fail here.
                IntPtr doc = FPDF_LoadDocument(src, null);
                if (doc == IntPtr.Zero) { r.Error = "FPDF_LoadDocument 失败"; return r; }
                Console.WriteLine("[flatten] load ok");
                try
                {
                    int pageCount = FPDF_GetPageCount(doc);
                    r.Pages = pageCount;
                    // A non-positive count is treated as an error, so nothing is written for an
                    // empty document.
                    if (pageCount <= 0) { r.Error = "页数为 0"; return r; }

                    for (int pi = 0; pi < pageCount; pi++)
                    {
                        Console.WriteLine("[flatten] page " + (pi + 1) + "/" + pageCount);
                        IntPtr pg = FPDF_LoadPage(doc, pi);
                        if (pg == IntPtr.Zero) { r.Error = "FPDF_LoadPage 失败 p" + (pi + 1); return r; }
                        try
                        {
                            // Any non-zero return code counts as success, and the first zero
                            // aborts the whole run with the 1-based page number in the message.
                            int rc = FPDFPage_Flatten(pg, 0);
                            Console.WriteLine("[flatten] rc=" + rc);
                            if (rc == 0) { r.Error = "FPDFPage_Flatten 失败 p" + (pi + 1); return r; }
                            r.Flattened++;
                        }
                        finally { FPDF_ClosePage(pg); }
                    }

                    // The saved bytes are buffered in memory, so dst is created only after the
                    // save has fully succeeded.
                    MemoryStream outMs = new MemoryStream();
                    WriteBlockProc proc = delegate (IntPtr self, IntPtr data, uint size)
                    {
                        byte[] buf = new byte[size];
                        Marshal.Copy(data, buf, 0, (int)size);
                        outMs.Write(buf, 0, (int)size);
                        // Every block is reported as written, so the save is never aborted from
                        // the managed side.
                        return 1;
                    };
                    FPDF_FILEWRITE fw = new FPDF_FILEWRITE();
                    fw.version = 1;
                    // The struct passes only a raw function pointer to native code, which does not
                    // keep the delegate alive on its own.
                    fw.WriteBlock = Marshal.GetFunctionPointerForDelegate(proc);
                    Console.WriteLine("[flatten] saving…");
                    int saved = FPDF_SaveAsCopy(doc, ref fw, 0);
                    // Keeps the delegate reachable until the native save has returned; if it were
                    // collected earlier, PDFium could call through a dangling pointer.
                    GC.KeepAlive(proc);
                    if (0 == saved) { r.Error = "FPDF_SaveAsCopy 失败"; return r; }
                    // Parent folders of dst are created as needed; a bare file name has no
                    // directory part and skips this step.
                    string outDir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                    File.WriteAllBytes(dst, outMs.ToArray());
                    r.OutPath = dst;
                    r.Ok = true;
                    return r;
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex)
            {
                // Exceptions such as a missing DLL or an I/O error become an error string of the
                // form type name, colon, message.
                r.Error = ex.GetType().Name + ": " + ex.Message;
                return r;
            }
        }

        /// <summary>
        /// Sequential layout keeps the field order identical to the native struct, which PDFium
        /// reads by position, so the fields must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FPDF_FILEWRITE
        {
            public int version;
            public IntPtr WriteBlock;
        }

        /// <summary>
        /// Cdecl matches the convention PDFium uses when it calls back into WriteBlock.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int WriteBlockProc(IntPtr pThis, IntPtr pData, uint size);

        // ---------- 渲染 BMP ----------

        public static int RenderToBmp(string pdf, int page1, string outBmp, int flags, double scale, string binDir)
        {
            // Renders the 1-based page page1 at scale times its page size, using the caller's
            // render flags, and writes the result to outBmp.
            try
            {
                EnsureDllDirectory(binDir);
                FPDF_InitLibrary();
                IntPtr doc = FPDF_LoadDocument(pdf, null);
                if (doc == IntPtr.Zero) { Console.WriteLine("load-fail"); return 3; }
                try
                {
                    double w, h;
                    FPDF_GetPageSizeByIndex(doc, page1 - 1, out w, out h);
                    // Pixel size is the page size in points times scale, rounded; a 612 by 792
                    // page at scale 2 becomes 1224 by 1584.
                    int W = (int)Math.Round(w * scale);
                    int H = (int)Math.Round(h * scale);
                    if (W <= 0 || H <= 0) { Console.WriteLine("badsize"); return 3; }
                    IntPtr pg = FPDF_LoadPage(doc, page1 - 1);
                    if (pg == IntPtr.Zero) { Console.WriteLine("page-fail"); return 3; }
                    try
                    {
                        // The bitmap is created before the page is drawn, so it holds whatever was
                        // painted into it beforehand.
                        IntPtr bmp = FPDFBitmap_Create(W, H, 0);   // 0 = 无 alpha（BGRx）
                        if (bmp == IntPtr.Zero) { Console.WriteLine("bmp-fail"); return 3; }
                        try
                        {
                            // Paints the whole bitmap opaque white first, so any area the page
                            // leaves undrawn comes out white.
                            FPDFBitmap_FillRect(bmp, 0, 0, W, H, 0xFFFFFFFF);
                            FPDF_RenderPageBitmap(bmp, pg, 0, 0, W, H, 0, flags);
                            // The stride may be larger than W times 4, so source rows are
                            // addressed by stride and not by width.
                            int stride = FPDFBitmap_GetStride(bmp);
                            IntPtr buf = FPDFBitmap_GetBuffer(bmp);
                            byte[] pix = new byte[stride * H];
                            Marshal.Copy(buf, pix, 0, pix.Length);

                            // BMP rows are padded to a multiple of four bytes; for W = 5, 15 bytes
                            // of pixels become (15 + 3) / 4 * 4 = 16.
                            int pad = (W * 3 + 3) / 4 * 4;
                            // The 54 bytes are the 14-byte file header plus the 40-byte info
                            // header; for W = 5 and H = 2 the file is 54 + 16 * 2 = 86 bytes.
                            byte[] bmpData = new byte[54 + pad * H];
                            // Sets the BMP signature, then writes the total file size
                            // little-endian into bytes 2 to 5.
                            bmpData[0] = 0x42; bmpData[1] = 0x4D;
                            int fs = bmpData.Length;
                            bmpData[2] = (byte)fs; bmpData[3] = (byte)(fs >> 8); bmpData[4] = (byte)(fs >> 16); bmpData[5] = (byte)(fs >> 24);
                            // Pixel data starts at offset 54, and the info header declares its own
                            // size as 40.
                            bmpData[10] = 54; bmpData[14] = 40;
                            bmpData[18] = (byte)W; bmpData[19] = (byte)(W >> 8); bmpData[20] = (byte)(W >> 16); bmpData[21] = (byte)(W >> 24);
                            bmpData[22] = (byte)H; bmpData[23] = (byte)(H >> 8); bmpData[24] = (byte)(H >> 16); bmpData[25] = (byte)(H >> 24);
                            // One colour plane at 24 bits per pixel; the compression and palette
                            // fields stay zero, which means uncompressed pixels.
                            bmpData[26] = 1; bmpData[28] = 24;
                            for (int yy = 0; yy < H; yy++)
                            {
                                // A positive height means bottom-up row order in BMP, so source
                                // row 0 is written to the last row of the file.
                                int dstRow = 54 + (H - 1 - yy) * pad;
                                int srcRow = yy * stride;
                                for (int xx = 0; xx < W; xx++)
                                {
                                    // Each source pixel takes 4 bytes and each BMP pixel takes 3;
                                    // the first three bytes are copied in their existing order and
                                    // the fourth is dropped.
                                    int a = srcRow + xx * 4;
                                    int o = dstRow + xx * 3;
                                    bmpData[o] = pix[a];
                                    bmpData[o + 1] = pix[a + 1];
                                    bmpData[o + 2] = pix[a + 2];
                                }
                            }
                            File.WriteAllBytes(outBmp, bmpData);
                            Console.WriteLine("RENDER ok " + W + "x" + H + " flags=" + flags + " → " + outBmp);
                            return 0;
                        }
                        finally { FPDFBitmap_Destroy(bmp); }
                    }
                    finally { FPDF_ClosePage(pg); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex) { Console.WriteLine("ex: " + ex.Message); return 4; }
        }

        // ---------- 对象探测 ----------

        public static int ObjProbe(string pdf, int page1, string binDir)
        {
            // Prints each object on the 1-based page page1 with its type and bounding box, and for
            // text objects also font details and device coordinates.
            try
            {
                EnsureDllDirectory(binDir);
                FPDF_InitLibrary();
                IntPtr doc = FPDF_LoadDocument(pdf, null);
                if (doc == IntPtr.Zero) { Console.WriteLine("load-fail"); return 3; }
                try
                {
                    IntPtr pg = FPDF_LoadPage(doc, page1 - 1);
                    if (pg == IntPtr.Zero) { Console.WriteLine("page-fail"); return 3; }
                    try
                    {
                        int cnt = FPDFPage_CountObjects(pg);
                        Console.WriteLine("objects=" + cnt);
                        for (int i = 0; i < cnt; i++)
                        {
                            IntPtr obj = FPDFPage_GetObject(pg, i);
                            // Null object handles are skipped without output, so the printed
                            // indices can have gaps.
                            if (obj == IntPtr.Zero) continue;
                            int t = FPDFPageObj_GetType(obj);
                            float l, b, r, tt;
                            FPDFPageObj_GetBounds(obj, out l, out b, out r, out tt);
                            // Only codes 1 to 3 get names; any other type prints as the letter t
                            // followed by its number.
                            string tname = t == 1 ? "TEXT" : t == 2 ? "PATH" : t == 3 ? "IMAGE" : "t" + t;
                            string fdata = "";
                            if (t == 1)
                            {
                                IntPtr f = FPDFTextObj_GetFont(obj);
                                if (f != IntPtr.Zero)
                                {
                                    UIntPtr dl;
                                    // A null buffer with zero length only queries the font; the
                                    // return value is printed as is, and the out length is not
                                    // used.
                                    uint rc = FPDFFont_GetFontData(f, null, UIntPtr.Zero, out dl);
                                    StringBuilder nm2 = new StringBuilder(128);
                                    // Reads the base font name into a buffer of up to 128
                                    // characters; an empty result prints as a question mark.
                                    UIntPtr bName = FPDFFont_GetBaseFontName(f, nm2, (UIntPtr)128);
                                    int emb = FPDFFont_GetIsEmbedded(f);
                                    fdata = " fontData=" + rc + " base=" + (nm2.Length > 0 ? nm2.ToString() : "?") + " embedded=" + emb;
                                    // 顺便打印设备坐标
                                    int dx1, dy1, dx2, dy2;
                                    // Maps the top-left corner (left, top) and bottom-right corner
                                    // (right, bottom) of the box into a fixed 1024 by 893 device
                                    // area with no rotation.
                                    bool ok1 = FPDF_PageToDevice(pg, 0, 0, 1024, 893, 0, l, tt, out dx1, out dy1);
                                    bool ok2 = FPDF_PageToDevice(pg, 0, 0, 1024, 893, 0, r, b, out dx2, out dy2);
                                    if (ok1 && ok2) fdata += " dev=(" + dx1 + "," + dy1 + ")-(" + dx2 + "," + dy2 + ")";
                                }
                                else fdata = " font=null";
                            }
                            // Formatting uses the invariant culture, so coordinates always print
                            // with a dot as the decimal separator.
                            Console.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "  [{0}] {1} bbox=({2:F1},{3:F1})-({4:F1},{5:F1}){6}", i, tname, l, b, r, tt, fdata));
                        }
                        return 0;
                    }
                    finally { FPDF_ClosePage(pg); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex) { Console.WriteLine("ex: " + ex.Message); return 4; }
        }

    }
}
